/*
 * STAND-IN for the HYSYS simulator's automation class, which cannot run here. A case file is taken
 * to be the simulator's XML export of the case: a root element holding CaseDefinition and HysysPFD
 * (and, for the extraction route, the sections that ExtractFromHysys.exe writes out). GetXml hands
 * that document back; a file that is no such export, e.g. a binary case, gives false. HysysRoot is
 * the folder named by the environment variable HYSYS_ROOT (the folder that holds
 * ExtractFromHysys.exe), with a trailing separator; empty when the variable is unset.
 */
using System;
using System.IO;
using System.Xml;

namespace HysysPfdExtractor
{
    public class PfdFromFileExtractor : IDisposable
    {
        private bool _disposed;

        public PfdFromFileExtractor(bool visible, int timeout)
        {
        }

        public static string HysysRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("HYSYS_ROOT");
                if (string.IsNullOrEmpty(root))
                    return string.Empty;
                return root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>The case's XML export, when the file is one.</summary>
        public bool GetXml(string casePath, out string xml)
        {
            if (_disposed)
                throw new ObjectDisposedException("PfdFromFileExtractor");
            xml = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(casePath);
                if (doc.DocumentElement.SelectSingleNode("CaseDefinition") == null || doc.DocumentElement.SelectSingleNode("HysysPFD") == null)
                    return false;
                xml = File.ReadAllText(casePath);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>An export has no older build to convert: the save succeeds when the case is there.</summary>
        public bool Save(string path)
        {
            if (_disposed)
                throw new ObjectDisposedException("PfdFromFileExtractor");
            return File.Exists(path);
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
