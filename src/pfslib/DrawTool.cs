/*
 * Supplies drawing colors from two tables: a fixed palette built from the first three bytes of
 * each PalRGB row, and a 26-step shading ramp interpolated between the two RGB3D colors.
 * Non-negative indices select the palette and negative ones select the ramp. GetPen and GetBrush
 * each cache one object and dispose the previous one whenever a different index or width is
 * requested, so a pen or brush returned earlier must not be used after such a call. The GetColor
 * methods return color names for text output instead of drawing objects.
 */
using System;
using System.Drawing;

namespace pfslib
{
    public class DrawTool
    {
        /// <summary>
        /// Each row holds six bytes. The first three are used as red, green and blue, and Calc
        /// subtracts a scaled share of the last three from them.
        /// </summary>
        private readonly byte[,] PalRGB = {
                                { 255,  35,   0,   0,   0,  96 },
                                { 237, 172,   0,   0,  96,   0 },
                                { 237, 232,   0,   0,  64,  64 },
                                {  68, 198, 120,  96,   0,   0 },
                                {   0, 192, 206,  64,   0,  64 },
                                {  21,   0, 209,  64,  64,   0 },
                                { 185,   0, 197,  64,   0,   0 },
                                { 105,   0, 196,  96, 150,  96 },
                                { 255, 185, 174,   0,   0,  82 },
                                { 237, 216, 162,   0,  96,  82 },
                                { 255, 255, 181,   0,  82,   0 },
                                { 175, 249, 205,   0,  82,  64 },
                                { 165, 249, 247,   0,  82,  82 },
                                { 164, 185, 244,  82,   0,  82 },
                                { 252, 187, 252,  82,   0,  64 },
                                { 189, 180, 196,  22,  64,  22 },
                                { 255, 238, 235,   0,  82,   0 },
                                { 230, 223, 237,   0,  56,  56 },
                                { 158,   0,   0,  56,   0,  56 },
                                {  48,  42,   0,  56,  56,   0 },
                                {  38,  99,  63,   0,   0, 250 },
                                {   0,  81,  89,   0, 128,   0 },
                                {   0,   0, 115,   0, 128, 128 },
                                {  57,   0,  63, 128,   0,   0 },
                                { 127, 127, 127, 128,   0, 128 },
                                {  33,   0,   0, 128, 128,   0 },
                                {   0,  35,  14,  44,  22, 100 },
                                {   0,   0,  53,  20,  20,  20 } };

        private readonly byte[,] RGB3D = { { 0, 0, 0 } , { 255, 255, 230 }  }; //Black to Creme

        private int m_N3Dcolors = 26; // # of colors in 3-Dcolor

        /// <summary>
        /// -100 marks that no pen or brush has been created yet.
        /// </summary>
        private int m_curPenColor = -100;
        private int m_curPenWidth = -100;
        private int m_curBrushColor = -100;

        private const int ColorCount = 26;
        private Color[] m_colors;
        private Color[] m_3Dcolors;
        
        private Pen m_curPen;
        private Brush m_curBrush;

        public DrawTool()
        {
            // Length counts every element of the two-dimensional array, so dividing by six gives
            // the number of rows.
            int n = PalRGB.Length / 6;
            m_colors = new Color[n];
            int i;
            for (i=0 ; i<n ; i++) {
                m_colors[i] = Color.FromArgb(PalRGB[i,0],PalRGB[i,1],PalRGB[i,2]);
            }


            m_3Dcolors = new Color[m_N3Dcolors];
            float dR = RGB3D[1,0] - RGB3D[0,0];
            float dG = RGB3D[1,1] - RGB3D[0,1];
            float dB = RGB3D[1,2] - RGB3D[0,2];
            for (int j = 0; j < m_N3Dcolors; j++) {
                // rr falls from 1 to 0 as j rises. The blend averages a linear ramp with a
                // circular one, giving 0 at j = 0 (the first RGB3D color) and 1 at j = 25 (the
                // second).
                float rr = (float)(m_N3Dcolors-1-j) / (m_N3Dcolors - 1);
                float rr2 = (float)Math.Sqrt((double)(1.0f- rr*rr));
                rr2 = (1.0f - rr + rr2) * 0.5f;
                int r = (int)(dR * rr2 + RGB3D[0, 0]);
                int g = (int)(dG * rr2 + RGB3D[0, 1]);
                int b = (int)(dB * rr2 + RGB3D[0, 2]);
                m_3Dcolors[j] = Color.FromArgb(r, g, b);
            }
        }

        public Pen GetPen(int color, int width)
        {
            if (color == m_curPenColor && width == m_curPenWidth) {
                return m_curPen;
            }

            // A negative color maps to the ramp: -1 selects entry 0 and -26 selects entry 25.
            Color col = (color < 0) ? m_3Dcolors[-color - 1] : m_colors[color];

            if (m_curPen != null)
                m_curPen.Dispose();
            m_curPen = new Pen(col, width);
            m_curPenColor = color;
            m_curPenWidth = width;
            return m_curPen;
        }

        public Brush GetBrush(int color)
        {
            if (color == m_curBrushColor)
            {
                return m_curBrush;
            }
            Color col = (color < 0) ? m_3Dcolors[-color - 1] : m_colors[color];

            if (m_curBrush != null)
                m_curBrush.Dispose();
            m_curBrush = new SolidBrush(col);
            m_curBrushColor = color;

            return m_curBrush;
        }

        public string GetColor(int color)
        {
            Color col = (color < 0) ? m_3Dcolors[-color - 1] : m_colors[color];

            // The Name of a color built with FromArgb is its eight-digit hexadecimal ARGB value.
            return col.Name;
        }

        public string GetColor(int color, int allCount)
        {
            // palNo wraps into the range 1 to 26. For allCount 60 and color 30, palNo is 25,
            // rowCount is 3 and r is 1.
            int palNo = (color + 20) % ColorCount + 1;

            if (allCount < ColorCount)
            {
                return m_colors[color].Name;
            }
            else
            {
                int rowCount = allCount / ColorCount + 1;
                int r = color / ColorCount;

                byte red = Calc(palNo, r, 0, rowCount);
                byte green = Calc(palNo, r, 1, rowCount);
                byte blue = Calc(palNo, r, 2, rowCount);
                return Color.FromArgb(red, green, blue).Name;
            }
        }

        private byte Calc(int c, int r, int i, int rowCount)
        {
            r = r % ColorCount;

            byte top = PalRGB[c, i];
            byte bottom = PalRGB[c, i + 3];

            // A nonzero channel is darkened by bottom times r divided by rowCount, in integer
            // arithmetic and clamped at 0. For example, top 200, bottom 90, r 1 and rowCount 3
            // give 170. A zero channel becomes r times 6.
            if (top != 0) {
                return (byte)Math.Max(0, top - bottom * r / rowCount);
            }
            else {
                return (byte)(r * 6);
            }
        }

    }
}
