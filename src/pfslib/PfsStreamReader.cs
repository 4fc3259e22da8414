using System;
using System.IO;


namespace pfslib
{
    /** An inherited class of System.IO.StreamReader, which
        almost wholely retained the original functions, except
        that line saving is allowed.
    */
    public class PfsStreamReader : StreamReader
    {
        private String[] m_line;
        private int m_nSaved;

        public PfsStreamReader(System.IO.Stream fs)
            : base(fs)
        {
            m_line = new string[3];
        }

        public PfsStreamReader(String filename)
            : base(filename)
        {
            m_line = new string[3];
        }

        public override String ReadLine()
        {
            if (m_nSaved > 0)
            {
                return m_line[--m_nSaved];
            }
            else
            {
                return base.ReadLine();
            }
        }

        public void SaveLine(String line)
        {
            if (m_nSaved < 3)
                m_line[m_nSaved++] = line;
        }
    }
}
