/*
 * Tests for CME model files and CSV tag lists, each read from a path and from a stream. Shared
 * check methods hold both routes to the same result. CME output lists modules, blocks with their
 * models and ports, port variables, the objective function and the solver, while CSV output lists
 * items with their codes. Neither type yields a diagram, so ExtractPFD and ExtractSvg return false
 * and Extractaspfd returns an empty string. The last test shows that a CSV read after a HYSYS case
 * on the same SDK keeps nothing of that case's diagram.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using SDK = Metadata_SDK.MetadataSDK;

namespace MetadataSDK.Tests
{
    public class CmeCsvTests
    {
        /// <summary>
        /// Collects the trimmed inner text of every node matched by xpath, in document order, so
        /// results compare directly with arrays.
        /// </summary>
        private static string[] Texts(Taxonomy t, string xpath)
        {
            return t.Doc.SelectNodes(xpath, t.Ns).Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToArray();
        }

        private static void CheckCme(Taxonomy t)
        {
            Assert.Equal(new[] { "Separation" }, Texts(t, "//x:CME/x:Module"));
            Assert.Equal("Flash2", t.Text("//x:Block[normalize-space(text())='F1']/x:Model"));
            Assert.Equal("Heater", t.Text("//x:Block[normalize-space(text())='H1']/x:Model"));
            // The port is found by its name text under block F1, and its spec, type and variable
            // descriptions are then read relative to it.
            XmlNode feed = t.Doc.SelectSingleNode("//x:Block[normalize-space(text())='F1']/x:BlockPort[normalize-space(text())='Feed']", t.Ns);
            Assert.Equal("Fixed", feed.SelectSingleNode("x:PortSpec", t.Ns).InnerText);
            Assert.Equal("Material", feed.SelectSingleNode("x:PortType", t.Ns).InnerText);
            // Descriptions come back in the order the variables appear under the port.
            Assert.Equal(new[] { "Feed temperature", "Feed pressure" }, feed.SelectNodes("x:Variable/x:Description", t.Ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray());
            // An empty port spec or description is left out.
            XmlNode duty = t.Doc.SelectSingleNode("//x:BlockPort[normalize-space(text())='Duty']", t.Ns);
            Assert.Null(duty.SelectSingleNode("x:PortSpec", t.Ns));
            Assert.Equal("H1.Duty.Q", duty.SelectSingleNode("x:Variable", t.Ns).InnerText.Trim());
            Assert.Null(duty.SelectSingleNode("x:Variable/x:Description", t.Ns));
            Assert.Equal("MinimumCost", t.Text("//x:ObjectiveFunction"));
            Assert.Equal("Newton", t.Text("//x:Solver"));
            // A CME file fills only its own section: neither the Engineering part nor the CSV part
            // appears.
            Assert.Null(t.Doc.SelectSingleNode("//x:Engineering | //x:CSV", t.Ns));
        }

        [Fact]
        public void ACmeModelListsItsModulesBlocksPortsAndSolver()
        {
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(Taxonomy.Data("flash.cme"));
                CheckCme(new Taxonomy(sdk.ExtractData()));
                // With no flowsheet drawing, ExtractPFD reports failure and Extractaspfd gives an
                // empty string.
                Assert.False(sdk.ExtractPFD(100, 100, "x.png"));
                Assert.Equal("", sdk.Extractaspfd(100, 100));
            }
            using (SDK sdk = new SDK())
            using (FileStream file = File.OpenRead(Taxonomy.Data("flash.cme")))
            {
                sdk.Initialize(file, "flash.cme");
                CheckCme(new Taxonomy(sdk.ExtractData()));
            }
        }

        private static void CheckCsv(Taxonomy t)
        {
            // text() takes only the item's own text node, so the Code child's text is not mixed
            // into the description.
            Assert.Equal(new[] { "Reactor feed flow", "Reactor outlet temperature" }, Texts(t, "//x:CSV/x:Item/text()"));
            Assert.Equal(new[] { "FI-100", "TI-200" }, Texts(t, "//x:CSV/x:Item/x:Code"));
            Assert.Null(t.Doc.SelectSingleNode("//x:Engineering | //x:CME", t.Ns));
        }

        [Fact]
        public void ACsvFileListsItsItemsWithCodes()
        {
            using (SDK sdk = new SDK())
            {
                sdk.Initialize(Taxonomy.Data("tags.csv"));
                CheckCsv(new Taxonomy(sdk.ExtractData()));
                string mainSvg, svg;
                Assert.False(sdk.ExtractSvg("x.svg", out mainSvg, out svg));
            }
            using (SDK sdk = new SDK())
            using (FileStream file = File.OpenRead(Taxonomy.Data("tags.csv")))
            {
                sdk.Initialize(file, "tags.csv");
                CheckCsv(new Taxonomy(sdk.ExtractData()));
            }
            // A quoted comma stays in its cell and a cell past the header is left out; a case
            // read before leaves no diagram behind.
            string csv = Taxonomy.CopyToTemp("tags.csv");
            // Each appended row is code, description, unit. PI-300 keeps "Reactor pressure, top"
            // as one description despite the comma.
            File.AppendAllText(csv, "PI-300,\"Reactor pressure, top\",bar\r\nLI-400,Drum level,%,spare\r\n");
            // HYSYS_ROOT points at the temp folder, so the HYSYS case is read by the GetXml route.
            // It is cleared before the CSV is loaded.
            System.Environment.SetEnvironmentVariable("HYSYS_ROOT", Path.GetTempPath());
            using (SDK sdk = new SDK(0, 30000))
            {
                sdk.Initialize(Taxonomy.Data("heater.hsc"));
                sdk.ExtractData();
                System.Environment.SetEnvironmentVariable("HYSYS_ROOT", null);
                sdk.Initialize(csv);
                Taxonomy t = new Taxonomy(sdk.ExtractData());
                // The appended codes follow the sample's codes in file order.
                Assert.Equal(new[] { "FI-100", "TI-200", "PI-300", "LI-400" }, Texts(t, "//x:CSV/x:Item/x:Code"));
                Assert.Equal("Reactor pressure, top", t.Text("//x:CSV/x:Item[x:Code='PI-300']/text()"));
                // False here, on an SDK that had a HYSYS case loaded, shows the earlier case's
                // diagram is not reused for the CSV.
                Assert.False(sdk.ExtractPFD(100, 100, Path.ChangeExtension(csv, ".png")));
                Assert.Equal("", sdk.Extractaspfd(100, 100));
            }
        }
    }
}
