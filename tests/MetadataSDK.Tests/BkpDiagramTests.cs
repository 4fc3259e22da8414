/*
 * Tests the diagram outputs of an Aspen Plus backup: raster and XAML images through ExtractPFD,
 * the SVG pair through ExtractSvg, and aspfd XML through Extractaspfd. Most tests copy column.bkp
 * to a temporary file, edit its text (modifiers, routes, sections, a hierarchy) and check how the
 * edit shows in the output. Inked and Ink measure what was drawn as pixels with brightness under
 * 0.9 on a white background. The last test goes below the SDK and subclasses BkpPfdReader to reach
 * the loaded Flowsheet and call its view methods directly.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Metadata_SDK;
using pfslib;
using Xunit;
using SDK = Metadata_SDK.MetadataSDK;

namespace MetadataSDK.Tests
{
    public class BkpDiagramTests
    {
        /// <summary>
        /// The caller owns the returned SDK and disposes of it with using.
        /// </summary>
        private static SDK Load(string model)
        {
            SDK sdk = new SDK();
            sdk.Initialize(model);
            return sdk;
        }

        /// <summary>Pixels that are not white, in the left and in the right half of the image.</summary>
        private static int[] Inked(string png)
        {
            int[] inked = new int[2];
            // x * 2 / Width is 0 for the left half and 1 for the right: with width 500, column 249
            // gives 498/500 = 0 and column 250 gives 1.
            using (Bitmap bitmap = new Bitmap(png))
                for (int x = 0; x < bitmap.Width; x++)
                    for (int y = 0; y < bitmap.Height; y++)
                        if (bitmap.GetPixel(x, y).GetBrightness() < 0.9f)
                            inked[x * 2 / bitmap.Width]++;
            return inked;
        }

        [Fact]
        public void ExtractPfdDrawsTheDiagramAsAnImage()
        {
            // The copy serves only to get a temporary directory to write images into; the model is
            // read from the data folder.
            string dir = Path.GetDirectoryName(Taxonomy.CopyToTemp("column.bkp"));
            using (SDK sdk = Load(Taxonomy.Data("column.bkp")))
            {
                string png = Path.Combine(dir, "pfd.png");
                Assert.True(sdk.ExtractPFD(500, 500, png));
                // The saved bitmap must have exactly the requested 500 x 500 size.
                using (Bitmap bitmap = new Bitmap(png))
                    Assert.Equal(new Size(500, 500), bitmap.Size);
                // The flowsheet is wider than the image: streams and labels fill both halves.
                Assert.All(Inked(png), n => Assert.True(n > 100));

                string jpg = Path.Combine(dir, "pfd.jpg");
                Assert.True(sdk.ExtractPFD(300, 200, jpg));
                // A JPEG file starts with the bytes FF D8, so this checks that the .jpg extension
                // chose the JPEG encoder.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(jpg).Take(2).ToArray());

                // An unsupported extension returns false and leaves no file behind.
                Assert.False(sdk.ExtractPFD(300, 200, Path.Combine(dir, "pfd.doc")));
                Assert.False(File.Exists(Path.Combine(dir, "pfd.doc")));
            }
        }

        [Fact]
        public void ExtractPfdWritesAXamlPageWhoseStylesAreAllDefined()
        {
            // A GUID in the name gives each run its own file.
            string xaml = Path.Combine(Path.GetTempPath(), "pfd-" + System.Guid.NewGuid().ToString("N") + ".xaml");
            using (SDK sdk = Load(Taxonomy.Data("column.bkp")))
                Assert.True(sdk.ExtractPFD(1000, 600, xaml));
            string text = File.ReadAllText(xaml);
            XmlDocument page = new XmlDocument();
            page.LoadXml(text);
            Assert.Equal("Page", page.DocumentElement.Name);
            // Every StaticResource key the page uses must be defined by an x:Key in the page
            // itself, because the page has to stand alone.
            string[] used = Regex.Matches(text, @"StaticResource (\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToArray();
            string[] defined = Regex.Matches(text, "x:Key=\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Contains("Stream", used);
            Assert.Empty(used.Except(defined));
            // Stream routes appear as polyline Points, made of the device points that
            // Vector.GenXaml writes.
            Assert.Contains("Points=\"", text);
        }

        [Fact]
        public void ExtractSvgGivesTheIconsAndTheFullDiagram()
        {
            using (SDK sdk = Load(Taxonomy.Data("column.bkp")))
            {
                string mainSvg, svg;
                Assert.True(sdk.ExtractSvg("pfd.svg", out mainSvg, out svg));
                XmlDocument main = new XmlDocument();
                // The thumbnail must parse as a well-formed XML document whose root is svg.
                main.LoadXml(mainSvg);
                Assert.Equal("svg", main.DocumentElement.Name);
                Assert.Contains("<circle", mainSvg);
                Assert.Contains("<polygon", mainSvg);

                // The second output is an HTML fragment rather than a document; it holds one
                // svgStreamPath per stream, five here, and the stream results with their units.
                Assert.StartsWith("<div id=\"pfdsvg\"", svg);
                Assert.Equal(5, Regex.Matches(svg, "class=\"svgStreamPath\"").Count);
                Assert.Contains("<value name=\"Temperature\" value=\"30.2\" unit=\"C\"/>", svg);
                Assert.Contains("path=\"Streams.S2.Output.STR_MAIN.TEMP.MIXED\"", svg);

                // Numbers in the markup take a decimal point under a culture with a decimal comma too.
                System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // de-DE writes 30.2 as 30,2, so a number formatted with the thread culture would
                // show a comma.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try
                {
                    string germanMain, german;
                    sdk.ExtractSvg("pfd.svg", out germanMain, out german);
                    // Gathers the transform matrices, path data and value attributes, where
                    // numbers appear in the markup, and requires that none of them holds a comma.
                    string[] numbers = Regex.Matches(germanMain + german, "matrix\\([^)]*\\)| d=\"[^\"]*\"|value=\"[^\"]*\"").Cast<Match>().Select(m => m.Value).ToArray();
                    Assert.Contains("value=\"30.2\"", numbers);
                    Assert.Empty(numbers.Where(n => n.Contains(",")));
                }
                finally
                {
                    // Restored in finally, so a failing assert does not leave later code on this
                    // thread under the German culture.
                    System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        private static void CheckAspfd(string aspfd)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(aspfd);
            // The IDs are sorted before the comparison, so the check does not depend on the order
            // in which the aspfd lists them.
            string[] vessels = doc.SelectNodes("//Vessel/@ID").Cast<XmlNode>().Select(n => n.Value).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "BTMS", "C1", "DIST", "FEED", "P1", "T1", "V1" }, vessels);
            string[] streams = doc.SelectNodes("//Streams/Stream/@Name").Cast<XmlNode>().Select(n => n.Value).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "BTMS", "DIST", "FEED", "S2", "S3" }, streams);
        }

        [Fact]
        public void ExtractaspfdFromAPathAndFromAStream()
        {
            string mainSvg, svg, streamSvg;
            using (SDK sdk = Load(Taxonomy.Data("column.bkp")))
            {
                CheckAspfd(sdk.Extractaspfd(1000, 600));
                sdk.ExtractSvg("pfd.svg", out mainSvg, out svg);
            }
            // Stream and text input draw in every format too, before Extractaspfd has loaded the diagram.
            string png = Path.ChangeExtension(Taxonomy.CopyToTemp("column.bkp"), ".png");
            using (SDK sdk = new SDK())
            using (FileStream file = File.OpenRead(Taxonomy.Data("column.bkp")))
            {
                sdk.Initialize(file, "column.bkp");
                Assert.True(sdk.ExtractSvg("pfd.svg", out mainSvg, out streamSvg));
                // Removes every run of 32 lowercase hex digits, the form of a GUID written without
                // dashes, before the SVG read from a path is compared with the SVG read from a
                // stream.
                System.Func<string, string> noIds = s => Regex.Replace(s, "[0-9a-f]{32}", "");
                Assert.Equal(noIds(svg), noIds(streamSvg));
                Assert.True(sdk.ExtractPFD(500, 500, png));
                Assert.All(Inked(png), n => Assert.True(n > 100));
                CheckAspfd(sdk.Extractaspfd(1000, 600));
                // The SDK reads the caller's stream but must leave it open.
                Assert.True(file.CanRead);
            }
            using (SDK sdk = new SDK())
            {
                // The model can also be given as its text together with a file name.
                sdk.Initialize(File.ReadAllText(Taxonomy.Data("column.bkp")), "column.bkp", null);
                Assert.True(sdk.ExtractPFD(500, 500, png));
            }
            // A stream after a path draws the stream.
            using (SDK sdk = Load(Taxonomy.Data("column.bkp")))
            using (MemoryStream file = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(Taxonomy.Data("column.bkp")).Replace("BTMS", "BOTTOM"))))
            {
                // Initializing again with a stream in which BTMS is renamed BOTTOM must replace
                // the diagram that was loaded from the path, or BOTTOM would be missing.
                sdk.Initialize(file, "column.bkp");
                Assert.Contains("ID=\"BOTTOM\"", sdk.Extractaspfd(1000, 600));
            }
        }

        [Fact]
        public void ABackupWithoutGraphicsDrawsNothing()
        {
            string model = Taxonomy.CopyToTemp("column.bkp");
            string text = File.ReadAllText(model);
            // Cutting from PFSVData up to the template marker removes the graphics section; the
            // metadata still lists the three unit operations.
            int start = text.IndexOf("PFSVData"), end = text.IndexOf("$_START_TEMPLATE_Model");
            File.WriteAllText(model, text.Remove(start, end - start));
            using (SDK sdk = Load(model))
            {
                Assert.Equal(new[] { "C1", "P1", "V1" }, new Taxonomy(sdk.ExtractData()).Field("unit-operation-id"));
                // Without graphics, each diagram output is empty: ExtractPFD gives false, and the
                // aspfd and the full SVG are empty strings.
                Assert.False(sdk.ExtractPFD(400, 300, Path.ChangeExtension(model, ".png")));
                Assert.Equal("", sdk.Extractaspfd(400, 300));
                string mainSvg, svg;
                sdk.ExtractSvg("x.svg", out mainSvg, out svg);
                Assert.Equal("", svg);
            }
        }

        [Fact]
        public void RotationsAndMirrorsReachTheIcons()
        {
            // P1 turned (modifier 3), V1 mirrored (modifier 1), BTMS leaving downwards.
            string model = Taxonomy.CopyToTemp("column.bkp");
            string text = File.ReadAllText(model);
            int p1 = text.IndexOf("ID: P1"), v1 = text.IndexOf("ID: V1");
            // Each replacement is limited to the first Modifier 0 after that block's ID, so only
            // that block changes.
            text = text.Substring(0, p1) + new Regex("Modifier 0").Replace(text.Substring(p1), "Modifier 3", 1);
            text = text.Substring(0, v1) + new Regex("Modifier 0").Replace(text.Substring(v1), "Modifier 1", 1);
            // This edit of a route point is the change that the assertion below expects to turn
            // the BTMS icon to 90 degrees.
            File.WriteAllText(model, text.Replace("x 0 8 -0.6 0", "x 0 8 -2 0"));
            using (SDK sdk = Load(model))
            {
                XmlDocument aspfd = new XmlDocument();
                aspfd.LoadXml(sdk.Extractaspfd(600, 400));
                System.Func<string, XmlElement> icon = id => (XmlElement)aspfd.SelectSingleNode("//Vessel[@ID='" + id + "']/Icon");
                Assert.Equal("270", icon("P1").GetAttribute("Angle"));
                Assert.Equal("0", icon("V1").GetAttribute("Angle"));
                // A mirror shows as a negative ScaleX while the angle stays at 0.
                Assert.StartsWith("-", icon("V1").GetAttribute("ScaleX"));
                Assert.Equal("0", icon("FEED").GetAttribute("Angle"));
                Assert.Equal("90", icon("BTMS").GetAttribute("Angle"));
                Assert.Equal("0", icon("DIST").GetAttribute("Angle"));
            }
        }

        [Fact]
        public void ARouteThatNeedsARerouteGetsCornersForEveryDiagonal()
        {
            string model = Taxonomy.CopyToTemp("column.bkp");
            string text = File.ReadAllText(model);
            int s2 = text.IndexOf("ID: S2");
            // The NeedReroute line is added only after the first Flag 0 line that follows S2's ID.
            text = text.Substring(0, s2) + new Regex("Flag 0\r\n").Replace(text.Substring(s2), "Flag 0\r\nNeedReroute\r\n", 1);
            // The two added points each differ from their neighbours in both x and y, so every
            // step of that stretch of the S2 route is diagonal.
            File.WriteAllText(model, text.Replace("x 0 2.3 0 0\r\nx 0 3.7 0 0", "x 0 2.3 0 0\r\nx 0 2.8 0.5 0\r\nx 0 3.2 1 0\r\nx 0 3.7 0 0"));
            using (SDK sdk = Load(model))
            {
                XmlDocument aspfd = new XmlDocument();
                aspfd.LoadXml(sdk.Extractaspfd(1000, 600));
                // Points reads "x,y x,y ...", so trimming, splitting on spaces and then on commas
                // gives one pair of ints per point.
                int[][] points = aspfd.SelectSingleNode("//Stream[@Name='S2']/Polyline/@Points").Value.Trim().Split(' ')
                    .Select(p => p.Split(',').Select(int.Parse).ToArray()).ToArray();
                Assert.Equal(7, points.Length);
                // Each segment must be horizontal or vertical, so neighbouring points share either
                // x or y.
                for (int i = 1; i < points.Length; i++)
                    Assert.True(points[i][0] == points[i - 1][0] || points[i][1] == points[i - 1][1], "diagonal at point " + i);
            }
        }

        [Fact]
        public void AHierarchyIsDrawnFromItsOwnGraphics()
        {
            // H1's section comes after the main one's, so it starts a FLOWSHEET element of its own.
            string model = Taxonomy.CopyToTemp("column.bkp");
            // Adds a FLOWSHEET H1 holding one pump block M1 to the tree text, and after ENDAX a
            // #HIERPFSVDATA section for H1 that places M1.
            string text = File.ReadAllText(model)
                .Replace("GRAPHICS_BACKUP", "? FLOWSHEET H1 ?\r\n\\ BLOCK BLKID = M1 BLKTYPE = PUMP IN = \"S9 F(IN)\" OUT = \"S10 P(OUT)\" \\\r\nGRAPHICS_BACKUP")
                .Replace("ENDAX\r\n", "ENDAX\r\n#HIERPFSVDATA\r\nH1\r\n# of PFS Objects = 1\r\nBLOCK\r\nID: M1\r\nVersion: 2\r\nICON: \"ICON1\"\r\n"
                    + "Flag 0\r\nSection GENERAL\r\nAt 1 1\r\nLabel At 0 -0.9\r\nScale 1 Modifier 0\r\n");
            File.WriteAllText(model, text);
            using (SDK sdk = Load(model))
            {
                XmlDocument aspfd = new XmlDocument();
                aspfd.LoadXml(sdk.Extractaspfd(600, 400));
                // M1 must appear under the sub-flowsheet and not among the main flowsheet's
                // vessels.
                XmlNode sub = aspfd.SelectSingleNode("/Root/FlowSheet/Subflowsheets/*");
                Assert.Equal(new[] { "M1" }, sub.SelectNodes(".//Vessel/@ID").Cast<XmlNode>().Select(n => n.Value).ToArray());
                Assert.Null(aspfd.SelectSingleNode("/Root/FlowSheet/Vessels/Vessel[@ID='M1']"));
                string mainSvg, svg;
                sdk.ExtractSvg("x.svg", out mainSvg, out svg);
                // The full SVG gives the hierarchy a group of its own, pathH1.
                Assert.Contains("<g id=\"pathH1\"", svg);
            }
        }

        /// <summary>Reaches the loaded flowsheet, to call pfslib's view methods on it.</summary>
        private class ViewReader : BkpPfdReader
        {
            public ViewReader(ACEScanner scanner) : base(scanner) { }
            /// <summary>
            /// Exposes the protected flowsheet so the test can call Resize, Scroll, ShowComposition
            /// and ViewSection on it.
            /// </summary>
            public Flowsheet Sheet { get { return m_flowsheet; } }
        }

        /// <summary>The first inked pixel, column by column, and the count of inked pixels.</summary>
        private static int[] Ink(Flowsheet sheet)
        {
            int[] ink = { -1, 0 };
            using (Bitmap bitmap = new Bitmap(600, 300))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    sheet.Draw(g);
                }
                for (int x = 0; x < bitmap.Width; x++)
                    for (int y = 0; y < bitmap.Height; y++)
                        if (bitmap.GetPixel(x, y).GetBrightness() < 0.9f)
                        {
                            // The scan runs column by column, so the first hit is the leftmost
                            // inked column; ink[0] stays -1 when nothing is drawn.
                            if (ink[0] < 0)
                                ink[0] = x;
                            ink[1]++;
                        }
            }
            return ink;
        }

        [Fact]
        public void ViewCallsRedrawTheLoadedFlowsheet()
        {
            // C1 in a section of its own.
            string model = Taxonomy.CopyToTemp("column.bkp");
            string text = File.ReadAllText(model);
            int c1 = text.IndexOf("ID: C1");
            // Only C1's first Section GENERAL becomes Section COLUMN, which gives the flowsheet a
            // second section to switch to.
            File.WriteAllText(model, text.Substring(0, c1) + new Regex("Section GENERAL").Replace(text.Substring(c1), "Section COLUMN", 1));
            BkpScanner scanner = new BkpScanner();
            XmlDocument tree = scanner.Initialization(model);
            ViewReader reader = new ViewReader(scanner);
            // png is not svg, so Load takes the XAML icon library.
            reader.Open(model, tree, "png");
            Flowsheet sheet = reader.Sheet;

            // Sized to 600 x 300 with the raster flag, as SaveImage does, to match the bitmap that
            // Ink draws on.
            sheet.Resize(600, 300, true);
            int[] all = Ink(sheet);
            sheet.Scroll(40, 0);
            // Scrolling by 40 must shift the leftmost inked column by exactly 40 pixels.
            Assert.Equal(all[0] + 40, Ink(sheet)[0]);
            sheet.Scroll(-40, 0);
            sheet.ShowComposition(true);
            // After scrolling back and turning on the composition display, both the first inked
            // column and the ink count must equal the first drawing.
            Assert.Equal(all, Ink(sheet));

            sheet.ViewSection(1);
            // Viewing section 1 draws fewer pixels than the whole flowsheet, and section 0 brings
            // back the full drawing.
            Assert.True(Ink(sheet)[1] < all[1]);
            sheet.ViewSection(0);
            Assert.Equal(all, Ink(sheet));
        }
    }
}
