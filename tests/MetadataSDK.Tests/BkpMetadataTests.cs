/*
 * Tests for the .bkp input of the metadata SDK. Each test loads the column.bkp sample, or a temp
 * copy edited by text replacement, through one of the Initialize overloads. It then calls
 * ExtractData and queries the result through the Taxonomy helper's Text, Field, Doc and Ns
 * members. In these SDK tests Initialize always comes before ExtractData, GetXml, ExtractSvg or
 * Extractaspfd, and a later Initialize on the same SDK loads a new model in place of the old one.
 * The last tests cover refused extensions, a broken sibling .atmvo file, and the XPath literal and
 * escaping helpers of XmlUtility.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;
using SDK = Metadata_SDK.MetadataSDK;

namespace MetadataSDK.Tests
{
    public class BkpMetadataTests
    {
        /// <summary>
        /// Checks the whole default-taxonomy output for one backup: Dublin Core title and
        /// description, the list fields read with Field, stream results with their Unit attributes,
        /// and the parsed tree from GetXml.
        /// </summary>
        [Fact]
        public void ExtractDataGivesEveryFieldOfABackup()
        {
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(Taxonomy.Data("column.bkp"));
                Taxonomy t = new Taxonomy(sdk.ExtractData());

                Assert.Equal("Methanol water column", t.Text("//x:dublin/dcterms:title"));
                Assert.Contains("splits methanol from water", t.Text("//x:dublin/dcterms:description"));
                Assert.Equal(new[] { "METHANOL", "WATER" }, t.Field("components"));
                Assert.Equal(new[] { "CH4O", "H2O" }, t.Field("component-formula"));
                Assert.Equal(new[] { "PURE40" }, t.Field("databanks"));
                Assert.Equal(new[] { "NRTL" }, t.Field("physical-properties"));
                Assert.Equal(new[] { "Distillation Column", "Pump", "Valve" }, t.Field("unit-operation-type"));
                Assert.Equal(new[] { "C1", "P1", "V1" }, t.Field("unit-operation-id"));
                Assert.Equal(new[] { "0.9" }, t.Field("pump-brake-power"));
                Assert.Equal(new[] { "12" }, t.Field("column-number-of-stages"));
                Assert.Equal(new[] { "Kettle" }, t.Field("column-reboiler-type"));
                Assert.Equal(new[] { "BTMS", "DIST", "FEED", "S2", "S3" }, t.Field("stream-id"));
                Assert.Equal(new[] { "Flowsheet" }, t.Field("run-class"));
                Assert.Equal(new[] { "Model Tables", "Steady-State Simulation" }, t.Field("model-purpose"));
                Assert.Equal(new[] { "pump-cavitating" }, t.Field("simulation-conditions"));
                Assert.Equal(new[] { "Aspen Plus V9.0" }, t.Field("file-product-version"));
                // FileProductVersion returns the same string that ExtractData writes into the
                // file-product-version field.
                Assert.Equal("Aspen Plus V9.0", sdk.FileProductVersion());

                // The stream name is the text of MaterialStream next to its child elements, so
                // normalize-space is needed to match it without the surrounding whitespace.
                XmlNode feed = t.Doc.SelectSingleNode("//x:Stream/x:MaterialStream[normalize-space(text())='FEED']", t.Ns);
                Assert.Equal("30", feed.SelectSingleNode("x:SimulationResultsData/x:Temperature", t.Ns).InnerText);
                Assert.Equal("C", feed.SelectSingleNode("x:SimulationResultsData/x:Temperature/@Unit", t.Ns).Value);
                Assert.Equal("kg/hr", feed.SelectSingleNode("x:SimulationResultsData/x:Massflow/@Unit", t.Ns).Value);
                Assert.Equal("P1", t.Text("//x:Equipment[normalize-space(text())='PUMP']/x:EquipmentID"));
                // FileTemplates and Template have no prefix in this query, so they match only
                // elements outside the x namespace under the root's SimulationResultsData.
                Assert.NotNull(t.Doc.SelectSingleNode("/*/x:SimulationResultsData/FileTemplates/Template[@Name='Summary']", t.Ns));
                // No taxon:element placeholder from the taxonomy survives into the extracted
                // document.
                Assert.Null(t.Doc.SelectSingleNode("//taxon:element", t.Ns));

                // GetXml gives the parsed input tree under /Root, a shape distinct from the
                // taxonomy output. There METHANOL is the second Element of
                // COMPONENTS/MAIN/COMPONENTS, and each block is a BLOCK keyed by its Name
                // attribute with its model type in @model.
                XmlDocument tree = sdk.GetXml();
                Assert.Equal("METHANOL", tree.SelectSingleNode("/Root/COMPONENTS/MAIN/COMPONENTS/Element[2]/CID").InnerText);
                Assert.Equal("PUMP", tree.SelectSingleNode("/Root/Results/BLOCK[@Name='P1']/@model").Value);
            }
        }

        /// <summary>
        /// Both the stream overload and the content overload of Initialize take the file name
        /// beside the data, since there is no path to read the type from.
        /// </summary>
        [Fact]
        public void StreamAndContentInputGiveTheSameMetadata()
        {
            string path = Taxonomy.Data("column.bkp");
            using (SDK sdk = new SDK())
            using (FileStream file = File.OpenRead(path))
            {
                sdk.Initialize(file, "column.bkp");
                Assert.Equal(new[] { "C1", "P1", "V1" }, new Taxonomy(sdk.ExtractData()).Field("unit-operation-id"));
            }
            using (SDK sdk = new SDK())
            {
                // Null for the taxonomy argument still gives the default taxonomy's fields, as the
                // filled stream-id list shows.
                sdk.Initialize(File.ReadAllText(path), "column.bkp", null);
                Assert.Equal(new[] { "BTMS", "DIST", "FEED", "S2", "S3" }, new Taxonomy(sdk.ExtractData()).Field("stream-id"));
            }
        }

        /// <summary>
        /// A minimal caller taxonomy in the pipeline namespace. Its taxon:doc-attributes list names
        /// only components, and it has Engineering and Manufacturing templates. The test below
        /// shows which parts of it get filled.
        /// </summary>
        private const string CallerTaxonomy =
            "<ace xmlns='" + Taxonomy.Pipeline + "' xmlns:taxon='" + Taxonomy.Output + "'><Results/>"
            + "<taxon:doc-attributes><taxon:element name='components'/></taxon:doc-attributes>"
            + "<Engineering><Title/><Component><ANAME/></Component></Engineering><Manufacturing><Item/></Manufacturing></ace>";

        /// <summary>
        /// Holds all three Initialize overloads that take a taxonomy string (path, stream, content)
        /// to one check, so each must pass the caller's taxonomy on to ExtractData.
        /// </summary>
        [Fact]
        public void ACallersTaxonomyShapesTheOutput()
        {
            string path = Taxonomy.Data("column.bkp");
            Action<SDK> check = sdk =>
            {
                Taxonomy t = new Taxonomy(sdk.ExtractData());
                Assert.Equal("Methanol water column", t.Text("//x:Title"));
                // ANAME under a Component receives the formula, CH4O for METHANOL, the same value
                // that component-formula holds in the default output.
                Assert.Equal("CH4O", t.Text("//x:Component[normalize-space(text())='METHANOL']/x:ANAME"));
                Assert.Equal(new[] { "METHANOL", "WATER" }, t.Field("components"));
                // The Manufacturing template is absent from the output, and unit-operation-id is
                // empty because the doc-attributes list does not name it.
                Assert.Null(t.Doc.SelectSingleNode("//x:Manufacturing", t.Ns));
                Assert.Empty(t.Field("unit-operation-id"));
            };
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(path, CallerTaxonomy);
                check(sdk);
                string mainSvg, svg;
                // ExtractSvg still succeeds when a caller taxonomy is used, and the second out
                // string holds stream paths.
                Assert.True(sdk.ExtractSvg("x.svg", out mainSvg, out svg));
                Assert.Contains("svgStreamPath", svg);
            }
            using (SDK sdk = new SDK())
            using (FileStream file = File.OpenRead(path))
            {
                sdk.Initialize(file, "column.bkp", CallerTaxonomy);
                check(sdk);
            }
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(File.ReadAllText(path), "column.bkp", CallerTaxonomy);
                check(sdk);
            }
        }

        /// <summary>
        /// ExtractData(path) reads another file with the scanner that the earlier Initialize set
        /// up. GetXml afterwards shows the second file's title as well.
        /// </summary>
        [Fact]
        public void ExtractDataOfAPathRereadsWithTheLoadedScanner()
        {
            string other = Taxonomy.CopyToTemp("column.bkp");
            // The copy differs from the sample only in its title, so "Second case" proves the
            // other file was read.
            File.WriteAllText(other, File.ReadAllText(other).Replace("Methanol water column", "Second case"));
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(Taxonomy.Data("column.bkp"));
                Taxonomy t = new Taxonomy(sdk.ExtractData(other));
                Assert.Equal("Second case", t.Text("//x:dublin/dcterms:title"));
                Assert.Equal("Second case", sdk.GetXml().SelectSingleNode("/Root/SETUP/MAIN/TITLE/TITLE").InnerText);
            }
        }

        [Fact]
        public void VersionsAndIdsThatNeedNoTableOrAreNoXmlNamesAreRead()
        {
            string model = Taxonomy.CopyToTemp("column.bkp");
            string text = File.ReadAllText(model);
            // Version 31.0 comes out as "Aspen Plus 31.0" with the number as written. P1 becomes
            // P#1 everywhere it appears, an id that cannot be an XML name, yet it is still listed
            // and the pump brake power still attaches to it.
            File.WriteAllText(model, text.Replace("VERSION 35.0", "VERSION 31.0").Replace("BLKID = P1", "BLKID = P#1")
                .Replace("BLOCK PUMP P1", "BLOCK PUMP P#1").Replace("ID: P1", "ID: P#1"));
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(model);
                Taxonomy t = new Taxonomy(sdk.ExtractData());
                Assert.Equal(new[] { "Aspen Plus 31.0" }, t.Field("file-product-version"));
                Assert.Equal(new[] { "C1", "P#1", "V1" }, t.Field("unit-operation-id"));
                Assert.Equal(new[] { "0.9" }, t.Field("pump-brake-power"));
                // The diagram markup from Extractaspfd also carries the P#1 id.
                Assert.Contains("P#1", sdk.Extractaspfd(600, 400));

                // No VERSION on the first line, or no line at all.
                File.WriteAllText(model, text.Substring(text.IndexOf('\n') + 1));
                // A second Initialize on the same SDK reloads the edited file, and the ids are
                // read without the version line.
                sdk.Initialize(model);
                Assert.Equal(new[] { "C1", "P1", "V1" }, new Taxonomy(sdk.ExtractData()).Field("unit-operation-id"));
                File.WriteAllText(model, "");
                // An empty file still initializes, and GetXml gives a document whose root element
                // is Root.
                sdk.Initialize(model);
                Assert.Equal("Root", sdk.GetXml().DocumentElement.Name);
            }
            // The embedded taxonomy is found from the caller's assembly too.
            Metadata_SDK.BkpScanner scanner = new Metadata_SDK.BkpScanner();
            // BkpScanner and ACETaxonomy are used directly without the SDK. Initialization loads
            // the file, and ExtractData(scanner, null) fills the default taxonomy from it.
            scanner.Initialization(Taxonomy.Data("column.bkp"));
            Assert.Equal(new[] { "C1", "P1", "V1" }, new Taxonomy(new Metadata_SDK.ACETaxonomy().ExtractData(scanner, null)).Field("unit-operation-id"));
        }

        /// <summary>
        /// Initialize reads an .atmvo file with the same base name as the model. A well-formed one
        /// leaves the unit ids as they are, while a malformed one makes Initialize throw
        /// XmlException instead of being skipped.
        /// </summary>
        [Fact]
        public void ASiblingAnnotationFileIsRead()
        {
            string model = Taxonomy.CopyToTemp("column.bkp");
            File.WriteAllText(Path.ChangeExtension(model, ".atmvo"), "<Simulations><Simulation><MvoVars><MvoVar TagID='T-1'/></MvoVars></Simulation></Simulations>");
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(model);
                Assert.Equal(new[] { "C1", "P1", "V1" }, new Taxonomy(sdk.ExtractData()).Field("unit-operation-id"));
            }
            File.WriteAllText(Path.ChangeExtension(model, ".atmvo"), "<Simulations>");
            using (SDK sdk = new SDK())
                Assert.Throws<XmlException>(() => sdk.Initialize(model));
        }

        /// <summary>
        /// Initialize throws NotImplementedException for an unknown extension, for no extension,
        /// and for a stream named with an unknown extension.
        /// </summary>
        [Fact]
        public void AnUnsupportedFileTypeIsRefused()
        {
            using (SDK sdk = new SDK())
            {
                Assert.Throws<NotImplementedException>(() => sdk.Initialize("model.xyz"));
                Assert.Throws<NotImplementedException>(() => sdk.Initialize("model"));
                using (MemoryStream ms = new MemoryStream())
                    Assert.Throws<NotImplementedException>(() => sdk.Initialize(ms, "model.doc"));
            }
        }

        /// <summary>
        /// XPath 1.0 has no escape inside a string literal, so a value holding both quote kinds
        /// cannot be written as one quoted literal. GetXPathString must give a usable expression
        /// for all four cases.
        /// </summary>
        [Fact]
        public void XPathLiteralsMatchTextWithEitherQuote()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<r><s n=\"plain\"/><s n=\"it's\"/><s n='say \"hi\"'/><s n=\"it's &quot;x&quot;\"/></r>");
            foreach (string name in new[] { "plain", "it's", "say \"hi\"", "it's \"x\"" })
                Assert.Equal(name, doc.SelectSingleNode("//s[@n=" + global::MetadataSDK.XmlUtility.GetXPathString(name) + "]/@n").Value);
            // All five XML special characters, both quotes included, become entity references, and
            // null gives an empty string.
            Assert.Equal("a &lt;b&gt; &amp; &quot;c&quot; &apos;d&apos;", global::MetadataSDK.XmlUtility.EscapeXmlChars("a <b> & \"c\" 'd'"));
            Assert.Equal("", global::MetadataSDK.XmlUtility.EscapeXmlChars(null));
        }
    }
}
