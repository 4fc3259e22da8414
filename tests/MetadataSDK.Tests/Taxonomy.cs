/*
 * Parses a taxonomy XML string once into a document with three XPath prefixes bound, then answers
 * queries against it; the static helpers find model files in the Data folder beside the test
 * binaries and copy one into a fresh temporary folder. The assembly attribute makes xUnit run
 * tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetadataSDK.Tests
{
    /// <summary>Reads the filled taxonomy that ExtractData returns, and finds the test models.</summary>
    internal class Taxonomy
    {
        public const string Pipeline = "urn://www.belnelia.com/xml/ace/search/pipeline";
        public const string Output = "urn://www.belnelia.com/xml/ace/taxonomy/output";
        public readonly XmlDocument Doc = new XmlDocument();
        public readonly XmlNamespaceManager Ns;

        public Taxonomy(string xml)
        {
            Doc.LoadXml(xml);
            Ns = new XmlNamespaceManager(Doc.NameTable);
            // XPath queries need these prefixes, since an unprefixed name matches only elements in
            // no namespace.
            Ns.AddNamespace("x", Pipeline);
            Ns.AddNamespace("taxon", Output);
            Ns.AddNamespace("dcterms", "http://purl.org/dc/terms/");
        }

        /// <summary>The values of a doc-attributes field, sorted.</summary>
        public string[] Field(string name)
        {
            // Matches that element name under any doc-attributes element in the document, so a
            // field found nowhere gives an empty array.
            return Doc.SelectNodes("//taxon:doc-attributes/taxon:" + name, Ns).Cast<XmlNode>().Select(n => n.InnerText.Trim()).OrderBy(s => s).ToArray();
        }

        public string Text(string xpath)
        {
            XmlNode node = Doc.SelectSingleNode(xpath, Ns);
            // A missing node gives null, while an empty one gives an empty string.
            return node == null ? null : node.InnerText.Trim();
        }

        public static string Data(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
        }

        /// <summary>Copies a test model into a new folder, under another name when given.</summary>
        public static string CopyToTemp(string name, string newName = null)
        {
            // A GUID folder per call keeps repeated copies of one model apart.
            string dir = Path.Combine(Path.GetTempPath(), "mdsdk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, newName ?? name);
            File.Copy(Data(name), path);
            return path;
        }
    }
}
