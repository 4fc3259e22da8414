/*
 * Holds one block's identifier and screen rectangle, both fixed when the block is constructed,
 * together with a URL string and tooltip text that callers can set afterwards.
 */
using System.Drawing;

namespace pfslib
{
    public class BlockDiagram
    {
        #region Properties
        private string m_blockID;
        private Rectangle m_rect;
        private string m_urlString;
        private string m_tooltipText;
        /// <summary>
        /// Both arguments are stored as given; the URL and tooltip stay null until they are set.
        /// </summary>
        public BlockDiagram(string ID, Rectangle rect)
        {
            m_blockID = ID;
            m_rect = rect;
        }

        public Rectangle Rect { get { return m_rect; } }
        public string UrlString { get { return m_urlString; } set { m_urlString = value; } }
        public string Tooltip { get { return m_tooltipText; } set { m_tooltipText = value; } }

        #endregion Properties
    }
}
