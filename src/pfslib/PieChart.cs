/*
 * Holds one pie chart's slice angles in degrees, plus a depth and a position, and writes it out
 * three ways. GenXaml writes a Chart element with Pie children as text, Genaspfd builds the same
 * structure as XmlElement nodes, and Gensvg writes SVG path elements. Each walks the slices in
 * order, starting each one where the previous one ended, and takes its colour from Pfsenv.GetColor
 * by slice index and slice count. Genaspfd and Gensvg also pair slices with the flowsheet's
 * non-empty component names and record name-to-colour pairs in the caller's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace pfslib
{
    public class PieChart
    {
        /** 0 is unknown
            1 is X axis
            2 is Y axis
        */
        private int m_orientation;
        /// <summary>
        /// Used as the horizontal offset of the outline path in GenXaml and Genaspfd; zero or less
        /// makes IsVisible false.
        /// </summary>
        private int m_depth;
        /// <summary>
        /// Slice angles in degrees, read in order; the caller's array reference is kept, so later
        /// changes to that array show up here.
        /// </summary>
        private double[] m_pie;
        private int m_cx;
        private int m_cy;
        private int m_startAngle = -90;

        public PieChart(int depth, double[] pie, int orientation)
        {
            m_depth = depth;
            m_pie = pie;
            m_orientation = orientation;
        }

        public bool IsVisible
        {
            get { return m_depth > 0; }
        }

        public int PieCount
        {
            get { return m_pie.Length; }
        }

        public double[] Pies
        {
            get { return m_pie; }
        }
        public int Depth
        {
            get { return m_depth; }
        }
        public int Orientation
        {
            get { return m_orientation; }
        }
        public int X
        {
            get { return m_cx; }
        }
        public int Y
        {
            get { return m_cy; }
        }

        /// <summary>
        /// The stored centre is only reported through X and Y; the generators take their centre or
        /// position as parameters instead.
        /// </summary>
        public void SetPosition(int x, int y)
        {
            m_cx = x;
            m_cy = y;
        }

        public void SetStartAngle(int angle)
        {
            m_startAngle = angle;
        }

        /** to produce a XAML string of the PieChart in the form of
         * Ellipse
         * @param cx the X-center of the PieChart on canvas
         * @param cy the Y-center of the PieChart on canvas
         * @param radius the radius
         * @return void
         */
        public void GenXaml(int cx, int cy, int radius, Pfsenv env,
           StreamWriter writer,
           bool bStandAlone)
        {
            String strD = m_depth.ToString();
            String strRadius = radius.ToString();
            // Outline of the chart side. With radius 20 and depth 5 it is M 0,-20 L 5,-20 A 20,20
            // 0 0 1 5,20 L 0,20 A 20,20 0 0 0 0,-20: a top line, an arc down to the offset bottom
            // point, a line back and a closing arc up.
            String data = "M 0,-" + strRadius + " L " + strD + ",-" + strRadius + " A " + strRadius + "," +
            strRadius + " 0 0 1 " + strD + "," + strRadius + " L 0," + strRadius + " A " + strRadius + "," +
            strRadius + " 0 0 0 0,-" + strRadius;

            writer.Write("<Chart X=\"" + cx.ToString() + "\" Y=\"" + cy.ToString() +
                  "\" Data=\"" + data + "\">\r\n");

            // Slices begin at 90 degrees, which GenPie maps to the top point (0,-radius). Each
            // ends at start minus its angle, so they run clockwise on screen.
            double start = 90;

            for (int i = 0; i < m_pie.Length; i++)
            {
                // Zero-angle slices emit nothing here, unlike in Genaspfd and Gensvg.
                if (m_pie[i] != 0)
                {
                    String colorname = env.GetColor(i, m_pie.Length);

                    double end = start - m_pie[i];

                    // for some very strange reason,
                    // even WPF fails when the pie angle
                    // is greater than 270 degree.
                    if (m_pie[i] > 270)
                    {
                        // A slice wider than 270 degrees is written as a 270-degree piece plus the
                        // remainder; 300 degrees from 90 becomes 90 to -180, then -180 to -210.
                        writer.Write(GenPie(radius, start, start - 270, colorname));
                        start -= 270;
                    }
                    writer.Write(GenPie(radius, start, end, colorname));
                    start = end;
                }
            }

            writer.Write("</Chart>\r\n");
        }

        internal void Genaspfd(XmlDocument aspfd, XmlElement chart, int compX, int compY, int radius,
                Pfsenv env, ref Dictionary<string, string> mcomposition)
        {
            XmlElement pie = null;
            string colorname = string.Empty;
            double start = 90;

            chart.SetAttribute("X", compX.ToString());
            chart.SetAttribute("Y", compY.ToString());

            String strD = m_depth.ToString();
            String strRadius = radius.ToString();
            String data = "M 0,-" + strRadius + " L " + strD + ",-" + strRadius + " A " + strRadius + "," +
                strRadius + " 0 0 1 " + strD + "," + strRadius + " L 0," + strRadius + " A " + strRadius + "," +
                strRadius + " 0 0 0 0,-" + strRadius;

            chart.SetAttribute("Data", data);
            int count = 0;
            for (int i = 0; i < m_pie.Length; i++)
            {
                string component = string.Empty;
                // count persists across slices, so each slice takes the next non-empty entry of
                // Components and passes over empty ones. Once no entries are left to read, the
                // component stays an empty string.
                while (count < env.m_flowsheet.Components.Count)
                {
                    component = (string)env.m_flowsheet.Components[count];
                    count++;

                    if (!string.IsNullOrEmpty(component))
                        break;
                }

                colorname = env.GetColor(i, m_pie.Length);
                // Unlike GenXaml, zero-angle slices still get Pie elements here, so every slice
                // consumes one component name.
                double end = start - m_pie[i];

                if (m_pie[i] > 270)
                {
                    pie = aspfd.CreateElement("Pie");
                    pie.SetAttribute("Fill", colorname);
                    pie.SetAttribute("Data", GenPieData(radius, start, start - 270));
                    pie.SetAttribute("Component", component);
                    chart.AppendChild(pie);

                    start -= 270;
                }
                pie = aspfd.CreateElement("Pie");
                pie.SetAttribute("Fill", colorname);
                pie.SetAttribute("Data", GenPieData(radius, start, end));
                pie.SetAttribute("Component", component);
                chart.AppendChild(pie);

                start = end;

                // Only the first colour seen for a component name is recorded; later slices with
                // the same name leave the entry unchanged.
                if (mcomposition.Count == 0 || !mcomposition.ContainsKey(component))
                    mcomposition.Add(component, colorname);
            }
        }

        /// <summary>
        /// Generate SVG
        /// </summary>
        /// <param name="radius"></param>
        /// <param name="env"></param>
        /// <param name="writer"></param>
        /// <param name="mcomposition"></param>
        internal void Gensvg(int radius, Pfsenv env,
           StreamWriter writer,
           Dictionary<string, string> mcomposition)
        {
            string colorname = string.Empty;
            // SVG's y axis points down, so starting at -90 puts the first slice at the top, and
            // adding angles runs clockwise.
            double start = -90;

            int count = 0;
            for (int i = 0; i < m_pie.Length; i++)
            {
                string component = string.Empty;
                while (count < env.m_flowsheet.Components.Count)
                {
                    component = (string)env.m_flowsheet.Components[count];
                    count++;

                    if (!string.IsNullOrEmpty(component))
                        break;
                }
                colorname = env.GetColor(i, m_pie.Length);

                // GensvgPie always writes a large-arc flag of 0, so a slice over 180 degrees is
                // drawn as a half plus the remainder; 250 degrees from -90 becomes 180 degrees
                // from -90 and 70 degrees from 90.
                if (m_pie[i] > 180)
                {
                    writer.WriteLine(GensvgPie(radius, start, 180, colorname));
                    writer.WriteLine(GensvgPie(radius, start + 180, m_pie[i] - 180, colorname));
                }
                else
                {
                    writer.WriteLine(GensvgPie(radius, start, m_pie[i], colorname));
                }
                start = m_pie[i] + start;

                if (mcomposition.Count == 0 || !mcomposition.ContainsKey(component))
                    mcomposition.Add(component, colorname);
            }
        }

        /// <summary>
        /// Using for SVG
        /// </summary>
        /// <param name="radius"></param>
        /// <param name="start"></param>
        /// <param name="angle"></param>
        /// <param name="colorname"></param>
        /// <returns></returns>
        private string GensvgPie(int radius, double start, double angle, string colorname)
        {
            // Coordinates stay doubles and are printed with the invariant culture so the decimal
            // separator is always a period. The angle lands in the arc's x-axis-rotation field,
            // which has no visible effect because both radii are equal.
            double radian = Math.PI / 180;
            double startx = Math.Cos(start * radian) * radius;
            double starty = Math.Sin(start * radian) * radius;
            double endx = Math.Cos((angle + start) * radian) * radius;
            double endy = Math.Sin((angle + start) * radian) * radius;

            // The first two characters of colorname are dropped before # is prepended, whereas
            // GenPie prefixes the full string.
            return "<path stroke=\"#" + colorname.Substring(2) + "\" fill=\"#" + colorname.Substring(2) +
                "\" fill-opacity=\"1\" d=\"M 0 0 L" + startx.ToString(CultureInfo.InvariantCulture)
                + " " + starty.ToString(CultureInfo.InvariantCulture) + " A " + radius + " " + radius + " "
                + angle.ToString(CultureInfo.InvariantCulture) + " 0 1 " + endx.ToString(CultureInfo.InvariantCulture) + " " + endy.ToString(CultureInfo.InvariantCulture) + "\"/>";
        }

        /// <summary>
        /// Builds the same path as GenPieData, wrapped in a Pie element. y is negated because
        /// screen y grows downward, so 90 degrees maps to (0,-radius) and 0 degrees to (radius,0).
        /// </summary>
        private String GenPie(int radius, double start, double end, String colorname)
        {
            String strRadius = radius.ToString();
            double pi = Math.PI;
            double startRadian = start * pi / 180;
            double endRadian = end * pi / 180;
            // The int cast truncates toward zero rather than rounding, so 30 degrees at radius 10
            // gives x 8 from 8.66.
            int startx = (int)(Math.Cos(startRadian) * radius);
            int starty = -(int)(Math.Sin(startRadian) * radius);

            int endx = (int)(Math.Cos(endRadian) * radius);
            int endy = -(int)(Math.Sin(endRadian) * radius);

            // The large-arc flag is set only when the span exceeds 180 degrees. Sweep is fixed at
            // 1, matching the clockwise screen direction of decreasing angles.
            String largeArc = (start - end) > 180 ? "1" : "0";

            return "<Pie Fill=\"#" + colorname + "\" Data=\"M 0,0 L " + startx.ToString() + "," + starty.ToString() +
                " A " + strRadius + "," + strRadius + " 0 " + largeArc + " 1 " + endx.ToString() + "," + endy.ToString() + " Z\" />\r\n";
        }

        /** Build the path data of a single pie slice.
        */
        private String GenPieData(int radius, double start, double end)
        {
            String strRadius = radius.ToString();
            double pi = Math.PI;
            double startRadian = start * pi / 180;
            double endRadian = end * pi / 180;
            int startx = (int)(Math.Cos(startRadian) * radius);
            int starty = -(int)(Math.Sin(startRadian) * radius);

            int endx = (int)(Math.Cos(endRadian) * radius);
            int endy = -(int)(Math.Sin(endRadian) * radius);

            String largeArc = (start - end) > 180 ? "1" : "0";
            // The path moves to the centre, draws a line out to the start point, arcs to the end
            // point and closes with Z back to the centre.
            return "M 0,0 L " + startx.ToString() + "," + starty.ToString() +
                    " A " + strRadius + "," + strRadius + " 0 " + largeArc + " 1 " +
                    endx.ToString() + "," + endy.ToString() + " Z";
        }
    }
}
