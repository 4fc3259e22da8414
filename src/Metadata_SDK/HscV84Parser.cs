/*
 * Builds a CaseDefinition XML document from a HYSYS case file by running ExtractFromHysys.exe and
 * filtering its output. Open does nothing once isParsed is set. Files whose version number is
 * below 8615 go through SaveAndExtractAgain, which re-saves a temporary copy with the shared
 * HysysExtractor and then calls Extract on it; other files go to Extract directly. Extract copies
 * chosen sections into the result, keeps HysysPFD in hysyspfd and the template section in
 * _fileTemplates, and converts DataTables through ProcessDataTables. ProcessDataTables reads
 * hysyspfd, so flowsheet owners are found only if HysysPFD came earlier in the tool's output.
 */
using HysysPfdExtractor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Metadata_SDK
{
    /// <summary>
    /// Handle file version 8.4 and later.
    /// </summary>
    public class HscV84Parser : HscParser
    {
        #region --- Initialization ---
        /// <summary>
        /// Open File and return the reference node of xml document after extracting
        /// </summary>
        /// <param name="xmldoc"></param>
        /// <param name="filename"></param>
        public override void Open(XmlDocument xmldoc, string filename)
        {
            if (isParsed)
            {
                return;
            }
            bool success = false;

            // GetVersionNumber returns 0 for a missing file, so such a file also takes the re-save
            // path.
            if (GetVersionNumber(filename) < 8615)
            {
                success = SaveAndExtractAgain(xmldoc, filename, false);
            }
            else
            {
                success = Extract(xmldoc, filename, false);
            }

            // A false result from either path, such as from malformed output, is turned into
            // HysysCrashException.
            if (!success)
            {
                throw new HysysCrashException("Using ExtractFromHysys.exe Get Xml Content Failed.");
            }
        }

        /// <summary>
        /// Determine the ExtractFromHysys.exe exist or not.
        /// </summary>
        public static bool IsExtractFromHysys
        {
            get
            {
                // The exe name is appended without Path.Combine, so HysysRoot must already end
                // with a directory separator.
                string exe = PfdFromFileExtractor.HysysRoot + "ExtractFromHysys.exe";

                return File.Exists(exe);
            }
        }

        /// <summary>
        /// extractAgain is true only when filename is an already re-saved copy. It is passed on to
        /// SaveAndExtractAgain, which then saves without extracting, so a second failure ends in an
        /// exception rather than another round.
        /// </summary>
        private bool Extract(XmlDocument xmldoc, string filename, bool extractAgain)
        {
            ProcessStartInfo info = new ProcessStartInfo(PfdFromFileExtractor.HysysRoot + "ExtractFromHysys.exe");
            info.CreateNoWindow = true;

            // The tool gets two paths: an input file holding the day's key on its first line and
            // the case path on its second, and an output file it writes. Both temp files are
            // removed in the finally block.
            string outputFile = Path.GetTempFileName();
            var fileInputPath = Path.GetTempFileName();
            File.WriteAllText(fileInputPath, GenerateKey() + Environment.NewLine + filename);
            info.Arguments = "\"" + fileInputPath + "\" \"" + outputFile + "\"";

            try
            {
                using (var process = Process.Start(info))
                {
                    // On timeout the process is killed. The HysysCrashException is not caught by
                    // the XmlException handler, so it reaches the caller after the temp files are
                    // deleted.
                    if (!process.WaitForExit(MetadataSDK.HysysExecuteTimeOut))
                    {
                        process.Kill();
                        throw new HysysCrashException("Hysys XML generation timed out.");
                    }
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("<CaseDefinition>");
                using (StreamReader sr = new StreamReader(outputFile))
                {
                    // An empty output file is treated as a failed extraction and sends the case
                    // through the re-save path.
                    if (sr.BaseStream.Length < 1)
                    {
                        return SaveAndExtractAgain(xmldoc, filename, extractAgain);
                    }

                    XmlTextReader xml = new XmlTextReader(sr);
                    xml.WhitespaceHandling = WhitespaceHandling.None;
                    // Each branch either calls Read or consumes a whole element with ReadOuterXml
                    // (also inside ProcessDataTables). This moves the reader forward so the loop
                    // reaches EOF.
                    while (!xml.EOF)
                    {
                        if (xml.NodeType != XmlNodeType.Element)
                        {
                            xml.Read();
                            continue;
                        }

                        switch (xml.Name)
                        {
                            case "DataTables":
                                sb.Append(ProcessDataTables(xml));
                                break;
                            case "ExtractedHysysData":
                            case "File":
                                // An AdbStatus of Failed, compared ignoring case, triggers the
                                // re-save fallback. Otherwise Read steps into the element so its
                                // child sections are visited.
                                if ("Failed".Equals(xml.GetAttribute("AdbStatus"), StringComparison.OrdinalIgnoreCase))
                                {
                                    return SaveAndExtractAgain(xmldoc, filename, extractAgain);
                                }
                                xml.Read();
                                break;
                            case "HysysPFD":
                                hysyspfd.LoadXml(xml.ReadOuterXml());
                                break;
                            case "CaseDescription":
                            case "Components":
                            case "FluidPackages":
                            case "OilManager":
                            case "ReactionManager":
                            case "Streams":
                            case "Blocks":
                            case "FlowSheets":
                                // These sections are copied verbatim into CaseDefinition, in the
                                // order the tool wrote them.
                                sb.Append(xml.ReadOuterXml());
                                break;
                            case "TabbedSummaryGridTemplateCol":
                                _fileTemplates = xml.ReadOuterXml();
                                break;
                            default:
                                xml.Read();
                                break;
                        }
                    }
                    sb.Append("</CaseDefinition>");
                    // isParsed is set only after the assembled document loads, so a failure before
                    // this point leaves Open free to run again.
                    xmldoc.LoadXml(sb.ToString());
                    isParsed = true;
                }
            }
            catch (XmlException)
            {
                // Malformed tool output makes Extract return false, which Open reports as
                // HysysCrashException.
                return false;
            }
            finally
            {
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }
                if (File.Exists(fileInputPath))
                {
                    File.Delete(fileInputPath);
                }
            }

            return true;
        }

        /// <summary>
        /// Maps each data table name to its owning flowsheet, taken from DataTable elements and
        /// from Block elements whose Model is ProcessDataTableObject in hysyspfd. A parent of
        /// HysysPFD gives "Main", and a FlowSheet parent gives that flowsheet's first descendant
        /// name element. For duplicate names the first entry wins. The DataTables element is then
        /// rebuilt as a MODELTABLES string.
        /// </summary>
        private string ProcessDataTables(XmlTextReader xml)
        {

            //record xml element and its belonging folder.
            Dictionary<string, string> tableselement = new Dictionary<string, string>();
            XmlDocument tabledoc = new XmlDocument();

            //case 1.  Main:    dataTable<HysysPFD>
            XmlNodeList tableslist = hysyspfd.GetElementsByTagName("DataTable");
            if (tableslist != null && tableslist.Count > 0)
            {
                foreach (XmlElement table in tableslist)
                {
                    var tagname = table != null && table.ParentNode != null ? table.ParentNode.Name : string.Empty;
                    if (tagname == "HysysPFD")
                    {
                        XmlNodeList node = table.GetElementsByTagName("name");
                        if (node != null && node.Count > 0 && !tableselement.ContainsKey(node[0].InnerText))
                        {
                            tableselement.Add(node[0].InnerText, "Main");
                        }

                    }
                    else if (tagname == "FlowSheet")
                    {
                        XmlNodeList fsnode = (table.ParentNode as XmlElement).GetElementsByTagName("name");
                        XmlNodeList node = table.GetElementsByTagName("name");
                        if (fsnode != null && fsnode.Count > 0 && node != null && node.Count > 0 && !tableselement.ContainsKey(node[0].InnerText))
                        {
                            tableselement.Add(node[0].InnerText, fsnode[0].InnerText);
                        }
                    }

                }
            }

            //case 2: Block<HysysPFD>
            XmlNodeList blocklist = hysyspfd.GetElementsByTagName("Block");
            if (blocklist != null && blocklist.Count > 0)
            {
                foreach (XmlElement block in blocklist)
                {
                    var model = block.GetElementsByTagName("Model");
                    var modelname = model != null && model.Count > 0 ? model[0].InnerText : string.Empty;
                    if (modelname == "ProcessDataTableObject")
                    {
                        var tagname = block != null && block.ParentNode != null ? block.ParentNode.Name : string.Empty;
                        if (tagname == "HysysPFD")
                        {
                            XmlNodeList node = block.GetElementsByTagName("name");
                            if (node != null && node.Count > 0 && !tableselement.ContainsKey(node[0].InnerText))
                            {
                                tableselement.Add(node[0].InnerText, "Main");
                            }

                        }
                        else if (tagname == "FlowSheet")
                        {
                            XmlNodeList fsnode = (block.ParentNode as XmlElement).GetElementsByTagName("name");
                            XmlNodeList node = block.GetElementsByTagName("name");
                            if (fsnode != null && fsnode.Count > 0 && node != null && node.Count > 0 && !tableselement.ContainsKey(node[0].InnerText))
                            {
                                tableselement.Add(node[0].InnerText, fsnode[0].InnerText);
                            }
                        }
                    }
                }
            }

            //data tables xml
            tabledoc.LoadXml(xml.ReadOuterXml());
            XmlNodeList tablelist = tabledoc.GetElementsByTagName("DataTable");
            if (tablelist == null)
            {
                return string.Empty;
            }

            //create model tables
            XmlDocument doc = new XmlDocument();
            XmlElement tables = doc.CreateElement("MODELTABLES");

            // Lookups use the table's name attribute, while the map keys come from name element
            // text, so a table is placed in a flowsheet only when the two agree; otherwise it
            // defaults to Main.
            foreach (XmlElement table in tablelist)
            {
                XmlElement atable = doc.CreateElement("Table");
                XmlAttribute nameAttr = table.Attributes["name"];
                string tableName = nameAttr != null ? nameAttr.Value : string.Empty;
                atable.SetAttribute("Name", tableName);
                string mainorflowsheet = tableselement.ContainsKey(tableName) ? tableselement[tableName] : "Main";
                atable.SetAttribute("Flowsheet", mainorflowsheet);
                // HasValues is always True, whatever rows the table holds.
                atable.SetAttribute("HasValues", "True");

                //get target rows.
                var targetRows = table.GetElementsByTagName("Row");
                if (targetRows == null)
                {
                    continue;
                }

                XmlElement rows = doc.CreateElement("Rows");
                // Each row takes its value and units attributes plus the first Object, Moniker and
                // Variable descendants, with empty strings for anything missing. For example, a
                // Row with value 12, units kPa and a Variable of Pressure becomes Value="12"
                // Unit="kPa" Object="" Path="" Name="Pressure".
                foreach (XmlElement trow in targetRows)
                {
                    XmlElement prow = doc.CreateElement("Row");
                    XmlAttribute valueAttr = trow.Attributes["value"];
                    string rowValue = valueAttr != null ? valueAttr.Value : string.Empty;
                    prow.SetAttribute("Value", rowValue);
                    XmlAttribute unitsAttr = trow.Attributes["units"];
                    string rowUnit = unitsAttr != null ? unitsAttr.Value : string.Empty;
                    prow.SetAttribute("Unit", rowUnit);
                    XmlNodeList itemlist = trow.GetElementsByTagName("Object");
                    if (itemlist != null && itemlist.Count > 0)
                    {
                        string rowObject = itemlist[0].InnerText;
                        prow.SetAttribute("Object", rowObject);
                    }
                    else
                    {
                        prow.SetAttribute("Object", "");
                    }

                    XmlNodeList pathlist = trow.GetElementsByTagName("Moniker");
                    if (pathlist != null && pathlist.Count > 0)
                    {
                        string rowPath = pathlist[0].InnerText;
                        prow.SetAttribute("Path", rowPath);
                    }
                    else
                    {
                        prow.SetAttribute("Path", "");
                    }

                    XmlNodeList variablelist = trow.GetElementsByTagName("Variable");
                    if (variablelist != null && variablelist.Count > 0)
                    {
                        string rowName = variablelist[0].InnerText;
                        prow.SetAttribute("Name", rowName);
                    }
                    else
                    {
                        prow.SetAttribute("Name", "");
                    }

                    rows.AppendChild(prow);
                }

                atable.AppendChild(rows);
                tables.AppendChild(atable);
            }

            doc.AppendChild(tables);
            // The returned markup is added to the CaseDefinition builder as a sibling of the
            // copied sections.
            return doc.OuterXml;
        }
        #endregion

        #region --- Parse stream and local file ---

        /// <summary>
        /// Reads four bytes at byte offset 22 as a little-endian Int32. FileShare.Read lets other
        /// readers keep the file open. A file shorter than 26 bytes makes ReadInt32 throw
        /// EndOfStreamException.
        /// </summary>
        private int GetVersionNumber(string fileName)
        {
            if (File.Exists(fileName))
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    BinaryReader reader = new BinaryReader(fs);
                    fs.Position = 22;
                    return reader.ReadInt32();
                }
            }
            return 0;
        }

        /// <summary>
        /// Save the HYSYS file into a lower build version with extracting content again.
        /// </summary>
        /// <param name="xmldoc"></param>
        /// <param name="filename"></param>
        /// <param name="extractAgain"></param>
        private bool SaveAndExtractAgain(XmlDocument xmldoc, string filename, bool extractAgain)
        {
            bool success = false;

            bool waiting = true;
            // The timer callback reads waiting and isParsed, and waiting is cleared in finally, so
            // a late firing after the work ends does nothing.
            Timer timer = null;
            Exception latestEx = null;
            int version = GetVersionNumber(filename);

            string tempfolder = Path.Combine(Path.GetTempPath(), DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture));
            if (!Directory.Exists(tempfolder))
            {
                Directory.CreateDirectory(tempfolder);
            }
            string tempfilePath = Path.Combine(tempfolder, Path.GetFileName(filename));
            // Overwrite is allowed because the tick-based folder may already exist if
            // Directory.Exists found it.
            File.Copy(filename, tempfilePath, true);
            try
            {
                TimerCallback TimerEvent = (o) => { if (!isParsed) { if (waiting) { SingletonsDeco.GetInstance().ResetHysys(); } } };
                timer = new Timer(TimerEvent, null, MetadataSDK.HysysExecuteTimeOut, System.Threading.Timeout.Infinite);

                HysysPfdExtractor.PfdFromFileExtractor hysysExtractor = SingletonsDeco.GetInstance().HysysExtractor;
                if (hysysExtractor.Save(tempfilePath))
                {
                    if (!extractAgain)
                    {
                        success = Extract(xmldoc, tempfilePath, true);
                        // The BuildNumber node is only rewritten when the original's number was
                        // read. Otherwise the extracted document keeps the copy's own build.
                        if (success && version > 0)
                        {
                            // Set the build to the true original version
                            XmlNode node = xmldoc.SelectSingleNode("/CaseDefinition/CaseDescription/BuildNumber");
                            node.InnerText = version.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // if exception is register in thread, we must re-throw it here.
                latestEx = ex;
            }
            finally
            {
                waiting = false;

                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }

            // If nothing was parsed, Hysys is reset and the folder removed before throwing. This
            // always happens when extractAgain is true, since that call saves without extracting.
            if (!isParsed)
            {
                SingletonsDeco.GetInstance().ResetHysys();
                DeleteTempFolder(tempfolder);

                throw new HysysCrashException("Save Hysys File to new version failed.", latestEx);
            }
            DeleteTempFolder(tempfolder);

            return success;
        }

        /// <summary>
        /// Deletion errors, such as files still locked, are ignored so cleanup never hides the main
        /// result or exception.
        /// </summary>
        private static void DeleteTempFolder(string tmpFolder)
        {
            try
            {
                if (Directory.Exists(tmpFolder))
                {
                    Directory.Delete(tmpFolder, true);
                }
            }
            catch
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Hashes a fixed prefix plus today's invariant short date (MM/dd/yyyy) with SHA-1 and
        /// writes each hash byte as a decimal number separated by single spaces. For example, bytes
        /// 7, 200 and 15 become "7 200 15", so the key changes every day.
        /// </summary>
        private string GenerateKey()
        {
            string code = "SHARED_KEY_PLACEHOLDER" + DateTime.Now.ToString("d", CultureInfo.InvariantCulture);
            byte[] data = Encoding.UTF8.GetBytes(code);
            SHA1 sha1 = SHA1.Create();
            byte[] keybuf = sha1.ComputeHash(data);

            string key = "";
            foreach (byte b in keybuf)
            {
                key += b.ToString(CultureInfo.InvariantCulture);
                key += " ";
            }
            return key.TrimEnd(new char[] { ' ' });
        }
        #endregion
    }
}
