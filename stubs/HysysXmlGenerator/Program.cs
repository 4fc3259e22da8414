/*
 * STAND-IN for the HYSYS program HysysXmlGenerator.exe, which cannot run here.
 * Usage: HysysXmlGenerator.exe "a.hsc&b.hsc&...". Each case is the simulator's XML export; for each
 * X.hsc it writes X.xml beside it, in the shape that MetadataSDK reads as content:
 * <Root><Metadata>CaseDefinition</Metadata><PFD>HysysPFD</PFD></Root>. A case that is no such
 * export gets no X.xml, and the exit code counts those cases.
 */
using System;
using System.IO;
using System.Xml;

namespace HysysXmlGenerator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: HysysXmlGenerator.exe \"case1&case2&...\"");
                return -1;
            }
            int failed = 0;
            foreach (string casePath in args[0].Split('&'))
            {
                try
                {
                    XmlDocument export = new XmlDocument();
                    export.Load(casePath);
                    XmlNode caseDefinition = export.DocumentElement.SelectSingleNode("CaseDefinition");
                    XmlNode pfd = export.DocumentElement.SelectSingleNode("HysysPFD");
                    if (caseDefinition == null || pfd == null)
                        throw new XmlException("not a case export: " + casePath);
                    using (XmlWriter writer = XmlWriter.Create(Path.ChangeExtension(casePath, ".xml")))
                    {
                        writer.WriteStartElement("Root");
                        writer.WriteStartElement("Metadata");
                        caseDefinition.WriteTo(writer);
                        writer.WriteEndElement();
                        writer.WriteStartElement("PFD");
                        pfd.WriteTo(writer);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                }
                catch (XmlException e)
                {
                    Console.Error.WriteLine(e.Message);
                    failed++;
                }
            }
            return failed;
        }
    }
}
