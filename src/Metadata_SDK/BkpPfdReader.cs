using System;
using System.IO;
using System.Xml;
using pfslib;

namespace Metadata_SDK
{
    /// <summary>
    /// Reads the process flow diagram of an Aspen Plus backup: the blocks and model tables from the
    /// parsed tree, their placement and the stream routes from the file's graphics section, and the
    /// stream results. The diagram is loaded once for each icon library (SVG or XAML).
    /// </summary>
    public class BkpPfdReader : PfdReader
    {
        protected bool bSvgIcons;

        public BkpPfdReader(ACEScanner scanner)
        {
            this._scanner = scanner;
        }

        public override void Reset()
        {
            if (m_flowsheet != null)
            {
                m_flowsheet.Clear();
                m_flowsheet = null;
            }
            bNoGraphics = false;
        }

        public override void Open(System.IO.Stream file, XmlDocument xmldoc)
        {
            Open(file, xmldoc, "xaml");
        }

        /// <summary>Reads the caller's stream from its start and leaves it open.</summary>
        public override void Open(System.IO.Stream file, XmlDocument xmldoc, string filetype)
        {
            Load(() =>
            {
                MemoryStream copy = new MemoryStream();
                file.Position = 0;
                file.CopyTo(copy);
                return copy.ToArray();
            }, xmldoc, filetype);
        }

        public override void Open(string filename, XmlDocument xmldoc)
        {
            Open(filename, xmldoc, "xaml");
        }

        public override void Open(string filename, XmlDocument xmldoc, string filetype)
        {
            Load(() => File.ReadAllBytes(filename), xmldoc, filetype);
        }

        /// <summary>Reads the model's text only when the diagram is not loaded yet with the same icons.</summary>
        private void Load(Func<byte[]> read, XmlDocument xmldoc, string filetype)
        {
            bool svg = string.Equals(filetype, "svg", StringComparison.OrdinalIgnoreCase);
            if (m_flowsheet != null && svg == bSvgIcons)
                return;
            byte[] data = read();
            bSvgIcons = svg;
            m_flowsheet = new Flowsheet();
            using (System.IO.Stream icons = typeof(BkpPfdReader).Assembly.GetManifestResourceStream(svg ? "MetadataSDK.AspenPlus-Svg.xml" : "MetadataSDK.AspenPlus-Xaml.xml"))
            {
                m_flowsheet.IconLib.ClearModel();
                m_flowsheet.IconLib.LoadStream(icons);
            }

            // Blocks get their model names here, before the graphics place them and pick their icons.
            m_flowsheet.ExtractBlocks(xmldoc, null);
            m_flowsheet.ExtractModelTables(xmldoc);
            using (PfsStreamReader sr = new PfsStreamReader(new MemoryStream(data)))
            {
                bNoGraphics = !m_flowsheet.ScanBkp(sr, 0, "Main");
                if (!bNoGraphics)
                    m_flowsheet.LoadBkp(sr, xmldoc);
            }
            m_flowsheet.ExtractResults(xmldoc);

            // Hierarchy blocks: every flowsheet of the tree but GLOBAL that has its own graphics.
            foreach (XmlNode node in xmldoc.SelectNodes("/Root/FLOWSHEET/*[name() != 'GLOBAL']"))
            {
                string name = node.Attributes["Name"] != null ? node.Attributes["Name"].Value : node.Name;
                Flowsheet sheet = new Flowsheet();
                sheet.FullHierarchalName = name;
                sheet.ExtractBlocks(xmldoc, name);
                sheet.ExtractModelTables(xmldoc);
                using (PfsStreamReader sr = new PfsStreamReader(new MemoryStream(data)))
                {
                    if (!sheet.ScanBkp(sr, 0, name))
                        continue;
                    sheet.LoadBkp(sr, xmldoc);
                }
                sheet.ExtractResults(xmldoc);
                m_flowsheet.AddSheet(sheet, name);
            }

            m_flowsheet.CalcResult(0);
            m_flowsheet.CalcResult1();
            m_flowsheet.CalcResult2(0);
            m_flowsheet.ConnectPorts();
        }
    }

    /// <summary>
    /// The diagram of an Aspen Plus document, drawn from the backup text it holds.
    /// </summary>
    public class ApwPfdReader : BkpPfdReader
    {
        public ApwPfdReader(ACEScanner scanner) : base(scanner)
        {
        }
    }
}
