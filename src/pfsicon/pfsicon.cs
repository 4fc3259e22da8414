/*
 * Loads icon definitions from XML and turns a chosen icon into XAML, SVG or aspfd markup.
 * PfsIcon.LoadXml builds a Model for each Model element. Each Model builds its Icon objects, and
 * each Icon reads its drawing code, field box and ports into its current IconPhase and its port
 * list. SelectIcon then finds an icon by model and icon name and records it as m_curIcon. The Gen
 * methods scale the icon's stored code so its field width fills a target rectangle, then place and
 * rotate it at a given point. Pfsenv and ViewCoeff hold a separate world-to-device mapping with
 * fit, zoom and flip handling.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Drawing;
using System.Globalization;
using MetadataSDK.pfsicon;

namespace pfsicon
{
	/// <summary>
	/// Icon drawn from stored XAML or SVG text. m_bXamlCode and m_bSvgCode, set while loading,
	/// decide which generator emits m_sCode, and the current IconPhase supplies the field box used
	/// for scaling.
	/// </summary>
	public class Icon
	{
		public bool m_bDefault = false;
        internal string m_sIconName = null;
        internal string m_sModelName = null;
		/// <summary>
		/// IconPhase list indexed by phase number. The constructor puts phase 0 in it, and m_phases
		/// starts at 1 to match.
		/// </summary>
		private ArrayList m_IconPhase;
		public ArrayList m_Params;
		private int m_phases = 1;
		private ArrayList m_Ports;
		private IconPhase m_curIconPhase;

		internal string m_sCode;
		internal bool m_bCompiled;
		internal bool m_bXamlCode;
        internal bool m_bSvgCode;
		internal string m_sTextCode;

		/// <summary>
		/// Starts with a single phase 0 that is also the current phase, so getField and LoadXml
		/// always have a phase to read or write.
		/// </summary>
		public Icon()
		{
			m_IconPhase = new ArrayList();
			m_IconPhase.Add(m_curIconPhase = new IconPhase(0));

			m_Ports = new ArrayList();
			m_Params = new ArrayList();
			m_bCompiled = false;
			m_bXamlCode = false;
            m_bSvgCode = false;
		}
		/// <summary>
		/// Qualified name "model.icon". Either part prints as empty text while its field is still
		/// null, since string concatenation treats null as empty.
		/// </summary>
		public string Name
		{
			get
			{
				return m_sModelName+"."+m_sIconName;
			}
		}
		/// <summary>
		/// Linear scan returning the first port whose name matches exactly, case-sensitive, or
		/// null.
		/// </summary>
		public IOPort GetPort(string name)
		{
			foreach (IOPort port in m_Ports)
			{
				if (port.PortName==name)
					return port;
			}
			return null;
		}

        /// <summary>
        /// Builds a XAML fragment with a Canvas root when bStandAlone, otherwise a yy:Icon element.
        /// It holds a transform group that scales, moves the origin to (px, py) and rotates about
        /// that point, followed by the XAML code when the icon has any.
        /// </summary>
        public string GenXaml(Pfsenv env, int px, int py, Rectangle rect, bool bStandAlone, double iconscalex, double iconscaley, Rotation angle)
		{
			string ret;
			
            if (bStandAlone)
            {
                ret = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\r\n";
            }
            else
            {
                ret = "<yy:Icon IconName=\"" + m_sIconName + "\" Style=\"{StaticResource Icon}\">\r\n";
            }

            ret += "<Canvas.RenderTransform>\r\n";
            ret += "<TransformGroup>\r\n";

            if (m_bXamlCode)
            {
                float xl, xr, yt, yb;
                m_curIconPhase.getField(out xl, out xr, out yt, out yb);

                // The scale makes the icon's field, times 100, span the rectangle. With the
                // default field -0.4 to 0.4 (80 units) and rect.Width 160 the factor is 2, times
                // iconscalex. For quarter turns rect.Height is used, since the icon's width then
                // lies along the rectangle's height.
                int width = rect.Width;
                if (angle == Rotation.r90 || angle == Rotation.r270)
                {
                    width = rect.Height;
                }
                double scalex = width / (double)((xr - xl) * 100) * iconscalex;
                double scaley = width / (double)((xr - xl) * 100) * iconscaley;
                // InvariantCulture keeps '.' as the decimal separator whatever the machine locale,
                // so the XAML parses the same everywhere.
                ret = ret + "<ScaleTransform ScaleX=\"" + scalex.ToString(CultureInfo.InvariantCulture.NumberFormat)+ "\" ScaleY=\""+scaley.ToString(CultureInfo.InvariantCulture.NumberFormat)+"\" />\r\n";
            }
            else
            {
                // Without XAML code the caller's scale factors are written unchanged, and no
                // drawing content follows the transform.
                ret = ret + "<ScaleTransform ScaleX=\"" + iconscalex.ToString(CultureInfo.InvariantCulture) + "\" ScaleY=\"" + iconscaley.ToString(CultureInfo.InvariantCulture) + "\" />\r\n";
            }
			
			// Set the icon's origin
			ret = ret + "<TranslateTransform X=\"" + px.ToString() + "\" Y=\""+py.ToString()+"\"/>\r\n";

            // Order inside the TransformGroup matters: scale applies first, then the translate,
            // then rotation centred on (px, py). As a result the icon turns about its placed
            // origin rather than about (0, 0).
            ret = ret + "<RotateTransform Angle=\"" + RotationAndMirror.GetAngle(angle) + "\" CenterX=\"" + px.ToString() + "\" CenterY=\"" + py.ToString() + "\"/>\r\n";

            ret = ret + "</TransformGroup>\r\n";
			ret = ret + "</Canvas.RenderTransform>\r\n";
			if (m_bXamlCode)
				ret = ret + m_sCode+"\r\n";

            if (bStandAlone)
            {
                ret = ret + "</Canvas>";
            }
            else
            {
                ret = ret + "</yy:Icon>";
            }
			return ret;
		}

        /// <summary>
        /// Builds an Icon element with name, centre, scale and angle attributes. The scale follows
        /// the same field-to-rectangle rule as GenXaml, and the element is returned unattached for
        /// the caller to insert.
        /// </summary>
        public XmlElement Genaspfd(XmlDocument doc, Pfsenv env, int centerx, int centery, Rectangle rect, double iconscalex, double iconscaley, Rotation angle)
        {
            double scalex = iconscalex;
            double scaley = iconscaley;

            XmlElement icon = doc.CreateElement("Icon");
            icon.SetAttribute("IconName", m_sIconName);
            icon.SetAttribute("CenterX", centerx.ToString());
            icon.SetAttribute("CenterY", centery.ToString());

            if (m_bXamlCode)
            {
                float xl, xr, yt, yb;
                m_curIconPhase.getField(out xl,out xr,out yt,out yb);

                int width = rect.Width;
                if (angle == Rotation.r90 || angle == Rotation.r270)
                {
                    width = rect.Height;
                }

                // Same ratio as GenXaml: rect width (height for quarter turns) over the field
                // width times 100, multiplied by the caller's factor.
                scalex = width / (double)(((xr-xl)*100)) * iconscalex;
                scaley = width / (double)(((xr - xl) * 100)) * iconscaley;

                icon.SetAttribute("ScaleX", scalex.ToString(CultureInfo.InvariantCulture));
                icon.SetAttribute("ScaleY", scaley.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                icon.SetAttribute("ScaleX", iconscalex.ToString(CultureInfo.InvariantCulture));
                icon.SetAttribute("ScaleY", iconscaley.ToString(CultureInfo.InvariantCulture));
            }

            icon.SetAttribute("Angle", RotationAndMirror.GetAngle(angle));

            return icon;
        }

        /// <summary>
        /// Wraps the SVG code in a g element whose matrix scales, rotates and moves it to (px, py).
        /// It returns an empty string unless an Svg element was loaded.
        /// </summary>
        public string GenSvg(Pfsenv env, int px, int py, Rectangle rect, bool bStandAlone, double iconscalex, double iconscaley, Rotation angle)
        {
            string ret="";

            if (m_bSvgCode)
            {
                float xl, xr, yt, yb;
                m_curIconPhase.getField(out xl, out xr, out yt, out yb);

                int width = rect.Width;
                if (angle == Rotation.r90 || angle == Rotation.r270)
                {
                    width = rect.Height;
                }

                double scalex = width / (double)((xr - xl) * 100) * iconscalex;
                double scaley= width / (double)((xr - xl) * 100) * iconscaley;

                // SVG matrix(a b c d e f) maps (x, y) to (a*x + c*y + e, b*x + d*y + f). With a
                // and d zero the axes swap: x' = scaley*y + px and y' = scalex*x + py. Negating
                // scaley for r90, or scalex for r270, picks the turning direction.
                if (angle == Rotation.r90 || angle == Rotation.r270)
                {
                    if (angle == Rotation.r90)
                    {
                        scaley = -scaley;
                    }
                    else
                    {
                        scalex = -scalex;
                    }
                    ret = ret + "<g transform=\"matrix(0 " + scalex.ToString(CultureInfo.InvariantCulture) + " " + scaley.ToString(CultureInfo.InvariantCulture) + " 0 " + px.ToString() + " " + py.ToString() + ")\">";
                }
                else
                {
                    // For r180 both factors are negated, giving a half turn; None keeps the plain
                    // diagonal scale.
                    if (angle == Rotation.r180)
                    {
                        scalex = -scalex;
                        scaley = -scaley;
                    }
                    ret = ret + "<g transform=\"matrix(" + scalex.ToString(CultureInfo.InvariantCulture) + " 0 0 " + scaley.ToString(CultureInfo.InvariantCulture) + " " + px.ToString() + " " + py.ToString() + ")\">";
                }
                ret = ret + this.m_sCode;
                ret = ret + "</g>";
            }
            return ret;
        }

		/// <summary>
		/// Reads an Icon element's children in document order. Code, Xaml and Svg each overwrite
		/// m_sCode, so the last one wins. Dimension and Range both write the current phase's field,
		/// and again the last one wins.
		/// </summary>
		public void LoadXml(XmlNode root)
		{
			foreach (XmlNode child in root.ChildNodes)
			{
				if (child.Name=="Code")
				{
					m_sCode = child.InnerText;
				}
				else if (child.Name=="Xaml")
				{
					m_bXamlCode = true;
					m_sCode = child.InnerText;
				}
				else if (child.Name == "XamlText")
				{
					m_bXamlCode = true;
					m_sTextCode = child.InnerText;
				}
                else if (child.Name == "Svg")
                {
                    m_bSvgCode = true;
                    m_sCode = child.InnerText;
                }
				else if (child.Name=="Dimension")
				{
					float xl, xr, yt, yb;
					// Values are parsed with the invariant culture. A missing attribute makes the
					// indexer return null, and reading .Value then throws.
					xl = float.Parse(child.Attributes["Left"].Value, CultureInfo.InvariantCulture.NumberFormat);
					xr = float.Parse(child.Attributes["Right"].Value, CultureInfo.InvariantCulture.NumberFormat);
					yt = float.Parse(child.Attributes["Top"].Value, CultureInfo.InvariantCulture.NumberFormat);
					yb = float.Parse(child.Attributes["Bottom"].Value, CultureInfo.InvariantCulture.NumberFormat);
					m_curIconPhase.SetField(xl,xr,yt,yb);

				}
				else if (child.Name=="Range")
				{
					// Range values come in tenths: MinX="-4" and MaxX="4" give a field of -0.4 to
					// 0.4. SetField takes (xl, xr, yt, yb), hence maxy is passed before miny.
					float minx,maxx,maxy,miny;
					minx=float.Parse(child.Attributes["MinX"].Value, CultureInfo.InvariantCulture.NumberFormat)/10;
					maxx=float.Parse(child.Attributes["MaxX"].Value, CultureInfo.InvariantCulture.NumberFormat)/10;
					maxy=float.Parse(child.Attributes["MaxY"].Value, CultureInfo.InvariantCulture.NumberFormat)/10;
					miny=float.Parse(child.Attributes["MinY"].Value, CultureInfo.InvariantCulture.NumberFormat)/10;
					m_curIconPhase.SetField(minx,maxx,maxy,miny);
				}
				else if (child.Name=="Port")
				{
					// name, x and y are required; type, attrib and the x2/y2 pair are optional.
					string name = child.Attributes["name"].Value;
					IOPort ioport = new IOPort(name);
					if (child.Attributes["type"]!=null)
						ioport.IOtype = int.Parse(child.Attributes["type"].Value);
					if (child.Attributes["attrib"]!=null)
					{
						// Only the first character of attrib is kept, upper-cased when the port's
						// type is 1. type is read first so that this check sees the parsed value.
						char ch = child.Attributes["attrib"].Value[0];
						if (ioport.IOtype == 1)
							ch = Char.ToUpper(ch);
						ioport.Attribute = ch;
					}
					float x = float.Parse(child.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
					float y = float.Parse(child.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
					// With x2 present the port spans a segment and y2 must also exist; otherwise
					// the port is a single point.
					if (child.Attributes["x2"]!=null)
					{
						float x2 = float.Parse(child.Attributes["x2"].Value, CultureInfo.InvariantCulture.NumberFormat);
						float y2 = float.Parse(child.Attributes["y2"].Value, CultureInfo.InvariantCulture.NumberFormat);
						ioport.Range(x,y,x2,y2);
					}
					else
					{
						ioport.At(x,y);
					}
					m_Ports.Add(ioport);
				}
			}
		}
		/// <summary>
		/// Empties each phase's object and port lists. Field boxes and the icon's own m_Ports list
		/// are kept.
		/// </summary>
		public void Clear()
		{
			foreach (IconPhase phase in m_IconPhase)
			{
				phase.Clear();
			}
		}
		/// <summary>
		/// Skips spaces from pos, returns the next space-delimited token and leaves pos just after
		/// it, ready for the next call. It returns "" when only spaces remain.
		/// </summary>
		private string GetString(string line,ref int pos)
		{
			int len = line.Length;
			while(pos<len&&line[pos]==' ') pos++;
			if (pos==len) return "";
			int start = pos;
			while(pos<len&&line[pos]!=' ') pos++;
			return line.Substring(start,pos-start);
		}
		public int GetCycle
		{
			get
			{
				return m_phases;
			}
		}
		/// <summary>
		/// Switches the phase used by getField and the Gen methods. Values not below the phase
		/// count are ignored.
		/// </summary>
		public int CurrentPhase
		{
			set
			{
				if (value<m_phases)
				{
					m_curIconPhase = (IconPhase)m_IconPhase[value];
				}
			}
		}
		public void getField(out float xl,out float xr, out float yt, out float yb)
		{
			m_curIconPhase.getField(out xl, out xr, out yt, out yb);
		}
	}

	/// <summary>
	/// One drawing phase of an icon: its field box in world units, plus object and port lists and a
	/// label position.
	/// </summary>
	public class IconPhase
	{
		int m_phase;
		ArrayList m_objects;
		ArrayList m_inputs;
		ArrayList m_outputs;

		/// <summary>
		/// The defaults give a square field 0.8 wide, which the Gen methods turn into a divisor of
		/// 80 when fitting the rectangle.
		/// </summary>
		float m_xl = (float)-0.4;
		float m_yt = (float)0.4;
		float m_xr = (float)0.4;
		float m_yb = (float)-0.4;

		float m_labx;
		float m_laby;

		public IconPhase(int phase)
		{
			m_phase = phase;
			m_objects = new ArrayList();
			m_inputs = new ArrayList();
			m_outputs = new ArrayList();
		}
		public void Clear()
		{
			m_objects.Clear();
			m_inputs.Clear();
			m_outputs.Clear();
		}

		public void SetField(float xl,float xr, float yt, float yb)
		{
			m_xl = xl;
			m_xr = xr;
			m_yt = yt;
			m_yb = yb;
		}
		public void getField(out float xl,out float xr,out float yt,out float  yb)
		{
			xl = m_xl;
			xr = m_xr;
			yt = m_yt;
			yb = m_yb;
		}
		public void getLabelPos(out float x, out float y)
		{
			x = m_labx;
			y = m_laby;
		}
		/// <summary>
		/// Counts input and output entries together.
		/// </summary>
		public int NumberOfPorts
		{
			get
			{
				return m_inputs.Count+m_outputs.Count;
			}
		}
	}

	/// <summary>
	/// Connection point of an icon: either a single location, or a segment whose midpoint serves as
	/// its location.
	/// </summary>
	public class IOPort
	{
		private string	m_sName;
		private int m_IOtype;
		private char m_attrib;
		private bool m_bRanged;
		private float m_x,m_y,m_x1,m_y1,m_x2,m_y2;
		public IOPort(string name)
		{
			m_sName = name;
		}
		public string PortName
		{
			get
			{
				return m_sName;
			}
		}
		public int IOtype
		{
			get
			{
				return m_IOtype;
			}
			set
			{
				m_IOtype = value;
			}
		}
		public char Attribute
		{
			set
			{
				m_attrib = value;
			}
		}
		public bool Ranged
		{
			get
			{
				return m_bRanged;
			}
		}
		public void At(float x, float y)
		{
			m_x = x;
			m_y = y;
		}
		/// <summary>
		/// Stores the segment and sets the location to its midpoint. The port counts as ranged only
		/// when the segment reaches more than 0.05 from its midpoint on either axis. For example,
		/// (0, 0)-(0.2, 0) has midpoint 0.1 and offset 0.1, so it is ranged, while (0, 0)-(0.08, 0)
		/// is not. m_bRanged is never cleared here, so a later short Range call keeps an earlier
		/// true.
		/// </summary>
		public void Range(float x1,float y1,float x2, float y2)
		{
			m_x1 = x1;
			m_y1 = y1;
			m_x2 = x2;
			m_y2 = y2;
			m_x = (m_x1 + m_x2)/2;
			m_y = (m_y1+m_y2)/2;
			if (Math.Abs(m_x2-m_x)>0.05||Math.Abs(m_y2-m_y)>0.05)
				m_bRanged = true;
		}
		public void GetLocation(out float x, out float y)
		{
			x=m_x;
			y=m_y;
		}
		/// <summary>
		/// Return if this port is a ranged port or not.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="x2"></param>
		/// <param name="y2"></param>
		/// <returns></returns>
		public bool GetRange(out float x, out float y, out float x2, out float y2)
		{
			if (m_bRanged)
			{
				x = m_x1;
				y = m_y1;
				x2 = m_x2;
				y2 = m_y2;
			}
			else
			{
				// A point port reports its location as both ends, so the caller gets a zero-length
				// segment.
				x = x2 = m_x;
				y = y2 = m_y;
			}
			return m_bRanged;
		}
	}

	/// <summary>
	/// Named group of icons. LoadXml needs m_sModelName set first, because it copies the name into
	/// each icon.
	/// </summary>
	public class Model
	{
		internal ArrayList m_icons;     //pfsicon
        internal string    m_sModelName=null;
		public Model()
		{
			m_icons = new ArrayList();
		}
		public void LoadXml(XmlNode root)
		{
			foreach (XmlNode child in root.ChildNodes)
			{
				// Only Icon children are read, and a missing name attribute throws.
				if (child.Name == "Icon")
				{
					Icon icon = new Icon();
                    icon.m_sModelName = m_sModelName;
					icon.m_sIconName = child.Attributes["name"].Value;
					icon.LoadXml(child);
					m_icons.Add(icon);
				}
			}
		}
	}

	/// <summary>
	/// View state mapping world coordinates to device pixels. It keeps a world window (m_xl..m_xr,
	/// m_yt..m_yb), world units per pixel in m_scale, and pixel offsets applied after the ViewCoeff
	/// linear map.
	/// </summary>
	public class Pfsenv
	{
		internal const int	MAX3DLEVELS=24;
		
		ViewCoeff	m_coeff;
		internal int m_width;
		internal int m_height;
		float m_xl;
		float m_xr;
		float m_yt;
		float m_yb;
		internal float m_scale;	
		internal float m_minx,m_maxx,m_miny,m_maxy;	
		/// <summary>
		/// The low byte of m_modifier selects the flip mode in SetCoefficient; the value 256 leaves
		/// it 0, the untransformed case.
		/// </summary>
		internal int m_modifier=256;
		int m_winXl,m_winXr,m_winYt,m_winYb;
		bool m_bPrinting;
		internal bool m_b3DOn=true;

		internal Icon m_curIcon;

		internal System.Drawing.Font m_curFont;
		internal StringFormat m_curFormat;
		public Pfsenv()
		{
			m_coeff = new ViewCoeff();
			// Default data extent is -1 to 1 on both axes until a caller sets the min and max
			// fields.
			m_minx= m_miny = -(float)1.0;
			m_maxx= m_maxy = (float)1.0;
			m_winXl = m_winXr = m_winYt = m_winYb = 0;

			m_curFont = new Font("Arial",10);
			m_curFormat = new StringFormat();
			m_curFormat.Alignment = StringAlignment.Center;
			m_curFormat.LineAlignment = StringAlignment.Center;
		}

		/// <summary>
		/// Recomputes the window from the pixel size, then the coefficients, and does nothing until
		/// both m_width and m_height are non-zero. A non-zero m_scale keeps the top-left corner and
		/// extends by scale times pixels. A zero scale fits the data extent with a 0.2 margin per
		/// side.
		/// </summary>
		internal void SetWindow()
		{
			if (m_width==0||m_height==0)
				return;

			if (m_scale!=0)
			{
				m_xr = m_xl + m_scale*m_width;
				m_yb = m_yt - m_scale*m_height;
			}
			else
			{
				float dx, dy, fscale1, fscale2;
				// dy is half the window's world width when the height governs, and dx half its
				// world height when the width governs; the larger scale wins so the whole extent
				// fits. For example, extent -1..1 at 200 by 100 pixels gives dy 2.4, fscale1
				// 0.024, dx 0.6 and fscale2 0.012. The result is yt 1.2, yb -1.2, xl -2.4 and xr
				// 2.4.
				dy = (m_maxy-m_miny+(float)0.4) * (m_width>>1) /m_height;
				fscale1 = dy*2 / m_width;
				dx = (m_maxx-m_minx+(float)0.4) * (m_height>>1) /m_width;
				fscale2 = dx*2 / m_height;
				if (fscale1>fscale2)
				{
					m_yt = m_maxy+(float)0.2;
					m_yb = m_miny-(float)0.2;
					m_xl = m_minx -dy +(m_maxx-m_minx)*(float)0.5;
					m_xr = m_xl  + dy + dy;
					m_scale = fscale1;
				}
				else
				{
					m_xl = m_minx-(float)0.2;
					m_xr = m_maxx+(float)0.2;
					m_yb = m_miny - dx +(m_maxy-m_miny)*(float)0.5;
					m_yt = m_yb + dx + dx;
					m_scale = fscale2;
				}
			}
			CalcCoefficient();
		}

		/// <summary>
		/// Halves the world units per pixel and moves the top-left corner in by a quarter of the
		/// span. SetWindow then rebuilds the right and bottom edges from the new scale, so the view
		/// keeps its centre at half the size. A zero m_scale instead sends SetWindow back to
		/// fitting the extent.
		/// </summary>
		internal void ZoomIn()
		{
			m_scale /= 2;
			float dh = (float)0.25;
			m_xl += (m_xr-m_xl)*dh;
			m_yt -= (m_yt-m_yb)*dh;
			SetWindow();
		}
		/// <summary>
		/// Doubles the scale and moves the top-left out by half the span, so the rebuilt window is
		/// twice as large around the same centre.
		/// </summary>
		internal void ZoomOut()
		{
			m_scale *= 2;
			float dh = (float)0.5;
			m_xl -= (m_xr-m_xl)*dh;
			m_yt += (m_yt-m_yb)*dh;
			SetWindow();
		}
		/// <summary>
		/// Zooms to the data extent with a 5% margin per side. A near-zero extent on either axis
		/// leaves the view unchanged.
		/// </summary>
		internal void ZoomFull()
		{
			if (m_maxx-m_minx<1E-30||m_maxy-m_miny<1E-30)
				return;
			float xr = m_maxx;
			float xl = m_minx;
			float yt = m_maxy;
			float yb = m_miny;
			float dx = (xr-xl)*(float)0.05;
			float dy = (yt-yb)*(float)0.05;
			ZoomRegion(xl-dx,yt+dy,xr+dx,yb-dy,true);
		}
		/// <summary>
		/// Compares the region's height-to-width ratio with the current window's. The tighter axis
		/// is matched exactly and the other is widened around the region's centre, keeping the
		/// window's aspect. m_scale is scaled by the same ratio, and SetWindow recomputes the right
		/// and bottom edges from it.
		/// </summary>
		internal void ZoomRegion(float xl,float yt,float xr,float yb, bool bZoomFull)
		{
			if (xr-xl<1E-30)
				return;
			float scale;
			if ((yt-yb)/(xr-xl)>(scale = (float)(m_yt-m_yb)/(m_xr-m_xl)))
			{
				float f1 = m_scale * (yt-yb) / (m_yt-m_yb);
				m_scale = f1;
				m_yt = yt;
				m_yb = yb;
				float dx = (yt-yb)/scale*(float)0.5;
				m_xl = (xl+xr)*(float)0.5 - dx;
				m_xr = (xl+xr)*(float)0.5 + dx;
			}
			else
			{
				float f1 = (float)(m_scale*(xr-xl) / (m_xr-m_xl));
				m_scale = f1;
				m_xl = xl;
				m_xr = xr;
				float dy = (float)((xr-xl)*scale*0.5);
				m_yt = (yt+yb)*(float)0.5 + dy;
				m_yb = (yt+yb)*(float)0.5 - dy;
			}
			SetWindow();
		}
		/// <summary>
		/// While ViewCoeff keeps its scale of 1 and zero offsets, ToDvcX gives width*(x - xl)/(xr -
		/// xl) and ToDvcY gives height*(y - yt)/(yb - yt). So xl and yt map to 0, xr to width and
		/// yb to height; world y grows upward while pixels grow downward. For example, xl -2.4, xr
		/// 2.4 and width 200 put x = 0 at pixel 100.
		/// </summary>
		internal void CalcCoefficient()
		{
			m_coeff.SetCoeff(m_width/(double)(m_xr-m_xl),m_width*(double)m_xl/(m_xr-m_xl),m_height/(double)(m_yb-m_yt),m_height*(double)m_yt/(m_yb-m_yt));
		}
        /// <summary>
        /// Fits the world box (xl, yt)-(xr, yb) into rect under the flip mode. Modes 3, 4, 6 and 7
        /// swap pixel width and height; 1, 5, 6 and 7 mirror x; 2 and 5 mirror y. The box is then
        /// fitted without margin, and window offsets put the result at rect's position.
        /// </summary>
        internal void SetCoefficient(Rectangle rect, float xl,float yt,float xr,float yb)
		{
			int flip = m_modifier  &255;
			if (flip==3||flip==4||flip==6||flip==7) //Rotate;
			{
				m_height = rect.Width; //icon may rotate, width should always equal to pfd rectangle view
				m_width = rect.Height; //icon may rotate, width should always equal to pfd rectangle view
 			}
			else
			{
				m_width = rect.Width;
				m_height = rect.Height;
			}

			//Icon transform
			if (flip==1||flip==5||flip==6||flip==7)
			{
				float xxl = xl;
				xl = -xr;
				xr = -xxl;
			}
			if (flip==2||flip==5)
			{
				float yy=yt;
				yt = -yb;
				yb = -yy;
			}

			//Slant transform
			float c=(xr+xl)*(float)0.5;
			float d=(yt+yb)*(float)0.5;
			// Mode 3 or 6 moves the box centre (c, d) to (-d, c), and mode 4 or 7 moves it to (d,
			// -c). This is a quarter turn of the centre about the origin that keeps the box's
			// size, while the swapped pixel dimensions account for the turned axes.
			if (flip==3||flip==6)
			{
				xr -= (c+d);
				xl -= (c+d);
				yt += c-d;
				yb += c-d;
			}
			if (flip==4||flip==7)
			{
				xr -= (c-d);
				xl -= (c-d);
				yt -= (c+d);
				yb -= (c+d);
			}

			//Set scale;
			float fscale1,fscale2;
			// Same aspect choice as SetWindow: the axis needing more world units per pixel is
			// matched exactly, and the other is widened around the box centre.
			float dy = (yt-yb)*m_width*(float)0.5 / m_height;
			fscale1 = (float)dy*2 / m_width;
			float dx = (xr-xl)*m_height*(float)0.5 / m_width;
			fscale2 = (float)dx*2 / m_height;
			if (fscale1>fscale2)
			{
				m_yt = yt;
				m_yb = yb;
				m_xl = xl - dy+(xr-xl)*(float)0.5;
				m_xr = m_xl  + dy + dy;
				m_scale = fscale1;
			}
			else
			{
				m_xl = xl;
				m_xr = xr;
				m_yb = yb - dx+(yt-yb)*(float)0.5;
				m_yt = m_yb + dx + dx;
				m_scale = fscale2;
			}
			CalcCoefficient();
			// For swapped dimensions the (m_width - m_height)/2 term centres the pixel frame on
			// rect. With rect W wide and H high, the frame's centre H/2 lands at rect.Left + W/2,
			// and W/2 lands at rect.Top + H/2.
			if (flip==3||flip==4||flip==6||flip==7)
			{
				//Rotate
				m_winXl = -rect.Left+(m_width-m_height)/2;
				m_winYt = -rect.Top-(m_width-m_height)/2;
			}
			else
			{
				m_winXl = -rect.Left;
				m_winYt = -rect.Top;
			}
		}
		/// <summary>
		/// Rounds to the nearest pixel with halves away from zero (2.5 to 3, -2.5 to -3). Unless
		/// printing, it then subtracts the window offsets, which adds rect's left and top.
		/// </summary>
		internal void WcToDvc(float x,float y,out int ix,out int iy)
		{
			double tTemp = m_coeff.ToDvcX(x);
			if (tTemp>=0)
				ix = (int)(tTemp + 0.5);
			else
				ix = (int)(tTemp - 0.5);
			if (!m_bPrinting)
				ix -= m_winXl;
			tTemp = m_coeff.ToDvcY(y);
			if (tTemp>=0)
				iy = (int)(tTemp + 0.5);
			else
				iy = (int)(tTemp - 0.5);
			if (!m_bPrinting)
				iy -= m_winYt;
		}

		/// <summary>
		/// Inverse mapping that adds the window offsets back before the linear map; the result is
		/// not rounded.
		/// </summary>
		internal void DvcToWc(int ix, int iy, out float x,out float y)
		{
			x = (float)m_coeff.ToWcX(ix+m_winXl);
			y = (float)m_coeff.ToWcY(iy+m_winYt);
		}
	}

	/// <summary>
	/// Per-axis linear map device = c1*(scale*x + dx) - c2, with c3, c4 and dy for y, plus its
	/// inverse. SetCoeff changes only the four coefficients.
	/// </summary>
	class ViewCoeff
	{
		double m_c1;
		double m_c2;
		double m_c3;
		double m_c4;
		double m_dx;
		double m_dy;
		double m_scale = 1.0;
		public ViewCoeff()
		{
		}
		internal void SetCoeff(double a1, double a2, double a3, double a4)
		{
			m_c1 = a1;	m_c2 = a2;	m_c3 = a3;	m_c4 = a4;
		}
		internal double ToDvcX(double x)
		{
			return m_c1 * (m_scale*x + m_dx) - m_c2;
		}
		internal double ToDvcY(double y)
		{
			return m_c3 * (m_scale*y + m_dy) - m_c4;
		}
		internal double ToWcX(double x)
		{
			return ((x + m_c2) / m_c1 - m_dx) * m_scale;
		}
		internal double ToWcY(double y)
		{
			return ((y + m_c4) / m_c3 - m_dy) * m_scale;
		}
	}

	/// <summary>
	/// Holds the loaded models and optional type map, and tracks the icon last chosen by
	/// SelectIcon. The Gen methods forward to the icon together with the stored Pfsenv.
	/// </summary>
	public class PfsIcon
	{
		Pfsenv m_env;
		ArrayList m_models;
		XmlNode m_typemaps;
		public Icon m_curIcon;

		public PfsIcon()
		{
			m_models = new ArrayList();
		}

		/// <summary>
		/// Emits the current icon as a yy:Icon element at the origin with unit scale, no rotation
		/// and an empty rectangle, or an empty string when no icon is selected.
		/// </summary>
		public string GenXaml()
		{
			if (m_curIcon==null)
				return "";
			else
			{
                return m_curIcon.GenXaml(m_env, 0, 0, Rectangle.Empty, false, 1 , 1, Rotation.None);
			}
		}

		/// <summary>
		/// Loads only names whose text from the last '.' is exactly ".xml", case-sensitive; other
		/// names are ignored without error.
		/// </summary>
		public void LoadFile(string filename)
		{
			if (filename.LastIndexOf('.') < 0)
				return;	//not a valid file file
			string sPostFix = filename.Substring(filename.LastIndexOf('.'));
			if (sPostFix==".xml")
			{
				XmlDocument doc = new XmlDocument();
				// A null resolver stops the parser fetching external DTDs or entities referenced
				// by the file.
				doc.XmlResolver = null;
				doc.Load(filename);
				LoadXml(doc.DocumentElement);
			}
		}

        /// <summary>
        /// Reads the whole stream as text and parses it like LoadFile. Disposing the reader also
        /// closes the caller's stream.
        /// </summary>
        public void LoadStream(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(reader.ReadToEnd());
                LoadXml(doc.DocumentElement);
            }
        }

		/// <summary>
		/// Appends a Model per Model child, so loading twice accumulates models. A TypeMaps child
		/// replaces any earlier one.
		/// </summary>
		public void LoadXml(XmlNode root)
		{
			foreach (XmlNode child in root.ChildNodes)
			{
				if (child.Name == "Model")
				{
					Model model  = new Model();
					model.m_sModelName = child.Attributes["name"].Value;
					model.LoadXml(child);
					m_models.Add(model);
				}
				else if (child.Name == "TypeMaps")
				{
					m_typemaps = child;
				}
			}
		}

		/// <summary>
		/// Returns the first model whose name matches ignoring case, or null.
		/// </summary>
		private Model SearchModel(string modelname)
		{
			foreach (Model model in m_models)
			{
				if (String.Compare(model.m_sModelName,modelname,true)==0)
					return model;
			}
			return null;
		}

		/// <summary>
		/// Looks up a Map child whose from attribute matches typename and returns its to attribute.
		/// Without type maps or a match, or when the query throws, the name comes back unchanged.
		/// </summary>
		public string GetMappedType(string typename)
		{
			string xpath = MetadataSDK.XmlUtility.GetXPathString(typename);

			string mtypename = typename;
			if (m_typemaps!=null)
			{
				try
				{
					XmlNode node = m_typemaps.SelectSingleNode("Map[@from="+xpath+"]");
					if (node!=null)
						mtypename = node.Attributes["to"].Value;
				}
				catch {}
			}
			return mtypename;
		}

		public Icon SelectIcon(string modelname,string iconname)
		{
			Model model = SearchModel(modelname);
			if (model != null)
			{
				// The first icon in load order wins. With iconname null it must be marked default;
				// otherwise its name must match ignoring case. A match also becomes m_curIcon.
				foreach (Icon icon in model.m_icons)
				{
					//the default icon is used when iconname==null;
					if (!(iconname==null && icon.m_bDefault)   
                        &&
                        !(iconname!=null && String.Compare(icon.m_sIconName,iconname,true)==0))
						continue;
					m_curIcon = icon;
					return icon;
				}

				//For compatibility: icons may sit within a folder, so a name with a slash
				//is also matched against the part of each icon name after its slash.
				if (modelname=="Hysys" && iconname!=null)
				{
					// For example, "Pumps/P1" matches an icon named "Folder/p1", since only the
					// text after each first slash is compared, ignoring case.
					if (iconname.Contains("/"))
					{
						int pos = iconname.IndexOf('/');
						string newname = iconname.Substring(pos+1);
						foreach (Icon icon in model.m_icons)
						{
							int pos2 = icon.m_sIconName.IndexOf('/');
							if (pos2 >=0)
							{
								string newicon = icon.m_sIconName.Substring(pos2+1);
								if (String.Compare(newicon,newname,true)==0)
								{
                                    m_curIcon = icon;
                                    return icon;
								}
							}
						}
					}
				}
			}
			// A failed lookup returns null and leaves m_curIcon as it was.
			return null;
		}

        public string GenXaml(Icon icon, int px, int py, Rectangle rect, bool bStandAlone, double scalex, double scaley, Rotation angle)
        {
            return icon.GenXaml(m_env, px, py, rect, bStandAlone,scalex, scaley, angle);
        }

        public XmlElement Genaspfd(XmlDocument doc, Icon icon, int px, int py, Rectangle rect, double scalex, double scaley, Rotation angle)
        {
            return icon.Genaspfd(doc,m_env, px, py, rect, scalex, scaley, angle);
        }

        public string GenSvg(Icon icon, int px, int py, Rectangle rect, bool bStandAlone, double scalex, double scaley, Rotation angle)
        {
            return icon.GenSvg(m_env, px, py, rect, bStandAlone, scalex, scaley, angle);
        }

        /// <summary>
        /// Drops every loaded model; m_curIcon and the type maps are kept.
        /// </summary>
        public void ClearModel()
        {
            if (m_models != null && m_models.Count > 0)
                m_models.Clear();
        }
	}
}
