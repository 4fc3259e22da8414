using System;
using System.Drawing;

namespace pfslib
{
    /** A point of a stream route, in world co-ordinates.
        Draw maps it to the device and draws the segment from the previous
        point; GenXaml and GenSvg write the device point that Draw cached.
    */
    public class Vector
    {
        public float m_X;
        public float m_Y;
        /* 'x' or 'y': the direction of the segment; 'r': a point added to reach a port. */
        public char m_cAttrib;
        public char m_cPortAttrib;
        public bool m_bPinned;

        /* Device point, and that of the previous point of the route. */
        public int m_nX;
        public int m_nY;
        public int m_nX0;
        public int m_nY0;
        internal Rectangle m_region = Rectangle.Empty;

        public Vector(float x, float y, char attrib)
        {
            m_X = x;
            m_Y = y;
            m_cAttrib = attrib;
        }

        /** lastx and lasty hold the previous device point, -10000 before the first one. */
        internal void Draw(Graphics g, Pfsenv env, ref int lastx, ref int lasty)
        {
            env.WcToDvc(m_X, m_Y, out m_nX, out m_nY);
            m_nX0 = lastx;
            m_nY0 = lasty;
            m_region = Rectangle.Empty;
            if (lastx != -10000)
            {
                m_region = Rectangle.FromLTRB(Math.Min(lastx, m_nX) - 2, Math.Min(lasty, m_nY) - 2,
                    Math.Max(lastx, m_nX) + 3, Math.Max(lasty, m_nY) + 3);
                if (g != null)
                    g.DrawLine(env.UsePen(0), lastx, lasty, m_nX, m_nY);
            }
            lastx = m_nX;
            lasty = m_nY;
        }

        public string GenXaml()
        {
            return m_nX + "," + m_nY + " ";
        }

        public string GenSvg()
        {
            return m_nX + " " + m_nY + " ";
        }
    }
}
