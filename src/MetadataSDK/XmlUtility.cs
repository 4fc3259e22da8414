using System.Security;

namespace MetadataSDK
{
    public static class XmlUtility
    {
        /// <summary>
        /// An XPath 1.0 string expression, quotes included, whose value is the text.
        /// </summary>
        public static string GetXPathString(string text)
        {
            if (!text.Contains("'"))
                return "'" + text + "'";
            if (!text.Contains("\""))
                return "\"" + text + "\"";
            return "concat('" + text.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// The text with &amp; &lt; &gt; &quot; &apos; escaped, for XML text and attributes; null gives "".
        /// </summary>
        public static string EscapeXmlChars(string text)
        {
            return text == null ? string.Empty : SecurityElement.Escape(text);
        }
    }
}
