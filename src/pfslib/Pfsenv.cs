using System;
using pfsicon;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace pfslib
{
    /** Environment used in drawing.
        This class provides all the necessary methods for coordinate
        mapping, selecting pen and brush.
    */
    public class Pfsenv
    {
	    /** PfsIcon object which does the loading of icons. */
	    internal pfsicon.PfsIcon m_iconlib;

	    /** Flowsheet object. */
	    internal Flowsheet m_flowsheet;

	    /* Holds the coordinate mapping coefficients. */
	    private ViewCoeff m_coeff;

	    /** The width requested for drawing area. In pixel. */
	    internal int       m_width;

	    /** The height requested for drawing area. In pixel. */
	    internal int       m_height;

	    /** The actual drawing area. */
	    internal Rectangle m_rect;

	    /* The left, right, top and bottom boundary of the drawing area.
	       All expressed in meter. */
	    private float m_xl;
	    private float m_xr;
	    private float m_yt;
	    private float m_yb;

	    /** Positive scale value. For example, if scale = 0.5 then 10 
	        pixel on screen is equivalent to 5 meters. */
	    internal float m_scale;

	    /* These four values are the boundary of objects, used in
	       automatic zooming. */
	    internal float m_minx;
	    internal float m_maxx;
	    internal float m_miny;
	    internal float m_maxy;

        /* The font currently used in writing. */
	    internal Font m_curFont;
	
	    /* The format currently used in writing. */
	    internal StringFormat m_curFormat;

	    /* A bigger font for calculating animation text size. */
	    internal Font m_animFont;

	    internal StringFormat m_animFormat;

        /* DrawTool object holding selected pens and brushes. */
	    internal DrawTool m_drawtool;

	    /* For animation */
	    internal bool m_bAnimated;
	    internal int m_timer;

	    /* For controling whether to hide the object tag or not */
	    internal bool m_bHideLabel;

	    /* For controling whether to show the symbols */
	    internal bool m_bShowComposition;

	    /* Current section name. */
	    internal String m_CurSection = "";

	    /* Margin around the objects, in meter. */
	    private float margin = 1.0F;

        /** Constructor. */
	    public Pfsenv(Flowsheet flowsheet)
	    {
		    m_flowsheet = flowsheet;

		    m_drawtool = new DrawTool();

		    m_coeff = new ViewCoeff();

		    // initialize the boundary values
		    m_minx = m_miny = -3.0F;
		    m_maxx = m_maxy = 3.0F;

		    // create a default font for text output
		    m_curFont = new Font("Arial", 8);

		    // create a default format for format output
		    m_curFormat = new StringFormat();
		    m_curFormat.Alignment = StringAlignment.Center;
		    m_curFormat.LineAlignment = StringAlignment.Center;

		    // create a font for calculating animation text size
		    m_animFont = new Font("Helvetica", 10, FontStyle.Bold);
		    m_animFormat = new StringFormat();
		    m_animFormat.Alignment = StringAlignment.Near;
		    m_animFormat.LineAlignment = StringAlignment.Near;
	    }

	    public void Reset()
	    {
            m_scale = 0;		/* <=0 means not set yet */
	    }

        /** Adjust the coordinate mapping state.

	        Called when drawing window resize.
	        Logic here:
	        if scale is not set, meaning it should be auto calculated,
	        then calculate the largest rectangle that can fit snugly in
	        the drawing area; then calculate the actual scale; Otherwise
	        we first adjust co-ordinates first and then calculate the
	        actual scale;
        */
	    internal void SetWindow()
	    {
		    // store the rectangle in a structure for later use
		    m_rect.X = m_rect.Y = 0;
		    m_rect.Width = m_width;
		    m_rect.Height = m_height;

		    // if drawing window size is zero, e.g. when minimizing,
		    // just don't bother.
		    if (m_width == 0 || m_height == 0)
			    return;
		
		    // calculate the adjusted bounding box at current drawing
		    // window size and scale
		    if (m_scale != 0.0) {
                // for "unlocked scale", the visible area is kept
                // and the ending co-ordinates are calculated
			    m_xr = m_xl + m_scale * m_width;
			    m_yb = m_yt - m_scale * m_height;
		    } else {
                // for auto mode, the ideal area to show everything is calculated
			    float w1, h1, w2, h2;
			    w1 = (m_maxy - m_miny + margin*2) * (m_width>>1) / m_height;
			    h1 = w1*2/m_width;
			    w2 = (m_maxx - m_minx + margin*2) * (m_height>>1) / m_width;
			    h2 = w2*2/m_height;

			    if (h1 > h2) {
				    // vertically bound
				    m_yt = m_maxy + margin;
				    m_yb = m_miny - margin;
				    m_xl = m_minx - w1 + (m_maxx - m_minx)*0.5F;
				    m_xr = m_xl + w1 + w1;
                    m_scale = h1;
			    } else {
				    // horizontally bound
				    m_xl = m_minx - margin;
				    m_xr = m_maxx + margin;
				    m_yb = m_miny - w2 + (m_maxy - m_miny)*0.5F;
				    m_yt = m_yb + w2 + w2;
                    m_scale = h2;
			    }
		    }

            // set co-ordinate calculating factor
		    CalcCoefficient();
	    }

        /** Set the window with a predefined scale

            Every object's dimension is calculated in meters, then to be
            converted to pixels before drawing. Here the drawing size in
            pixel is derived from the objects' boundary and the given scale.
        */
	    internal void SetWindow(float scale)
	    {
		    m_scale = scale;

		    m_yt = m_maxy + margin;
		    m_yb = m_miny - margin;
		    m_xl = m_minx - margin;
		    m_xr = m_maxx + margin;

		    m_width  = (int) Math.Ceiling((m_xr - m_xl) / scale);
		    m_height = (int) Math.Ceiling((m_yt - m_yb) / scale);

		    m_rect.Width  = m_width;
		    m_rect.Height = m_height;
		    m_rect.X = m_rect.Y = 0;

            // set co-ordinate calculating factor
		    CalcCoefficient();
	    }

        /** Set new viewport. (Or, the drawing window from/to.)
        */
        public void SetViewport(float xl, float yt, float xr, float yb, float scale)
	    {
		    m_xl = xl;
		    m_yt = yt;
		    m_xr = xr;
		    m_yb = yb;
		    m_scale = scale;
            
            // set co-ordinate calculating factor
		    CalcCoefficient();
	    }

        /** Get current viewport.
        */
        public void GetViewport(out float xl, out float yt, out float xr, out float yb, out float scale)
	    {
		    xl = m_xl;
		    yt = m_yt;
		    xr = m_xr;
		    yb = m_yb;
		    scale = m_scale;
        }

        /** Zoom in. Because in zooming, the scale should be unlocked.
        */
        internal void ZoomIn()
	    {
		    m_scale /= 2;
		    float fac = 0.25F;
		    m_xl += (m_xr - m_xl) * fac;
		    m_yt -= (m_yt - m_yb) * fac;
		    SetWindow();
	    }

        /** Zoom out.
        */
	    internal void ZoomOut()
	    {
		    m_scale *= 2;
		    float fac = 0.5F;
		    m_xl -= (m_xr - m_xl) * fac;
		    m_yt += (m_yt - m_yb) * fac;
		    SetWindow();
	    }

        /** Zoom into or out of the specified point.
        */
	    internal void ZoomInto(int type, int ix, int iy)
	    {
		    // convert to world co-ordinates
		    float x, y;
		    DvcToWc(ix, iy, out x, out y);

		    if (type == 1) {
                m_scale /= 1.2F;
                float fac = 0.1666667F;
			    m_xl += (x - m_xl) * fac;
			    m_yt -= (m_yt - y) * fac;
		    }
		    else {
                m_scale *= 1.2F;
                float fac = 0.20000005F;
			    m_xl -= (x - m_xl) * fac;
			    m_yt += (m_yt - y) * fac;
		    }
		    SetWindow();
	    }

        /** Zoom full. Show all the objects.
        */
	    internal void ZoomFull()
	    {
		    // check if we are at a very tiny scale still,
		    // leave it alone.
		    if (m_maxx - m_minx < 1e-30F ||
			    m_maxy - m_miny < 1e-30F)
			    return;

		    // add a 5% margin
		    float xr = m_maxx, xl = m_minx, yt = m_maxy, yb = m_miny;
		    float margin1 = (xr - xl) * 0.05F;
		    float margin2 = (yt - yb) * 0.05F;
		    ZoomRegion(xl - margin1, yt + margin2,
				    xr + margin1, yb - margin2, true);
	    }

        /** Zoom an particular rectangle area. Only the area should be in the view.
            Very efficient for keeping the 1:1 ratio.
        */
        internal void ZoomRegion(float xl, float yt, float xr, float yb,
            bool bZoomFull)
	    {
            if (xr - xl < 1e-30F)
                return; // too tiny already

            // calculate window aspects
		    float aspect1 = (yt - yb) / (xr - xl);
		    float aspect2 = (m_yt - m_yb) / (m_xr - m_xl);
		    if (aspect1 > aspect2) {
                // vertically bound
			    float scale = m_scale * (yt - yb) / (m_yt - m_yb);
			    m_scale = scale;
			    m_yt = yt; m_yb = yb;
			    float delta = (yt - yb) / aspect2 * 0.5F;
			    m_xl = (xl + xr) * 0.5F - delta;
			    m_xr = (xl + xr) * 0.5F + delta;
		    } else {
                // horizontally bound
			    float scale = m_scale * (xr - xl) / (m_xr - m_xl);
			    m_scale = scale;
			    m_xl = xl; m_xr = xr;
			    float delta = (xr - xl) * aspect2 * 0.5F;
			    m_yt = (yt + yb) * 0.5F + delta;
			    m_yb = (yt + yb) * 0.5F - delta;
		    }

		    SetWindow();
        }


        /** Zoom to a particulr scale.
        
            To zoom to a specified scale, just unlock the scale.
        */
        internal void ZoomToScale(float newscale)
        {
            m_scale = newscale;
            SetWindow();
        }

        /** Scroll. */
        internal void Scroll(int dx, int dy)
        {
            float fx, fy;
            DvcToWc(-dx, -dy, out fx, out fy);
            m_xl = fx;
            m_yt = fy;

            SetWindow();
        }

        public bool IsLabelVisible()
        {
            if (m_bHideLabel)
                return false;

            return (m_scale <= 0.11F);
        }

        public void GetScrollValue(bool bVertical, out int minVal,
		    out int maxVal, out int Value, out int delta)
	    {
		    minVal = 0;

            float margin = 1.0F;

		    if (bVertical) {
                // if (m_yb < m_miny) let it remain visible:
                //   delta will be less than viewport height
                // else set the lower limit as m_miny
                float B = (m_yb < m_miny ? m_yb - margin : m_miny);

                // if (m_yt > m_maxy) let it remain visible
                // else set upper limit as m_maxy
                float T = (m_yt > m_maxy ? m_yt + margin : m_maxy);
                float maxv = (T - B) / (m_yt - m_yb) * 50;
                delta = (int) ((m_yt - m_yb) / (T - B) * maxv);

                // the starting point of the scrollbar will be
                // the Top of the viewport
                Value = (int) ((T - m_yt) / (T - B) * maxv);

                maxVal = (int) maxv;
            }
            else {
                // if (m_xl < m_minx) let it remain visible:
                //   delta will be less than viewport height
                // else set the lower limit as m_minx
                float L = (m_xl < m_minx ? m_xl - margin : m_minx);

                // if (m_xr > m_maxx) let it remain visible
                // else set upper limit as m_maxx
                float R = (m_xr > m_maxx ? m_xr + margin : m_maxx);

                float maxv = (R - L) / (m_xr - m_xl) * 50;
                delta = (int) ((m_xr - m_xl) / (R - L) * maxv);

                // the starting point of the scrollbar will be
                // the Left boundary of the viewport
                Value = (int) ((m_xl - L) / (R - L) * maxv);

                maxVal = (int) maxv;
            }
	    }

        public void SetScrollValue(bool bVertical, int Value)
	    {
            float margin = 1.0F;
		    if (bVertical) {
                // copied from GetScrollValue
			    float B = (m_yb < m_miny ? m_yb - margin : m_miny);

			    float T = (m_yt > m_maxy ? m_yt + margin : m_maxy);

			    float maxv = (T - B) / (m_yt - m_yb) * 50;

                // inverse computation
			    m_yt = (T - Value * (T - B) / maxv);
		    }
		    else {
                // copied from GetScrollValue
			    float L = (m_xl < m_minx ? m_xl - margin : m_minx);
			    float R = (m_xr > m_maxx ? m_xr + margin : m_maxx);
			    float maxv = (R - L) / (m_xr - m_xl) * 50;

                // inverse computation
			    m_xl = Value * (R - L) / maxv + L;
		    }
		    SetWindow();
	    }

        /** Calculate the 4 coefficients which are used to map co-ordinates
            from or to world co-ordinates
        */
        internal void CalcCoefficient()
	    {
		    m_coeff.SetCoeff(
                (double) m_width / (m_xr - m_xl),
                (double) m_width * m_xl / (m_xr - m_xl),
                (double) m_height / (m_yb - m_yt),
                (double) m_height * m_yt / (m_yb - m_yt));
	    }

        /** World to device in a DELTA mode.
        */
        public void WcToDvcDelta(float dx, out int idx)
        {
            int nx0, nx;

            double fx0 = m_coeff.ToDvcX(0);
            if (fx0 >= 0)
                nx0 = (int) (fx0 + 0.5);
            else
                nx0 = (int) (fx0 - 0.5);
            
            double fx = m_coeff.ToDvcX(dx);
            if (fx >= 0)
                nx = (int) (fx + 0.5);
            else
                nx = (int) (fx - 0.5);

            idx = (nx > nx0 ? nx - nx0 : nx0 - nx);
        }

        /** World to device in an ABSOLUTE mode.

            'absolute' coordinates
        */
        public void WcToDvc(float x, float y, out int ix, out int iy)
        {
            double fx = m_coeff.ToDvcX(x);
            if (fx >= 0.0)
                ix = (int) (fx + 0.5);
            else
                ix = (int) (fx - 0.5);

            double fy = m_coeff.ToDvcY(y);
            if (fy >= 0.0)
                iy = (int) (fy + 0.5);
            else
                iy = (int) (fy - 0.5);
        }
        
        /** Device to world mapping. */
        public void DvcToWc(int ix, int iy, out float x, out float y)
        {
            x = (float) m_coeff.ToWcX(ix);
            y = (float) m_coeff.ToWcY(iy);
        }

        /** Extend the given bounds so that they include a device rectangle.
        */
	    public void CheckBound(Rectangle rect, ref float xl, ref float yt,
		    ref float xr, ref float yb)
	    {
		    float xl0, xr0, yt0, yb0;

		    DvcToWc(rect.Left, rect.Top, out xl0, out yt0);
		    if (xl0 < xl)   xl = xl0;
		    if (yt0 > yt)   yt = yt0;

		    DvcToWc(rect.Right, rect.Bottom, out xr0, out yb0);
		    if (xr0 > xr)   xr = xr0;
		    if (yb0 < yb)   yb = yb0;
	    }

        /** Use pen with width 1. */
        public Pen UsePen(int color)
        {
            return m_drawtool.GetPen(color, 1);
        }

        /** Use pen with specified width. */
        public Pen UsePen(int color, int width)
        {
            return m_drawtool.GetPen(color, width);
        }

        /** Use brush. */
        public Brush UseBrush(int color)
        {
            return m_drawtool.GetBrush(color);
        }

        public String GetColor(int color)
        {
            return m_drawtool.GetColor(color);
        }
        public String GetColor(int color, int allCount)
        {
            return m_drawtool.GetColor(color, allCount);
        }

        /** Draw a solid square at (x, y) to indicate a connecting point
            on the stream. */
        internal void Bullet(Graphics g, int x, int y, int color)
        {
            Brush brush = UseBrush(color);
            g.FillRectangle(brush, x - 3, y - 3, 7, 7);
        }

        /** Draw n number of bullets between (x1, y1) and (x2, y2) */
        internal void BulletsOnLine(Graphics g, int x1, int y1,
            int x2, int y2, int type)
        {
            int n = 0;
            int dx = 0;
            int dy = 0;

            // how many bullets?
            if (x1 == x2)
            {
                n = Math.Abs(y2 - y1) / 50;
                if (n == 0)
                    return;
            }
            else if (y1 == y2)
            {
                n = Math.Abs(x2 - x1) / 50;
                if (n == 0)
                    return;
            }
            else
            {
                int n1 = Math.Abs(x2 - x1) / 50;
                int n2 = Math.Abs(y2 - y1) / 50;
                n = (n1 > n2 ? n1 : n2);
            }

            if (x1 != x2)
                dx = ((x2 - x1) / (n + 1));

            if (y1 != y2)
                dy = ((y2 - y1) / (n + 1));

            for (int i = 1; i <= n; i++)
            {
                int x = x1 + dx * i;
                int y = y1 + dy * i;

                Bullet(g, x, y, type);
            }
        }
    }

    /* A simple class to store view coefficients. */
    class ViewCoeff
    {
        private double m_c1, m_c2, m_c3, m_c4, m_dx, m_dy;
        private double m_scale = 1.0;

        public ViewCoeff()
        {

        }

        internal void SetCoeff(double a1, double a2, double a3, double a4)
        {
            m_c1 = a1;
            m_c2 = a2;
            m_c3 = a3;
            m_c4 = a4;
        }

        internal double ToDvcX(double x)
        {
            return m_c1 * (m_scale * x + m_dx) - m_c2;
        }

        internal double ToDvcY(double y)
        {
            return m_c3 * (m_scale * y + m_dy) - m_c4;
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
}
