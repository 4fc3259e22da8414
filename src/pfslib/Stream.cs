/*
 * Models a flowsheet stream: a polyline route between a source and a sink block, plus simulated
 * values (temperature, pressure, flows, phase, composition) and a text label. LoadBkp parses the
 * route, ports, anchor, label offset and stream type from a line-oriented text file.
 * CheckEndConnectivity and ConnectPorts then adjust the route ends against the attached blocks.
 * Draw renders the route with GDI+, while GenXaml/GenXaml2, Genaspfd, GenSvg and GenMainSvg write
 * the same route, phase colouring, tooltip and label as XAML, an XmlDocument or SVG. Every
 * renderer reads the route list and label rectangle selected by m_nIndex, and the exporters emit
 * whatever label rectangle LabelBox last stored.
 */
using MetadataSDK;
using MetadataSDK.pfsicon;
using MetadataSDK.pfslib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Linq;

namespace pfslib { 

/// <summary>
/// A stream is itself a Block, so it shares the base anchor arrays (m_bx, m_by), label offsets,
/// label rectangles and terminal flag with the unit blocks it connects.
/// </summary>
public class Stream : Block {     
  /// <summary>
  /// Stream class codes stored in m_nStrClass. The renderers treat 0 as a plain material stream and
  /// 3 as a control signal; 1 and 2 pick the orange and silver strokes.
  /// </summary>
  public const int CLASS_ENERGY = 1;
  public const int CLASS_WORK = 2;
  /// <summary>
  /// Phase codes stored in m_phase. Every exporter maps them to one colour family: vapor red,
  /// liquid blue, mixed green, input purple, anything else black or grey.
  /// </summary>
  public const int PHASE_UNKNOWN = 0;
  public const int PHASE_VAPOR = 1;
  public const int PHASE_LIQUID = 2;
  public const int PHASE_MIXED = 3;
  public const int PHASE_INPUT = 4;
  /// <summary>
  /// Type code read from the TYPE line in LoadBkp; it selects the XAML style, the stroke colour and
  /// whether GetField uses the icon extents.
  /// </summary>
  public int m_nStrClass;   
  /// <summary>
  /// Selects which of the three route lists, anchors and label rectangles every draw and export
  /// method reads; the shown code leaves it at its default of 0.
  /// </summary>
  private int m_nIndex;     
  private int m_nFlowSheet; 
  /// <summary>
  /// One optional connection per route end, index 0 for the first vector list and 1 for the second;
  /// LoadBkp creates them on demand from '$C' and '$D' records.
  /// </summary>
  public StrConn[] m_pPort; 
  /// <summary>
  /// Three route lists of Vector points, filled by LoadBkp (up to nVector of them) or AddPoint;
  /// each list is ordered from the source end to the sink end.
  /// </summary>
  public ArrayList[] m_Route;   
  public Block m_SourceBlock;   
  public Block m_SinkBlock; 
  private Rectangle[] m_TerminalBox;    
  private int[] m_nTerminalDirection;   
  private bool m_bArrowVisible; 
  private bool m_bNeedReroute;  
  /// <summary>
  /// Flowsheet names for the two ends, read from the FLOWSHEET line; a "*" entry is stored as null,
  /// and a single name is copied to both slots.
  /// </summary>
  private String[] m_FlowSheetName;     
  private int m_pickedSegment;  
  private Vector[] m_pickedVector;  
  internal String flowunit = String.Empty;  
  internal int m_phase; 
  /// <summary>
  /// Only its being non-null is used here: Genaspfd and PieChartXaml emit composition pie charts
  /// only once this array exists, which SetTotalFlow guarantees.
  /// </summary>
  internal Double[] m_flowrate; 
  /// <summary>
  /// Per-component fractions; GetPieChart multiplies each by 360 to get slice angles in degrees, so
  /// a set of fractions summing to 1 fills the full circle.
  /// </summary>
  internal Double[] m_flowcomposition;  
  internal Double[] m_flowcomposition_mass; 
  internal String[] m_componentnames;   
  /// <summary>
  /// Drives the pie chart radius relative to the flowsheet's largest stream and the flow figure
  /// shown in tooltips; a value of 0 or less suppresses the flow text.
  /// </summary>
  internal Double m_totalFlow;  
  internal String m_temperatureunit = String.Empty;    
  internal Double m_temperature;    
  internal String m_pressureunit = String.Empty;   
  internal Double m_pressure;   
  internal String m_moleflowunit = String.Empty;   
  internal Double m_moleflow;   
  internal String m_massflowunit = String.Empty;   
  internal Double m_massflow;   
  internal String m_standardvolumeflowunit = String.Empty; 
  internal Double m_standardvolumeflow; 
  internal Double m_vaporfraction;  
  /// <summary>
  /// Dash length of the stroke in XAML and SVG output and the start offset of the XAML dash
  /// animation; values above 0 also switch on the animated flow style.
  /// </summary>
  public int m_flowspeed = 5; 
  public int m_flowconc = 7;  
  private bool m_bShowFlowRate = true;   
  private float m_fEnd = TERMINAL_DELTA; 
  public Block m_SourceSinkBlock;   
  public String m_nozzlein; 
  public String m_nozzleout;    
  public bool ShowFlowRate { 
get { 
        return m_bShowFlowRate; 
      }
set { 
        m_bShowFlowRate = value; 
      }
}   
  public bool NeedReroute { 
get { 
        return m_bNeedReroute; 
      }
set { 
        m_bNeedReroute = value; 
      }
}   public Stream() {
        // Allocates two ports, three route lists (each an empty ArrayList), two flowsheet names
        // and two terminal boxes, so index 0 and 1 are always valid for ends and 0 to 2 for
        // routes.
        m_class = MetadataSDK.pfslib.ObjectTypeEnum.Stream;
        m_pPort = new StrConn[2];
        m_Route = new ArrayList[3];
        m_FlowSheetName = new String[2];
        m_TerminalBox = new Rectangle[2];
        m_nTerminalDirection = new int[2];
        m_pickedVector = new Vector[2];
        for (int i = 0; i < 3; i++) {
          m_Route[i] = new ArrayList();
        }
      }  
  /// <summary>
  /// Picks fewer decimals for larger flows: 1500 gives "F0" (1500), 12.345 gives "F2" (12.35), and
  /// exactly 10 falls to "F3" (10.000) because the middle test is strict.
  /// </summary>
  public String LegendFlowFormat(Double flow) { 
      String format;
      if (flow >= 1000)
        format = "F0";
      else if (flow > 10)
        format = "F2";
      else
        format = "F3";
      return format;
    } 
  private bool IsVisible(Pfsenv env) {
      // An unplaced stream is skipped by Draw and makes GetField report no extent.
      if (m_bUnplaced) return false;
      return true;
    }   
  public void SetTotalFlow(Double flowrate) {
      // The one-element array is never filled here; allocating it only makes later composition
      // exports see a non-null flow rate.
      if (m_flowrate == null)
        m_flowrate = new Double[1];

      m_totalFlow = flowrate;
    }   
  internal override void Draw(Graphics g, Pfsenv env) {
      // Draw resets m_region each call, so the hit region always reflects the current route and
      // not an earlier one.
      if (!IsVisible(env))
        return;

      m_region = Rectangle.Empty;
      if (m_Route[m_nIndex].Count > 0) {
        DrawLeg(g, env, 0);      // Empty or first leg for regular stream
        if (env.m_bAnimated)
          DrawLeg(g, env, 1);    // Second leg just for arrow flow in animated mode

        // The arrow is drawn only when the route has points, but the label box below is drawn even
        // for an empty route.
        DrawArrow(g, env, m_Route[m_nIndex]);
      }
      DrawLabelBox(g, env);
    }   
  internal void ConnectPorts(Flowsheet flowsheet) {
      char attrib;
      // Needs at least two points in the route, because the orientation of the end segment is read
      // from the first two vectors.
      if (m_SourceBlock != null && m_nozzlein != null) {
        Vector v = (Vector)m_Route[m_nIndex][0];
        Vector v2 = (Vector)m_Route[m_nIndex][1];
        // Equal X means the end segment is vertical, passed as 'y'; otherwise it is treated as
        // horizontal and passed as 'x'.
        if (v.m_X == v2.m_X) {
          attrib = 'y';
        } else {
          attrib = 'x';
        }
        Vector v3 = m_SourceBlock.ConnectPort(m_nozzlein, v, attrib);
        if (v3 != null) {
          // Any extra point returned by the block becomes the new first point, so the route starts
          // at the nozzle.
          m_Route[m_nIndex].Insert(0, v3);
        }
      }
      if (m_SinkBlock != null && m_nozzleout != null) {
        // Mirrors the source case using the last two vectors; a returned point is appended so the
        // route ends at the sink nozzle.
        Vector v = (Vector)m_Route[m_nIndex][m_Route[m_nIndex].Count - 1];
        Vector v2 = (Vector)m_Route[m_nIndex][m_Route[m_nIndex].Count - 2];
        if (v.m_X == v2.m_X) {
          attrib = 'y';
        } else {
          attrib = 'x';
        }
        Vector v3 = m_SinkBlock.ConnectPort(m_nozzleout, v, attrib);
        if (v3 != null) {
          m_Route[m_nIndex].Add(v3);
        }
      }
    }   
  internal PieChart GetPieChart(Flowsheet flowsheet, int orientation, int thickness, bool bMass) {
      // Returns null when the requested basis (mass or mole) has no composition; the other basis
      // may still produce a chart.
      if (!bMass && m_flowcomposition == null || bMass && m_flowcomposition_mass == null)
        return null;

      // Radius grows linearly with this stream's share of the largest flow: total 50, maximum 200,
      // thickness 20 gives (int)(0.25 * 20) + 1 = 6.
      int radius = (int)(m_totalFlow / flowsheet.MaxStreamFlow * thickness) + 1;
      // With no flows on the flowsheet the ratio above is not meaningful, so the radius is
      // replaced by the minimum of 1.
      if (flowsheet.MaxStreamFlow == 0)
        radius = 1;

      // Sized to the component count; slices are packed from index 0, so skipped components leave
      // zero-valued entries at the end.
      Double[] piece = new Double[flowsheet.Ncomp];

      int count = 0;
      if (bMass) {
        for (int i = 0; i < m_flowcomposition_mass.Length; i++) {
          // Stops at the shorter of the composition array and the component list, so extra
          // composition entries are ignored.
          if (i >= flowsheet.Components.Count)
            break;

          // Components with an empty name get no slice, and later slices move down to fill the
          // gap.
          if ((String)flowsheet.Components[i] != "")
            piece[count++] = m_flowcomposition_mass[i] * 360;
        }
      } else {
        for (int i = 0; i < m_flowcomposition.Length; i++) {
          if (i >= flowsheet.Components.Count)
            break;

          if ((String)flowsheet.Components[i] != "")
            piece[count++] = m_flowcomposition[i] * 360;
        }
      }
      return new PieChart(
        radius,
        piece,
        orientation);
    }   public void GenXaml2(Pfsenv env, StreamWriter writer, bool bIndependent) {
      // Writes the stream as a XAML Polyline plus an overlay line for tooltips and a label
      // rectangle with centred text; bIndependent wraps everything in its own Canvas root.
      if (bIndependent) {
        writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
      }
      string streamStyle;
      if (m_Route[m_nIndex].Count > 0) {
        // The animated flow style takes priority over the control signal style, so a class 3
        // stream with a positive flow speed still gets StreamNoAnim.
        if (m_bShowFlowRate && m_flowspeed > 0)
          streamStyle = "<Polyline Style=\"{StaticResource StreamNoAnim}\" ";
        else if (m_nStrClass == 3)
          streamStyle = "<Polyline Style=\"{StaticResource ControlSignal}\" ";
        else
          streamStyle = "<Polyline Style=\"{StaticResource Stream}\" ";

        string strpoints = "Points=\"";
        // Each Vector contributes its own text to the Points attribute; the attribute quote is
        // closed later by whichever stroke branch runs.
        foreach (Vector v in m_Route[m_nIndex]) {
          strpoints += v.GenXaml();
        }
        streamStyle += strpoints;
        if (m_bShowFlowRate && m_flowspeed > 0) {
          // Small flowsheets use a solid phase colour; larger ones use a dash pattern of flow
          // speed units on and 1 off, which the animation below shifts.
          if (env.m_flowsheet.m_bSmallSize) {
            string clr;
            if (m_phase == PHASE_VAPOR)
              clr = "Red";
            else if (m_phase == PHASE_LIQUID)
              clr = "Blue";
            else if (m_phase == PHASE_MIXED)
              clr = "Green";
            else if (m_phase == PHASE_INPUT)
              clr = "Purple";
            else
              clr = "Black";
            streamStyle += "\" Stroke=\"" + clr + "\" >";
          } else {
            streamStyle += "\" StrokeDashArray=\"" + m_flowspeed.ToString() + " 1\" >";
          }
        } else if ((m_nStrClass != 0) && (m_nStrClass != 3)) {
          // Only classes other than 0 and 3 reach here, so class 1 gets orange and every other
          // such class silver.
          streamStyle += "\" Stroke=\"" + (m_nStrClass == CLASS_ENERGY ? "Orange" : "Silver") + "\" >";
        } else {
          streamStyle += "\" >";
        }
        writer.WriteLine(streamStyle);
        if (!env.m_flowsheet.m_bSmallSize) {
          // The gradient stroke is added only to plain material streams on full-size flowsheets,
          // and GetStroke relies on the route having at least one point, which the enclosing check
          // ensures.
          if (m_nStrClass == 0 && m_phase >= 0)
            GetStroke(writer);
        }
        if (m_bShowFlowRate && m_flowspeed > 0) {
          // Animating the dash offset from flow speed + 1 down to 0 each second moves the pattern
          // by one dash period, since the dash array is flow speed on and 1 off.
          int animSpeed = (m_flowspeed + 1);
          writer.WriteLine("<Polyline.Triggers>");
          writer.WriteLine("<EventTrigger RoutedEvent=\"Polyline.Loaded\">");
          writer.WriteLine("<EventTrigger.Actions>");
          writer.WriteLine("<BeginStoryboard>");
          writer.WriteLine("<Storyboard>");
          writer.WriteLine("<DoubleAnimation Storyboard.TargetProperty=\"(Polyline.StrokeDashOffset)\" From=\"" + animSpeed.ToString() + "\" To=\"0\" Duration=\"0:0:1\" RepeatBehavior=\"Forever\" />");
          writer.WriteLine("</Storyboard>");
          writer.WriteLine("</BeginStoryboard>");
          writer.WriteLine("</EventTrigger.Actions>");
          writer.WriteLine("</EventTrigger>");
          writer.WriteLine("</Polyline.Triggers>");
        }
        writer.WriteLine("</Polyline>");
        if (!env.m_flowsheet.m_bSmallSize) {
          // The overlay polyline reuses the same points string so its tooltip covers exactly the
          // drawn route.
          String tooltip = m_ID;
          String format = String.Empty;
          if (m_totalFlow > 0) {
            tooltip += " (Flow ";
            format = this.LegendFlowFormat(m_totalFlow);
            String unit;
            // Blocks flagged as Hysys always report the flow in kg/s; others use the unit stored
            // in flowunit.
            if (m_bHysysBlock)
              unit = "kg/s";
            else
              unit = flowunit;
            tooltip += m_totalFlow.ToString(format) + " " + unit;
            tooltip += ")";
          }
          writer.WriteLine("<Polyline Style=\"{StaticResource StreamOverlay}\" " + strpoints + "\" ToolTip=\"" + XmlUtility.EscapeXmlChars(tooltip) + "\"/>");
        }
      }
      // Label output does not depend on the route, so a stream with no points still gets its label
      // rectangle and text.
      Rectangle r = m_labelBox[m_nIndex];
      streamStyle = "<Rectangle Width=\"" + r.Width.ToString() + "\" Height=\"" + r.Height.ToString() + "\" Style=\"{StaticResource LabelBox}\" Canvas.Top=\"" + r.Top.ToString() + "\" Canvas.Left=\"" + r.Left.ToString() + "\" />";
      writer.WriteLine(streamStyle);
      streamStyle = "<TextBlock Width=\"" + r.Width.ToString() + "\" Height=\"" + r.Height.ToString()
        + "\" Canvas.Top=\"" + r.Top.ToString() + "\" Canvas.Left=\"" + r.Left.ToString() + "\" TextAlignment=\"Center\">" + XmlUtility.EscapeXmlChars(m_ID) + "</TextBlock>";
      writer.WriteLine(streamStyle);
      if (bIndependent) writer.WriteLine("</Canvas>");
    }     
  internal override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone) {
      // Stand-alone output wraps the stream in a plain Canvas; otherwise a yy:Stream element
      // carries the escaped stream ID. GenXaml2 is called with bIndependent false so no second
      // Canvas is opened.
      if (bStandAlone) {
        writer.Write("<Canvas ");
      } else {
        writer.WriteLine("<yy:Stream StreamID=\"" + XmlUtility.EscapeXmlChars(m_ID) + "\" ");
      }
      writer.WriteLine(">");
      GenXaml2(env, writer, false);
      if (bStandAlone) {
        writer.WriteLine("</Canvas>");
      } else {
        writer.WriteLine("</yy:Stream>");
      }
    }   
  internal override void Genaspfd(System.Xml.XmlDocument aspfd, XmlElement currentFlowSheet, Pfsenv env, ref Dictionary<string, string> mcomposition) {
      // Reuses an existing Streams child of the flowsheet element, matched by name without regard
      // to case, and creates one only on first use, so all streams of a flowsheet share one
      // container.
      XmlNode currentStreams = null;
      foreach (XmlNode node in currentFlowSheet.ChildNodes) {
        if (node.Name.Equals("Streams", StringComparison.OrdinalIgnoreCase)) {
          currentStreams = node; break;
        }
      }
      if (currentStreams == null) {
        currentStreams = aspfd.CreateElement("Streams");
        currentFlowSheet.AppendChild(currentStreams);
      }
      XmlElement streamnode = aspfd.CreateElement("Stream");
      streamnode.SetAttribute("Model", this.m_ModelName);
      streamnode.SetAttribute("Name", this.m_ID);

      currentStreams.AppendChild(streamnode);

      // Hysys streams with an icon also export that icon, positioned at the first anchor in device
      // coordinates with its extent converted to a device rectangle.
      if (m_bHysysBlock && m_icon != null) {
        int xLdvc = 0;
        int yTdvc = 0;
        int widthDvc = 0;
        int heightDvc = 0;
        int x;
        int y;
        env.WcToDvc(m_bx[0], m_by[0], out x, out y);
        Rectangle pos = new Rectangle();
        env.WcToDvcDelta(m_xLeft, out xLdvc);
        env.WcToDvcDelta(m_yTop, out yTdvc);
        env.WcToDvcDelta(m_xRight - m_xLeft, out widthDvc);
        env.WcToDvcDelta(m_yTop - m_yBottom, out heightDvc);
        pos.X = -xLdvc;
        pos.Y = -yTdvc;
        pos.Width = widthDvc;
        pos.Height = heightDvc;
        // Mirroring about Y negates the horizontal scale and mirroring about X the vertical scale;
        // rotation is passed separately to the icon library.
        double scaleX = (m_RotateMirrorState.MirrorState == Mirror.MirrorY ? -m_scale : m_scale);
        double scaleY = (m_RotateMirrorState.MirrorState == Mirror.MirrorX ? -m_scale : m_scale);
        if (m_bHysysBlock) { // process hysys scales 
          scaleX *= m_HysysScaleX;
          scaleY *= m_HysysScaleY;
        }
        XmlElement e = env.m_iconlib.Genaspfd(aspfd, m_icon, x, y, pos, scaleX, scaleY, m_RotateMirrorState.RotateState);
        streamnode.AppendChild(e);
      }
      XmlElement gd = aspfd.CreateElement("Polyline"); streamnode.AppendChild(gd);
      string streamStyle = "";
      if (m_Route[m_nIndex].Count > 0) {
        // Energy streams also get StreamNoAnim here, unlike GenXaml2, while class 3 streams
        // without animated flow get ControlSignal.
        if (m_bShowFlowRate && m_flowspeed > 0 || m_nStrClass == CLASS_ENERGY)
          gd.SetAttribute("Style", "StreamNoAnim");
        else if (m_nStrClass == 3)
          gd.SetAttribute("Style", "ControlSignal");
        else
          gd.SetAttribute("Style", "Stream");

        if (m_bShowFlowRate && m_flowspeed > 0) {
          if (env.m_flowsheet.m_bSmallSize) {
            string clr;
            if (m_phase == PHASE_VAPOR)
              clr = "Red";
            else if (m_phase == PHASE_LIQUID)
              clr = "Blue";
            else if (m_phase == PHASE_MIXED)
              clr = "Green";
            else if (m_phase == PHASE_INPUT)
              clr = "Purple";
            else
              clr = "Black";
            gd.SetAttribute("Stroke", clr);
          } else {
            gd.SetAttribute("StrokeDashArray", m_flowspeed.ToString() + " 1");
          }
        } else if (m_nStrClass != 0 && m_nStrClass != 3) {
          gd.SetAttribute("Stroke", m_nStrClass == CLASS_ENERGY ? "Orange" : "Silver");
        }
        foreach (Vector v in m_Route[m_nIndex]) {
          streamStyle += v.GenXaml();
        }
        gd.SetAttribute("Points", streamStyle);

        XmlElement stroke = aspfd.CreateElement("Stroke"); gd.AppendChild(stroke);
        // The gradient runs along the overall direction of the route: start (0,10) and end (5,0)
        // give startx 0 and starty 0, so StartPoint 0,0 and EndPoint 1,1.
        Vector start = (m_Route[m_nIndex][0] as Vector);
        Vector end = (m_Route[m_nIndex][m_Route[m_nIndex].Count - 1] as Vector);
        int startx = start.m_X < end.m_X ? 0 : 1;
        int starty = start.m_Y > end.m_Y ? 0 : 1;
        stroke.SetAttribute("StartPoint", startx.ToString() + "," + starty.ToString());
        stroke.SetAttribute("EndPoint", (1 - startx).ToString() + "," + (1 - starty).ToString());
        XmlElement GradientStops = aspfd.CreateElement("GradientStops"); stroke.AppendChild(GradientStops);
        string start2 = string.Empty;
        string end2 = string.Empty;
        // Each phase pairs a dark colour at offset 0 with a light one at offset 1, the same pairs
        // GetStroke writes for XAML.
        switch (m_phase) {
          case PHASE_VAPOR: start2 = "#880000"; end2 = "#FF8888"; break;
          case PHASE_LIQUID: start2 = "#000088"; end2 = "#8888FF"; break;
          case PHASE_MIXED: start2 = "#008800"; end2 = "#88FF88"; break;
          case PHASE_INPUT: start2 = "#880088"; end2 = "#FF88FF"; break;
          default: start2 = "#000000"; end2 = "#888888"; break;
        }
        XmlElement GradientStop1 = aspfd.CreateElement("GradientStop"); GradientStop1.SetAttribute("Color", start2); GradientStop1.SetAttribute("Offset", "0.0"); GradientStops.AppendChild(GradientStop1);
        XmlElement GradientStop2 = aspfd.CreateElement("GradientStop"); GradientStop2.SetAttribute("Color", end2); GradientStop2.SetAttribute("Offset", "1.0"); GradientStops.AppendChild(GradientStop2);
      }
      // Tooltip holds the ID alone, or the ID with the formatted total flow in brackets when the
      // flow is positive.
      if (!env.m_flowsheet.m_bSmallSize) {
        String flow = string.Empty;
        String format = string.Empty;
        if (m_totalFlow > 0) {
          format = this.LegendFlowFormat(m_totalFlow);
          string unit = m_bHysysBlock ? "kg/s" : flowunit;
          flow = "Flow " + m_totalFlow.ToString(format) + " " + unit;
          gd.SetAttribute("ToolTip", string.Format("{0} ({1})", m_ID, flow));
        } else
          gd.SetAttribute("ToolTip", m_ID);
      }
      Rectangle r = m_labelBox[m_nIndex];
      // A zero-width label rectangle means no label was sized, so no Rectangle child is written.
      if (r.Width > 0) {
        XmlElement gd2 = aspfd.CreateElement("Rectangle"); gd.AppendChild(gd2);
        gd2.SetAttribute("Width", r.Width.ToString());
        gd2.SetAttribute("Height", r.Height.ToString());
        gd2.SetAttribute("Top", r.Top.ToString());
        gd2.SetAttribute("Left", r.Left.ToString());
        gd2.SetAttribute("Content", this.m_ID);
        if (this.m_bHysysBlock) { // transparent label background
          gd2.SetAttribute("Stroke", "Transparent");
          gd2.SetAttribute("Fill", "Transparent");
        }
      }
      // Now composition info
      XmlElement gdComp = aspfd.CreateElement("Composition"); streamnode.AppendChild(gdComp);
      // Composition charts are written only after SetTotalFlow has run and when flow speed is
      // positive; the Composition element itself is always present, possibly empty.
      if (m_flowrate != null && m_flowspeed > 0) {
        XmlElement gdComp2 = aspfd.CreateElement("Mass"); gdComp.AppendChild(gdComp2);
        XmlElement gdComp3 = aspfd.CreateElement("Chart"); gdComp2.AppendChild(gdComp3);
        var pie = this.GetPieChart(env.m_flowsheet, 1, 20, true);
        int x, y;
        // Both charts are anchored at the stream's anchor converted to device coordinates, so the
        // mass and mole charts share one position.
        env.WcToDvc(m_bx[m_nIndex], m_by[m_nIndex], out x, out y);

        if (pie != null && pie.IsVisible)
          pie.Genaspfd(aspfd, gdComp3, x, y, 20, env, ref mcomposition);

        XmlElement gdComp4 = aspfd.CreateElement("Mole"); gdComp.AppendChild(gdComp4);
        XmlElement gdComp5 = aspfd.CreateElement("Chart"); gdComp4.AppendChild(gdComp5);
        pie = this.GetPieChart(env.m_flowsheet, 1, 20, false);
        if (pie != null && pie.IsVisible)
          pie.Genaspfd(aspfd, gdComp5, x, y, 20, env, ref mcomposition);
      }
      // The simulated values are always written, even when unset, in a fixed order of six entries;
      // only Vapor Fraction carries no unit.
      XmlElement gdSim = aspfd.CreateElement("SimulatedValue"); streamnode.AppendChild(gdSim);
      XmlElement gdVal = aspfd.CreateElement("Value"); gdSim.AppendChild(gdVal);
      gdVal.SetAttribute("Name", "Temperature");
      gdVal.SetAttribute("Value", this.m_temperature.ToString());
      gdVal.SetAttribute("Unit", this.m_temperatureunit);
      gdVal = aspfd.CreateElement("Value"); gdSim.AppendChild(gdVal);
      gdVal.SetAttribute("Name", "Pressure");
      gdVal.SetAttribute("Value", this.m_pressure.ToString());
      gdVal.SetAttribute("Unit", this.m_pressureunit);
      gdVal = aspfd.CreateElement("Value"); gdSim.AppendChild(gdVal);
      gdVal.SetAttribute("Name", "Moleflow");
      gdVal.SetAttribute("Value", this.m_moleflow.ToString());
      gdVal.SetAttribute("Unit", this.m_moleflowunit);
      gdVal = aspfd.CreateElement("Value"); gdSim.AppendChild(gdVal);
      gdVal.SetAttribute("Name", "Massflow");
      gdVal.SetAttribute("Value", this.m_massflow.ToString());
      gdVal.SetAttribute("Unit", this.m_massflowunit);
      gdVal = aspfd.CreateElement("Value"); gdSim.AppendChild(gdVal);
      gdVal.SetAttribute("Name", "Standardvolumeflow");
      gdVal.SetAttribute("Value", this.m_standardvolumeflow.ToString());
      gdVal.SetAttribute("Unit", this.m_standardvolumeflowunit);
      gdVal = aspfd.CreateElement("Value"); gdSim.AppendChild(gdVal);
      gdVal.SetAttribute("Name", "Vapor Fraction");
      gdVal.SetAttribute("Value", this.m_vaporfraction.ToString());
    }   
  internal override void GenSvg(Pfsenv env, StreamWriter writer, Dictionary<string, string> mcomposition) {
      // Phase colour takes priority over class colour, so an energy stream with a known phase is
      // drawn in the phase colour.
      String color = "#000000";
      if (m_phase == PHASE_VAPOR)
        color = "#880000";
      else if (m_phase == PHASE_LIQUID)
        color = "#000088";
      else if (m_phase == PHASE_MIXED)
        color = "#008800";
      else if (m_phase == PHASE_INPUT)
        color = "#880088";
      else if (m_nStrClass == CLASS_ENERGY)
        color = "orange";       //rgb(255,165,0)
      else if (m_nStrClass == CLASS_WORK)
        color = "silver";     	//rgb(192,192,192)

      String modelname = String.IsNullOrEmpty(this.m_ModelName) ? "Stream" : this.m_ModelName;
      // Identity transform group carrying the escaped ID as actid, a normalized ID as id, and the
      // model name, or "Stream" when none is set.
      writer.WriteLine("<g transform=\"matrix(1 0 0 1 0 0)\" style=\"fill:none;stroke:" + color + ";\" class=\"svgStream\" actid=\""
          + XmlUtility.EscapeXmlChars(m_ID) + "\" id=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName(m_ID)) + "\" blockType=\"" + modelname + "\">");
      writer.WriteLine("<desc>Stream: " + XmlUtility.EscapeXmlChars(m_ID) + "</desc>");


      //<metadata><simulatedvalue><value name="Temperature" value="25.0" unit="C"/></simulatedvalue></metadata>
      writer.WriteLine("<metadata>");
      writer.WriteLine("<simulatedvalue>");
      // Values use the invariant culture so the decimal separator in the metadata does not depend
      // on the machine locale.
      writer.WriteLine("<value name=\"Temperature\" value=\"" + this.m_temperature.ToString(CultureInfo.InvariantCulture) + "\" unit=\"" + XmlUtility.EscapeXmlChars(this.m_temperatureunit) + "\"/>");
      writer.WriteLine("<value name=\"Pressure\" value=\"" + this.m_pressure.ToString(CultureInfo.InvariantCulture) + "\" unit=\"" + XmlUtility.EscapeXmlChars(this.m_pressureunit) + "\"/>");
      writer.WriteLine("<value name=\"Moleflow\" value=\"" + this.m_moleflow.ToString(CultureInfo.InvariantCulture) + "\" unit=\"" + XmlUtility.EscapeXmlChars(this.m_moleflowunit) + "\"/>");
      writer.WriteLine("<value name=\"Massflow\" value=\"" + this.m_massflow.ToString(CultureInfo.InvariantCulture) + "\" unit=\"" + XmlUtility.EscapeXmlChars(this.m_massflowunit) + "\"/>");
      writer.WriteLine("<value name=\"Standardvolumeflow\" value=\"" + this.m_standardvolumeflow.ToString(CultureInfo.InvariantCulture) + "\" unit=\"" + XmlUtility.EscapeXmlChars(this.m_standardvolumeflowunit) + "\"/>");
      writer.WriteLine("<value name=\"Vapor Fraction\" value=\"" + this.m_vaporfraction.ToString(CultureInfo.InvariantCulture) + "\"/>");
      writer.WriteLine("</simulatedvalue>");
      //<mass><![CDATA[<svg>...</svg>]]></mass>
      writer.WriteLine("<mass><![CDATA[");
      var pie = this.GetPieChart(env.m_flowsheet, 1, 20, true);
      if (pie != null)
        pie.Gensvg(20, env, writer, mcomposition);

      writer.WriteLine("]]></mass>");

      //<mole><![CDATA[<svg>...</svg>]]></mole>
      writer.WriteLine("<mole><![CDATA[");
      pie = this.GetPieChart(env.m_flowsheet, 1, 20, false);
      if (pie != null)
        pie.Gensvg(20, env, writer, mcomposition);

      writer.WriteLine("]]></mole>");

      //</metadata>
      writer.WriteLine("</metadata>");

      ArrayList leg = m_Route[m_nIndex];
      if (leg.Count > 0) {
        String sdashes = "";
        // Without a flow speed the route still gets a fixed "5 2" dash pattern.
        if (m_flowspeed > 0)
          sdashes = "stroke-dasharray=\"" + m_flowspeed.ToString() + " 1\" ";
        else
          sdashes = "stroke-dasharray=\"5 2\" ";

        // General - build path
        String strPath = "d=\"";
        bool firstpoint = true;
        // The first point starts the path with M and every later point adds a line segment with L.
        foreach (Vector v in leg) {
          if (firstpoint) {
            firstpoint = false;
            strPath += "M";
          } else {
            strPath += "L";
          }
          strPath += v.GenSvg();
        }
        // Both paths share the same points and dashes and differ only in class, so a stylesheet
        // can style them separately.
        writer.WriteLine("<path class=\"svgStreamPathArea\" " + sdashes + strPath + "\" />");
        writer.WriteLine("<path class=\"svgStreamPath\" " + sdashes + strPath + "\" />");

        // Outlet arrows are drawn for Hysys streams that have a sink block and for other streams
        // whose terminal side is not Prod.
        if ((m_bHysysBlock && m_SinkBlock != null) || (!m_bHysysBlock && m_nTerminal != (int)Side.Prod)) {
          Vector v = leg[leg.Count - 1] as Vector;
          int i = 1;
          // Walks back from the last vector (leg[Count-1] down to leg[1]) for one whose offset
          // from m_nX0/m_nY0 is purely horizontal or purely vertical; the XOR rejects zero and
          // diagonal offsets.
          for (; i < leg.Count; i++) {
            v = leg[leg.Count - i] as Vector;
            int dx = v.m_nX - v.m_nX0;
            int dy = v.m_nY - v.m_nY0;
            if (dx != 0 ^ dy != 0) {
              // The arrow tip is at 0,0 pointing along +x; the matrix flips it for negative dx, or
              // swaps axes for vertical offsets, so dy > 0 points it along +y and dy < 0 along -y.
              writer.WriteLine(
                "<polygon class=\"svgStreamOutletArrow\" fill=\"" + color + "\" points=\"-10,-5 -5,0 -10,5 0,0 \" transform=\"matrix("
                + Math.Sign(dx) + " " + Math.Sign(dy) + " " + ((dx == 0) ? "1 0 " : "0 1 ") + v.m_nX + " " + v.m_nY + ")\"/>"
              );
              break;
            }
          }
          // When no axis-aligned vector is found, an unrotated arrow is placed at the last vector
          // examined, which is leg[0] when the route has one point.
          if (i == leg.Count) {
            writer.WriteLine(
              "<polygon class=\"svgStreamOutletArrow\" fill=\"" + color + "\" points=\"-10,-5 -5,0 -10,5 0,0 \" transform=\"matrix(1 0 0 1 "
              + v.m_nX + " " + v.m_nY + ")\"/>"
            );
          }
        }
      }
      Rectangle r = m_labelBox[m_nIndex];
      // Hysys streams with a placed label get a separate arrow shaped marker at the anchor,
      // oriented by the mirror and rotation state.
      if (m_bHysysBlock && m_bLabelLocationSet) {
        int labelx, labely;
        env.WcToDvc(m_bx[m_nIndex], m_by[m_nIndex], out labelx, out labely);
        string xy = labelx.ToString() + " " + labely.ToString();
        string transmatr0 = "1 0 0 1 " + xy;
        string transmatr1 = "-1 0 0 1 " + xy;
        string transmatr2 = "0 -1 1 0 " + xy;
        string transmatr3 = "0 1 1 0 " + xy;
        string transmatrx = transmatr0;
        // MirrorY reverses the horizontal matrix choice for each rotation, while no mirror and
        // MirrorX share the same mapping.
        switch (m_RotateMirrorState.MirrorState) {
          case Mirror.MirrorY: switch (m_RotateMirrorState.RotateState) {
              case Rotation.None: transmatrx = transmatr1; break;
              case Rotation.r180: transmatrx = transmatr0; break;
              case Rotation.r270: transmatrx = transmatr3; break;
              case Rotation.r90: transmatrx = transmatr2; break;
            } break;
          case Mirror.None:
          case Mirror.MirrorX: switch (m_RotateMirrorState.RotateState) {
              case Rotation.None: transmatrx = transmatr0; break;
              case Rotation.r180: transmatrx = transmatr1; break;
              case Rotation.r270: transmatrx = transmatr2; break;
              case Rotation.r90: transmatrx = transmatr3; break;
            } break;
        }
        bool swap = false;
        // A quarter turn swaps which scale factor governs the marker's length and its width.
        if (m_RotateMirrorState.RotateState == Rotation.r270 || m_RotateMirrorState.RotateState == Rotation.r90) swap = true;
        float bigsize = 6f * (swap ? m_scaley : m_scalex);
        float mediumsize = 1.5f * (swap ? m_scalex : m_scaley);
        float smallw = bigsize * 0.75f;
        float smallh = mediumsize * 0.33f;
        // With scale 1 and no rotation, bigsize 6, mediumsize 1.5, smallw 4.5, smallh 0.495 and
        // gap 1.8 when a sink exists, so the tip sits at x = 4.2; without a sink the gap is 4.2
        // and the tip sits at 1.8.
        float gap = m_SinkBlock == null ? bigsize * 0.7f : bigsize * 0.3f;
        // Seven points trace a shaft from -gap to the arrow head and back, symmetric about the x
        // axis.
        List<PointF> l = new List<PointF>();
        l.Add(new PointF(-gap, -smallh));
        l.Add(new PointF(smallw - gap, -smallh));
        l.Add(new PointF(smallw - gap, -mediumsize));
        l.Add(new PointF(bigsize - gap, 0));
        l.Add(new PointF(smallw - gap, mediumsize));
        l.Add(new PointF(smallw - gap, smallh));
        l.Add(new PointF(-gap, smallh));
        String path = String.Empty;
        for (int i = 0; i < l.Count; i++)
          path = path + l[i].X + "," + l[i].Y + " ";
        writer.WriteLine("<polygon class=\"svgStreamLabelArrow\" fill=\"" + color + "\" points=\"" + path + "\" transform=\"matrix(" + transmatrx + ")\"/>");
      }
      // The label group is translated to the label rectangle's corner so the rectangle and text
      // inside use local coordinates.
      writer.WriteLine(
        "<g class=\"labelObject\" transform=\"translate("
        + r.Left + "," + r.Top + ")\">"
      );
      if (r.Width > 0 || r.Height > 0) {
        // Hysys labels keep their rectangle but add a "hide" class, so the rectangle stays in the
        // markup without being shown.
        string classname = "streamRect" + (m_bHysysBlock ? " hide" : "");
        writer.WriteLine(
          "<rect class=\"" + classname + "\" width=\""
          + r.Width.ToString()
          + "\" height=\"" + r.Height.ToString() + "\"></rect>"
        );
      }

      // The text is written only when a label location was read, even if a rectangle was emitted
      // above.
      if (m_bLabelLocationSet) {
        writer.WriteLine("<text  class=\"svg\" x=\"2\" y=\"12\" >" + XmlUtility.EscapeXmlChars(m_ID) + "</text>");
      }
      writer.WriteLine("</g>");
      writer.WriteLine("</g>");
    }   
  /// <summary>
  /// A lighter SVG export of the same route and label: no metadata, pie charts or arrows, with the
  /// same phase and class colouring as GenSvg.
  /// </summary>
  internal override void GenMainSvg(Pfsenv env, StreamWriter writer) {
      String color = "#000000";
      if (m_phase == PHASE_VAPOR)
        color = "#880000";
      else if (m_phase == PHASE_LIQUID)
        color = "#000088";
      else if (m_phase == PHASE_MIXED)
        color = "#008800";
      else if (m_phase == PHASE_INPUT)
        color = "#880088";
      else if (m_nStrClass == CLASS_ENERGY)
        color = "orange";       //rgb(255,165,0)
      else if (m_nStrClass == CLASS_WORK)
        color = "silver";     	//rgb(192,192,192)

      writer.WriteLine("<g style=\"fill:none;stroke:" + color + ";\">");

      ArrayList leg = m_Route[m_nIndex];
      if (leg.Count > 0) {
        String sdashes = "";
        if (m_flowspeed > 0)
          sdashes = "stroke-dasharray=\"" + m_flowspeed.ToString() + " 1\" ";
        else
          sdashes = "stroke-dasharray=\"5 2\" ";

        // General - build path
        String strPath = "d=\"";
        bool firstpoint = true;
        foreach (Vector v in leg) {
          if (firstpoint) {
            firstpoint = false;
            strPath += "M";
          } else {
            strPath += "L";
          }
          strPath += v.GenSvg();
        }
        writer.WriteLine("<path class=\"svgStreamPathArea\" " + sdashes + strPath + "\" />");
        writer.WriteLine("<path class=\"svgStreamPath\" " + sdashes + strPath + "\" />");
      }
      {
        Rectangle r = m_labelBox[m_nIndex];
        // Unlike GenSvg, both width and height must be positive for the rectangle to be written.
        if (r.Width > 0 && r.Height > 0)
          writer.WriteLine("<rect class=\"streamRect\" transform=\"matrix(1 0 0 1 " + r.Left + " " + r.Top + ")\" width=\"" + r.Width.ToString() + "\" height=\"" + r.Height.ToString() + "\"></rect>");

        if (m_bLabelLocationSet) {
          writer.WriteLine("<text transform=\"matrix(1 0 0 1 " + r.Left + " " + r.Top + ")\" x=\"2\" y=\"12\">" + XmlUtility.EscapeXmlChars(m_ID) + "</text>");
        }

        writer.WriteLine("</g>");
      }
    }   
  public void PieChartXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bMass) {
      // Same gate as the composition export in Genaspfd: SetTotalFlow must have run and flow speed
      // must be positive.
      if (m_flowrate != null && m_flowspeed > 0) {
        PieChart pie = GetPieChart(env.m_flowsheet, 1, 20, bMass);
        if (pie != null && pie.IsVisible) {
          int x, y;
          env.WcToDvc(m_bx[m_nIndex], m_by[m_nIndex], out x, out y);
          pie.GenXaml(x, y, 20, env, writer, bStandAlone);
        }
      }
    }   internal void GenTemperatureDataSource(StreamWriter writer) {
      // Writes a TextBlock 15 units above the label box with the temperature and its unit; a
      // temperature of exactly 0 writes nothing.
      Rectangle r = m_labelBox[m_nIndex];
      if (m_temperature != 0) {
        String str = "<TextBlock X=\"" + r.X + "\" Y=\"" + (r.Y - 15) + "\""
          + " Temperature=\"" + m_temperature + " " + XmlUtility.EscapeXmlChars(m_temperatureunit) + "\" />";
        writer.WriteLine(str);
      }
    }   
  private void GetStroke(StreamWriter writer) {
      int startx, starty;
      string str;
      // Same direction rule as in Genaspfd: the gradient starts at the left end if the first point
      // is left of the last, and at the top end if the first point has the larger Y.
      if ((m_Route[m_nIndex][0] as Vector).m_X < (m_Route[m_nIndex][m_Route[m_nIndex].Count - 1] as Vector).m_X) {
        startx = 0;
      } else {
        startx = 1;
      }
      if ((m_Route[m_nIndex][0] as Vector).m_Y > (m_Route[m_nIndex][m_Route[m_nIndex].Count - 1] as Vector).m_Y) {
        starty = 0;
      } else {
        starty = 1;
      }
      int endx = 1 - startx;
      int endy = 1 - starty;

      string strstroke = "StartPoint=\"" + startx.ToString() + "," + starty.ToString() + "\" EndPoint=\"" + endx.ToString() + "," + endy.ToString() + "\"";

      writer.WriteLine("<Polyline.Stroke>");
      writer.WriteLine("<LinearGradientBrush " + strstroke + ">");
      writer.WriteLine("<LinearGradientBrush.GradientStops>");

      // The first stop holds the dark phase colour at offset 0 and the second the light one at
      // offset 1; unknown phases fall back to black fading to grey.
      str = "<GradientStop Color=\"";
      if (m_phase == PHASE_VAPOR)
        str += "#880000";
      else if (m_phase == PHASE_LIQUID)
        str += "#000088";
      else if (m_phase == PHASE_MIXED)
        str += "#008800";
      else if (m_phase == PHASE_INPUT)
        str += "#880088";
      else
        str += "#000000";
      str += "\" Offset=\"0.0\" />";
      writer.WriteLine(str);

      str = "<GradientStop Color=\"";
      if (m_phase == PHASE_VAPOR)
        str += "#FF8888";
      else if (m_phase == PHASE_LIQUID)
        str += "#8888FF";
      else if (m_phase == PHASE_MIXED)
        str += "#88FF88";
      else if (m_phase == PHASE_INPUT)
        str += "#FF88FF";
      else
        str += "#888888";
      str += "\" Offset=\"1.0\" />";
      writer.WriteLine(str);

      writer.WriteLine("</LinearGradientBrush.GradientStops>");
      writer.WriteLine("</LinearGradientBrush>");
      writer.WriteLine("</Polyline.Stroke>");
    }   private void DrawLeg(Graphics g, Pfsenv env, int pass) {
      // The -10000 sentinels are passed by reference to each Vector.Draw so each segment can
      // continue from where the previous one ended; the union of segment regions becomes the
      // stream's hit region.
      int lastx = -10000;
      int lasty = -10000;
      foreach (Vector v in m_Route[m_nIndex]) {
        v.Draw(g, env, ref lastx, ref lasty);
        if (m_region.IsEmpty) m_region = v.m_region;
        else if (!v.m_region.IsEmpty) m_region = Rectangle.Union(m_region, v.m_region);
      }
    }   
  private void DrawArrow(Graphics g, Pfsenv env, ArrayList route) {
      // The arrow visibility flag is cleared first, so it stays false whenever labels are hidden,
      // the stream ends at a Prod terminal, or the route has fewer than two points.
      m_bArrowVisible = false;
      if (!env.IsLabelVisible())
        return;

      if (m_nTerminal == (int)Side.Prod)
        return;

      int i = route.Count - 1;
      if (i < 1)
        return;

      Vector last = (Vector)route[i--];
      Vector prev = (Vector)route[i--];
      float dx = Math.Abs(last.m_X - prev.m_X);
      float dy = Math.Abs(last.m_Y - prev.m_Y);
      // Skips zero-length trailing segments (combined change under 0.1) so the arrow follows the
      // last segment that actually has a direction; if all are zero, the first pair is used.
      while ((dx + dy < 0.1) && i >= 0) {
        last = prev;
        prev = (Vector)route[i--];

        dx = Math.Abs(last.m_X - prev.m_X);
        dy = Math.Abs(last.m_Y - prev.m_Y);
      }
      int size = 5;
      int cx = last.m_nX;
      int cy = last.m_nY;

      // Records whether the arrow tip falls inside the visible device rectangle.
      m_bArrowVisible = env.m_rect.Contains(cx, cy);
      Point[] points = new Point[4];
      points[0].X = cx;
      points[0].Y = cy;
      // Horizontal case, last to the right of prev: size 5 gives points (cx,cy), (cx-10,cy+5),
      // (cx-5,cy), (cx-10,cy-5), a head pointing right; a leftward segment negates size and
      // mirrors it.
      if (dx > dy) {
        if (last.m_X < prev.m_X)
          size = -size;
        points[1].X = cx - size - size;
        points[1].Y = cy + size;
        points[2].X = cx - size;
        points[2].Y = cy;
        points[3].X = cx - size - size;
        points[3].Y = cy - size;
      } else {
        // Vertical case: a larger world Y counts as upward, so size is negated and the head is
        // flipped, since device Y grows downward.
        if (last.m_Y > prev.m_Y)
          size = -size;
        points[1].X = cx + size;
        points[1].Y = cy - size - size;
        points[2].X = cx;
        points[2].Y = cy - size;
        points[3].X = cx - size;
        points[3].Y = cy - size - size;
      }
      Brush brush = env.UseBrush(0);
      g.FillPolygon(brush, points);
    }     public void DrawLabelBox(Graphics g, Pfsenv env) {
      // Label position is the anchor plus the label offset. LabelBox runs even without a Graphics
      // object, so exports can size the rectangle before anything is drawn.
      if (!m_bLabelLocationSet) {
        return;
      }

      if (!env.IsLabelVisible())
        return;

      int x, y;
      env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out x, out y);
      LabelBox(g, env, x, y);
      if (g == null)
        return;
      DrawLabelBox0(g, env, m_nIndex);
      Brush brush = env.UseBrush(0);
      // The display name, when set, replaces the ID both here and in the measurement done by
      // LabelBox.
      string text = m_DisplayName != null ? m_DisplayName : m_ID;
      g.DrawString(text, env.m_curFont, brush, x + m_labelBox[m_nIndex].Width / 2, y, env.m_curFormat);
    }   
  private void LabelBox(Graphics g, Pfsenv env, int cx, int cy) {
      float pw, ph;
      // Without a Graphics object an unsized box is given 12 units per ID character by 15 high,
      // then run through the same geometry as a measured box.
      if (g == null) {     // Estimate size
        if (m_labelBox[m_nIndex].Width == 0) {
          m_labelBox[m_nIndex].Width = m_ID.Length * 12;
          m_labelBox[m_nIndex].Height = 15;
        }

        ph = m_labelBox[m_nIndex].Height / 3.5f;
        pw = m_labelBox[m_nIndex].Width / 2f - ph;
      } else {
        SizeF sz;
        string text = m_DisplayName != null ? m_DisplayName : m_ID;
        sz = g.MeasureString(text, env.m_curFont);
        pw = sz.Width / 2;
        ph = sz.Height / 3;
      }
      // Measured text 40 by 15 gives pw 20 and ph 5, so the box starts 7 above cy and is 50 wide
      // and 17 high, padding the text on every side.
      m_labelBox[m_nIndex].X = cx;
      m_labelBox[m_nIndex].Y = cy - (int)(ph * 1.5f);
      m_labelBox[m_nIndex].Width = ((int)(pw + ph)) * 2;
      m_labelBox[m_nIndex].Height = (int)(ph * 3.5f);
    }//void LabelBox
  /// <summary>
  /// Computes the stream's world-coordinate bounds, where yt is the largest Y and yb the smallest.
  /// It returns false only for an unplaced stream, since every other path sets the flag.
  /// </summary>
  internal override bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb) {
      if (!IsVisible(env))
        return false;

      bool flag = false;
      // Bounds start inverted so the first point included sets all four edges.
      xl = 1e30f;
      xr = -1e30f;
      yt = -1e30f;
      yb = 1e30f;

      // An empty route, or a Hysys stream other than a control signal, seeds the bounds with its
      // icon extent scaled about the first anchor, or with the anchor point itself.
      if (m_Route[m_nIndex].Count == 0 || (m_bHysysBlock && m_nStrClass != 3)) {
        flag = true;
        if (m_icon != null) {
          xl = m_xLeft * m_scale + m_bx[0];
          xr = m_xRight * m_scale + m_bx[0];
          yt = m_yTop * m_scale + m_by[0];
          yb = m_yBottom * m_scale + m_by[0];
        } else {
          xl = m_bx[m_nIndex];
          xr = m_bx[m_nIndex];
          yb = m_by[m_nIndex];
          yt = m_by[m_nIndex];
        }
      }

      foreach (Vector v in m_Route[m_nIndex]) {
        flag = true;
        if (v.m_X < xl)
          xl = v.m_X;
        if (v.m_X > xr)
          xr = v.m_X;
        if (v.m_Y > yt)
          yt = v.m_Y;
        if (v.m_Y < yb)
          yb = v.m_Y;
      }

      {
        float lx, ly;
        // The label point (anchor plus offset) extends the bounds, but the label rectangle's size
        // does not.
        if (m_bLabelLocationSet) {
          lx = m_bx[m_nIndex] + m_labx[m_nIndex];
          ly = m_by[m_nIndex] + m_laby[m_nIndex];
          if (lx < xl)
            xl = lx;
          if (lx > xr)
            xr = lx;
          if (ly > yt)
            yt = ly;
          if (ly < yb)
            yb = ly;
        }
        // Terminal boxes count only for terminal streams or when a route index other than 0 is
        // selected, and empty boxes are skipped.
        if (m_nTerminal != 0 || m_nIndex != 0) {
          for (int i = 0; i < 2; i++) {
            if (!m_TerminalBox[i].IsEmpty)
              env.CheckBound(m_TerminalBox[i], ref xl, ref yt, ref xr, ref yb);
          }
        }
      }
      return flag;
    }
  /// <summary>
  /// Parses the stream block line by line. A positive result from MatchLine counts as a match and
  /// is used as the read position for the following Get calls, and optional lines must appear in
  /// the order checked here.
  /// </summary>
  public override void LoadBkp(StreamReader sr, Flowsheet flowsheet) {
      int nVector = 3;	/* Number of route vectors */
      int nFileVersion = 0;			/* File version */

      string line = sr.ReadLine();

      int k;
      // A leading "Label At" marks a singleton label with one vector list and skips two lines; a
      // bare "At" also means one list but keeps version 0.
      if ((k = Flowsheet.MatchLine(line, "Version:")) > 0) {
        nFileVersion = Flowsheet.GetInt(line, ref k);
        line = sr.ReadLine();
      } else if ((k = Flowsheet.MatchLine(line, "Label At")) > 0) {
        nFileVersion = -1;	// singleton label
        nVector = 1;
        line = sr.ReadLine();
        line = sr.ReadLine();
      } else if ((k = Flowsheet.MatchLine(line, "At")) > 0) {
        nVector = 1;
        line = sr.ReadLine();
      }

      if ((k = Flowsheet.MatchLine(line, "Class ")) > 0) {
        line = sr.ReadLine();
      }
      // DisplayName
      if ((k = Flowsheet.MatchLine(line, "DisplayName:")) > 0) {
        m_DisplayName = Flowsheet.GetString(line, ref k);
        line = sr.ReadLine();
      }

      if ((k = Flowsheet.MatchLine(line, "Flag")) > 0) {
        m_flag = Flowsheet.GetInt(line, ref k);
        line = sr.ReadLine();
      }

      // Port lines are skipped; port data comes from the '$' records in the vector lists.
      while ((k = Flowsheet.MatchLine(line, "Port")) > 0) {
        line = sr.ReadLine();
      }

      if ((k = Flowsheet.MatchLine(line, "Unplaced")) > 0) {
        m_bUnplaced = true;
        line = sr.ReadLine();
      }

      bool bNeedOneReroute = false;
      while ((k = Flowsheet.MatchLine(line, "Need")) > 0) {
        // Any number of Need lines may follow, but only a NeedReroute line triggers the corner
        // insertion after parsing.
        if (line.StartsWith("NeedReroute")) bNeedOneReroute = true;
        line = sr.ReadLine();
      }

      if ((k = Flowsheet.MatchLine(line, "FLOWSHEET")) > 0) {
        // The character after "FLOWSHEET" selects the variant: 2 and 3 add a flowsheet number, 3
        // adds a second name, and other variants copy the one name to both ends.
        char c = line[9];
        if (c == '2' || c == '3') {
          k++;
          m_nFlowSheet = Flowsheet.GetInt(line, ref k);
        }
        m_FlowSheetName[0] = Flowsheet.GetString(line, ref k);
        if (c == '3') {
          m_FlowSheetName[1] = Flowsheet.GetString(line, ref k);
          for (int i = 0; i < 2; i++)
            if (m_FlowSheetName[i] == "*")
              m_FlowSheetName[i] = null;
        } else {
          m_FlowSheetName[1] = m_FlowSheetName[0];
        }

        line = sr.ReadLine();
      }
      if ((k = Flowsheet.MatchLine(line, "STYLE")) > 0) {
        // Default LINE_STYLE
        line = sr.ReadLine();
      }
      if ((k = Flowsheet.MatchLine(line, "GLOBAL")) > 0) {
        // Default style applies for the stream
        line = sr.ReadLine();
      }

      // TYPE carries the stream class, a string that is read and dropped, and the terminal code
      // used below to decide which anchors and labels apply.
      if ((k = Flowsheet.MatchLine(line, "TYPE")) > 0) {
        m_nStrClass = Flowsheet.GetInt(line, ref k);
        Flowsheet.GetString(line, ref k);
        m_nTerminal = Flowsheet.GetInt(line, ref k);
      }

      // For each route, versions above 0 first read an anchor "At" line, then every non-negative
      // version reads a label line; replaced streams and non-first routes of terminal streams
      // consume these lines without storing them.
      for (int j = 0; j < nVector; j++) {
        if (nFileVersion >= 0) {         // Regular stream
          // Symbol type
          if (nFileVersion > 0) {
            line = sr.ReadLine();
            if (!m_bReplaced) {
              if (m_nTerminal == 0 || j == 0) {
                if ((k = Flowsheet.MatchLine(line, "At")) > 0) {
                  m_bx[j] = Flowsheet.GetFloat(line, ref k);
                  m_by[j] = Flowsheet.GetFloat(line, ref k);
                }
              }
            }
          }
          // Label position
          {
            line = sr.ReadLine();
            if (!m_bReplaced) {
              if (m_nTerminal == 0 || j == 0) {  // No label location for terminal unit
                if ((k = Flowsheet.MatchLine(line, "Label At")) > 0) {
                  m_bLabelLocationSet = true;
                  m_labx[j] = Flowsheet.GetFloat(line, ref k);
                  m_laby[j] = Flowsheet.GetFloat(line, ref k);
                }
              }
            }
          }
        }
        // Each route has two vector lists, one per end; each starts with a header line that is
        // skipped and ends with a "$$" record.
        for (int i = 0; i < 2; i++) {                // Read vector list
          line = sr.ReadLine();

          while (true) {
            line = sr.ReadLine();

            // Fixed layout: attribute in column 0, port attribute in column 2, then X and Y from
            // column 3; version 2 adds a pinned flag to every non-'$' record.
            char attrib = line[0];		// Loaded from Version 2
            char port_attrib = line[2];	// Loaded from Version 2
            k = 3;							// STYLE skipped
            float x = Flowsheet.GetFloat(line, ref k);
            float y = Flowsheet.GetFloat(line, ref k);
            bool bPinned = false;
            if (nFileVersion == 2 && attrib != '$') {
              bPinned = (Flowsheet.GetInt(line, ref k) != 0);
            }
            // A replaced stream still reads every record so the reader ends past "$$", but stores
            // nothing.
            if (m_bReplaced) {
              if (attrib == '$')
                if (port_attrib == '$')
                  break;
              continue;
            }

            if (attrib == '$') {
              if (port_attrib == '$')
                break;
              // '$C' stores a port offset and '$D' a port position, only on the first route and
              // not for terminal code 3.
              if (port_attrib == 'C') {
                if (j == 0)
                  if (m_nTerminal != 3) {
                    if (m_pPort[i] == null)
                      m_pPort[i] = new StrConn(this, i);
                    m_pPort[i].m_nOffset = (int)x;
                  }
              } else if (port_attrib == 'D') {
                if (j == 0)
                  if (m_nTerminal != 3) {
                    if (m_pPort[i] == null)
                      m_pPort[i] = new StrConn(this, i);

                    m_pPort[i].m_x = x;
                    m_pPort[i].m_y = y;
                  }
              }
            } else {
              // In version 0 files the anchor of the first route comes from an 'r' record: the
              // second list for Feed terminals, the first list otherwise.
              if (nFileVersion == 0 && j == 0 && attrib == 'r') {
                if ((m_nTerminal == (int)Side.Feed && i == 1) || (m_nTerminal != (int)Side.Feed && i == 0)) {
                  m_bx[0] = x;
                  m_by[0] = y;
                }
              }

              // 'r' records are dropped from the route of a normal non-terminal stream.
              if (j == 0 && m_nTerminal == 0) {     // Normal stream
                if (attrib == 'r')
                  continue;
              }
              // The first list is stored in reverse with its x and y attributes swapped, so
              // records A,B then C,D give the route B,A,C,D running from one end to the other.
              if (i == 0) {
                if (attrib == 'x') {
                  attrib = port_attrib = 'y';
                } else if (attrib == 'y') {
                  attrib = port_attrib = 'x';
                }
              }
              Vector v = new Vector(x, y, attrib);
              v.m_cPortAttrib = port_attrib;
              v.m_bPinned = bPinned;
              if (i == 0) {
                m_Route[j].Insert(0, v);
              } else {
                m_Route[j].Add(v);
              }
            }
          }     // while (true)
        }
      }    // for
      // Inserts a corner wherever consecutive points differ in both X and Y: (0,0),(5,5) becomes
      // (0,0),(5,0),(5,5). The corner turns away from the previous segment's direction, horizontal
      // first after a vertical one.
      if (bNeedOneReroute) {
        float xpre = 0, xpre2 = 0, ypre = 0;
        // Each corner inserted moves the later points on, so the bound is read on every pass.
        for (int i = 0; i < m_Route[0].Count; i++) {
          Vector v = (Vector)m_Route[0][i];
          float xcur = v.m_X, ycur = v.m_Y;
          if (i > 0 && Math.Abs(xcur - xpre) > 0.00001 && Math.Abs(ycur - ypre) > 0.00001) {
            if (i > 1) {
              if (Math.Abs(xpre2 - xpre) < 0.00001) { // x=x
                Vector v1 = new Vector(xcur, ypre, 'x');
                m_Route[0].Insert(i, v1);
              } else {
                Vector v1 = new Vector(xpre, ycur, 'y');
                m_Route[0].Insert(i, v1);
              }
            } else {
              Vector v1 = new Vector(xcur, ypre, 'x');
              m_Route[0].Insert(i, v1);
            }
          }
          xpre2 = xpre; xpre = xcur; ypre = ycur;
        }
      }
    }     public void AddPoint(float x, float y) {
      // Appends a point with a blank attribute to the currently selected route.
      Vector v = new Vector(x, y, ' ');
      m_Route[m_nIndex].Add(v);
    }   public void CheckEndConnectivity(Block block, bool bSourceUnit) {
      // Snaps the source or sink end of route 0 onto the bounds the block reports from
      // GetHysysField. A single-point route is left alone, and an empty one is seeded with two
      // copies of the anchor.
      if (block == null || m_Route[0].Count == 1)
        return;

      float xl = 0.0f;
      float xr = 0.0f;
      float yt = 0.0f;
      float yb = 0.0f;
      block.GetHysysField(ref xl, ref yt, ref xr, ref yb);
      if (m_Route[0].Count == 0) {
        m_Route[0].Add(new Vector(m_bx[0], m_by[0], ' '));
        m_Route[0].Add(new Vector(m_bx[0], m_by[0], ' '));
      }
      Vector end, prev;
      if (bSourceUnit) {
        end = (Vector)m_Route[0][0];
        prev = (Vector)m_Route[0][1];
      } else {
        end = (Vector)m_Route[0][m_Route[0].Count - 1];
        prev = (Vector)m_Route[0][m_Route[0].Count - 2];
      }
      // Horizontal end approaching from the right of the block: with bounds xl 10, xr 20, yb 0, yt
      // 10, an end at (30,5) is clipped to (20,5). An end at (30,15) moves to the block's anchor X
      // and gains a point on the top edge.
      if (Math.Abs(end.m_Y - prev.m_Y) < 0.00001) { // horizontal
        Vector newpt = null;
        if ((end.m_X <= prev.m_X) && (end.m_X > xr)) {
          if ((end.m_Y > yt) || (end.m_Y < yb)) {
            end.m_X = block.m_bx[0];
            float newy = (end.m_Y > yt) ? yt : yb;
            newpt = new Vector(end.m_X, newy, ' ');
          } else {
            end.m_X = xr;
          }
        } else if ((end.m_X >= prev.m_X) && (end.m_X < xl)) {
          if ((end.m_Y > yt) || (end.m_Y < yb)) {
            end.m_X = block.m_bx[0];
            float newy = (end.m_Y > yt) ? yt : yb;
            newpt = new Vector(end.m_X, newy, ' ');
          } else {
            end.m_X = xl;
          }
        }
        // The added edge point goes before the first point at a source end and after the last at a
        // sink end, so the route stays ordered.
        if (newpt != null) {
          if (bSourceUnit) {
            m_Route[0].Insert(0, newpt);
          } else {
            m_Route[0].Add(newpt);
          }
        }
      } else if (Math.Abs(end.m_X - prev.m_X) < 0.00001) {
        if ((end.m_Y < prev.m_Y) && (end.m_Y > yt)) {
          end.m_Y = yt;
        } else if ((end.m_Y > prev.m_Y) && (end.m_Y < yb)) {
          end.m_Y = yb;
        }
      }
    }
}//class
}//namespace
