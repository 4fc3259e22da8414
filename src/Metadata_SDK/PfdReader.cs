using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using pfslib;

namespace Metadata_SDK
{
    /// <summary>
    /// Draws the process flow diagram of the model that its scanner has read. Open loads the
    /// diagram into m_flowsheet; the Save/Get methods then size it, run one Draw pass (which computes
    /// the device points, regions and label boxes that the generators read) and write the output.
    /// </summary>
    public abstract class PfdReader
    {
        protected ACEScanner _scanner;
        protected Flowsheet m_flowsheet;
        /// <summary>The model has no graphics section: there is nothing to draw.</summary>
        protected bool bNoGraphics;

        public abstract void Reset();

        public abstract void Open(System.IO.Stream file, XmlDocument xmldoc);

        public abstract void Open(string filename, XmlDocument xmldoc);

        public abstract void Open(string filename, XmlDocument xmldoc, string filetype);

        /// <summary>
        /// Opens a model given as a stream, with the icons for filetype. The HYSYS readers take the
        /// model from their scanner, not from the file, so by default the stream is not read.
        /// </summary>
        public virtual void Open(System.IO.Stream file, XmlDocument xmldoc, string filetype)
        {
            Open(string.Empty, xmldoc, filetype);
        }

        /// <summary>
        /// Writes the diagram to file: a width x height raster image for png, jpg/jpeg, bmp, gif and
        /// tif/tiff, the standalone XAML page for xaml. Any other type, or no diagram, gives false.
        /// </summary>
        public bool SaveImage(int width, int height, string file, string type)
        {
            if (m_flowsheet == null || bNoGraphics)
                return false;
            ImageFormat format;
            switch (type.ToLowerInvariant())
            {
                case "png": format = ImageFormat.Png; break;
                case "jpg":
                case "jpeg": format = ImageFormat.Jpeg; break;
                case "bmp": format = ImageFormat.Bmp; break;
                case "gif": format = ImageFormat.Gif; break;
                case "tif":
                case "tiff": format = ImageFormat.Tiff; break;
                case "xaml": format = null; break;
                default: return false;
            }
            m_flowsheet.Filename = _scanner.FileName;
            m_flowsheet.Resize(width, height, format != null);
            using (Bitmap bitmap = Render(width, height))
            {
                if (format != null)
                {
                    bitmap.Save(file, format);
                    return true;
                }
            }
            File.WriteAllText(file, Generate(sw => m_flowsheet.GenXaml(sw, true, false)));
            return true;
        }

        /// <summary>The standalone thumbnail SVG of the main flowsheet.</summary>
        public string GetMainSvg()
        {
            return GenerateSvg(sw => m_flowsheet.GenMainSvg(sw));
        }

        /// <summary>The HTML fragment with the full SVG diagram, its sub-flowsheets, legend and results.</summary>
        public string GetSvg()
        {
            return GenerateSvg(sw => m_flowsheet.GenSvg(sw, "matrix(1 0 0 1 0 0)"));
        }

        /// <summary>The aspfd XML of the diagram sized to width x height.</summary>
        public string Saveaspfd(int width, int height)
        {
            if (m_flowsheet == null || bNoGraphics)
                return string.Empty;
            m_flowsheet.Filename = _scanner.FileName;
            m_flowsheet.Resize(width, height, false);
            Render(width, height).Dispose();
            return m_flowsheet.Genaspfd();
        }

        private string GenerateSvg(Action<StreamWriter> gen)
        {
            if (m_flowsheet == null || bNoGraphics)
                return string.Empty;
            m_flowsheet.Filename = _scanner.FileName;
            m_flowsheet.Resize();
            Render(m_flowsheet.Env.m_width, m_flowsheet.Env.m_height).Dispose();
            return Generate(gen);
        }

        /// <summary>The Draw pass, on a white bitmap of the given size.</summary>
        private Bitmap Render(int width, int height)
        {
            Bitmap bitmap = new Bitmap(Math.Max(width, 1), Math.Max(height, 1));
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                m_flowsheet.Draw(g);
            }
            return bitmap;
        }

        private static string Generate(Action<StreamWriter> gen)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms))
                {
                    gen(sw);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
