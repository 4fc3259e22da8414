/*
 * STAND-IN for the HYSYS program ExtractFromHysys.exe, which cannot run here.
 * Usage: ExtractFromHysys.exe <inputFile> <outputFile>. The input file's second line is the case
 * path (its first line, the caller's key, is neither checked nor needed here). The case is the
 * simulator's XML export; the program writes its extraction document to the output file:
 * ExtractedHysysData holding File and the export's HysysPFD, DataTables, CaseDescription,
 * Components, FluidPackages, OilManager, ReactionManager, Streams, Blocks, FlowSheets and
 * TabbedSummaryGridTemplateCol. A case that is no such export gives File AdbStatus="Failed".
 */
using System;
using System.IO;
using System.Xml;

namespace ExtractFromHysys
{
    public static class Program
    {
        private static readonly string[] Sections = { "HysysPFD", "DataTables", "CaseDescription", "Components", "FluidPackages",
            "OilManager", "ReactionManager", "Streams", "Blocks", "FlowSheets", "TabbedSummaryGridTemplateCol" };

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ExtractFromHysys.exe inputFile outputFile");
                return 2;
            }
            string casePath = File.ReadAllLines(args[0])[1];
            XmlDocument export = new XmlDocument();
            bool ok;
            try
            {
                export.Load(casePath);
                ok = export.DocumentElement.SelectSingleNode("HysysPFD") != null;
            }
            catch (XmlException)
            {
                ok = false;
            }
            using (XmlWriter writer = XmlWriter.Create(args[1]))
            {
                writer.WriteStartElement("ExtractedHysysData");
                writer.WriteStartElement("File");
                writer.WriteAttributeString("Name", casePath);
                writer.WriteAttributeString("AdbStatus", ok ? "Succeeded" : "Failed");
                writer.WriteEndElement();
                if (ok)
                    foreach (string name in Sections)
                    {
                        XmlNode section = export.DocumentElement.SelectSingleNode(name);
                        if (section != null)
                            section.WriteTo(writer);
                    }
                writer.WriteEndElement();
            }
            return ok ? 0 : 1;
        }
    }
}
