/*
 * Exposes CsvParser output through the ACEScanner overrides. Each Initialization overload parses
 * into a new document stored in _xmlDoc. RootElement, ItemCount and GetPath then tell callers how
 * to reach that data under the /Csv/ root.
 */
using System.IO;
using System.Xml;

namespace Metadata_SDK
{
	public class CsvScanner : ACEScanner
	{
        public override string FileType()
        {
            return "csv";
        }

		public override XmlDocument Initialization(string filename)
		{
			CsvParser	parser = new CsvParser();

			_xmlDoc = parser.Open(filename);
            
			return _xmlDoc;
		}

        public override XmlDocument Initialization(Stream file)
        {
            CsvParser parser = new CsvParser();

            _xmlDoc = parser.Open(file);

            return _xmlDoc;
        }

        /// <summary>
        /// Streams carry no path, so the supplied name is kept in _filename.
        /// </summary>
        public override XmlDocument Initialization(Stream file, string name)
        {
            CsvParser parser = new CsvParser();

            _xmlDoc = parser.Open(file);
            _filename = name;

            return _xmlDoc;
        }

        public override string RootElement()
        {
            return "/Csv/";
        }

		public override bool Applicable(XmlNode node)
		{
            // Only nodes named Engineering or CME are rejected; every other node is accepted.
            if (node.Name == "Engineering" || node.Name == "CME")
            {
                return false;
            }

			return true;
		}

		public override int ItemCount(string keyword, string context)
		{
			// Any keyword other than "Item" reports a count of 1; for "Item" the value returned by
			// FilterSelected is the result.
			int count = 1;
			switch (keyword)
			{
				case "Item":
                    count = ObjectsCount("row/@TEXT");
					count = FilterSelected(0, "*", true);
					break;
			}

            return count;
        }

        /// <summary>
        /// "Item" maps to a cached entry by index. "Code" reads the Empty1 attribute (the first
        /// blank header) of the row whose TEXT equals the context after XmlUtility.GetXPathString.
        /// Other keywords give an empty path.
        /// </summary>
        public override string GetPath(string keyword, int index, string context)
        {
            string path = "";
            string text = global::MetadataSDK.XmlUtility.GetXPathString(context);

			switch (keyword)
            {
                case "Item":
                    path = "Cached::" + index.ToString();
                    break;

                case "Code":
                    path = "row[@TEXT=" + text + "]/@Empty1";
                    break;
            }
            return path;
        }
	}
}
