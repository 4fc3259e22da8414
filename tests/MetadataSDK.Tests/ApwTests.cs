/*
 * Checks that an Aspen Plus document (.apw) gives both its metadata and its diagram through the
 * same SDK calls as a backup.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using SDK = Metadata_SDK.MetadataSDK;

namespace MetadataSDK.Tests
{
    public class ApwTests
    {
        [Fact]
        public void ADocumentGivesItsMetadataAndDiagram()
        {
            // An .apw holds the backup text; it needs no VERSION header line.
            string model = Taxonomy.CopyToTemp("column.bkp", "column.apw");
            // Dropping the first line removes the header that carries VERSION, which is why
            // file-product-version is expected to be empty below.
            File.WriteAllLines(model, File.ReadAllLines(model).Skip(1));
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(model);
                Taxonomy t = new Taxonomy(sdk.ExtractData());
                Assert.Equal("Methanol water column", t.Text("//x:dublin/dcterms:title"));
                Assert.Equal(new[] { "C1", "P1", "V1" }, t.Field("unit-operation-id"));
                Assert.Empty(t.Field("file-product-version"));

                // The .png extension asks for a 400 x 400 raster image.
                Assert.True(sdk.ExtractPFD(400, 400, Path.ChangeExtension(model, ".png")));
                string mainSvg, svg;
                Assert.True(sdk.ExtractSvg("pfd.svg", out mainSvg, out svg));
                Assert.Contains("<circle", mainSvg);
                XmlDocument aspfd = new XmlDocument();
                aspfd.LoadXml(sdk.Extractaspfd(600, 400));
                // The same five streams as in column.bkp, from which the document was copied.
                Assert.Equal(5, aspfd.SelectNodes("//Streams/Stream").Count);
            }
        }
    }
}
