/*
 * Represents a model-table block that collects variables, draws its label on screen and writes
 * itself out as an SVG group. AddVariable drops duplicates and gives each new variable a fresh
 * identifier. GenSvg then writes one metadata value element for each stored variable, followed by
 * the inherited graphics markup. Draw places the block from its field bounds, shifted by half the
 * icon height, and stops early when the block is hidden, has no icon or lies outside the visible
 * rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace pfslib
{
    using MetadataSDK;

    public class CustomTable : Block
    {
        /// <summary>
        /// One table row. GenSvg reads the Value, Unit and Object keys of Properties through the
        /// indexer, so all three must be present or the export throws.
        /// </summary>
        public class Variable
        {
            private string _cxsPath = string.Empty;
            public string CXSPath { get { return this._cxsPath; } set { this._cxsPath = value; } }
            public string Name { get; set; }
            public Dictionary<string, string> Properties { get; set; }
            public string IsInput { get; set; }
            public string ID { get; set; }
        }

        public bool HasValues = true;

        private readonly List<Variable> Variables = new List<Variable>();

        private int labelOffsetY = 40;

        public CustomTable()
        {
            this.m_IconName = "DEFAULT";
            this.m_ModelName = "MODEL-TABLE";
            this.m_class = MetadataSDK.pfslib.ObjectTypeEnum.ModelTable;
        }

        public int RowCount
        {
            get { return this.Variables.Count; }
        }

        public void SetScale(float scale)
        {
            this.m_scale = scale;
        }

        internal override void Draw(Graphics g, Pfsenv env)
        {
            if (!this.IsVisible(env))
            {
                return;
            }

            if (this.m_icon == null)
            {
                return;
            }

            float x1 = 0.0f, x2 = 0, y1 = 0, y2 = 0;

            GetField(env, ref x1, ref y1, ref x2, ref y2);

            int px1, py1, px2, py2;
            env.WcToDvc(x1, y1, out px1, out py1);
            env.WcToDvc(x2, y2, out px2, out py2);

            // Reads a two-digit height from the icon code: the index lands one character past the
            // end of height=, which skips the character before the digits. For height="32" the
            // parse yields 32 and half is 16, so every corner moves 16 pixels up and left.
            int heightPos = this.m_icon.m_sCode.IndexOf("height=", StringComparison.InvariantCultureIgnoreCase) + "height=".Length + 1;
            var half = Int16.Parse(this.m_icon.m_sCode.Substring(heightPos, 2)) / 2;
            px1 -= half;
            py1 -= half;
            px2 -= half;
            py2 -= half;

            this.m_region.X = px1;
            this.m_region.Y = py1;
            this.m_region.Width = px2 - px1 + 1;
            this.m_region.Height = py2 - py1 + 1;

            if (!this.m_region.IntersectsWith(env.m_rect))
            {
                return;
            }

            env.WcToDvc(this.m_bx[0] + this.m_labx[0], this.m_by[0] + this.m_laby[0], out px1, out py1);

            // The label is drawn only when the block has no terminals, labels are switched on and
            // bit 0 of the flag is clear. The label box is laid out before the text is drawn.
            if (this.m_nTerminal == 0 && env.IsLabelVisible() && (this.m_flag & 1) == 0)
            {
                this.LabelBox(g, env, px1, py1);
                Brush brush = env.UseBrush(0);
                string displayName = this.m_DisplayName != null ? this.m_DisplayName : m_ID;
                g.DrawString(displayName, env.m_curFont, brush, px1, py1, env.m_curFormat);
            }
        }

        internal void LabelBox(Graphics g, Pfsenv env, int cx, int cy)
        {
            float width;
            float height;

            // Without a graphics context the size is estimated at 12 pixels per identifier
            // character and 15 high. Otherwise the measured size is used at half its width and a
            // quarter of its height.
            if (g == null)
            {
                width = this.m_ID.Length * 12;
                height = 15;
            }
            else
            {
                SizeF size = g.MeasureString(this.m_ID, env.m_curFont);
                width = size.Width / 2;
                height = size.Height / 4;
            }

            // Example: a measured size of 40 by 16 gives width 20 and height 4. The box then
            // starts 10 left of cx and 28 below cy (cy minus 12 plus 40), and is 48 wide and 16
            // high.
            this.m_labelBox[0].X = cx - (int)(width * 0.5);
            this.m_labelBox[0].Y = cy - (int)(height * 3) + this.labelOffsetY;
            this.m_labelBox[0].Width = (int)(width + height) * 2;
            this.m_labelBox[0].Height = (int)(height * 4);
        }

        internal override void GenSvg(Pfsenv env, StreamWriter writer, Dictionary<string, string> mcomposition)
        {
            writer.WriteLine("<g actid=\"" + XmlUtility.EscapeXmlChars(this.m_ID) + "\" " +
              "id=\"ModelTable" + XmlUtility.EscapeXmlChars(this.m_ID) + "\" class=\"svgModelTable\" " +
              "Values=\"" + this.HasValues.ToString() + "\">");
            writer.WriteLine("<desc>ModelTable: " + XmlUtility.EscapeXmlChars(this.m_ID) + "</desc>");

            // Metadata
            writer.WriteLine("<metadata>");
            writer.WriteLine("<simulatedvalue>");
            foreach (var variable in this.Variables)
            {
                writer.WriteLine("<value id=\"" + XmlUtility.EscapeXmlChars(variable.ID) + "\" " +
                    "name=\"" + XmlUtility.EscapeXmlChars(variable.Name) + "\" " +
                    "value=\"" + XmlUtility.EscapeXmlChars(variable.Properties["Value"]) + "\" " +
                    "unit=\"" + XmlUtility.EscapeXmlChars(variable.Properties["Unit"]) + "\" " +
                    "object=\"" + XmlUtility.EscapeXmlChars(variable.Properties["Object"]) + "\" " +
                    "path=\"" + XmlUtility.EscapeXmlChars(variable.CXSPath) + "\" " +
                    "isInput=\"" + XmlUtility.EscapeXmlChars(variable.IsInput) + "\"/>");
            }
            
            writer.WriteLine("</simulatedvalue>");
            writer.WriteLine("</metadata>");

            this.GenXaml2(env, writer, false, true);
            writer.WriteLine("</g>");
        }

        public void AddVariable(Variable variable)
        {
            bool bKnown = false;

            foreach (var v in this.Variables)
            {
                // A variable counts as known when its path or its ID matches an existing row. Two
                // variables both left with the empty default path therefore match, and the later
                // one is dropped.
                if (v.CXSPath == variable.CXSPath || variable.ID == v.ID)
                {
                    bKnown = true;
                    break;
                }
            }

            if (!bKnown)
            {
                // Any ID the caller set is replaced, so the assigned ID has to be read back from
                // the variable after adding it.
                variable.ID = GenerateID();
                this.Variables.Add(variable);
            }
        }

        public static string GenerateID()
        {
            // Format N gives 32 hexadecimal digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }
    }
}
