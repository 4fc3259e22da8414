/*
 * Converts CSV text into an XmlDocument whose Csv root holds one row element per data line. Open
 * creates the reader and document, then Scan passes each line with its index to GetItems. The
 * first line fills the headers array. Each later line becomes a row element whose attributes are
 * named by those headers, so headers must be set before any data row is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace Metadata_SDK
{
	public class CsvParser
	{
		StreamReader		_reader;
		XmlDocument			_xmlDoc;

        private int			nColumns;
        /// <summary>
        /// Numbers blank header cells Empty1, Empty2, and so on; the count is kept on the instance,
        /// not per line.
        /// </summary>
        private int			nEmpties = 0;
		private string		[] headers;

        public XmlDocument Open(string filename)
        {
            using (_reader = new StreamReader(filename))
            {
                _xmlDoc = new XmlDocument();
                _xmlDoc.LoadXml("<Csv></Csv>");

                Scan();
            }

			return _xmlDoc;
		}

        public XmlDocument Open(Stream file)
        {
            _reader = new StreamReader(file);

            _xmlDoc = new XmlDocument();
            _xmlDoc.LoadXml("<Csv></Csv>");

            Scan();

            return _xmlDoc;
        }

		private void Scan()
		{
			int		row = 0;
			string	line;

			while(true)
			{
				line = _reader.ReadLine();
				// ReadLine returns null only at end of input, which ends the scan; blank lines
				// still count as rows.
				if(line == null) return;

				GetItems(row++, line);
			}
		}

        private void GetItems(int row, string line)
        {
            // Commas inside a quoted cell do not split it.
            string[] items = Regex.Split(line, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

			// The split keeps a comma only when an even number of quotes follow it, so a,"b,c",d
			// gives a | "b,c" | d. Row 0 only defines column names and adds no element.
			if(row == 0)
			{
				nColumns = items.Length;
				headers = new string[nColumns];

				for(int i=0; i<nColumns; i++)
				{
					if(items[i] == "")
					{
						headers[i] = "Empty" + ++nEmpties;
						continue;
					}
					headers[i] = Normalize(items[i], true);
				}
                return;
			}

			XmlElement	element = _xmlDoc.CreateElement("row");
			// Cells beyond the header count are dropped, and short lines simply yield fewer
			// attributes.
			int			n = Math.Min(items.Length, nColumns);

			for(int i=0; i<n; i++)
			{
				// A blank cell adds no attribute, so an absent attribute means an empty cell.
				if(items[i] == "") continue;

                XmlAttribute attribute = _xmlDoc.CreateAttribute(headers[i]);
				attribute.Value = Normalize(items[i], false);
				element.Attributes.Append(attribute);
			}

            _xmlDoc.DocumentElement.AppendChild(element);
        }

		/// <summary>
		/// Removes every double quote; for headers it also removes spaces and turns parentheses
		/// into underscores, so "Tag (A)" becomes "Tag_A_" for use as an attribute name.
		/// </summary>
		private string Normalize(string text, bool bHeader)
		{
			while(true)
			{
				int pos = text.IndexOf('"');
				if(pos < 0) break;
				text = text.Remove(pos, 1);
			}

			if(bHeader)
			{
				while(true)
				{
					int pos = text.IndexOf(' ');
					if(pos < 0) break;
					text = text.Remove(pos, 1);
				}
				text = text.Replace('(', '_');
				text = text.Replace(')', '_');
			}
			return text;
		}
    }
}
