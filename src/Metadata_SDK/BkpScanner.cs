/*
 * Turns a bkp input into an XML document through BkpParser and then answers keyword queries
 * against it. ItemCount gives how many items a keyword has, GetPath gives the path or special
 * string used to read each item, and the base class evaluates both. GetProcessType and
 * DeriveModelType classify the model, and SOLRFieldsGeneration writes search fields, reading the
 * source document (_xmlDoc) and the result document (_resultDoc) inherited from the base class. An
 * Initialization overload must run first, because every query reads _xmlDoc. ApwScanner reuses all
 * of this with its own parser for file paths, and BkpFormat and BkpUnit are small holders of
 * parallel item lists and unit tables.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using MetadataSDK;
namespace Metadata_SDK
{
	/// <summary>
	/// Supplies bkp-specific paths and rules to the ACEScanner base; the base class owns _xmlDoc,
	/// _filename, _resultDoc, _attributesNode and nsmgr, which every method here reads or writes.
	/// </summary>
	public class BkpScanner : ACEScanner
	{

		/// <summary>
		/// it returns the type of the file extension
		/// </summary>
		/// <returns>string</returns>
		public override string FileType()
		{
			return "bkp";
		}

		/// <summary>
		/// Only the file-path overload of Initialization sets this, so after a stream or content
		/// load FileTemplates returns whatever an earlier path load left, or null.
		/// </summary>
		private string fileTemplates;
		public override string FileTemplates()
		{ 
			return fileTemplates;
		}

        public override XmlDocument Initialization(string filename)
        {
            // Keeps the text after the last backslash, e.g. "C:\a\b.bkp" gives "b.bkp"; with no
            // backslash LastIndexOf returns -1 and Substring(0) keeps the whole name. Forward
            // slashes are not split.
            int pi = filename.LastIndexOf('\\');
            _filename = filename.Substring(pi + 1);
            BkpParser bkp = new BkpParser();
            _xmlDoc = bkp.Open(filename);
            fileTemplates = bkp.FileTemplates;
            return _xmlDoc;
        }

		/// <summary>
		/// Sets neither _filename nor fileTemplates, so later output has no file name unless one
		/// was set earlier.
		/// </summary>
		public override XmlDocument Initialization(Stream file)
		{
			BkpParser bkp = new BkpParser();
			_xmlDoc = bkp.Open(file);
			return _xmlDoc;
		}

		public override XmlDocument Initialization(Stream file, string name)
		{
			BkpParser bkp = new BkpParser();
			_xmlDoc = bkp.Open(file);
			_filename = name;
			return _xmlDoc;
		}

		public override void Initialization(string[] filenames)
		{
			BkpParser bkp = new BkpParser();
		}

		public override XmlDocument Initialization(string content, string fileName)
		{
			// The content is encoded as UTF-8 into a read-only stream, which is disposed as soon
			// as Open returns, so the parser must finish reading inside this block.
			using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(content), false))
			{
				BkpParser bkp = new BkpParser();
				_xmlDoc = bkp.Open(ms);
				_filename = fileName;
				return _xmlDoc;
			}
		}

		public override string RootElement()
		{
			// Matches the Root document element that the absolute queries elsewhere in this class
			// start from.
			return "/Root/";
		}

		public override bool Applicable(XmlNode node)
		{
			// we need to remove the operation data part from the bkp parser output first
			if (node.Name == "Manufacturing")
				return false;
			return true;
		}

		/// <summary>
		/// Starts at 1, so a keyword that reaches a case which does not reassign it would count one
		/// item. xc is the context turned into an XPath literal by XmlUtility.GetXPathString for
		/// use inside predicates.
		/// </summary>
		public override int ItemCount(string keyword, string context)
		{
			int nItems = 1;
			string xc = XmlUtility.GetXPathString(context);
			switch (keyword)
			{
				case "ModelTables":
					// Collapses the count to 0 or 1, e.g. three MODELTABLES nodes still give a
					// single ModelTables group, whose tables are then counted under TableName.
					nItems = ObjectsCount("MODELTABLES");
					if (nItems > 0)
						nItems = 1;
					break;
				case "TableName":
					nItems = ObjectsCount("MODELTABLES/Table");
					break;
				case "Databank":
					nItems = ObjectsCount("CONFIG/purebank");
					break;
				case "Equipment":
					nItems = ObjectsCount("BLOCK/*");
					// The value returned by RemoveDuplicates replaces the raw count of BLOCK
					// children, so the item count is what is left after that call.
					nItems = RemoveDuplicates(1);
					break;
				case "EquipmentID":
                    // Counts blocks under any FLOWSHEET child whose BLKTYPE equals the context, so
                    // the equipment IDs are listed per equipment type.
                    nItems = ObjectsCount("FLOWSHEET/*/BLOCK[BLKTYPE=" + xc + "]");
					break;
				case "MaterialStream":
                    nItems = ObjectsCount("STREAM/MATERIAL/Stream");
					break;
				case "StreamType":
                    nItems = ObjectsCount("STREAM/*/Stream[@Name=" + xc + "]/SUBSTREAM/SSID");
					break;
				case "HeatStream":
					nItems = ObjectsCount("STREAM/HEAT/Stream");
					break;
				case "WorkStream":
					nItems = ObjectsCount("STREAM/WORK/Stream");
					break;
				case "Component":
					nItems = ObjectsCount("COMPONENTS/MAIN/COMPONENTS/Element");
					break;
				case "Chemistry":
					nItems = ObjectsCount("CHEMISTRY/*");
					break;
				case "Reaction":
					nItems = ObjectsCount("REACTIONS/*");
					break;
				case "Assay":
					nItems = ObjectsCount("COMPONENTS/ESCAPE/ASSAY-BLEND/ASSAY");
					break;
				case "Design-Spec":
					nItems = ObjectsCount("DESIGN-SPEC/*");
					break;
				case "Calculator":
					nItems = ObjectsCount("CALCULATOR/*");
					break;
				case "Sensitivity":
					nItems = ObjectsCount("SENSITIVITY/*");
					break;
				default:
					nItems = base.ItemCount(keyword, context); 
					break;
			}
			return nItems;
		}

		/// <summary>
		/// Each keyword counted in ItemCount has a matching entry here, and the index picks one of
		/// those items. Prefixed forms such as "Cached::", "Name::" and "Block::" are handed on to
		/// the base class as they stand, e.g. Component with index 2 gives "Cached::2:CID".
		/// </summary>
		public override string GetPath(string keyword, int index, string context)
		{
			string xpath = "";
			string id = XmlUtility.GetXPathString(context);
			switch (keyword)
			{
				case "ModelTables":
					xpath = "Cached::" + index.ToString();
					break;
				case "TableName":
					xpath = "ModelTableName::Cached::" + index.ToString();
					break;
				case "Title":
					xpath = "SETUP/MAIN/TITLE/TITLE";
					break;
                case "UnitType":
                    // An XSL choose fragment: any RADFRAC block gives Separation, otherwise any
                    // RSTOIC block gives Reactions, otherwise Others. Because the tests run in
                    // order, a model with both block types reports Separation.
                    xpath = "xsl:<xsl:choose><xsl:when test=\"count(Root/BLOCK/RADFRAC) > 0\" >Separation</xsl:when>"
                          + "<xsl:when test=\"count(Root/BLOCK/RSTOIC) > 0\" >Reactions</xsl:when>"
                          + "<xsl:otherwise>Others</xsl:otherwise></xsl:choose>";
                    break;
                case "Databank":
					xpath = "Cached::" + index.ToString();
					break;
				case "PhysicalProperty":
					xpath = "PROPERTIES/MAIN/GPROPERTIES/GBASEOPSET";
					break;
				case "Component":
					xpath = "Cached::" + index.ToString() + ":CID";
					break;
				case "Equipment":
					xpath = "Name::Cached::" + index.ToString();
					break;
				case "EquipmentID":
					xpath = "Block::Cached::" + index.ToString() + ":BLKID";
					break;
				case "MaterialStream":
				case "HeatStream":
				case "WorkStream":
					xpath = "Cached::" + index.ToString() + ":@Name";
					break;
				case "BlockType":
					xpath = "FLOWSHEET/GLOBAL/BLOCK[BLKID=" + id + "]/BLKTYPE";
					break;
                case "StreamType":
                    xpath = "Cached::" + index.ToString();
                    break;
				case "ANAME":
					xpath = "COMPONENTS/MAIN/COMPONENTS/Element[CID=" + id + "]/ANAME";
					break;
				case "DBNAME":
					xpath = "COMPONENTS/MAIN/COMPONENTS/Element[CID=" + id + "]/DBNAME1";
					break;
				case "Temperature":
					// Reads a stream result by the Name attribute of its value node; id is the
					// context as an XPath literal, so the context must be the stream name.
					xpath = "Results/STREAM[@Name=" + id + "]/STR_MAIN/value[@Name='TEMP']/@Value";
					break;
				case "Pressure":
					xpath = "Results/STREAM[@Name=" + id + "]/STR_MAIN/value[@Name='PRES']/@Value";
					break;
				case "Moleflow":
					xpath = "Results/STREAM[@Name=" + id + "]/STR_MAIN/value[@Name='MOLEFLMX']/@Value";
					break;
				case "Massflow":
					xpath = "Results/STREAM[@Name=" + id + "]/STR_MAIN/value[@Name='MASSFLMX']/@Value";
					break;
				case "Standardvolflow":
					xpath = "Results/STREAM[@Name=" + id + "]/STR_MAIN/value[@Name='VOLFLMX']/@Value";
					break;
				case "Vaporfraction":
					xpath = "Results/STREAM[@Name=" + id + "]/STR_MAIN/value[@Name='VFRAC']/@Value";
					break;
				case "Chemistry":
				case "Reaction":
				case "Design-Spec":
				case "Calculator":
				case "Sensitivity":
					xpath = "Name::Cached::" + index.ToString();
					break;
				case "Assay":
					xpath = "Name::Cached::" + index.ToString() + ":*[1]";
					break;
				// Leaves xpath empty rather than falling through to the base class, so ProcessType
				// gets "" from this method.
				case "ProcessType":
					break;

				default:
					xpath = base.GetPath(keyword, index, context);
					break;
			}
			return xpath;
		}
		
		public override void SaveMvoVar(XmlDocument result, XmlNode node)
		{	// hysys doesn't need this
		}
		
		/// <summary>
		/// it extracts multiple values by substituting the value attribute
		/// </summary>
		/// <param name="keyword">keyword</param>
		/// <param name="index">node index</param>
		/// <param name="context">xpth</param>
		/// <param name="attname">attribute name</param>
		/// <returns>multivalues string sperated by '|'</returns>
		public override string ExtractAttribute(string keyword, int index, string context, string attname)
		{
			// The keyword's path must contain '@'. Everything from the last '@' on is replaced,
			// e.g. ".../value[@Name='TEMP']/@Value" with attname "Units" becomes
			// ".../value[@Name='TEMP']/@Units". A path with no '@' makes LastIndexOf return -1,
			// and Substring then throws.
			string xpath = GetPath(keyword, index, context);
			xpath = xpath.Substring(0, xpath.LastIndexOf("@")) + "@" + attname;
			return GetValue(xpath);
		}

		/// <summary>
		/// Extract process type
		/// </summary>
		/// <returns></returns>
		protected override string GetProcessType()
		{
			// The checks run in a fixed order: an assay makes the model Refining, then a title
			// containing "polymerization" in any case makes it Polymers & Plastics, and only then
			// are component names tried.
			if (ObjectExists("COMPONENTS/ESCAPE/ASSAY-BLEND/ASSAY"))
				return "Refining";

			string xpath = GetPath("Title", 0, "");
			string title = GetValue(xpath);
			if (title.ToLower().Contains("polymerization"))
				return "Polymers & Plastics";

			// The union selects DBNAME1 and ANAME nodes together, in document order.
			XmlNodeList chemic = _xmlDoc.DocumentElement.SelectNodes("/Root/COMPONENTS/MAIN/COMPONENTS/Element/DBNAME1 | /Root/COMPONENTS/MAIN/COMPONENTS/Element/ANAME");
			// The outer loop runs over processtype, so the earliest process type in array order
			// that matches any component wins, not the first component. Each name is wrapped in
			// commas and looked for in components[i] lowercased, e.g. "Water" matches only where
			// components[i] contains ",water,". With no match the result is "".
			for (int i = 0; i < processtype.Length; i++)
			{
				foreach (XmlNode node in chemic)
				{
					string com = "," + node.InnerText.ToLower() + ",";
					if (components[i].ToLower().Contains(com))
						return processtype[i];
				}
			}
			return "";
		}

		/// <summary>
		/// derives model type
		/// we can't infer model type from whether extension tables are there because
		/// all models will have extension tables because there are errors and warnings
		/// </summary>
		protected override void DeriveModelType()
		{
			// The flag array is sized from modeltypedisplay, and the same index reads
			// modeltypepaths, so modeltypepaths must hold at least as many entries. An existing
			// array is reused, and each flag is reset before it is tested.
			int n = modeltypedisplay.Length;
			if (_modeltypeexists == null)
				_modeltypeexists = new bool[n];
			for (int i = 0; i < modeltypedisplay.Length; i++)
			{
				_modeltypeexists[i] = false;
				// "*" always sets the flag, an empty path leaves it false, and a leading '!' sets
				// it when the rest of the path is absent. Entries 0 and 2 test the same
				// dynamic-mode path, one plain and one negated, so exactly one of them is set.
				if (modeltypepaths[i] == "*")
					_modeltypeexists[i] = true;
				else if (modeltypepaths[i] != "")
				{
					if (modeltypepaths[i][0] == '!')
					{
						if (!ObjectExists(modeltypepaths[i].Substring(1)))
							_modeltypeexists[i] = true;
					}
					else if (ObjectExists(modeltypepaths[i]))
						_modeltypeexists[i] = true;
				}
			}

			// read sim type from the model itself
			XmlNode node = _xmlDoc.SelectSingleNode("/Root/SETUP/MAIN/RUN-CLASS/RUN-CLASS");
			if (node != null)
			{
				string simtype = node.InnerText;
				// The run class only turns a flag on and never clears one. Indexes 9, 10 and 11
				// line up with the REGRESSION entry, an empty entry and the PROP-TABLE entry of
				// modeltypepaths, and any other run class changes nothing.
				int ith = -1;
				if (simtype == "DRS")
					ith = 9;
				else if (simtype == "PCES")
					ith = 10;
				else if (simtype == "PROP" || simtype == "TGS")
					ith = 11;
				if (ith >= 0)
					_modeltypeexists[ith] = true;
			}
		}

		/// <summary>
		/// One test per model type, matched by index with modeltypedisplay and _modeltypeexists.
		/// Most paths are relative, but the union at index 6 is written with absolute /Root paths.
		/// </summary>
		private string[] modeltypepaths =
		{ 
			"SETUP/MAIN/SIMULATE[INPUT-MODE='DYNAMIC']",
			"PRES-RELIEF",
			"!SETUP/MAIN/SIMULATE[INPUT-MODE='DYNAMIC']",
			"OPTIMIZATION",
			"SENSITIVITY",
			"",				// back to surface parameterization, not extracted
			"/Root/SPECGROUPS | /Root/EOBUFFER | /Root/INIT-VAR-ATT/INITIALIZE",
			"DATA-FIT",
			"MEASUREMENT",
			"REGRESSION",
            "",                 // FCCU Moedel Development
            "PROP-TABLE",
			"REACTIONS"
		};		

		/// <summary>
		/// Fields come from two sources: the parsed model through _xmlDoc paths, and the result
		/// document through nsmgr with the x prefix. The loops further down find ModelTables,
		/// Equipment and Stream nodes only if those have already been written into _resultDoc, and
		/// they add nothing otherwise.
		/// </summary>
		protected override void SOLRFieldsGeneration()
		{
			// The title, description and modified fields are written only when the result document
			// already has a dublin element.
			XmlNode dublin = _resultDoc.DocumentElement.SelectSingleNode("//x:dublin", nsmgr);
			if (dublin != null)
			{
				ExtractAndCreateDCNode(dublin, "title", "/Root/SETUP/MAIN/TITLE/TITLE");     
				ExtractAndCreateDCNode(dublin, "description", "/Root/SETUP/DESCRIPTION/DESCRIP");
				ExtractAndCreateDCNode(dublin, "modified", "/Root/HEADER/DATETIME");
			}
			ExtractAndCreateFieldNode(null, _attributesNode, "file-product-version", "/Root/HEADER/VERSION | /Root/HEADER/ASPEN", false, 0, 20);
			// DBNAME1 names are used first, then OUTNAME. If neither exists, ANAME becomes the
			// component list and no formula field is written.
			if (ObjectsCount("COMPONENTS/MAIN/COMPONENTS/Element/DBNAME1") > 0)
			{
				ExtractAndCreateFieldNode(null, _attributesNode, "components", "/Root/COMPONENTS/MAIN/COMPONENTS/Element/DBNAME1", false, 0, 0);
				ExtractAndCreateFieldNode(null, _attributesNode, "component-formula", "/Root/COMPONENTS/MAIN/COMPONENTS/Element/ANAME", false, 0, 0);
			}
            else if (ObjectsCount("COMPONENTS/MAIN/COMPONENTS/Element/OUTNAME") > 0)
            {
                ExtractAndCreateFieldNode(null, _attributesNode, "components", "/Root/COMPONENTS/MAIN/COMPONENTS/Element/OUTNAME", false, 0, 0);
                ExtractAndCreateFieldNode(null, _attributesNode, "component-formula", "/Root/COMPONENTS/MAIN/COMPONENTS/Element/ANAME", false, 0, 0);
            }
			else
				ExtractAndCreateFieldNode(null, _attributesNode, "components", "/Root/COMPONENTS/MAIN/COMPONENTS/Element/ANAME", false, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "simulation-title", "SETUP/MAIN/TITLE/TITLE");
			ExtractAndCreateFieldNode(null, _attributesNode, "simulation-description", "SETUP/DESCRIPTION/DESCRIP");
			ExtractDatabanks();
			ExtractAndCreateFieldNode(null, _attributesNode, "physical-properties", "PROPERTIES/MAIN/GPROPERTIES/GBASEOPSET");
			ExtractAndCreateFieldNode(null, _attributesNode, "Chemistry", "CHEMISTRY", true, 3, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "chemistry-id", "Name::CHEMISTRY/*");
			ExtractAndCreateFieldNode(null, _attributesNode, "reactions", "REACTIONS", true, 2, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "run-class", "SETUP/MAIN/RUN-CLASS/RUN-CLASS", 10, "Flowsheet");
			ExtractAndCreateFieldNode(null, _attributesNode, "datafit", "DATA-FIT", true, 2, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "Optimization", "OPTIMIZATION", true, 3, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "prop-data", "REPORT/PROPERTY-REP/OPTIONS/PROP-DATA[text()='PROP-DATA']", true, 2, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "Column Sizing", "//TRAY-SIZE", true, 3, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "Column Rating", "//TRAY-RATE", true, 3, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "embedded-edr", "//EDR_BLK", true, 2, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "heat-exchanger-has-heating-cooling-curve", "//HCURVE | //HOT-HCURVE | //COLD-HCURVE", true, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "compressor-has-performance-curve", "BLOCK/*[name()='MCOMPR' or name()='COMPR']/*/PARAM/OPT-SPEC[text()='USE-CURVE']", true, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "pump-has-performance-curve", "BLOCK/PUMP/*/PARAM/OPT-SPEC[text()='USE-CURVE']", true, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "costing", "CONFIG/initializeicarus[text()!='0']", true, 2, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "Model Tables", "MODELTABLES/Table", true, 3, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "linker-options", "CONFIG/submitdata");
			ExtractAndCreateFieldNode(null, _attributesNode, "user-subroutines", "//SUBROUTINE | //SUBROUTINE/*");
            ExtractAndCreateFieldNode(null, _attributesNode, "stream-class", "//STREAM-CLASS/SCLASS");
            ExtractAndCreateFieldNode(null, _attributesNode, "Henry", "COMPONENTS/HENRY-COMPS", true, 3, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "Calculator", "CALCULATOR", true, 3, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "Design-spec", "DESIGN-SPEC", true, 3, 0);
            ExtractHeuristics();
            ExtractAndCreateFieldNode(null, _attributesNode, "reaction-id", "Name::REACTIONS/*/*");
            ExtractAndCreateFieldNode(null, _attributesNode, "reaction-type", "Name::REACTIONS/*");

            // Writes one modeltable-id field per text node under each TableName in the result
            // document.
            XmlNodeList tableNames = _resultDoc.DocumentElement.SelectNodes("//x:ModelTables/x:TableName/child::text()", nsmgr);
            foreach (XmlNode tableName in tableNames)
            {
                CreateFieldNode(_attributesNode, "modeltable-id", tableName.InnerText);
            }

			// ename is a text node, so its parent is the Equipment element. The inner loop then
			// walks that element's children, and every EquipmentID child yields an id field and
			// that block's results under this equipment type.
			XmlNodeList eqname = _resultDoc.DocumentElement.SelectNodes("//x:Equipment/child::text()", nsmgr);
			foreach (XmlNode ename in eqname)
			{
				string eqtype = ename.InnerText;
				CreateFieldNode(_attributesNode, "unit-operation-type", eqtype);
				foreach (XmlNode pnode in ename.ParentNode)
				{
					if (pnode.Name == "EquipmentID")
					{
						string blockid = pnode.InnerText;
						CreateFieldNode(_attributesNode, "unit-operation-id", blockid);
                        ExtractBlockResults(_attributesNode, eqtype, blockid);
					}
				}
			}
			ExtractAndCreateFieldNode(null, _attributesNode, "stream-type", "Name::STREAM/*", 10);
            // Without a Results section, stream ids come from the text of Stream children in the
            // result document. Otherwise they come from the Name attribute of each Results/STREAM,
            // which every such node must carry, because a missing attribute makes the indexer
            // return null.
            if (_xmlDoc.DocumentElement.SelectSingleNode("/Root/Results") == null)
            {
                eqname = _resultDoc.DocumentElement.SelectNodes("//x:Stream/*/child::text()", nsmgr);
                foreach (XmlNode ename in eqname)
                {
                    string streamid = ename.InnerText;
                    CreateFieldNode(_attributesNode, "stream-id", streamid);
                }
            }
            else
            {
                eqname = _xmlDoc.DocumentElement.SelectNodes("/Root/Results/STREAM");
                foreach (XmlNode node in eqname)
                {
                    string streamid = node.Attributes["Name"].Value;
                    CreateFieldNode(_attributesNode, "stream-id", streamid);
                }
            }
		}

        /// <summary>
        /// Splits FILE-SYM-NAM into tokens with NextText. A token without a space is a standard
        /// databank. A token with a space (possible only when it was quoted) is a customer databank
        /// unless it starts with "APV", in which case the text after its first space is kept as a
        /// standard databank. Example: A "APVX B" "C D" gives databanks A and B, and
        /// customer-databanks "C D". Without FILE-SYM-NAM, CONFIG/purebank is used instead.
        /// </summary>
        private void ExtractDatabanks()
        {
            string xpath = "/Root/DATABANKS/DATABANKS/FILE-SYM-NAM";
            XmlNode dbnames = _xmlDoc.SelectSingleNode(xpath);
            if (dbnames == null)
            {
                ExtractAndCreateFieldNode(null, _attributesNode, "databanks", "CONFIG/purebank");
                return;
            }
            string line = dbnames.InnerText;
            int pos = 0;
            while (pos < line.Length)
            {
                string name = NextText(ref line, ref pos);
                // An empty token ends the scan. This happens after trailing spaces, and also at an
                // empty quoted pair, which drops every token after it.
                if (name == "")
                    return;
                bool custombank = true;
                int pi = name.IndexOf(' ');
                if (pi < 0)
                    custombank = false;
                else if (name.StartsWith("APV"))
                {
                    custombank = false;
                    name = name.Substring(pi + 1);
                }
                if (custombank)
                    CreateFieldNode(_attributesNode, "customer-databanks", name);
                else
                    CreateFieldNode(_attributesNode, "databanks", name);
            }
        }

		/// <summary>
		/// Reads one token from pos: leading spaces are skipped, then characters are taken until an
		/// unquoted space or a closing quote. Quote marks are dropped, so ab"c d" yields "abc d". A
		/// closing quote is stepped over, but a terminating space is left at pos for the next call
		/// to skip. An unclosed quote reads to the end of the line.
		/// </summary>
		private string NextText(ref string line, ref int pos)
		{
			// skip starting space
			while (pos < line.Length && line[pos] == ' ')
				pos++;
			StringBuilder sb = new StringBuilder();
			bool inquote = false;
			while (pos < line.Length)
			{
				char c = line[pos];
				if (c == '"')
				{
					if (inquote)
					{
						pos++;
						break;
					}
					inquote = true;
				}
				else
				{
					if (!inquote && c == ' ')
						break;
					sb.Append(line[pos]);
				}
				pos++;
			}
			return sb.ToString();
		}

        /// <summary>
        /// Each check passes two field names, an XPath into the Results section and the Name
        /// attribute to the base helper.
        /// </summary>
        private void ExtractHeuristics()
        {
            ExtractAndCreateHeuristicsNode("column-flooding", "flooded-columns", "/Root/Results/BLOCK/ERRTXT/value[contains(@Value,'FLOOD IN COLUMN')]", "Name");

            ExtractAndCreateHeuristicsNode("valve-choked", "choked-valves", "/Root/Results/BLOCK[@model='VALVE']/ERRTXT/value[contains(@Value,'IS CHOKED')]", "Name");

            ExtractAndCreateHeuristicsNode("pipe-choked", "choked-pipes", "/Root/Results/BLOCK[@model='PIPE' or @model='PIPELINE']/ERRTXT/value[contains(@Value,'CHOKING')]", "Name");

            // Under XPath 1.0, '>' between node-sets compares their values as numbers, so a RES_W
            // matches when some required NPSH value exceeds some available NPSH value.
            ExtractAndCreateHeuristicsNode("pump-cavitating", "cavitating-pumps", "/Root/Results/BLOCK/RES_W[value[@Name='NPSH_REQ']/@Value > value[@Name='NPSH-AVAIL']/@Value]", "Name");
        }

        /// <summary>
        /// extract common fields for a particular equipment type
        /// </summary>
        /// <param name="taxroot"></param>
        /// <param name="eqtype"></param>
        /// <param name="blockid"></param>
        private void ExtractBlockResults(XmlNode taxroot, string eqtype, string blockid)
        {
            // extract description
            string condxpath;
            string id = XmlUtility.GetXPathString(blockid);
            // Block ids that InvalidName flags are found through an ESCAPE element matched by its
            // Name attribute; all other ids are used directly as the element name under the block
            // type.
            if (InvalidName(blockid))
                condxpath = "/Root/BLOCK/" + eqtype + "/ESCAPE[@Name=" + id + "]";
            else
                condxpath = "/Root/BLOCK/" + eqtype + "/" + blockid;

            XmlNode node = _xmlDoc.SelectSingleNode(condxpath + "/DESCRIPTION/DESCRIPTION");
            if (node != null)
                CreateFieldNode(taxroot, "description", node.InnerText);
            node = _xmlDoc.SelectSingleNode(condxpath + "/COMMENTS/COMMENTS");
            // Skips comments that begin with " ;****".
            if (node != null && !node.InnerText.StartsWith(" ;****"))
                CreateFieldNode(taxroot, "comment", node.InnerText);

            // extract results
            condxpath = "/Root/Results/BLOCK[@Name=" + id + "]/*/value[@Name='XXX']/@Value";
            string name = blockid;
            // name is the same per-block path segment as before, but relative, for the PARAM
            // lookups below.
            if (InvalidName(blockid))
                name = "ESCAPE[@Name=" + id + "]";
            // Equipment types not listed here get only the description and comment fields written
            // above.
            switch (eqtype)
            {
                case "PUMP":
                    ExtractAndCreateFieldNode(null, taxroot, "pump-capacity", GetResultPath(condxpath, "VFLOW"), 1);
                    ExtractAndCreateFieldNode(null, taxroot, "pump-mechanical-efficiency", GetResultPath(condxpath, "CEFF"), 1);
                    ExtractAndCreateFieldNode(null, taxroot, "pump-brake-power", GetResultPath(condxpath, "BRAKE_POWER"), 1);
					break;
                case "COMPR":
                    string s = "COMPRESSOR";
                    // When MODEL-TYPE is missing, the type defaults to "compressor"; in both cases
                    // the value is lowercased.
                    string path = "/Root/BLOCK/" + eqtype + "/" + name + "/PARAM/MODEL-TYPE";
                    XmlNode n = _xmlDoc.SelectSingleNode(path);
                    if (n != null)
                        s = n.InnerText;
                    s = s.ToLower();
                    CreateFieldNode(taxroot, "compressor-type", s);
                    ExtractAndCreateFieldNode(null, taxroot, "compressor-brake-power", GetResultPath(condxpath, "BRAKE_POWER"), 1);
                    break;
				case "MCOMPR":
                    ExtractAndCreateFieldNode(null, taxroot, "compressor-number-of-stages", "BLOCK/" + eqtype + "/" + name + "/PARAM/NSTAGE", 1);
                    ExtractAndCreateFieldNode(null, taxroot, "compressor-brake-power", GetResultPath(condxpath, "BRAKE_POWER"), 1);
					break;
                case "PETROFRAC":
                case "RADFRAC":
                case "RATESEP":
                    ExtractAndCreateFieldNode(null, taxroot, "column-reboiler-type", "BLOCK/" + eqtype + "/" + name + "/COL-CONFIG/REBOILER[text()!='NONE']", 10); 
                    ExtractAndCreateFieldNode(null, taxroot, "column-number-of-stages", "BLOCK/" + eqtype + "/" + name + "/PARAM/NSTAGE", 1);
                    break;
                case "MULTIFRAC":
                case "DISTL":
                case "DSTWU":
                case "EXTRACT":
                case "SCFRAC":
                    ExtractAndCreateFieldNode(null, taxroot, "column-number-of-stages", "BLOCK/" + eqtype + "/" + name + "/PARAM/NSTAGE", 1);
                    break;
				case "HEATX":
					ExtractAndCreateFieldNode(null, taxroot, "heat-exchanger-model-type", "BLOCK/" + eqtype + "/" + name + "/PARAM/MODE", 10);
					ExtractAndCreateFieldNode(null, taxroot, "heat-exchanger-min-temperature-approach", "BLOCK/" + eqtype + "/" + name + "/PARAM/MIN-TAPP", 1);
					break;
            }
        }

		private string GetResultPath(string path, string name)
		{
			// Replaces every occurrence of XXX in the template.
			return path.Replace("XXX", name);
		}

		/// <summary>
		/// Drops up to position leading '/'-separated segments, e.g. ("a/b/c", 1) gives "b/c". It
		/// stops early when no slash is left, so ("a", 3) returns "a".
		/// </summary>
		private string StripPrefix(string name, int position)
		{
			while (position-- > 0)
			{
				int pi = name.IndexOf('/');
				if (pi < 0)
					break;
				name = name.Substring(pi + 1);
			}
			return name;
		}
	}

    /// <summary>
    /// Parser for apw
    /// </summary>
    public class ApwScanner : BkpScanner 
    {
        /// <summary>
        /// Kept in a public field after a path load. Only this overload uses ApwParser: the stream
        /// and content overloads are inherited and still build a BkpParser, and fileTemplates is
        /// not set here.
        /// </summary>
        public ApwParser parser;

        /// <summary>
        /// it returns the type of the file extension
        /// </summary>
        /// <returns>string</returns>
        public override string FileType()
        {
            return "apw";
        }

        public override XmlDocument Initialization(string filename)
        {
            int pi = filename.LastIndexOf('\\');
            _filename = filename.Substring(pi + 1);
            parser = new ApwParser();
            _xmlDoc = parser.Open(filename);
            return _xmlDoc;
        }


    }

	/// <summary>
	/// Four parallel ArrayLists (item, unit, component, substream) are kept the same length,
	/// because AddItem appends to all four. The Set methods for unit, component and substream take
	/// 1-based positions, while SetItem and all Get methods take 0-based ones. E.g. after two
	/// AddItem calls, SetUnit(2, "K") fills slot 1, which GetItem(1, out unit) reads.
	/// </summary>
	public class BkpFormat
	{
        int _type = 0;
		string _name = "";
        string _category = "";
		string _definition = "";
        System.Collections.ArrayList _item;
        System.Collections.ArrayList _component;
        System.Collections.ArrayList _unit;
        System.Collections.ArrayList _substream;
        /// <summary>
        /// Only stored and returned by Parsed; nothing in this class sets it.
        /// </summary>
        bool _parsed;

		public BkpFormat(string name, int type)
		{
			_type = type;
			_name = name;
            _item = new System.Collections.ArrayList();
            _component = new System.Collections.ArrayList();
            _unit = new System.Collections.ArrayList();
            _substream = new System.Collections.ArrayList();
		}

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public int Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public string Definition
        {
            get
            {
                return _definition;
            }
            set
            {
                _definition = value;
            }
        }

		public string Category
		{
			get
			{
				return _category;
			}
			set
			{
				_category = value;
			}
		}

        public int Items
        {
            get
            {
                return _item.Count;
            }
        }

        public bool Parsed
        {
            get { return _parsed; }
            set { _parsed = value; }
        }

		public void AddItem(string item)
		{
            _item.Add(item);
            _unit.Add("");
            _component.Add("");
            _substream.Add("");
		}

        /// <summary>
        /// A position of 0 or beyond the item count makes the ArrayList indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void SetUnit(int ith, string unit)
        {
            _unit[ith-1] = unit;
        }

        public void SetComponent(int ith, string component)
        {
            _component[ith- 1] = component;
        }

        public void SetSubstream(int ith, string substream)
        {
            _substream[ith- 1] = substream;
        }

        /// <summary>
        /// Unlike GetItem, this does no range check, so an out-of-range index throws.
        /// </summary>
        public string GetComponent(int ith)
        {
            return _component[ith] as string;
        }

        public string GetSubstream(int ith)
        {
            return _substream[ith] as string;
        }

        public string GetItem(int ith, out string unit)
        {
            unit = "";
            // Out-of-range positions return "" with an empty unit instead of throwing.
            if (ith < 0 || ith >= _item.Count)
                return "";
            unit = _unit[ith] as string;
            return _item[ith] as string;
        }

        public void SetItem(int ith, string item)
        {
            _item[ith] = item;
        }
	}

    /// <summary>
    /// Records where a unit table sits (line position and count). Its unit-name array is allocated
    /// only once Referenced is set to true.
    /// </summary>
    public class BkpUnit
    {
        string _name;
        string _category;
        int _linepos;
        int _count;
        bool _referenced;
        bool _loaded;
        string[] _units;
        public BkpUnit(string name, string category, int linepos, int count)
        {
            _name = name;
            _category = category;
            _linepos = linepos;
            _count = count;
            _referenced = false;
            _loaded = false;
        }

        public bool Referenced
        {
            get
            {
                return _referenced;
            }
            set
            {
                _referenced = value;
                // The array is sized to _count when first referenced and is kept if Referenced is
                // later set back to false.
                if (_referenced && _units == null)
                    _units = new string[_count];
            }
        }

        public bool Loaded
        {
            get
            {
                return _loaded;
            }
            set
            {
                _loaded = value;
            }
        }

        public string Category
        {
            get
            {
                return _category;
            }
        }

        public int Position
        {
            get
            {
                return _linepos;
            }
        }

        public int Count
        {
            get
            {
                return _count;
            }
        }

        public void AddUnit(int pos, string unitname)
        {
            // Positions at or past _count are ignored. A negative position, or any call before
            // Referenced was set to true, fails on the array.
            if (pos >=_count)
                return;
            _units[pos] = unitname;
        }

        public string GetUnit(int pos)
        {
            // Out-of-range positions return "". A slot that was never filled returns null.
            if (pos >= _count || pos < 0)
                return "";
            return _units[pos];
        }

    }

}
