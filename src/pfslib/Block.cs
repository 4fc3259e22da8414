/*
 * Places one unit on a process flowsheet and converts its geometry for screen drawing and for
 * XAML, SVG and XML export. LoadBkp fills the position, label offset, section, scale and
 * orientation from a keyed text stream. SetIcon or SetHysysIcon then fills the extents
 * m_xLeft..m_yBottom, which every later calculation reads. Draw or CalcField caches m_region, and
 * Draw or DrawLabelBox caches m_labelBox[0]; GetBlockDiagram, GenXaml, GenSvg, GenMainSvg and
 * Genaspfd read these cached rectangles instead of recomputing them. Icon port points pass through
 * ConvCoord for rotation and mirroring, then through GetWc for scale and translation, so stream
 * ends can be snapped onto the block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Collections;

using pfsicon;
using pfslib;
using MetadataSDK.pfsicon;
using MetadataSDK.pfslib;
using System.Text.RegularExpressions;

namespace pfslib
{
    /// <summary>
    /// The extents are kept relative to the block position (m_bx[0], m_by[0]) and are not scaled.
    /// Moving a block changes only the position, and m_scale multiplies the extents whenever they
    /// are turned into world coordinates.
    /// </summary>
    public class Block : Pfsobj
    {
        /// <summary>
        /// Used as the label text in exports, in the label size estimate, and (after
        /// NormalizedName) in generated element names.
        /// </summary>
        public string m_ID;
        /// <summary>
        /// Only Draw prefers this over m_ID when printing the label; LabelBox still measures m_ID.
        /// </summary>
        internal string m_DisplayName;
        /// <summary>
        /// A null or empty value makes IsVisible return false. The value "HIERARCHY" switches every
        /// generator to its subflowsheet output.
        /// </summary>
        public string m_ModelName;
        public string m_IconName;
        /// <summary>
        /// Replaces m_ID in element names and paths when m_bHysysSubflowsheet is set. The
        /// constructor sets it to empty, so NormalizedName receives a non-null string.
        /// </summary>
        public string m_SubflowsheetName;
        /// <summary>
        /// Compared with env.m_CurSection in IsVisible; it is only assigned by the "Section" line
        /// in LoadBkp.
        /// </summary>
        internal string m_SectionName;
        /// <summary>
        /// Any nonzero value suppresses the label in Draw, DrawLabelBox, GenXaml2 and Genaspfd.
        /// </summary>
        public int m_nTerminal;
        /// <summary>
        /// When null, Resize may size the block from its streams, and the generators fall back to
        /// drawing m_region as a plain rectangle.
        /// </summary>
        protected pfsicon.Icon m_icon;
        /// <summary>
        /// Bit 0 set hides the label in Draw; the value comes from the "Flag" line in LoadBkp.
        /// </summary>
        protected int m_flag;

        /// <summary>
        /// Holds the world position. Each array has three slots, but this class reads and writes
        /// only index 0.
        /// </summary>
        public float[] m_bx;
        public float[] m_by;
        /// <summary>
        /// The label offset is added to the block position before conversion, so the label moves
        /// with the block.
        /// </summary>
        protected float[] m_labx;
        protected float[] m_laby;
        /// <summary>
        /// Holds label rectangles in device pixels. LabelBox fills index 0, and DrawLabelBox0 can
        /// draw any of the three.
        /// </summary>
        protected Rectangle[] m_labelBox;

        /// <summary>
        /// A uniform multiplier applied to the extents in GetField and GetWc. The exporters negate
        /// it for mirrored blocks.
        /// </summary>
        protected float m_scale = 1;
        /// <summary>
        /// Filled from the orientation code in LoadBkp; ConvCoord, GetWc and both exporters read
        /// it.
        /// </summary>
        internal RotationAndMirror m_RotateMirrorState = new RotationAndMirror();

        protected bool m_bReplaced;
        /// <summary>
        /// Set by an "Unplaced" line; hides the block in IsVisible.
        /// </summary>
        internal bool m_bUnplaced;

        /// <summary>
        /// The y axis grows upward here: m_yTop is above m_yBottom. Resize and GetIconSize both
        /// store the values in that order.
        /// </summary>
        protected float m_xLeft;
        protected float m_xRight;
        protected float m_yTop;
        protected float m_yBottom;

        /// <summary>
        /// Both stay zero until SetHysysScale runs. A nonzero m_scalex switches GetWc from m_scale
        /// to per-axis scaling.
        /// </summary>
        protected float m_scalex;
        protected float m_scaley;

        /// <summary>
        /// Resize reads m_Route[0] of each inlet and outlet stream, and GenSvg lists their m_ID
        /// values as metadata.
        /// </summary>
        public ArrayList m_ports;
        public ArrayList m_inletstreams;
        public ArrayList m_outletstreams;

        /// <summary>
        /// The default extents give a 0.8 by 0.8 box centred on the position. That box is used
        /// until GetIconSize or Resize replaces it.
        /// </summary>
        public Block()
        {
            m_class = ObjectTypeEnum.Block;
            m_bx = new float[3];
            m_by = new float[3];
            m_labx = new float[3];
            m_laby = new float[3];
            m_labelBox = new Rectangle[3];
            m_xLeft = -0.4f;
            m_xRight = 0.4f;
            m_yTop = 0.4f;
            m_yBottom = -0.4f;
            m_ports = new ArrayList();
            m_inletstreams = new ArrayList();
            m_outletstreams = new ArrayList();
            m_bullet = new Rectangle[4];
            m_SubflowsheetName = "";
        }

        private Rectangle[] m_bullet;
        /// <summary>
        /// Set by SetPosition or an "At" line. Without it, IsVisible returns false and GenXaml
        /// writes nothing.
        /// </summary>
        private bool m_bLocationSet;
        /// <summary>
        /// Set by SetLabelPosition or a "Label At" line.
        /// </summary>
        protected internal bool m_bLabelLocationSet;

        /// <summary>
        /// When set, the export scales are multiplied by m_HysysScaleX/m_HysysScaleY, which
        /// SetHysysIcon computes.
        /// </summary>
        internal bool m_bHysysBlock;
        /// <summary>
        /// Set by SetHysysIcon. It switches names to m_SubflowsheetName and adds outlined
        /// rectangles and a click overlay in the exports.
        /// </summary>
        private bool m_bHysysSubflowsheet;
        /// <summary>
        /// Target size set by SetHysysSize and used by GetHysysField and the subflowsheet
        /// rectangles. While these stay zero, those computed extents collapse onto the block
        /// position.
        /// </summary>
        private float m_HysysWidth;
        private float m_HysysHeight;
        protected float m_HysysScaleX = 1.0f;
        protected float m_HysysScaleY = 1.0f;

        /// <summary>
        /// A write-only flag; only the export scale factors read it.
        /// </summary>
        public bool HysysBlock
        {
            set
            {
                m_bHysysBlock = value;
            }
        }

        /// <summary>
        /// Replaces the regex's characters with underscores and adds a leading underscore when the
        /// name starts with a digit, so the result can serve in XAML Name attributes. For example,
        /// "1A-B" becomes "_1A_B". Null or empty input is returned unchanged.
        /// </summary>
        public string NormalizedName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            // Inside the class, " -." is a range from space to period. It therefore also replaces
            // characters such as '#', '(', ')', '*' and ',' along with the listed ones.
            Regex replacer = new Regex(@"[+ -.~/@]");
            return char.IsDigit(name[0]) ? "_" + replacer.Replace(name, "_") : replacer.Replace(name, "_");
        }


        /// <summary>
        /// All four checks must pass. The model name must be present, the block must not be
        /// unplaced, its section must match, and a position must be set. Draw, GetBlockDiagram and
        /// GetField (when given an environment) depend on this.
        /// </summary>
        public bool IsVisible(Pfsenv env)
        {
            if (m_ModelName == null || m_ModelName == "")
            {
                return false;
            }
            if (m_bUnplaced)
            {
                return false;
            }
            // An empty current section shows blocks from every section; otherwise only exact
            // matches stay visible.
            if (env.m_CurSection != "")
            {
                if (m_SectionName != env.m_CurSection)
                {
                    return false;
                }
            }
            if (!m_bLocationSet)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Marks the location as set, which IsVisible and GenXaml require before anything is shown.
        /// </summary>
        public void SetPosition(float fx, float fy)
        {
            m_bLocationSet = true;
            m_bx[0] = fx;
            m_by[0] = fy;
        }

        /// <summary>
        /// The coordinates are offsets from the block position, not absolute world coordinates.
        /// </summary>
        public void SetLabelPosition(float fx, float fy)
        {
            m_bLabelLocationSet = true;
            m_labx[0] = fx;
            m_laby[0] = fy;
        }
        /// <summary>
        /// Discards the cached label rectangles. Until Draw or DrawLabelBox runs again, the exports
        /// read an empty m_labelBox[0], and the SVG icon path then writes no label.
        /// </summary>
        internal override void Reset()
        {
            m_labelBox = new Rectangle[3];
        }

        /// <summary>
        /// Recomputes and caches m_region on every call, so later exports use the latest view.
        /// Blocks that are hidden or outside env.m_rect are skipped before any drawing.
        /// </summary>
        internal override void Draw(Graphics g, Pfsenv env)
        {
            if (!IsVisible(env))
                return;

            float xlWc = 0;
            float xrWc = 0;
            float ytWc = 0;
            float ybWc = 0;
            GetField(env, ref xlWc, ref ytWc, ref xrWc, ref ybWc);

            int xlDvc = 0;
            int ytDvc = 0;
            env.WcToDvc(xlWc, ytWc, out xlDvc, out ytDvc);

            int xrDvc = 0;
            int ybDvc = 0;
            env.WcToDvc(xrWc, ybWc, out xrDvc, out ybDvc);

            this.m_region.X = xlDvc;
            this.m_region.Y = ytDvc;
            // The +1 makes the rectangle include both corner pixels.
            this.m_region.Width = xrDvc - xlDvc + 1;
            this.m_region.Height = ybDvc - ytDvc + 1;

            // Skips the label when the block lies wholly outside the visible area; m_region stays
            // updated either way.
            if (!m_region.IntersectsWith(env.m_rect))
            {
                return;
            }

            int xo = 0;
            int yo = 0;
            env.WcToDvc(m_bx[0] + m_labx[0], m_by[0] + m_laby[0], out xo, out yo);

            // The label is drawn only when the block is not a terminal, labels are turned on, and
            // bit 0 of m_flag is clear. LabelBox runs first so that m_labelBox[0] matches what is
            // drawn.
            if (m_nTerminal == 0 && env.IsLabelVisible() && (m_flag & 1) == 0)
            {
                LabelBox(g, env, xo, yo);
                Brush labelBrush = env.UseBrush(0);
                string labelText = m_DisplayName != null ? m_DisplayName : m_ID;
                g.DrawString(labelText, env.m_curFont, labelBrush, xo, yo, env.m_curFormat);
            }
        }

        /// <summary>
        /// Moves point v onto the named port. It returns null when there is no icon, no such port,
        /// or when the snapped point matches v within 1e-6 on both axes. A null result therefore
        /// also means "no move needed", not only "not found".
        /// </summary>
        internal Vector ConnectPort(string name, Vector v, char direction)
        {
            if (m_icon == null)
            {
                return null;
            }
            IOPort port = m_icon.GetPort(name);
            if (port == null)
            {
                return null;
            }
            float xx = v.m_X;
            float yy = v.m_Y;
            // xx and yy start as v's coordinates, so any axis that GetLocation leaves unchanged
            // keeps its original value.
            GetLocation(port, ref xx, ref yy, direction);

            if (Math.Abs(xx - v.m_X) < 1.0e-6 && Math.Abs(yy - v.m_Y) < 1.0e-6)
            {
                return null;
            }
            return new Vector(xx, yy, 'r');
        }

        /// <summary>
        /// For a ranged port, the point is snapped onto the range's line: its x changes if the
        /// range is vertical, its y changes if the range is horizontal. For a fixed port, one axis
        /// is replaced by the port location: x when cAttrib is 'x', y for any other character.
        /// </summary>
        private void GetLocation(IOPort port, ref float x, ref float y, char cAttrib)
        {
            if (port.Ranged)
            {
                float x1;
                float y1;
                float x2;
                float y2;
                GetRange(port, out x1, out y1, out x2, out y2);
                // The endpoints share an x, so the range is vertical. x is replaced only when it
                // is more than 1e-4 away, which avoids rewriting points that are already on the
                // line.
                if (Math.Abs(x1 - x2) < 1.0e-6)
                {
                    if (Math.Abs(x - x1) > 1.0e-4)
                    {
                        x = x1;
                    }
                }
                // The endpoints share a y, so the range is horizontal. y is snapped the same way;
                // a range that is neither vertical nor horizontal leaves the point unchanged.
                if (Math.Abs(y1 - y2) < 1.0e-6)
                {
                    if (Math.Abs(y - y1) > 1.0e-4)
                    {
                        y = y1;
                        return;
                    }
                }
            }
            else
            {
                float x2;
                float y2;
                port.GetLocation(out x2, out y2);

                float x3;
                float y3;
                // Port locations are stored in the icon's own axes. ConvCoord applies rotation and
                // mirroring first, then GetWc scales and moves the result to the block position;
                // swapping these two steps would misplace ports on rotated blocks.
                ConvCoord(x2, y2, out x3, out y3);
                GetWc(ref x3, ref y3);
                if (cAttrib == 'x')
                {
                    x = x3;
                    return;
                }
                y = y3;
                return;
            }
        }

        /// <summary>
        /// Converts both range endpoints through the same ConvCoord-then-GetWc pipeline used for
        /// fixed ports.
        /// </summary>
        private void GetRange(IOPort port, out float x, out float y, out float x2, out float y2)
        {
            float xx;
            float yy;
            float xx2;
            float yy2;
            port.GetRange(out xx, out yy, out xx2, out yy2);

            float xt;
            float yt;
            ConvCoord(xx, yy, out xt, out yt);
            GetWc(ref xt, ref yt);
            float xt2;
            float yt2;
            ConvCoord(xx2, yy2, out xt2, out yt2);
            GetWc(ref xt2, ref yt2);
            x = xt;
            y = yt;
            x2 = xt2;
            y2 = yt2;
        }

        /// <summary>
        /// Returns where the block position sits inside its extents, as fractions of the width
        /// (from the left) and the height (from the bottom). For extents -0.4..0.4 the result is 1
        /// - 0.4/0.8 = 0.5 on each axis.
        /// </summary>
        public void GetCenter(out float x, out float y)
        {
            x = 1 - m_xRight / (m_xRight - m_xLeft);
            y = 1 - m_yTop / (m_yTop - m_yBottom);
        }

        /// <summary>
        /// Gives an icon-less block the bounding box of its stream connection points. It uses the
        /// last point of each inlet's first route and the first point of each outlet's first route.
        /// If no stream has points, the extents stay unchanged.
        /// </summary>
        public void Resize()
        {
            if (m_icon != null)
            {
                return;
            }
            // These sentinels let the first point found become both minimum and maximum.
            float xMin = 1.0e30f;
            float yMin = 1.0e30f;
            float xMax = -1.0e30f;
            float yMax = -1.0e30f;
            bool bNeedResize = false;
            foreach (Stream s in this.m_inletstreams)
            {
                int nPnt = s.m_Route[0].Count;
                if (nPnt != 0)
                {
                    bNeedResize = true;
                    Vector v = (Vector)s.m_Route[0][nPnt - 1];
                    if (v.m_X < xMin)
                    {
                        xMin = v.m_X;
                    }
                    if (v.m_X > xMax)
                    {
                        xMax = v.m_X;
                    }
                    if (v.m_Y < yMin)
                    {
                        yMin = v.m_Y;
                    }
                    if (v.m_Y > yMax)
                    {
                        yMax = v.m_Y;
                    }
                }
            }
            foreach (Stream s in this.m_outletstreams)
            {
                int nPnt = s.m_Route[0].Count;
                if (nPnt != 0)
                {
                    bNeedResize = true;
                    Vector v = (Vector)s.m_Route[0][0];
                    if (v.m_X < xMin)
                    {
                        xMin = v.m_X;
                    }
                    if (v.m_X > xMax)
                    {
                        xMax = v.m_X;
                    }
                    if (v.m_Y < yMin)
                    {
                        yMin = v.m_Y;
                    }
                    if (v.m_Y > yMax)
                    {
                        yMax = v.m_Y;
                    }
                }
            }
            if (bNeedResize)
            {
                // A span under 0.01 is widened by 0.4 each way so the block never collapses. For
                // example, points (2,1) and (4,1) give x 2..4 and y 0.6..1.4 after padding.
                if (Math.Abs(xMax - xMin) < 0.01)
                {
                    xMin -= 0.40f;
                    xMax += 0.40f;
                }
                if (Math.Abs(yMax - yMin) < 0.01)
                {
                    yMin -= 0.40f;
                    yMax += 0.40f;
                }
                // Stored relative to the position. With the block at (3,1), the example above
                // gives left -1, right 1, top 0.4 and bottom -0.4.
                m_xLeft = xMin - m_bx[0];
                m_xRight = xMax - m_bx[0];
                m_yTop = yMax - m_by[0];
                m_yBottom = yMin - m_by[0];
            }
        }

        /// <summary>
        /// Fills m_region the same way Draw does, but without drawing, visibility culling or
        /// intersection checks. This lets the exports and GetBlockDiagram run without a Graphics
        /// object.
        /// </summary>
        public void CalcField(Pfsenv env)
        {
            float xlWc = 0;
            float xrWc = 0;
            float ytWc = 0;
            float ybWc = 0;
            GetField(env, ref xlWc, ref ytWc, ref xrWc, ref ybWc);

            int xlDvc, ytDvc, xrDvc, ybDvc;

            env.WcToDvc(xlWc, ytWc, out xlDvc, out ytDvc);
            env.WcToDvc(xrWc, ybWc, out xrDvc, out ybDvc);

            this.m_region.X = xlDvc;
            this.m_region.Y = ytDvc;
            this.m_region.Width = xrDvc - xlDvc + 1;
            this.m_region.Height = ybDvc - ytDvc + 1;
        }

        /// <summary>
        /// Computes m_labelBox[0] without a Graphics object, so LabelBox falls back to its fixed
        /// per-character size estimate. Terminals get no label box.
        /// </summary>
        public void DrawLabelBox(Pfsenv env)
        {
            if (m_nTerminal != 0)
            {
                return;
            }
            int xo;
            int yo;
            env.WcToDvc(m_bx[0] + m_labx[0], m_by[0] + m_laby[0], out xo, out yo);
            LabelBox(null, env, xo, yo);
        }

        /// <summary>
        /// Requires m_region to have been filled by Draw or CalcField first. Returns null when the
        /// block is hidden or outside env.m_rect.
        /// </summary>
        public BlockDiagram GetBlockDiagram(Pfsenv env)
        {
            if (!IsVisible(env))
            {
                return null;
            }
            if (!m_region.IntersectsWith(env.m_rect))
            {
                return null;
            }
            BlockDiagram bd = new BlockDiagram(m_ID, m_region);
            if (m_ModelName == "HIERARCHY")
            {
                // The block ID is escaped with Uri.EscapeDataString so that characters such as '&'
                // or spaces survive as one query value.
                bd.UrlString = "pfs.aspx?Hierarchy=" + Uri.EscapeDataString(m_ID);
                bd.Tooltip = @"Subflowsheet<br>Click to enter.";
            }
            else
            {
                bd.Tooltip = "Model " + m_ModelName;
            }
            return bd;
        }

        /// <summary>
        /// Writes the block's body either as XAML (bSvg false) or as SVG (bSvg true). With an icon,
        /// it delegates the drawing to env.m_iconlib; without one, it draws m_region as a grey
        /// rectangle with a label. bIndependent wraps the output in its own canvas and adds a
        /// transparent click overlay for subflowsheets. xLdvc, yTdvc, widthDvc and heightDvc carry
        /// the geometry of the last rectangle written into that overlay.
        /// </summary>
        public void GenXaml2(Pfsenv env, StreamWriter writer, bool bIndependent, bool bSvg)
        {
            string sText;
            int cx;
            int cy;
            env.WcToDvc(m_bx[0], m_by[0], out cx, out cy);
            // The RenderTransform property element belongs to the Canvas that GenXaml has already
            // opened. The inner Canvas opened next is closed, together with that one, at the end
            // of this method.
            if (bIndependent)
            {
                if (m_bHysysSubflowsheet || m_ModelName == "HIERARCHY")
                {
                    writer.WriteLine("<Canvas.RenderTransform>");
                    sText = "<ScaleTransform CenterX=\"" + cx.ToString() + "\" CenterY=\"" + cy.ToString() + "\" ScaleX=\"1.0\" ScaleY=\"1.0\"/>";
                    writer.WriteLine(sText);
                    writer.WriteLine("</Canvas.RenderTransform>");
                }
                writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
            }
            int xLdvc = 0, yTdvc = 0, widthDvc = 0, heightDvc = 0;
            if (m_icon != null)
            {
                Rectangle blockRegion = new Rectangle();
                // Converts the extents to pixel deltas. The negated left/top values give the icon
                // library the origin offset inside the block's box.
                env.WcToDvcDelta(m_xLeft, out xLdvc);
                env.WcToDvcDelta(m_yTop, out yTdvc);
                env.WcToDvcDelta(m_xRight - m_xLeft, out widthDvc);
                env.WcToDvcDelta(m_yTop - m_yBottom, out heightDvc);
                blockRegion.X = -xLdvc;
                blockRegion.Y = -yTdvc;
                blockRegion.Width = widthDvc;
                blockRegion.Height = heightDvc;
                // Mirroring in y negates the x scale and mirroring in x negates the y scale, the
                // same way ConvCoord flips coordinates for unrotated blocks.
                double scaleX = m_RotateMirrorState.MirrorState == Mirror.MirrorY ? -m_scale : m_scale;
                double scaleY = m_RotateMirrorState.MirrorState == Mirror.MirrorX ? -m_scale : m_scale;
                if (m_bHysysBlock)
                {
                    scaleX = scaleX * m_HysysScaleX;
                    scaleY = scaleY * m_HysysScaleY;
                }
                if (m_bHysysSubflowsheet && !bSvg)
                {
                    // This factor stretches the extents to the target width. With extents
                    // -0.4..0.4 and m_HysysWidth 2, scaleX1 = 2.5, so the rectangle spans 1 world
                    // unit on each side of the position.
                    float scaleX1 = m_HysysWidth / (m_xRight - m_xLeft);
                    float scaleY1 = m_HysysHeight / (m_yTop - m_yBottom);
                    env.WcToDvc(m_xLeft * scaleX1 + m_bx[0], m_yTop * scaleY1 + m_by[0], out xLdvc, out yTdvc);
                    int xRdvc2, yBdvc2;
                    env.WcToDvc(m_xRight * scaleX1 + m_bx[0], m_yBottom * scaleY1 + m_by[0], out xRdvc2, out yBdvc2);
                    widthDvc = xRdvc2 - xLdvc;
                    heightDvc = yBdvc2 - yTdvc;

                    sText = "<Rectangle Name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_SubflowsheetName)) + "BLOCK\" ";
                    sText = sText + "Width=\"" + widthDvc.ToString() + "\" ";
                    sText = sText + "Height=\"" + heightDvc.ToString() + "\" ";
                    sText = sText + "Stroke=\"#FF0066\" StrokeThickness=\"3\" ";
                    sText = sText + "Canvas.Top=\"" + yTdvc.ToString() + "\" ";
                    sText = sText + "Canvas.Left=\"" + xLdvc.ToString() + "\" />";
                    writer.WriteLine(sText);
                }
                if (bSvg)
                {
                    sText = env.m_iconlib.GenSvg(m_icon, cx, cy, blockRegion, bIndependent, scaleX, scaleY, m_RotateMirrorState.RotateState);
                }
                else
                {
                    sText = env.m_iconlib.GenXaml(m_icon, cx, cy, blockRegion, bIndependent, scaleX, scaleY, m_RotateMirrorState.RotateState);
                }
                writer.WriteLine(sText);
                // The outline is drawn around the scaled extents, and the overlay button reuses
                // these values. widthDvc and heightDvc are still the unscaled deltas from above,
                // so multiplying by m_scale brings them into line with the scaled corner.
                if (m_ModelName == "HIERARCHY" && !bSvg)
                {
                    env.WcToDvc(m_bx[0] + m_scale * m_xLeft, m_by[0] + m_scale * m_yTop, out xLdvc, out yTdvc);
                    widthDvc = (int)(widthDvc * m_scale);
                    heightDvc = (int)(heightDvc * m_scale);
                    sText = "<Rectangle Name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_ID)) + "BLOCK\" ";
                    sText = sText + "Width=\"" + widthDvc.ToString() + "\" ";
                    sText = sText + "Height=\"" + heightDvc.ToString() + "\" ";
                    sText = sText + "Stroke=\"#FF0066\" StrokeThickness=\"3\" ";
                    sText = sText + "Canvas.Top=\"" + yTdvc.ToString() + "\" ";
                    sText = sText + "Canvas.Left=\"" + xLdvc.ToString() + "\" />";
                    writer.WriteLine(sText);
                }
                // In SVG, the label group is written only when m_labelBox[0] has a positive size,
                // meaning DrawLabelBox or Draw ran after the last Reset.
                if (m_nTerminal == 0)
                {
                    if (bSvg)
                    {
                        Rectangle bounds = m_labelBox[0];
                        string lblId = MetadataSDK.XmlUtility.EscapeXmlChars(m_ID);
                        if (bounds.Width > 0 && bounds.Height > 0)
                        {
                            sText = "<g class=\"labelObject\" transform=\"translate(" + bounds.Left + "," + bounds.Top + ")\">";
                            sText += "<rect class=\"blockRect\" x=\"-1\" width=\"" + bounds.Width.ToString() + "\" height=\"" + (bounds.Height + 3).ToString() + "\"></rect>";
                            sText += "<text x=\"2\" y=\"12\" >" + lblId + "</text>";
                            sText += "</g>";
                            writer.WriteLine(sText);
                        }
                    }

                }

            }
            else if (!m_region.IsEmpty)
            {
                Rectangle regionDvc = m_region;
                if (!bSvg)
                {
                    if (m_bHysysSubflowsheet)
                    {
                        sText = "<Rectangle Name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_SubflowsheetName)) + "BLOCK\" ";
                        sText = sText + "Width=\"" + regionDvc.Width.ToString() + "\" ";
                        sText = sText + "Height=\"" + regionDvc.Height.ToString() + "\" ";
                        sText = sText + "Fill=\"LightGray\" ";
                        sText = sText + "Stroke=\"#FF0066\" StrokeThickness=\"3\" ";
                        sText = sText + "Canvas.Top=\"" + regionDvc.Top.ToString() + "\" ";
                        sText = sText + "Canvas.Left=\"" + regionDvc.Left.ToString() + "\" />";
                        // Copies the region into the overlay variables so the closing RadioButton
                        // covers the same area as this rectangle.
                        xLdvc = regionDvc.Left;
                        yTdvc = regionDvc.Top;
                        widthDvc = regionDvc.Width;
                        heightDvc = regionDvc.Height;
                    }
                    else
                    {
                        sText = "<Rectangle Width=\"" + regionDvc.Width.ToString() + "\" ";
                        sText = sText + "Height=\"" + regionDvc.Height.ToString() + "\" ";
                        sText = sText + "Fill=\"LightGray\" ";
                        sText = sText + "Stroke=\"Black\" ";
                        sText = sText + "Canvas.Top=\"" + regionDvc.Top.ToString() + "\" ";
                        sText = sText + "Canvas.Left=\"" + regionDvc.Left.ToString() + "\" />";
                    }

                    writer.WriteLine(sText);
                    // The label is always written here, even when m_labelBox[0] is empty, unlike
                    // the SVG icon path.
                    Rectangle boxDvc = m_labelBox[0];
                    sText = "<TextBlock ";
                    sText = sText + "Width=\"" + boxDvc.Width.ToString() + "\" ";
                    sText = sText + "Height=\"" + boxDvc.Height.ToString() + "\" ";
                    sText = sText + "Canvas.Top=\"" + boxDvc.Top.ToString() + "\" ";
                    sText = sText + "Canvas.Left=\"" + boxDvc.Left.ToString() + "\" ";
                    sText = sText + "TextAlignment=\"Center\">" + MetadataSDK.XmlUtility.EscapeXmlChars(m_ID) + "</TextBlock>";
                    writer.WriteLine(sText);
                }
                else
                {
                    // nameId stays empty for ordinary blocks, so the rect element gets no Name
                    // attribute.
                    string nameId = String.Empty;
                    if (m_bHysysSubflowsheet)
                    {
                        nameId = "Name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_SubflowsheetName)) + "BLOCK\"";
                        xLdvc = regionDvc.Left;
                        yTdvc = regionDvc.Top;
                        widthDvc = regionDvc.Width;
                        heightDvc = regionDvc.Height;
                    }
                    sText = "<rect " + nameId + " fill=\"lightgray\"";
                    sText = sText + " width=\"" + regionDvc.Width.ToString() + "\" ";
                    sText = sText + "height=\"" + regionDvc.Height.ToString() + "\" ";
                    sText = sText + "style=\"stroke:#FF0066;stroke-width:3\"";
                    sText = sText + " y=\"" + regionDvc.Top.ToString() + "\" ";
                    sText = sText + "x=\"" + regionDvc.Left.ToString() + "\" />";
                    writer.WriteLine(sText);
                    Rectangle lblbounds = m_labelBox[0];
                    writer.WriteLine("<g class=\"labelObject\" transform=\"translate(" + lblbounds.Left + "," + lblbounds.Top + ")\">");
                    // The label background is sized from the block region (plus 2 and 3 pixels),
                    // not from the label box; only its position comes from m_labelBox[0].
                    sText = "<rect class=\"blockRect\" x=\"-1\" width=\"" + (regionDvc.Width + 2).ToString() + "\" height=\"" + (regionDvc.Height + 3).ToString() + "\"></rect>";
                    sText = sText + "<text x=\"2\" y=\"12\">" + MetadataSDK.XmlUtility.EscapeXmlChars(m_ID) + "</text>";
                    writer.WriteLine(sText);
                    writer.WriteLine("</g>");
                }
            }

            // The two closing tags match the Canvas opened in GenXaml and the one opened at the
            // start of this method.
            if (bIndependent)
            {
                writer.WriteLine("</Canvas>");
                writer.WriteLine("</Canvas>");
                if (m_ModelName == "HIERARCHY" || m_bHysysSubflowsheet)
                {
                    string bname;
                    if (m_ModelName == "HIERARCHY")
                    {
                        bname = MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_ID));
                    }
                    else
                    {
                        bname = MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_SubflowsheetName));
                    }
                    // For an icon block that is neither HIERARCHY nor a subflowsheet, these values
                    // are the pixel deltas from the icon path, not absolute positions. This branch
                    // only runs for the two subflowsheet cases, whose branches above replaced
                    // them.
                    writer.WriteLine("<RadioButton Name=\"" + bname + "BUTTON\" GroupName=\"pfd\" " +
                        "Canvas.Top=\"" + yTdvc.ToString() + "\" Canvas.Left=\"" + xLdvc.ToString() + "\" " +
                        "Width=\"" + widthDvc.ToString() + "\" Height=\"" + heightDvc.ToString() + "\">");
                    writer.WriteLine("<RadioButton.Template>");
                    writer.WriteLine("<ControlTemplate>");
                    writer.WriteLine("<Rectangle Width=\"" + widthDvc.ToString() + "\" Height=\"" + heightDvc.ToString() + "\" Fill=\"Transparent\" Canvas.Top=\"" + yTdvc.ToString() + "\" Canvas.Left=\"" + xLdvc.ToString() + "\" />");
                    writer.WriteLine("</ControlTemplate>");
                    writer.WriteLine("</RadioButton.Template>");
                    writer.WriteLine("</RadioButton>");
                }

            }
        }

        /// <summary>
        /// Writes nothing until a position is set. In stand-alone mode it opens the outer Canvas
        /// that GenXaml2 later closes; otherwise it wraps the output in a yy:Block element and
        /// closes that element itself.
        /// </summary>
        internal override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone)
        {
            if (!m_bLocationSet)
            {
                return;
            }

            string sText;
            if (bStandAlone)
            {
                if (m_ModelName == "HIERARCHY")
                {
                    // The SCALE suffix and the BLOCK and BUTTON suffixes in GenXaml2 all build on
                    // the same normalized name, which ties the canvas, outline and overlay
                    // together.
                    sText = "<Canvas Name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_ID)) + "SCALE\" Style=\"{StaticResource Subflowsheet}\" ";
                }
                else if (m_bHysysSubflowsheet)
                {
                    sText = "<Canvas Name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(NormalizedName(m_SubflowsheetName)) + "SCALE\" Style=\"{StaticResource Subflowsheet}\" ";
                }
                else
                {
                    sText = "<Canvas Style=\"{StaticResource Block}\" ";
                }
            }
            else
            {
                sText = "<yy:Block BlockID=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(m_ID) + "\" Style=\"{StaticResource Block}\" ";
            }

            // Builds a tooltip of the form ID(Model), for example "B1(Mixer)". Any double quote
            // left after escaping is turned into a single quote so it cannot end the attribute.
            string tooltip = MetadataSDK.XmlUtility.EscapeXmlChars(m_ID) + "(" + MetadataSDK.XmlUtility.EscapeXmlChars(m_ModelName) + ")";
            if (tooltip.Contains("\""))
            {
                tooltip = tooltip.Replace('\"', '\'');
            }
            sText = sText + "ToolTip=\"" + tooltip + "\">";
            writer.WriteLine(sText);

            // Passes bStandAlone as bIndependent so that GenXaml2 adds the render transform, the
            // inner canvas, both closing tags and the overlay only in stand-alone mode.
            GenXaml2(env, writer, bStandAlone, false);

            if (!bStandAlone)
            {
                writer.WriteLine("</yy:Block>");
            }
        }

        /// <summary>
        /// Writes one SVG group per block. The group's class and path attributes mark
        /// subflowsheets: the path is m_ID for HIERARCHY and m_SubflowsheetName for the other
        /// subflowsheet case. The body comes from GenXaml2 in SVG, non-independent mode.
        /// </summary>
        internal override void GenSvg(Pfsenv env, StreamWriter writer, Dictionary<string, string> mcomposition)
        {
            string blockId = MetadataSDK.XmlUtility.EscapeXmlChars(m_ID);
            if (m_ModelName == "HIERARCHY")
            {
                writer.WriteLine("<g actid=\"" + blockId + "\" id=\"block" + blockId + "\" class=\"subFlowsheetRect svgBlock\" path=\"" + blockId + "\" blockType=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(m_ModelName) + "\">");
            }
            else if (m_bHysysSubflowsheet)
            {
                writer.WriteLine("<g actid=\"" + blockId + "\" id=\"block" + blockId + "\" class=\"subFlowsheetRect svgBlock\" path=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(m_SubflowsheetName) + "\" blockType=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(m_ModelName) + "\">");
            }
            else
            {
                writer.WriteLine("<g actid=\"" + blockId + "\" id=\"block" + blockId + "\"  class=\"svgBlock\" blockType=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(m_ModelName) + "\">");
            }
            writer.WriteLine("<desc>Block: " + blockId + "</desc>");
            writer.WriteLine("<metadata>");
            writer.WriteLine("<inlets>");
            // The metadata names every connected inlet and outlet stream by ID.
            foreach (Stream st in m_inletstreams)
            {
                writer.WriteLine("<inlet name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(st.m_ID) + "\"/>");
            }
            writer.WriteLine("</inlets>");
            writer.WriteLine("<outlets>");
            foreach (Stream st in m_outletstreams)
            {
                writer.WriteLine("<outlet name=\"" + MetadataSDK.XmlUtility.EscapeXmlChars(st.m_ID) + "\"/>");
            }
            writer.WriteLine("</outlets>");
            writer.WriteLine("</metadata>");
            GenXaml2(env, writer, false, true);
            writer.WriteLine("</g>");
        }

        /// <summary>
        /// Uses Write rather than WriteLine, so the group tags are not followed by line breaks.
        /// </summary>
        internal override void GenMainSvg(Pfsenv env, StreamWriter writer)
        {
            writer.Write("<g>");
            GenXaml2(env, writer, false, true);
            writer.Write("</g>");
        }

        /// <summary>
        /// Builds the same block description as GenXaml2, but as XmlDocument nodes: a Vessel
        /// element appended under the flowsheet's Vessels child. Values are set unescaped because
        /// XmlElement.SetAttribute escapes them when the document is saved.
        /// </summary>
        internal override void Genaspfd(System.Xml.XmlDocument aspfd, System.Xml.XmlElement currentFlowSheet, Pfsenv env, ref Dictionary<string, string> mcomposition)
        {
            int cx = 0;
            int cy = 0;
            env.WcToDvc(m_bx[0], m_by[0], out cx, out cy);

            int xLdvc = 0, yTdvc = 0, widthDvc = 0, heightDvc = 0;

            XmlNode docChildsList = null;
            // Reuses the first child named Vessels in any letter case and creates one only if none
            // exists, so repeated calls gather every block under one list.
            foreach (XmlNode currentnode in currentFlowSheet.ChildNodes)
            {
                if (currentnode.Name.Equals("Vessels", StringComparison.OrdinalIgnoreCase))
                {
                    docChildsList = currentnode;
                    break;
                }
            }
            if (docChildsList == null)
            {
                docChildsList = aspfd.CreateElement("Vessels");
                currentFlowSheet.AppendChild(docChildsList);
            }

            XmlElement vessel = aspfd.CreateElement("Vessel");
            // Uses the same ID(Model) format as GenXaml, with double quotes swapped for single
            // quotes, but without XML escaping.
            string tooltip = m_ID + "(" + m_ModelName + ")";
            if (tooltip.Contains("\""))
            {
                tooltip = tooltip.Replace('\"', '\'');
            }
            vessel.SetAttribute("ToolTip", tooltip);
            vessel.SetAttribute("ModelName", m_ModelName);
            vessel.SetAttribute("ID", m_ID);
            if (m_ModelName == "HIERARCHY")
            {
                vessel.SetAttribute("Name", NormalizedName(m_ID));
                vessel.SetAttribute("Style", "Subflowsheet");
            }
            else if (m_bHysysSubflowsheet)
            {
                vessel.SetAttribute("Name", NormalizedName(m_SubflowsheetName));
                vessel.SetAttribute("Style", "Subflowsheet");
            }
            else
            {
                vessel.SetAttribute("Style", "Block");
            }


            // The icon library returns an element, and the extra rectangles and label are appended
            // to it. Its layout inputs match GenXaml2's icon path.
            if (m_icon != null)
            {
                Rectangle blockRegion = new Rectangle();
                env.WcToDvcDelta(m_xLeft, out xLdvc);
                env.WcToDvcDelta(m_yTop, out yTdvc);
                env.WcToDvcDelta(m_xRight - m_xLeft, out widthDvc);
                env.WcToDvcDelta(m_yTop - m_yBottom, out heightDvc);
                blockRegion.X = -xLdvc;
                blockRegion.Y = -yTdvc;
                blockRegion.Width = widthDvc;
                blockRegion.Height = heightDvc;
                double scaleX = m_RotateMirrorState.MirrorState == Mirror.MirrorY ? -m_scale : m_scale;
                double scaleY = m_RotateMirrorState.MirrorState == Mirror.MirrorX ? -m_scale : m_scale;
                if (m_bHysysBlock)
                {
                    scaleX = scaleX * m_HysysScaleX;
                    scaleY = scaleY * m_HysysScaleY;
                }
                XmlElement independent = env.m_iconlib.Genaspfd(aspfd, m_icon, cx, cy, blockRegion, scaleX, scaleY, m_RotateMirrorState.RotateState);
                // Unlike GenXaml2, this rectangle is added whenever m_bHysysSubflowsheet is set;
                // there is no SVG/XAML distinction here.
                if (m_bHysysSubflowsheet)
                {
                    float hscaleX = m_HysysWidth / (m_xRight - m_xLeft);
                    float hscaleY = m_HysysHeight / (m_yTop - m_yBottom);
                    env.WcToDvc(m_xLeft * hscaleX + m_bx[0], m_yTop * hscaleY + m_by[0], out xLdvc, out yTdvc);
                    int xRdvc2, yBdvc2;
                    env.WcToDvc(m_xRight * hscaleX + m_bx[0], m_yBottom * hscaleY + m_by[0], out xRdvc2, out yBdvc2);
                    widthDvc = xRdvc2 - xLdvc;
                    heightDvc = yBdvc2 - yTdvc;

                    XmlElement modelRectangle = aspfd.CreateElement("SubflowsheetRectangle");
                    modelRectangle.SetAttribute("Name", NormalizedName(m_SubflowsheetName) + "BLOCK");
                    modelRectangle.SetAttribute("Width", widthDvc.ToString());
                    modelRectangle.SetAttribute("Height", heightDvc.ToString());
                    modelRectangle.SetAttribute("Top", yTdvc.ToString());
                    modelRectangle.SetAttribute("Left", xLdvc.ToString());
                    modelRectangle.SetAttribute("Stroke", "#FF0066");
                    modelRectangle.SetAttribute("StrokeThickness", "3");
                    independent.AppendChild(modelRectangle);
                }
                if (m_ModelName == "HIERARCHY")
                {
                    env.WcToDvc(m_bx[0] + m_scale * m_xLeft, m_by[0] + m_scale * m_yTop, out xLdvc, out yTdvc);
                    widthDvc = (int)(widthDvc * m_scale);
                    heightDvc = (int)(heightDvc * m_scale);
                    XmlElement modelRectangle = aspfd.CreateElement("ModelRectangle");
                    modelRectangle.SetAttribute("Name", NormalizedName(m_ID) + "BLOCK");
                    modelRectangle.SetAttribute("Width", widthDvc.ToString());
                    modelRectangle.SetAttribute("Height", heightDvc.ToString());
                    modelRectangle.SetAttribute("Top", yTdvc.ToString());
                    modelRectangle.SetAttribute("Left", xLdvc.ToString());
                    modelRectangle.SetAttribute("Stroke", "#FF0066");
                    modelRectangle.SetAttribute("StrokeThickness", "3");
                    independent.AppendChild(modelRectangle);
                }
                // The label is added for every non-terminal block, even when m_labelBox[0] is
                // still empty.
                if (m_nTerminal == 0)
                {
                    Rectangle bounds = m_labelBox[0];
                    string txt = m_ID;

                    XmlElement modelLabel = aspfd.CreateElement("Label");
                    modelLabel.SetAttribute("Width", bounds.Width.ToString());
                    modelLabel.SetAttribute("Height", bounds.Height.ToString());
                    modelLabel.SetAttribute("Top", bounds.Top.ToString());
                    modelLabel.SetAttribute("Left", bounds.Left.ToString());
                    modelLabel.SetAttribute("Content", txt);
                    independent.AppendChild(modelLabel);
                }
                vessel.AppendChild(independent);
            }
            else if (!m_region.IsEmpty)
            {
                // The fallback for a block with no icon: its cached region and label box are
                // wrapped in a Region element.
                XmlElement region = aspfd.CreateElement("Region");
                Rectangle regionDvc = m_region;
                XmlElement modelRectangle = aspfd.CreateElement("Rectangle");
                modelRectangle.SetAttribute("Width", regionDvc.Width.ToString());
                modelRectangle.SetAttribute("Height", regionDvc.Height.ToString());
                modelRectangle.SetAttribute("Top", regionDvc.Top.ToString());
                modelRectangle.SetAttribute("Left", regionDvc.Left.ToString());
                modelRectangle.SetAttribute("Fill", "LightGray");
                if (m_bHysysSubflowsheet)
                {
                    modelRectangle.SetAttribute("Name", NormalizedName(m_SubflowsheetName) + "BLOCK");
                    modelRectangle.SetAttribute("Stroke", "#FF0066");
                    modelRectangle.SetAttribute("StrokeThickness", "3");
                    xLdvc = regionDvc.Left;
                    yTdvc = regionDvc.Top;
                    widthDvc = regionDvc.Width;
                    heightDvc = regionDvc.Height;
                }
                else
                    modelRectangle.SetAttribute("Stroke", "Black");
                region.AppendChild(modelRectangle);
                Rectangle boxDvc = m_labelBox[0];
                XmlElement modelLabel = aspfd.CreateElement("Label");
                modelLabel.SetAttribute("Width", boxDvc.Width.ToString());
                modelLabel.SetAttribute("Height", boxDvc.Height.ToString());
                modelLabel.SetAttribute("Top", boxDvc.Top.ToString());
                modelLabel.SetAttribute("Left", boxDvc.Left.ToString());
                modelLabel.SetAttribute("Content", m_ID);
                region.AppendChild(modelLabel);
                vessel.AppendChild(region);
            }
            // Corresponds to GenXaml2's RadioButton overlay. It takes its geometry from whichever
            // branch above last set xLdvc, yTdvc, widthDvc and heightDvc.
            if (m_bHysysSubflowsheet || m_ModelName == "HIERARCHY")
            {
                string bname;
                if (m_ModelName == "HIERARCHY")
                {
                    bname = NormalizedName(m_ID);
                }
                else
                {
                    bname = NormalizedName(m_SubflowsheetName);
                }

                XmlElement independent = aspfd.CreateElement("Independent");
                independent.SetAttribute("CenterX", cx.ToString());
                independent.SetAttribute("CenterY", cy.ToString());
                independent.SetAttribute("Name", bname + "BUTTON");
                independent.SetAttribute("ScaleX", "1.0");
                independent.SetAttribute("ScaleY", "1.0");

                independent.SetAttribute("Width", widthDvc.ToString());
                independent.SetAttribute("Height", heightDvc.ToString());
                independent.SetAttribute("Top", yTdvc.ToString());
                independent.SetAttribute("Left", xLdvc.ToString());
                independent.SetAttribute("Fill", "Transparent");
                vessel.AppendChild(independent);

            }
            docChildsList.AppendChild(vessel);
        }

        /// <summary>
        /// Sizes the label box from the text of m_ID and anchors it at (cx, cy). Without a Graphics
        /// object it assumes 12 units per character and a fixed height value of 15. For "B1" that
        /// gives lx 24 and ly 15, so the box is X=cx, Y=cy-45, Width=(24+15)*2=78, Height=60. With
        /// a Graphics object, the height equals the measured text height, and the width is the text
        /// width plus half the height.
        /// </summary>
        private void LabelBox(Graphics g, Pfsenv env, int cx, int cy)
        {
            float lx;
            float ly;
            if (g == null)
            {
                lx = m_ID.Length * 12;
                ly = 15;
            }
            else
            {
                SizeF strSize = g.MeasureString(m_ID, env.m_curFont);
                lx = strSize.Width / 2;
                ly = strSize.Height / 4;
            }
            m_labelBox[0].X = cx;
            m_labelBox[0].Y = cy - (int)(ly * 3);
            // The sum is cast to int before doubling, so the width is always even.
            m_labelBox[0].Width = (int)(lx + ly) * 2;
            m_labelBox[0].Height = (int)(ly * 4);
        }

        /// <summary>
        /// Fills and outlines m_labelBox[type] as a four-point polygon using environment brush 15
        /// and pen 0. type must be 0, 1 or 2.
        /// </summary>
        protected void DrawLabelBox0(Graphics g, Pfsenv env, int type)
        {
            int xl = m_labelBox[type].Left;
            int yt = m_labelBox[type].Top;
            int xr = m_labelBox[type].Right;
            int yb = m_labelBox[type].Bottom;
            Point[] point = new Point[4];
            point[0].X = xl;
            point[0].Y = yt;
            point[1].X = xr;
            point[1].Y = yt;
            point[2].X = xr;
            point[2].Y = yb;
            point[3].X = xl;
            point[3].Y = yb;
            Brush brush = env.UseBrush(15);
            Pen pen = env.UsePen(0);
            g.FillPolygon(brush, point);
            g.DrawPolygon(pen, point);
        }

        /// <summary>
        /// Returns the scaled extents moved to the block position. For extents ±0.4, m_scale 1 and
        /// position (10,5), the result is xl 9.6, xr 10.4, yt 5.4 and yb 4.6. Passing a null env
        /// skips the visibility check; on a hidden block the ref values are left as they were and
        /// false is returned.
        /// </summary>
        internal override bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb)
        {
            if (env != null && !IsVisible(env))
            {
                return false;
            }
            xl = m_xLeft * m_scale + m_bx[0];
            xr = m_xRight * m_scale + m_bx[0];
            yt = m_yTop * m_scale + m_by[0];
            yb = m_yBottom * m_scale + m_by[0];
            return true;
        }

        /// <summary>
        /// Scales the extents so their span equals m_HysysWidth by m_HysysHeight. With extents
        /// -0.4..0.4 and width 2, scaleX is 2.5, giving xl = bx - 1 and xr = bx + 1. SetHysysSize
        /// must run first.
        /// </summary>
        public void GetHysysField(ref float xl, ref float yt, ref float xr, ref float yb)
        {
            float scaleX = m_HysysWidth / (m_xRight - m_xLeft);
            float scaleY = m_HysysHeight / (m_yTop - m_yBottom);
            xl = m_xLeft * scaleX + m_bx[0];
            xr = m_xRight * scaleX + m_bx[0];
            yt = m_yTop * scaleY + m_by[0];
            yb = m_yBottom * scaleY + m_by[0];
        }

        internal void GetWc(ref float x, ref float y)
        {
            // After a 90 or 270 degree turn, ConvCoord has already swapped the axes, so x takes
            // the y scale and y takes the x scale.
            if (m_scalex != 0) //hysys
            {
                if (m_RotateMirrorState.RotateState == Rotation.r270 ||
                    m_RotateMirrorState.RotateState == Rotation.r90)
                {
                    x = m_bx[0] + x * m_scaley;
                    y = m_by[0] + y * m_scalex;
                }
                else
                {
                    x = m_bx[0] + x * m_scalex;
                    y = m_by[0] + y * m_scaley;
                }
            }
            else
            {
                // Uniform scaling, used whenever SetHysysScale has not produced a nonzero
                // m_scalex.
                x = m_bx[0] + x * m_scale;
                y = m_by[0] + y * m_scale;
            }
        }

        /// <summary>
        /// Reads the block's lines in a fixed order. Each key is optional, and a line is consumed
        /// only when its key matches, so the next key is tested against the same buffer. A positive
        /// MatchLine result counts as a match and leaves leftp as the parse position for the
        /// GetString, GetFloat and GetInt calls that follow.
        /// </summary>
        public override void LoadBkp(StreamReader sr, Flowsheet flowsheet)
        {
            string buff = sr.ReadLine();
            int leftp;
            leftp = Flowsheet.MatchLine(buff, "Version:");
            if (leftp > 0)
            {
                buff = sr.ReadLine();
            }
            leftp = Flowsheet.MatchLine(buff, "DisplayName:");
            if (leftp > 0)
            {
                m_DisplayName = Flowsheet.GetString(buff, ref leftp);
                buff = sr.ReadLine();
            }
            leftp = Flowsheet.MatchLine(buff, "ICON:");
            if (leftp > 0)
            {
                m_IconName = Flowsheet.GetString(buff, ref leftp);
            }
            // Unlike most keys, the line after the ICON position is read whether or not ICON
            // matched. The same happens after "At", so both slots are always consumed.
            buff = sr.ReadLine();
            leftp = Flowsheet.MatchLine(buff, "Flag");
            if (leftp > 0)
            {
                m_flag = Flowsheet.GetInt(buff, ref leftp);
                buff = sr.ReadLine();
            }
            leftp = Flowsheet.MatchLine(buff, "Section");
            if (leftp > 0)
            {
                m_SectionName = Flowsheet.GetString(buff, ref leftp);
                buff = sr.ReadLine();
            }
            leftp = Flowsheet.MatchLine(buff, "At");
            if (leftp > 0)
            {
                m_bLocationSet = true;
                m_bx[0] = Flowsheet.GetFloat(buff, ref leftp);
                m_by[0] = Flowsheet.GetFloat(buff, ref leftp);
            }
            buff = sr.ReadLine();
            leftp = Flowsheet.MatchLine(buff, "Parent");
            if (leftp > 0)
            {
                buff = sr.ReadLine();
            }
            // "Parent" and "Annotation At" lines are skipped without being stored; only "Label At"
            // keeps its offset.
            leftp = Flowsheet.MatchLine(buff, "Label At");
            if (leftp > 0)
            {
                m_bLabelLocationSet = true;
                m_labx[0] = Flowsheet.GetFloat(buff, ref leftp);
                m_laby[0] = Flowsheet.GetFloat(buff, ref leftp);
                buff = sr.ReadLine();
            }
            leftp = Flowsheet.MatchLine(buff, "Annotation At");
            if (leftp > 0)
            {
                buff = sr.ReadLine();
            }
            leftp = Flowsheet.MatchLine(buff, "Unplaced");
            if (leftp > 0)
            {
                m_bUnplaced = true;
                buff = sr.ReadLine();
            }

            // The Scale line holds a float scale, a text token that is read and dropped, and an
            // integer orientation code. Codes 0 to 7 set both rotation and mirror; any other code
            // leaves the orientation as it was.
            leftp = Flowsheet.MatchLine(buff, "Scale");
            if (leftp > 0)
            {
                m_scale = Flowsheet.GetFloat(buff, ref leftp);
                Flowsheet.GetString(buff, ref leftp);
                int val = Flowsheet.GetInt(buff, ref leftp);
                switch (val)
                {
                    case 0:
                        m_RotateMirrorState.RotateState = Rotation.None;
                        m_RotateMirrorState.MirrorState = Mirror.None;
                        break;
                    case 1:
                        m_RotateMirrorState.RotateState = Rotation.None;
                        m_RotateMirrorState.MirrorState = Mirror.MirrorY;
                        break;
                    case 2:
                        m_RotateMirrorState.RotateState = Rotation.None;
                        m_RotateMirrorState.MirrorState = Mirror.MirrorX;
                        break;
                    case 3:
                        m_RotateMirrorState.RotateState = Rotation.r270;
                        m_RotateMirrorState.MirrorState = Mirror.None;
                        break;
                    case 4:
                        m_RotateMirrorState.RotateState = Rotation.r90;
                        m_RotateMirrorState.MirrorState = Mirror.None;
                        break;
                    case 5:
                        m_RotateMirrorState.RotateState = Rotation.r180;
                        m_RotateMirrorState.MirrorState = Mirror.None;
                        break;
                    case 6:
                        m_RotateMirrorState.RotateState = Rotation.r90;
                        m_RotateMirrorState.MirrorState = Mirror.MirrorX;
                        break;
                    case 7:
                        m_RotateMirrorState.RotateState = Rotation.r90;
                        m_RotateMirrorState.MirrorState = Mirror.MirrorY;
                        break;
                }
            }
        }

        /// <summary>
        /// Maps icon-local coordinates into the block's orientation; combinations not listed pass
        /// through unchanged. MirrorY negates x and MirrorX negates y. r270 maps (x,y) to (-y,x),
        /// so (1,0) becomes (0,1), while r90 maps it to (0,-1). r180 negates both, and the mixed
        /// cases combine a swap with sign changes.
        /// </summary>
        internal void ConvCoord(float x, float y, out float xx, out float yy)
        {
            Rotation rot = m_RotateMirrorState.RotateState;
            Mirror mir = m_RotateMirrorState.MirrorState;
            if (rot != Rotation.None || mir != Mirror.None)
            {
                if ((rot == Rotation.None && mir == Mirror.MirrorY) ||
                    (rot == Rotation.r180 && mir == Mirror.MirrorX))
                {
                    x = -x;
                }
                else if ((rot == Rotation.None && mir == Mirror.MirrorX) ||
                         (rot == Rotation.r180 && mir == Mirror.MirrorY))
                {
                    y = -y;
                }
                else if (rot == Rotation.r270 && mir == Mirror.None)
                {
                    float work = x;
                    x = -y;
                    y = work;
                }
                else if (rot == Rotation.r90 && mir == Mirror.None)
                {
                    float work = x;
                    x = y;
                    y = -work;
                }
                else if (mir == Mirror.None && rot == Rotation.r180)
                {
                    x = -x;
                    y = -y;
                }
                else if ((rot == Rotation.r90 && mir == Mirror.MirrorX) ||
                         (rot == Rotation.r270 && mir == Mirror.MirrorY))
                {
                    // r90 with MirrorX, or r270 with MirrorY, maps (1,2) to (-2,-1).
                    float work = x;
                    x = -y;
                    y = -work;
                }
                else if ((rot == Rotation.r90 && mir == Mirror.MirrorY) ||
                         (rot == Rotation.r270 && mir == Mirror.MirrorX))
                {
                    // r90 with MirrorY, or r270 with MirrorX, only swaps the axes: (1,2) becomes
                    // (2,1).
                    float work = x;
                    x = y;
                    y = work;
                }
            }
            xx = x;
            yy = y;
        }

        /// <summary>
        /// Selects the icon by model and icon name and takes the extents from it when found. If no
        /// icon is found, the previous extents stay, and Resize may later fit the block to its
        /// streams.
        /// </summary>
        public void SetIcon(PfsIcon iconlib)
        {
            m_icon = iconlib.SelectIcon(m_ModelName, m_IconName);
            if (m_icon != null)
            {
                GetIconSize();
            }
        }

        /// <summary>
        /// Looks up an icon under the "Hysys" key, using the mapped unit type and the icon name
        /// joined by '/'. The export scale factors are set so that the icon's width becomes scalex
        /// and its height becomes scaley, with y negated. For extents ±0.4 and scalex 2,
        /// m_HysysScaleX = 2/0.8 = 2.5. When bRotated is set, the opposite extent is divided
        /// instead, because GetIconSize has already swapped the axes.
        /// </summary>
        public void SetHysysIcon(PfsIcon iconlib, string unittype, float scalex, float scaley, bool bSubflowsheet, bool bRotated)
        {
            string type = iconlib.GetMappedType(unittype);
            m_icon = iconlib.SelectIcon("Hysys", type + "/" + m_IconName);
            // The subflowsheet flag is set even when no icon is found, so the region-rectangle
            // fallback still uses subflowsheet naming.
            m_bHysysSubflowsheet = bSubflowsheet;
            if (m_icon != null)
            {
                GetIconSize();
                if (bRotated)
                {
                    m_HysysScaleX = scalex / (m_yTop - m_yBottom);
                    m_HysysScaleY = -scaley / (m_xRight - m_xLeft);
                }
                else
                {
                    m_HysysScaleX = scalex / (m_xRight - m_xLeft);
                    m_HysysScaleY = -scaley / (m_yTop - m_yBottom);
                }
            }
        }


        /// <summary>
        /// Supplies the target size for GetHysysField and the subflowsheet outlines; it must be
        /// called before those are used.
        /// </summary>
        public void SetHysysSize(float width, float height)
        {
            m_HysysWidth = width;
            m_HysysHeight = height;
        }

        /// <summary>
        /// Must run after the extents are final, because it divides by them. For width 8 and
        /// extents -0.4..0.4, m_scalex = 8/4/0.8 = 2.5. Any nonzero result switches GetWc to
        /// per-axis scaling.
        /// </summary>
        public void SetHysysScale(float width, float height)
        {
            m_scalex = width / 4.0f / (m_xRight - m_xLeft);
            m_scaley = height / 4.0f / (m_yTop - m_yBottom);
        }

        /// <summary>
        /// Runs two opposite icon corners through ConvCoord, then reorders them, because rotation
        /// or mirroring can swap left with right or top with bottom. For example, icon field x
        /// -1..1, y -0.5..0.5 under r90 gives the corners (0.5,1) and (-0.5,-1), so left is -0.5,
        /// right 0.5, top 1 and bottom -1. m_icon must not be null here.
        /// </summary>
        public void GetIconSize()
        {
            float xl1;
            float xr1;
            float yt1;
            float yb1;
            m_icon.getField(out xl1, out xr1, out yt1, out yb1);
            float xl2;
            float yt;
            ConvCoord(xl1, yt1, out xl2, out yt);
            float xr2;
            float yb;
            ConvCoord(xr1, yb1, out xr2, out yb);
            m_xLeft = xl2 < xr2 ? xl2 : xr2;
            m_xRight = xl2 < xr2 ? xr2 : xl2;
            m_yTop = yt < yb ? yb : yt;
            m_yBottom = yt < yb ? yt : yb;
        }

    }
}
