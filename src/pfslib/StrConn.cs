namespace pfslib
{
    /** This class describes the attributes of attachment point on
        a  stream.
    */
    public class StrConn
    {
	    /** Position offset from attachment point. Used when from PFD
	        file.
	    */
	    internal float m_x;
	    internal float m_y;
        internal int m_nOffset;

	    /** The stream attached. */
        private Stream m_stream;

	    /** On which side */
        private int m_side;

        /** Constructor. */
	    public StrConn(Stream stream, int side)
	    {
		    m_stream = stream;
		    m_side  = side;
	    }

        public Stream Stream
        {
            get { return m_stream; }
        }
    }
}
