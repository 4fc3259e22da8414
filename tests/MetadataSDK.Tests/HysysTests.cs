/*
 * Tests HYSYS cases (.hsc, .hfl, streams and content) on both routes that HYSYS_ROOT selects. The
 * constructor and Dispose clear that process-wide variable, so no test inherits another's setting,
 * and Open sets it just before the SDK is built. CheckCase and CheckAspfd hold every route to the
 * same metadata and diagram. The other tests edit temp copies of heater.hsc by text replacement to
 * cover sibling .atmvo tags, batch generation, reloading an SDK with different inputs, extra PFD
 * elements, data table listing, and recovery after a binary case fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Metadata_SDK;
using Xunit;
using SDK = Metadata_SDK.MetadataSDK;

namespace MetadataSDK.Tests
{
    /// <summary>
    /// HYSYS cases through the simulator's stand-ins. The extraction route is taken when HYSYS_ROOT
    /// names the folder of ExtractFromHysys.exe (the test output folder), the GetXml route when it
    /// names a folder without it.
    /// </summary>
    public class HysysTests : IDisposable
    {
        /// <summary>
        /// The test run's output folder; the extraction route points HYSYS_ROOT here.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public HysysTests()
        {
            Environment.SetEnvironmentVariable("HYSYS_ROOT", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HYSYS_ROOT", null);
        }

        /// <summary>
        /// Sets HYSYS_ROOT to Bin for the extraction route or to the temp folder for the GetXml
        /// route, then builds the SDK.
        /// </summary>
        private static SDK Open(bool extractionRoute)
        {
            Environment.SetEnvironmentVariable("HYSYS_ROOT", extractionRoute ? Bin : Path.GetTempPath());
            return new SDK(0, 30000);
        }

        private static void CheckCase(Taxonomy t)
        {
            Assert.Equal("Methanol feed heating", t.Text("//x:dublin/dcterms:title"));
            Assert.Equal(new[] { "H2O", "METHANOL" }, t.Field("components"));
            Assert.Equal(new[] { "NRTL" }, t.Field("physical-properties"));
            // PropertyTable entries are removed before comparing, so the check holds whether or
            // not a route lists the property table as a unit operation.
            Assert.Equal(new[] { "Heater", "Pump" }, t.Field("unit-operation-type").Where(s => s != "PropertyTable").ToArray());
            Assert.Contains("P-100", t.Field("unit-operation-id"));
            Assert.Equal(new[] { "1", "2", "3", "Q-100" }, t.Field("stream-id"));
            Assert.Equal(new[] { "Aspen HYSYS V9.0" }, t.Field("file-product-version"));
            // The absolute path requires the stream list directly under the Process root. Stream 3
            // reports 80 with its pressure in kPa.
            XmlNode s3 = t.Doc.SelectSingleNode("/x:Process/x:Stream/x:MaterialStream[normalize-space(text())='3']", t.Ns);
            Assert.Equal("80", s3.SelectSingleNode("x:SimulationResultsData/x:Temperature", t.Ns).InnerText);
            Assert.Equal("kPa", s3.SelectSingleNode("x:SimulationResultsData/x:Pressure/@Unit", t.Ns).Value);
        }

        private static void CheckAspfd(string aspfd)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(aspfd);
            // Vessel ids and stream names are sorted before comparing, so the order of drawing
            // does not matter.
            Assert.Equal(new[] { "DT-1", "E-100", "P-100" }, doc.SelectNodes("//Vessel/@ID").Cast<XmlNode>().Select(n => n.Value).OrderBy(s => s).ToArray());
            Assert.Equal(new[] { "1", "2", "3", "Q-100" }, doc.SelectNodes("//Streams/Stream/@Name").Cast<XmlNode>().Select(n => n.Value).OrderBy(s => s).ToArray());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ACaseGivesItsMetadataAndDiagram(bool extractionRoute)
        {
            string model = Taxonomy.CopyToTemp("heater.hsc");
            // The tag's Path ends in stream 2 and MassFlow. The test below shows it lands as an
            // MvoVar under stream 2, with TagName FI-101 and the last path segment as its
            // Description.
            File.WriteAllText(Path.ChangeExtension(model, ".atmvo"),
                "<Simulations><Simulation><MvoVars><MvoVar TagID='1' TagName='FI-101'>"
                + "<MvoVarProperty PropertyName='Path'>Case.FlowSheetObjects.Streams.2.MassFlow</MvoVarProperty></MvoVar></MvoVars></Simulation></Simulations>");
            using (SDK sdk = Open(extractionRoute))
            {
                sdk.Initialize(model);
                Taxonomy t = new Taxonomy(sdk.ExtractData());
                CheckCase(t);
                Assert.Equal("Aspen HYSYS V9.0", sdk.FileProductVersion());
                // modeltable-id holds DT-1 only on the extraction route and is empty on the GetXml
                // route.
                Assert.Equal(extractionRoute ? new[] { "DT-1" } : new string[0], t.Field("modeltable-id"));
                Assert.Equal(new[] { "Property Table" }, t.Field("utility"));
                XmlNode tag = t.Doc.SelectSingleNode("//x:MaterialStream[normalize-space(text())='2']/MvoVar", t.Ns);
                Assert.Equal("FI-101", tag.SelectSingleNode("TagName").InnerText);
                Assert.Equal("MassFlow", tag.SelectSingleNode("Description").InnerText);

                Assert.True(sdk.ExtractPFD(600, 400, Path.ChangeExtension(model, ".png")));
                // The page is written for both the .png and the .xaml extension, and the .xaml
                // file is then loaded as XML, so it must be well-formed.
                Assert.True(sdk.ExtractPFD(600, 400, Path.ChangeExtension(model, ".xaml")));
                XmlDocument page = new XmlDocument();
                page.Load(Path.ChangeExtension(model, ".xaml"));
                string mainSvg, svg;
                Assert.True(sdk.ExtractSvg("pfd.svg", out mainSvg, out svg));
                Assert.Contains("<circle", mainSvg);
                Assert.Contains("<circle", svg);
                // The per-unit SVG contains a rectangle starting at -40,-40 along with the circles
                // found in both outputs.
                Assert.Contains("<rect x=\"-40\" y=\"-40\"", svg);
                CheckAspfd(sdk.Extractaspfd(800, 600));
            }
        }

        [Fact]
        public void AFlowsheetFileAndAStreamAreReadLikeACase()
        {
            using (SDK sdk = Open(false))
            {
                // The copy is named heater.hfl, so the flowsheet extension must take the same path
                // as a case file.
                sdk.Initialize(Taxonomy.CopyToTemp("heater.hsc", "heater.hfl"));
                CheckCase(new Taxonomy(sdk.ExtractData()));
            }
            using (SDK sdk = Open(false))
            using (FileStream file = File.OpenRead(Taxonomy.Data("heater.hsc")))
            {
                sdk.Initialize(file, "heater.hsc");
                CheckCase(new Taxonomy(sdk.ExtractData()));
                CheckAspfd(sdk.Extractaspfd(800, 600));
            }
        }

        [Fact]
        public void ABatchRunsTheGeneratorAndEachCaseIsReadAsContent()
        {
            string first = Taxonomy.CopyToTemp("heater.hsc");
            string second = Path.Combine(Path.GetDirectoryName(first), "second.hsc");
            File.WriteAllText(second, File.ReadAllText(first).Replace("Methanol feed heating", "Second case"));
            Environment.SetEnvironmentVariable("HYSYS_ROOT", Path.GetTempPath());
            // The third constructor argument is Bin without a trailing separator, the folder of
            // the extraction executable. HYSYS_ROOT points elsewhere.
            using (SDK sdk = new SDK(0, 30000, Bin.TrimEnd(Path.DirectorySeparatorChar)))
            {
                // After the batch and the per-case Initialize, a .xml file sits beside each case.
                // Its content, passed back with the case's file name, gives that case's own title.
                sdk.Initialize(new[] { first, second });
                foreach (string model in new[] { first, second })
                {
                    sdk.Initialize(model);
                    string content = File.ReadAllText(Path.ChangeExtension(model, ".xml"));
                    sdk.Initialize(content, Path.GetFileName(model), null);
                    Taxonomy t = new Taxonomy(sdk.ExtractData());
                    Assert.Equal(model == first ? "Methanol feed heating" : "Second case", t.Text("//x:dublin/dcterms:title"));
                    Assert.Equal(new[] { "1", "2", "3", "Q-100" }, t.Field("stream-id"));
                    CheckAspfd(sdk.Extractaspfd(800, 600));
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EachInputReplacesTheLastAndTheCallersFileIsKept(bool extractionRoute)
        {
            string model = Taxonomy.CopyToTemp("heater.hsc");
            string text = File.ReadAllText(model);
            // 17 is the length of "</CaseDefinition>", so end falls just after the closing tag.
            // start includes the two leading spaces.
            int start = text.IndexOf("  <CaseDefinition>"), end = text.IndexOf("</CaseDefinition>") + 17;
            string caseDefinition = text.Substring(start, end - start);
            // 11 is the length of "</HysysPFD>", so pfd spans the whole HysysPFD element.
            string pfd = text.Substring(text.IndexOf("<HysysPFD>"), text.IndexOf("</HysysPFD>") + 11 - text.IndexOf("<HysysPFD>"));
            // CaseDefinition right after HysysPFD.
            string second = Path.Combine(Path.GetDirectoryName(model), "second.hsc");
            // The second file has its CaseDefinition moved after HysysPFD, so reading must not
            // depend on the order of these sections.
            File.WriteAllText(second, text.Remove(start, end - start).Replace("</HysysPFD>", "</HysysPFD>" + caseDefinition)
                .Replace("Methanol feed heating", "Second case"));
            using (SDK sdk = Open(extractionRoute))
            {
                sdk.Initialize(model);
                sdk.ExtractData();
                // Hand-built content wrapping CaseDefinition in Metadata and HysysPFD in PFD is
                // accepted and gives no dcterms:modified value.
                sdk.Initialize("<Root><Metadata>" + caseDefinition + "</Metadata><PFD>" + pfd + "</PFD></Root>", "heater.hsc", null);
                Assert.Null(new Taxonomy(sdk.ExtractData()).Text("//x:dublin/dcterms:modified"));
                sdk.Initialize(second);
                Assert.Equal("Second case", new Taxonomy(sdk.ExtractData()).Text("//x:dublin/dcterms:title"));

                using (FileStream file = File.OpenRead(second))
                    sdk.Initialize(file, "heater.hsc");
                // A path Initialize after a stream Initialize gives the path's case, and a stream
                // given again replaces it. The caller's model file still exists afterwards.
                sdk.Initialize(model);
                CheckCase(new Taxonomy(sdk.ExtractData()));
                using (FileStream file = File.OpenRead(second))
                    sdk.Initialize(file, "heater.hsc");
                Assert.Equal("Second case", new Taxonomy(sdk.ExtractData()).Text("//x:dublin/dcterms:title"));
                Assert.True(File.Exists(model));

                // One scanner, two cases; a reader made outside the SDK finds the icons.
                HscScanner scanner = new HscScanner("hsc");
                scanner.Initialization(model);
                scanner.ExtractData(true, false);
                XmlDocument doc = scanner.Initialization(second);
                scanner.ExtractData(true, false);
                Assert.Equal("Second case", doc.SelectSingleNode("//CaseName").InnerText);
                HscPfdReader reader = new HscPfdReader(scanner);
                reader.Open(second, doc, "svg");
                Assert.Contains("<circle", reader.GetSvg());
            }
        }

        /// <summary>A copy of the test case with more elements at the end of its HysysPFD.</summary>
        private static string CaseWith(string pfd)
        {
            string model = Taxonomy.CopyToTemp("heater.hsc");
            File.WriteAllText(model, File.ReadAllText(model).Replace("</HysysPFD>", pfd + "</HysysPFD>"));
            return model;
        }

        [Fact]
        public void AnIconlessSubflowsheetIsDrawnAsARectangle()
        {
            // A TemplateOpObject with Icon None points at subflowsheet TPL1 through FlowSheetName.
            string model = CaseWith("<Block><name>TPL-1</name><Model>TemplateOpObject</Model><Icon>None</Icon>"
                + "<X>300</X><Y>100</Y><LabelX>300</LabelX><LabelY>140</LabelY><Width>40</Width><Height>40</Height><FlowSheetName>TPL1</FlowSheetName></Block>"
                + "<FlowSheet><name>TPL1</name></FlowSheet>");
            using (SDK sdk = Open(false))
            {
                sdk.Initialize(model);
                string mainSvg, svg;
                Assert.True(sdk.ExtractSvg("pfd.svg", out mainSvg, out svg));
                XmlDocument rect = new XmlDocument();
                // The regex takes the first rect whose attributes mention lightgray. Its Name is
                // the subflowsheet name followed by BLOCK, and it has a positive size and a pink
                // border.
                rect.LoadXml(System.Text.RegularExpressions.Regex.Match(svg, "<rect [^>]*lightgray[^>]*>").Value);
                Assert.Equal("TPL1BLOCK", rect.DocumentElement.GetAttribute("Name"));
                Assert.True(int.Parse(rect.DocumentElement.GetAttribute("width")) > 0);
                Assert.True(int.Parse(rect.DocumentElement.GetAttribute("height")) > 0);
                Assert.Equal("stroke:#FF0066;stroke-width:3", rect.DocumentElement.GetAttribute("style"));
            }
        }

        [Fact]
        public void DataTablesOfTheSameNameAreListedOnce()
        {
            // Adds a second DT-1 block and a DT-2 table in each of two subflowsheets. Only one
            // DT-1 is listed, and DT-2 does not appear.
            string model = CaseWith("<Block><name>DT-1</name><Model>ProcessDataTableObject</Model></Block>"
                + "<FlowSheet><name>FS1</name><DataTable><name>DT-2</name></DataTable></FlowSheet>"
                + "<FlowSheet><name>FS2</name><DataTable><name>DT-2</name></DataTable></FlowSheet>");
            using (SDK sdk = Open(true))
            {
                sdk.Initialize(model);
                Assert.Equal(new[] { "DT-1" }, new Taxonomy(sdk.ExtractData()).Field("modeltable-id"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ABinaryCaseFailsAndLaterCasesAreRead(bool extractionRoute)
        {
            string binary = Taxonomy.CopyToTemp("heater.hsc", "binary.hsc");
            // All 256 byte values make a file that is not a text case. Initialize accepts it, and
            // the failure shows only at ExtractData as HysysCrashException.
            File.WriteAllBytes(binary, Enumerable.Range(0, 256).Select(i => (byte)i).ToArray());
            string second = Path.Combine(Path.GetDirectoryName(binary), "second.hsc");
            File.WriteAllText(second, File.ReadAllText(Taxonomy.Data("heater.hsc")).Replace("Methanol feed heating", "Second case"));
            using (SDK sdk = Open(extractionRoute))
            {
                sdk.Initialize(binary);
                Assert.Throws<HysysCrashException>(() => sdk.ExtractData());
                // The same SDK then reads the sample and another case normally, so the failed case
                // leaves nothing behind.
                sdk.Initialize(Taxonomy.Data("heater.hsc"));
                CheckCase(new Taxonomy(sdk.ExtractData()));
                sdk.Initialize(second);
                Assert.Equal("Second case", new Taxonomy(sdk.ExtractData()).Text("//x:dublin/dcterms:title"));
            }
        }
    }
}
