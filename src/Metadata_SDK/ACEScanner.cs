/*
 * Turns parsed model files into search metadata: subclasses load a source XmlDocument into _xmlDoc
 * and override the virtual hooks, and the shared methods here read values from it and write
 * taxonomy fields into a result document. Extract resolves a keyword through GetPath into either a
 * literal ("data:"), an XSLT snippet ("xsl:") or an XPath with prefix flags that GetValue strips
 * in a fixed order. ObjectsCount caches a node list that FilterSelected and RemoveDuplicates
 * narrow through _nodeindex, and "Cached::" paths read from that list. PostProcessing binds the
 * result document and namespaces, then runs facet generation, the searchable-field hook and
 * finally the placeholder cleanup. CreateFieldNode normalises each value (enumerations, version
 * labels, mapped operation names) and then fills a template placeholder or adds a sibling,
 * skipping values already present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Metadata_SDK
{
    public class ACEScanner
    {
        /// <summary>
        /// Maps the integer part of a version string to a display label; read only by the datatype
        /// 20 "file-product-version" branch of CreateFieldNode, and only for keys of 20 or more.
        /// </summary>
        private static Dictionary<string, string> aplus_version = new Dictionary<string, string>()
          {
              { "21" , "2006.5" },
              { "22" , "V7.0" },
              { "23" , "V7.1" },
              { "24" , "V7.2" },
              { "25" , "V7.3" },
              { "26" , "V7.3.2" },
              { "27" , "V8.0" },
              { "28" , "V8.2" },
              { "29" , "V8.3" },
              { "30" , "V8.4" },
              { "32" , "V8.6" },
              { "34" , "V8.8" },
              { "35" , "V9.0" }
          };
        /// <summary>
        /// Holds the last version label built by CreateFieldNode for "file-product-version"
        /// (datatype 20 or 21); the constructor starts it as "".
        /// </summary>
        public string file_product_version;


        /// <summary>
        /// Element names that take datatype 10 enumeration mapping; position i here selects row i
        /// of both enumdata and enumtype, so the three arrays must stay the same length and in the
        /// same order.
        /// </summary>
        private string[] enumelements = new string[]{
                "heat-exchanger-model-type",
                "run-class",
                "stream-type",
                "column-reboiler-type",
                "compressor-reciprocating-or-centrifugal"
        };
        /// <summary>
        /// Raw values per enumeration element; within a row, entry j is replaced by entry j of the
        /// matching enumtype row, so each row must line up one to one with its enumtype row.
        /// </summary>
        private string[][] enumdata = new string[][]{
                /*heat-exchanger-model-type*/
                new string[]{
                "SHORTCUT",
                "DETAILED",
                "TASCPLUS-RIG",
                "ACOL-RIG",
                "APLE-RIG",
                "EDRPlateFinCalculationObject",
                "WeightedDesignObject",
                "EndPointDesignObject",
                "Simple Fired Heater",
                "EDR-FiredHeater"},
                /*run-class*/
                new string[]{
                "ADA",
                "DRS",
                "FLOWSHEET",
                "PROP",
                "TGS",
                "PCES"},
                /*stream-type*/
                new string[]{
                "MATERIAL",
                "HEAT",
                "WORK",
                "MaterialStreamObject",
                "EnergyStreamObject",
                "ColumnIntStreamObject",
                "DRUStreamObject"},
                /*column-reboiler-type*/
                new string[]{
                "KETTLE",
                "THERMOSIPHON",
                "THERMOSYPHON",
                "BPReboilerObject",
                "HeaterOpObject",
                "HeatExOpObject"},
                /*compressor-reciprocating-or-centrifugal*/
                new string[]{
                "true",
                "false"}
        };
        /// <summary>
        /// Display values for enumdata; several raw values can share one display value, as both
        /// spellings of the thermosiphon reboiler map to "Thermosiphon".
        /// </summary>
        private string[][] enumtype = new string[][]{
                /*heat-exchanger-model-type*/
                new string[] {
                "Shortcut",
                "Detailed",
                "Shell and Tube",
                "Air Cooled",
                "Plate",
                "EDR PlateFin",
                "Exchanger Design Weighted",
                "Exchanger Design End Point",
                "Simple",
                "EDR FiredHeater"},
                /*run-class*/
                new string[]{
                "Assay Data Analysis",
                "Data Regression",
                "Flowsheet",
                "Properties Plus",
                "Property Analysis",
                "Property Estimation"},
                /*stream-type*/
                new string[]{
                "Material",
                "Heat",
                "Work",
                "Material",
                "Heat",
                "ColumnInternal",
                "DRU"},
                /*column-reboiler-type*/
                new string[]{
                "Kettle",
                "Thermosiphon",
                "Thermosiphon",
                "Regular",
                "Heater",
                "Heat Exchanger"},
                /*compressor-reciprocating-or-centrifugal*/
                new string[]{
                "reciprocating",
                "centrifugal"}
        };

        /// <summary>
        /// Reads optional settings from the registry key in HysysRegKey; when the key is absent the
        /// defaults ("" directory, 120 time out) stay in place.
        /// </summary>
        public ACEScanner()
        {
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HysysRegKey);
            try
            {
                if (rk != null)
                {
                    // A missing value becomes "", and one trailing backslash is dropped so callers
                    // can append their own separator.
                    hysysdirectory = (string)rk.GetValue("Hysys Extractor Directory");
                    if (hysysdirectory == null)
                        hysysdirectory = "";
                    else if (hysysdirectory.EndsWith("\\"))
                        hysysdirectory = hysysdirectory.Substring(0, hysysdirectory.Length - 1);
                    // The time out is stored as a string value; Int32.Parse throws on non-numeric
                    // text, and a missing value keeps the default of 120.
                    String stimeout = (string)rk.GetValue("Time Out");
                    if (stimeout != null)
                        hysystimeout = Int32.Parse(stimeout);
                }
            }
            finally
            {
                // The finally block disposes the key even when parsing the time out throws.
                if (rk != null)
                    rk.Dispose();
            }

            this.file_product_version = "";
        }

        public string HysysDirectory
        {
            get { return hysysdirectory; }
            set { hysysdirectory = value; }
        }

        public int HysysTimeOut
        {
            get { return hysystimeout; }
        }

        public string FileName
        {
            get { return _filename; }
        }

        /// <summary>
        /// These virtual loaders and hooks do nothing or return null/""/true here; each subclass
        /// overrides the ones its format needs, and Extract, ObjectsCount and the field builders
        /// then depend on the _xmlDoc and RootElement those overrides provide.
        /// </summary>
        public virtual XmlDocument Initialization(string filename)
        {
            return null;
        }

        public virtual XmlDocument Initialization(Stream file)
        {
            return null;
        }

        public virtual XmlDocument Initialization(Stream file, string name)
        {
            return null;
        }

        public virtual void Initialization(string[] filenames)
        {
        }

        public virtual XmlDocument Initialization(string content, string fileName)
        {
            return null;
        }

        public virtual void ExtractData(bool bMetadata, bool bPFD)
        {
        }

        /// <summary>
        /// The base version knows one keyword: "dcterms:modified" yields a "data:" literal so
        /// Extract returns it unchanged; every other keyword returns "", which Extract turns into
        /// an empty result.
        /// </summary>
        public virtual string GetPath(string keyword, int index, string context)
        {
            string path = "";
            switch (keyword)
            {
                case "dcterms:modified":
                    // One Random is created lazily and shared by all instances through the static
                    // field.
                    if (random == null)
                    {
                        random = new Random();
                    }
                    // Day and hour are each random.Next(10) + 10, so both fall in 10 to 19 and are
                    // always two digits, keeping the timestamp shape fixed.
                    path = "data:2011-02-" + (random.Next(10) + 10).ToString() + "T" + (random.Next(10) + 10).ToString() + ":00:00Z";
                    break;
            }
            return path;
        }

        public virtual void SaveMvoVar(XmlDocument result, XmlNode node)
        {
        }

        /// <summary>
        /// Returns 1 for every keyword; the "ProcessType" case leaves the count unchanged, so
        /// overrides supply real counts.
        /// </summary>
        public virtual int ItemCount(string keyword, string context)
        {
            int count = 1;
            switch (keyword)
            {
                case "ProcessType":
                    break;
            }
            return count;
        }

        public virtual string RootElement()
        {
            return "";
        }

        /// <summary>
        /// Base scanners accept every node; subclasses can override to reject nodes.
        /// </summary>
        public virtual bool Applicable(XmlNode node)
        {
            return true;
        }

        public virtual string FileType()
        {
            return "";
        }

        public virtual void Unload()
        {
        }

        protected virtual void DeriveModelType()
        {
        }

        protected virtual string GetProcessType()
        {
            return "";
        }

        protected virtual void SOLRFieldsGeneration()
        {
        }

        public virtual string ExtractAttribute(string keyword, int index, string context, string attname)
        {
            return "";
        }

        public virtual string FileTemplates()
        {
            return "";
        }

        /// <summary>
        /// Must run after PostProcessing has set _resultDoc and nsmgr, because it locates the
        /// attributes node that every later CreateFieldNode call and CleanUp rely on.
        /// </summary>
        protected void FacetGeneration()
        {
            // The "//" XPath finds the first doc-attributes element anywhere in the result
            // document; if none exists, later field creation on a null node will throw.
            _attributesNode = _resultDoc.DocumentElement.SelectSingleNode("//taxon:doc-attributes", nsmgr);

            // Derive process type
            string processtype = GetProcessType();
            if (processtype != "")
                CreateFieldNode(_attributesNode, "process", processtype);

            /* Field: model-purpose */
            DeriveModelType();

            // Extract Model Type
            for (int i = 0; _modeltypeexists != null && i < _modeltypeexists.Length; i++)
            {
                // _modeltypeexists is set by the DeriveModelType override and is read position by
                // position against modeltypedisplay, so index i flags display name i; a null array
                // adds nothing.
                if (_modeltypeexists[i])
                    CreateFieldNode(_attributesNode, "model-purpose", modeltypedisplay[i]);
            }
        }

        /// <summary>
        /// Linear search of processtype by exact, case-sensitive match; returns the position or -1
        /// when the name is absent.
        /// </summary>
        public int SearchProcess(string process)
        {
            for (int i = 0; i < processtype.Length; i++)
                if (processtype[i] == process)
                    return i;
            return -1;
        }

        /// <summary>
        /// Order matters: the document and namespace manager are set first because every field
        /// builder uses them, facets run before the searchable-field hook because they locate
        /// _attributesNode, and CleanUp runs last so only placeholders left unfilled are removed.
        /// </summary>
        public void PostProcessing(XmlDocument doc)
        {
            this._resultDoc = doc;
            // The "taxon" prefix is bound to categoryuri, the same namespace CreateFieldNode gives
            // new elements, so its "taxon:" XPath queries find both template and added nodes.
            nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("x", "urn://www.belnelia.com/xml/ace/search/pipeline");
            nsmgr.AddNamespace("taxon", categoryuri);
            nsmgr.AddNamespace("dcterms", "http://purl.org/dc/terms/");

            // Facet generation
            FacetGeneration();

            // SOLR Searchable fields generation
            SOLRFieldsGeneration();

            // cleanup
            CleanUp();
        }

        /// <summary>
        /// Returns the index-th process whose _processexists flag is true, counting only true
        /// flags. Example: flags false, true, false, true and index 1 skip the first true entry and
        /// return "data:Industrial Gases" from processtype[3]; past the last true flag it returns
        /// "".
        /// </summary>
        protected string OutputProcessType(int index)
        {
            // The loop runs over processtype.Length, so _processexists must be at least that long.
            int count = processtype.Length;
            int k = 0;
            for (int i = 0; i < count; i++)
            {
                if (_processexists[i])
                {
                    if (k++ == index)
                        return "data:" + processtype[i];
                }
            }
            return "";
        }

        /// <summary>
        /// Dispatches on the path GetPath builds: "" gives "", the delete marker passes through for
        /// the caller, "xsl:" runs an XSLT snippet, "data:" returns the rest as a literal, and
        /// anything else is an XPath for GetValue.
        /// </summary>
        public string Extract(string keyword, int index, string context)
        {
            string path = GetPath(keyword, index, context);
            if (path == "")
                return "";
            // "!!DELETE!!" is the same marker GetValue returns for DeleteIfEmpty paths, so both
            // sources reach the caller alike.
            if (path == "!!DELETE!!")
                return path;
            if (path.StartsWith("xsl:"))
            {
                path = path.Substring(4);
                return ExtractWithXsl(path);
            }
            if (path.StartsWith("data:"))
            {
                return path.Substring("data:".Length);
            }
            return GetValue(path);
        }

        /// <summary>
        /// Caches the matched nodes for later "Cached::" lookups and resets _nodeindex so earlier
        /// filters no longer apply; the count is the unfiltered total.
        /// </summary>
        public int ObjectsCount(string path)
        {
            _selectedNodeList = _xmlDoc.SelectNodes(RootElement() + path);
            _nodeindex = null;
            return _selectedNodeList.Count;
        }

        /// <summary>
        /// The root prefix is added only when the path does not already start with it, so callers
        /// may pass either form.
        /// </summary>
        public bool ObjectExists(string path)
        {
            string xpath;
            if (!path.StartsWith(RootElement()))
                xpath = RootElement() + path;
            else
                xpath = path;
            return (_xmlDoc.SelectSingleNode(xpath) != null);
        }


        /// <summary>
        /// Narrows the cached selection: mode 1 tests node names, any other mode tests inner text,
        /// and a node is kept only when it contains the pattern (bFilterOut false) or lacks it
        /// (bFilterOut true). Calls stack, each filtering what the previous one kept.
        /// </summary>
        public int FilterSelected(int mode, string pattern, bool bFilterOut)
        {
            // With no filter yet, the index list starts as every position 0..Count-1 of the cached
            // list.
            if (_nodeindex == null)
            {
                _nodeindex = new ArrayList();
                for (int i = 0; i < _selectedNodeList.Count; i++)
                    _nodeindex.Add(i);
            }
            int count = _nodeindex.Count;
            // Walking backwards lets RemoveAt drop an entry without shifting the positions still
            // to be visited.
            for (int i = count - 1; i >= 0; i--)
            {
                int pos = (int)_nodeindex[i];
                XmlNode node = _selectedNodeList[pos];
                string value;
                if (mode == 1)
                    value = node.Name;
                else
                    value = node.InnerText;
                bool bContain = value.Contains(pattern);
                // Removes when filtering out and the pattern is present, or when filtering in and
                // it is absent.
                if ((bFilterOut && bContain != false) || (!bContain && !bFilterOut))
                    _nodeindex.RemoveAt(i);
            }
            return _nodeindex.Count;
        }

        /// <summary>
        /// Rebuilds _nodeindex from the full cached list, so any earlier FilterSelected result is
        /// discarded; the first node with each distinct name (mode 1) or inner text is kept.
        /// Example: texts A, B, A give positions 0 and 1 and return 2.
        /// </summary>
        public int RemoveDuplicates(int mode)
        {
            // ArrayList.Contains is a linear scan, so this pass grows quadratically with the
            // number of distinct values.
            ArrayList temparr = new ArrayList();
            _nodeindex = new ArrayList();
            int count = _selectedNodeList.Count;
            for (int i = 0; i < count; i++)
            {
                XmlNode node = _selectedNodeList[i];
                string value;
                if (mode == 1)
                    value = node.Name;
                else
                    value = node.InnerText;
                if (!temparr.Contains(value))
                {
                    temparr.Add(value);
                    _nodeindex.Add(i);
                }
            }
            return _nodeindex.Count;
        }

        /// <summary>
        /// Returns the ith semicolon-separated part of context. Example: "a;b;c" with ith 1 drops
        /// "a;" on the first pass and cuts at the next ';' on the second, giving "b"; with ith 2 it
        /// gives "c", and once no ';' remains later passes leave the text unchanged.
        /// </summary>
        public string GetSubContext(string context, int ith)
        {
            for (int i = 0; i <= ith; i++)
            {
                int pos = context.IndexOf(';');
                if (pos >= 0)
                {
                    if (i == ith)
                        context = context.Substring(0, pos);
                    else
                        context = context.Substring(pos + 1);
                }
            }
            return context;
        }

        /// <summary>
        /// Resolves a flagged XPath to text. Flags are peeled off as prefixes in this order, so a
        /// path must list them in the same order, for example "DeleteIfEmpty::Cached::2:Name" works
        /// but "Cached::DeleteIfEmpty::..." does not.
        /// </summary>
        public string GetValue(string path)
        {
            bool getname = CheckFlag(ref path, "Name::");
            bool checkblock = CheckFlag(ref path, "Block::");
            bool bDeleteIfEmpty = CheckFlag(ref path, "DeleteIfEmpty::");
            bool tableconv = CheckFlag(ref path, "ModelTableName::");
            XmlNode node = null;
            // "Cached::" paths read from the ObjectsCount list: "n:sub" takes item n and then its
            // relative XPath sub, plain "n" takes item n itself; the index goes through _nodeindex
            // when a filter is active, and bad indexes throw.
            if (CheckFlag(ref path, "Cached::"))
            {
                if (_selectedNodeList == null) return "";
                int pos = path.IndexOf(':');
                if (pos >= 0)
                {
                    int index;
                    index = Int32.Parse(path.Substring(0, pos));
                    path = path.Substring(pos + 1);
                    // With a filter active, n counts surviving nodes, so it is mapped to the real
                    // position in the cached list.
                    if (_nodeindex != null)
                        index = (int)_nodeindex[index];
                    node = _selectedNodeList[index];
                    node = node.SelectSingleNode(path);
                }
                else
                {
                    int index = Int32.Parse(path);
                    if (_nodeindex != null)
                        index = (int)_nodeindex[index];
                    node = _selectedNodeList[index];
                }
            }
            else if (CheckFlag(ref path, "HysysPFD::"))
            {
                // "HysysPFD::" paths are only looked up when this instance is an HscScanner,
                // against its HysysPFDXml; otherwise node stays null and the empty-result rules
                // below apply.
                HscScanner hsc = this as HscScanner;
                if (hsc != null)
                {
                    node = hsc.HysysPFDXml.SelectSingleNode(path);
                }
            }
            else
            {
                // Ordinary paths get the scanner's root element prepended unless "NoRoot::" marks
                // them as already complete.
                if (!CheckFlag(ref path, "NoRoot::"))
                    path = RootElement() + path;
                node = _xmlDoc.SelectSingleNode(path);
            }
            // A missing node yields the delete marker when DeleteIfEmpty was requested, else "".
            if (node == null)
            {
                if (bDeleteIfEmpty)
                    return "!!DELETE!!";
                else
                    return "";
            }
            if (getname)
                return node.Name;
            String value = node.InnerText;
            if (bDeleteIfEmpty && value == "")
                return "!!DELETE!!";
            // "Block::" prefixes the value with the grandparent's name up to and including its
            // first dot, unless that grandparent is "GLOBAL". Example: grandparent "B1.SUB" and
            // text "X" give "B1.X"; a grandparent without a dot leaves "X".
            if (checkblock)
            {
                string parentblock = node.ParentNode.ParentNode.Name;
                if (parentblock != "GLOBAL")
                {
                    int s = parentblock.IndexOf('.');
                    if (s >= 0)
                        value = parentblock.Substring(0, s + 1) + value;
                }
            }
            else if (tableconv && node != null)
            {
                // "ModelTableName::" replaces the text with the node's Name attribute, or "" when
                // the attribute is absent.
                value = node.Attributes["Name"] != null ? node.Attributes["Name"].Value : string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Wraps the snippet in a one-template XSLT 1.0 stylesheet with text output matching "/",
        /// compiles it for each call, runs it over the whole _xmlDoc and returns the produced text;
        /// with no source document it returns "".
        /// </summary>
        private string ExtractWithXsl(string xsl)
        {
            if (_xmlDoc == null) return "";
            // The snippet is inserted as the body of the root template, so it must be well-formed
            // XSLT for the stylesheet to load.
            string prefix = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\" /><xsl:template match=\"/\">";
            string suffix = "</xsl:template></xsl:stylesheet>";
            XslCompiledTransform myXslTrans = new XslCompiledTransform();
            StringReader sr = new StringReader(prefix + xsl + suffix);
            XmlReader xslReader = XmlReader.Create(sr);
            myXslTrans.Load(xslReader);
            string res = "";
            using (MemoryStream ms = new MemoryStream())
            {
                myXslTrans.Transform(_xmlDoc, null, ms);
                ms.Position = 0;
                using (var reader = new StreamReader(ms))
                {
                    res = reader.ReadToEnd();
                }
            }
            return res;
        }

        /// <summary>
        /// Strips flag from the start of path in place and reports whether it was there; the match
        /// is case-sensitive and only at position 0.
        /// </summary>
        protected bool CheckFlag(ref string path, string flag)
        {
            if (path.StartsWith(flag))
            {
                path = path.Substring(flag.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike InnerText, this returns only the first direct text child and ignores text inside
        /// child elements; "" when there is none.
        /// </summary>
        protected string GetText(XmlNode node)
        {
            if (!node.HasChildNodes) return "";
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlText)
                {
                    XmlText text = child as XmlText;
                    return text.InnerText;
                }
            }
            return "";
        }

        /// <summary>
        /// Copies the first node matching xpath in the source into a new dcterms element under
        /// dublinroot; nothing is added when the XPath matches nothing.
        /// </summary>
        protected void ExtractAndCreateDCNode(XmlNode dublinroot, string element, string xpath)
        {
            XmlNode node = _xmlDoc.SelectSingleNode(xpath);
            if (node != null)
            {
                XmlElement newel = _resultDoc.CreateElement("dcterms:" + element, "http://purl.org/dc/terms/");
                // Descriptions stored as RTF are converted to plain text, and "modified" values
                // are reshaped by ConvertDate into the YYYY-MM-DDThh:mm:ssZ form.
                if ((element == "description") && node.InnerText.StartsWith("{\\rtf"))
                {
                    newel.InnerText = StripRtfFormat(node.InnerText);
                }
                else if (element == "modified")
                {
                    newel.InnerText = ConvertDate(node.InnerText);
                }
                else
                {
                    newel.InnerText = node.InnerText;
                }
                dublinroot.AppendChild(newel);
            }
        }
        /// <summary>
        /// Uses the file's last write time instead of document content; the local time is converted
        /// to UTC and written as YYYY-MM-DDThh:mm:ssZ with each part zero-padded by I2S.
        /// </summary>
        protected XmlNode ExtractFileModifiedTimeNode(XmlNode dublinroot, string element, string path)
        {
            DateTime date = new FileInfo(path).LastWriteTime;
            DateTime t = date.ToUniversalTime();
            string value = I2S(t.Year) + "-" + I2S(t.Month) + "-" + I2S(t.Day) + "T" + I2S(t.Hour) + ":" + I2S(t.Minute) + ":" + I2S(t.Second) + "Z";
            XmlElement newel = _resultDoc.CreateElement("dcterms:" + element, "http://purl.org/dc/terms/");
            newel.InnerText = value;
            dublinroot.AppendChild(newel);
            return newel;
        }

        /// <summary>
        /// Formats with the invariant culture and pads a single digit to two; longer values such as
        /// the year pass through unchanged.
        /// </summary>
        private string I2S(int v)
        {
            string s = v.ToString(CultureInfo.InvariantCulture);
            if (s.Length == 1) s = "0" + s;
            return s;
        }

        /// <summary>
        /// When any node matches xpath, adds booleanelement as a "simulation-conditions" value and
        /// writes the distinct values of attribname on each match's parent, comma-joined, into
        /// descriptionelement.
        /// </summary>
        protected void ExtractAndCreateHeuristicsNode(string booleanelement, string descriptionelement, string xpath, string attribname)
        {
            XmlNodeList nodelist = _xmlDoc.DocumentElement.SelectNodes(xpath);
            if ((nodelist != null) && (nodelist.Count > 0))
            {
                CreateFieldNode(_attributesNode, "simulation-conditions", booleanelement);
                // The seed is a space so the Trim before Split yields one empty entry at first;
                // values A, B, A produce " A,B", keeping the leading space.
                string description = " ";
                int i = 0;
                foreach (XmlNode node in nodelist)
                {
                    string data = node.ParentNode.Attributes[attribname].Value;
                    // A value is appended only if it is not already in the list; each parent must
                    // carry attribname or the lookup throws.
                    if (Array.IndexOf(description.Trim().Split(','), data) < 0)
                    {
                        if (i++ > 0) description += ",";
                        description += data;
                    }
                }
                CreateFieldNode(_attributesNode, descriptionelement, description);
            }
        }

        /// <summary>
        /// Shorthand: one field per matching node, no joining or boolean handling, datatype 0.
        /// </summary>
        protected void ExtractAndCreateFieldNode(XmlNode searchroot, XmlNode taxroot, string element, string xpath)
        {
            ExtractAndCreateFieldNode(searchroot, taxroot, element, xpath, false, 0, 0);
        }

        /// <summary>
        /// Same as the plain form, but when nothing matches it writes defaultvalue into
        /// _attributesNode, not taxroot.
        /// </summary>
        protected void ExtractAndCreateFieldNode(XmlNode searchroot, XmlNode taxroot, string element, string xpath, int datatype, string defaultvalue)
        {
            bool found = ExtractAndCreateFieldNode(searchroot, taxroot, element, xpath, false, 0, datatype);
            if (!found)
                CreateFieldNode(_attributesNode, element, defaultvalue);
        }

        protected void ExtractAndCreateFieldNode(XmlNode searchroot, XmlNode taxroot, string element, string xpath, int datatype)
        {
            ExtractAndCreateFieldNode(searchroot, taxroot, element, xpath, false, 0, datatype);
        }

        /// <summary>
        /// Returns false only for an empty xpath or a non-boolean query that matched nothing.
        /// Leading "Name::" (before "Boolean::") uses node names instead of inner text; "Boolean::"
        /// writes "true" or "false" by presence and stops. flag 1 joins all values with commas into
        /// one field; with boolean set, flags 2, 3 and 4 add element itself as a value of a fixed
        /// category field when anything matched.
        /// </summary>
        protected bool ExtractAndCreateFieldNode(XmlNode searchroot, XmlNode taxroot, string element, string xpath, bool boolean, int flag, int datatype)
        {
            if (xpath == "") return false;

            bool toName = CheckFlag(ref xpath, "Name::");

            bool toBoolean = CheckFlag(ref xpath, "Boolean::");

            // Relative paths searched from the source document are placed under the scanner's
            // root; absolute paths and searchroot queries are used as given.
            if ((searchroot == null) && !xpath.StartsWith("/"))
                xpath = RootElement() + xpath;

            XmlNodeList nodelist;
            if (searchroot == null)
                nodelist = _xmlDoc.SelectNodes(xpath);
            else
                nodelist = searchroot.SelectNodes(xpath);
            if (toBoolean)
            {
                string v = nodelist.Count > 0 ? "true" : "false";
                CreateFieldNode(taxroot, element, v, datatype);
                return true;
            }
            int count = 0;
            string s = "";
            for (int i = 0; i < nodelist.Count; i++)
            {
                string v = toName ? nodelist[i].Name : nodelist[i].InnerText;
                // flag 1 collects rather than writes, so values A and B end as a single field
                // "A,B"; the join is written only when at least one value was found.
                if (flag == 1)
                {
                    if (count > 0)
                        s += ",";
                    s += v;
                }
                else if (!boolean)
                    CreateFieldNode(taxroot, element, v, datatype);
                count++;
            }
            if (flag == 1 && s != "")
                CreateFieldNode(taxroot, element, s);
            if (boolean)
            {
                if (flag == 2)
                {
                    if (count > 0)
                        CreateFieldNode(taxroot, "simulation-features", element);
                }
                else if (flag == 3)
                {
                    if (count > 0)
                        CreateFieldNode(taxroot, "model-purpose", element);
                }
                else if (flag == 4)
                {
                    if (count > 0)
                        CreateFieldNode(taxroot, "model-features", element);
                }
                else
                {
                    // Other boolean requests write "true"/"false" with datatype 2, which
                    // CreateFieldNode treats like 0.
                    CreateFieldNode(taxroot, element, (count > 0 ? "true" : "false"), 2);
                }
            }
            else if (count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a field and tags it with a "prefix" attribute holding component; nothing is tagged
        /// when CreateFieldNode skipped the value.
        /// </summary>
        protected void CreateComponentFieldNode(XmlNode taxroot, string element, string component, string value)
        {
            XmlNode node = CreateFieldNode(taxroot, element, value, 0);
            if (node != null)
            {
                XmlAttribute prefix = _resultDoc.CreateAttribute("prefix");
                prefix.Value = component;
                node.Attributes.Append(prefix);
            }
        }

        protected XmlNode CreateFieldNode(XmlNode taxroot, string element, string value)
        {
            return CreateFieldNode(taxroot, element, value, 0);
        }

        /// <summary>
        /// Normalises value by datatype and element, then writes it as a "taxon:" element. Returns
        /// the new node, or null when the template has no slot for element or the same value
        /// already exists.
        /// </summary>
        protected XmlNode CreateFieldNode(XmlNode taxroot, string element, string value, int datatype)
        {
            // Datatype 10 replaces a raw value with its display value from the parallel enum
            // tables; values with no match, and elements not in enumelements, pass through
            // unchanged.
            if (datatype == 10)  // enumeration
            {
                for (int i = 0; i < enumelements.Length; i++)
                {
                    if (enumelements[i] == element)
                    {
                        int n = enumdata[i].Length;
                        for (int j = 0; j < n; j++)
                        {
                            string s = enumdata[i][j];
                            // Matches are exact, except for "stream-type", which also matches by
                            // suffix; the first hit in row order wins, so "XMaterialStreamObject"
                            // becomes "Material".
                            if (s != "" && (s == value || (element == "stream-type" && value.EndsWith(s))))
                            {
                                value = enumtype[i][j];
                                break;
                            }
                        }
                        break;
                    }
                }
                datatype = 0;
            }
            else
                if (datatype == 20) // cut off extra characters
                {
                    // Datatype 20 trims type suffixes; Replace removes every occurrence, not just
                    // the trailing one.
                    if (element == "reaction-type")
                    {
                        if (value.EndsWith("RxnObject"))
                            value = value.Replace("RxnObject", "");
                    }
                    else
                        if (element == "physical-properties")
                        {
                            if (value.EndsWith("Object"))
                                value = value.Replace("Object", "");
                        }
                        else
                            if (element == "file-product-version")
                            {
                                // The integer part before the first dot picks the label: "35.1"
                                // gives key 35 and the mapped label, 8 or lower gives "8.5-6", and
                                // any other number keeps the raw text. Int32.Parse throws on
                                // non-numeric input.
                                string postf = value;
                                int k = value.IndexOf('.');
                                int ver;
                                if (k > 0)
                                    ver = Int32.Parse(value.Substring(0, k));
                                else
                                    ver = Int32.Parse(value);
                                if (ver >= 20 && aplus_version.ContainsKey(ver.ToString()))
                                    postf = aplus_version[ver.ToString()];
                                else if (ver <= 8)
                                    postf = "8.5-6";
                                value = "Aspen Plus " + postf;
                                file_product_version = value;
                            }
                    datatype = 0;
                }
                else if (datatype == 21)
                {
                    // Datatype 21 maps an integer build number to a label: the thresholds are
                    // tested from highest down and the first one reached wins, so 8450 gives
                    // "V8.4" and anything under 2609 keeps "1.5".
                    if (element == "file-product-version")
                    {
                        int v = Int32.Parse(value);
                        string rs = "1.5";
                        if (v >= 8900)
                            rs = "V9.0";
                        else if (v >= 8801)
                            rs = "V8.8";
                        else if (v >= 8601)
                            rs = "V8.6";
                        else if (v >= 8401)
                            rs = "V8.4";
                        else if (v >= 8301)
                            rs = "V8.3";
                        else if (v >= 8204)
                            rs = "V8.2";
                        else if (v >= 8160)
                            rs = "V8.1";
                        else if (v >= 8138)
                            rs = "V8.0";
                        else if (v >= 7337)
                            rs = "V7.3 CP1";
                        else if (v >= 7336)
                            rs = "V7.3";
                        else if (v >= 7263)
                            rs = "V7.2";
                        else if (v >= 7119)
                            rs = "V7.1";
                        else if (v >= 7020)
                            rs = "V7.0";
                        else if (v >= 6922)
                            rs = "2006.5";
                        else if (v >= 6728)
                            rs = "2006";
                        else if (v >= 6611)
                            rs = "2004.2";
                        else if (v >= 6509)
                            rs = "2004.1";
                        else if (v >= 6035)
                            rs = "3.4";
                        else if (v >= 5029)
                            rs = "3.2";
                        else if (v >= 4815)
                            rs = "3.1";
                        else if (v >= 4596)
                            rs = "3.0";
                        else if (v >= 2609)
                            rs = "2.0";
                        // The label is prefixed with a fixed product name and also kept in
                        // file_product_version.
                        value = "Aspen HYSYS " + rs;
                        file_product_version = value;
                    }
                    else if (element == "required-add-ins")
                    {
                        // Keeps only the text after the first "Extn.", so "abc.Extn.Foo" becomes
                        // "Foo"; values without it stay unchanged.
                        if (value.Contains("Extn."))
                        {
                            int pos = value.IndexOf("Extn.");
                            value = value.Substring(pos + 5);
                        }
                    }
                    datatype = 0;
                }
                else if (datatype == 100)
                {
                    value = value.Trim();
                }
            // Unit operation types are renamed through a lookup built once per instance from an
            // embedded resource of key=value lines.
            if (element == "unit-operation-type")
            {
                if (AspenPlusMapping == null)
                {
                    AspenPlusMapping = new Dictionary<string, string>();
                    string mapping = global::MetadataSDK.Properties.Resources.AspenPlusObjectMapping;
                    MemoryStream stream = new MemoryStream();
                    StreamWriter sw = new StreamWriter(stream);
                    sw.Write(mapping);
                    sw.Flush();
                    stream.Position = 0;
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        while (!sr.EndOfStream)
                        {
                            string[] sArr = sr.ReadLine().Split('=');
                            // Only the text before the first and second '=' is used; a repeated
                            // key makes Dictionary.Add throw, and a line without '=' makes the
                            // index read throw.
                            AspenPlusMapping.Add(sArr[0], sArr[1]);
                        }
                    }
                }
                string name = value;
                // TryGetValue sets value to null on a miss, so the saved original is restored for
                // unmapped names.
                if (!AspenPlusMapping.TryGetValue(value, out value))
                {
                    value = name;
                }
            }
            else if (element == "components")
            {
                // Component names are upper-cased with the invariant culture so case variants
                // compare as duplicates below.
                value = value.ToUpperInvariant();
            }

            bool updatemode = true;
            XmlNode beforenode = null;
            // With no filled field yet, a template placeholder taxon:element whose name attribute
            // equals element must exist; otherwise the field is not part of the template and null
            // is returned.
            XmlNodeList oldnodes = taxroot.SelectNodes("taxon:" + element, nsmgr);
            if (oldnodes.Count == 0)
            {
                beforenode = taxroot.SelectSingleNode("taxon:element[@name=" + global::MetadataSDK.XmlUtility.GetXPathString(element) + "]", nsmgr);
                if (beforenode == null)
                {
                    return null;
                }
                updatemode = false;
            }
            else
            {
                foreach (XmlNode oldnode in oldnodes)
                {
                    // An existing field with the same text stops the write, so repeated values are
                    // stored once; otherwise beforenode ends as the last existing field.
                    if (oldnode.InnerText == value) return null;
                    beforenode = oldnode;
                }
            }

            XmlElement newel = _resultDoc.CreateElement("taxon:" + element, categoryuri);
            newel.InnerText = value;
            // A first value replaces the placeholder; later values are inserted just before the
            // last existing field of that name.
            if (updatemode)
                taxroot.InsertBefore(newel, beforenode);
            else
                taxroot.ReplaceChild(newel, beforenode);
            return newel;
        }

        /// <summary>
        /// Rejects names that start with a digit, are not valid XML names, or contain any character
        /// from badchars; name must be non-empty.
        /// </summary>
        protected bool InvalidName(string name)
        {
            if (char.IsDigit(name[0]) || !XmlReader.IsName(name))
                return true;
            if (name.IndexOfAny(badchars) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Placeholders still present after generation had no value, so removing them leaves only
        /// filled fields under the attributes node.
        /// </summary>
        private void CleanUp()
        {
            // remove attribute elements whose values were null
            XmlNodeList oldnodes = _attributesNode.SelectNodes("taxon:element", nsmgr);
            foreach (XmlNode oldnode in oldnodes)
                _attributesNode.RemoveChild(oldnode);
        }

        /// <summary>
        /// Uses a Windows Forms RichTextBox to parse the RTF and read back its plain text.
        /// </summary>
        private string StripRtfFormat(string text)
        {
            using (System.Windows.Forms.RichTextBox rt = new System.Windows.Forms.RichTextBox())
            {
                rt.Rtf = text;
                return rt.Text;
            }
        }

        /// <summary>
        /// Converts a three-letter English month abbreviation to a two-digit month number; an
        /// unrecognised text gives "01".
        /// </summary>
        private string ConvMonth(string text)
        {
            for (int i = 0; i < months.Length; i++)
            {
                if (months[i] == text)
                {
                    if (i < 9)
                        return "0" + (i + 1).ToString();
                    else
                        return (i + 1).ToString();
                }
            }
            return "01";
        }

        /// <summary>
        /// Accepts two layouts after removing quotes. With a slash, the first 10 characters are a
        /// month/day/year date and the rest is the time; otherwise the text is a space-separated
        /// "weekday month day time year" string. Both return YYYY-MM-DDThh:mm:ssZ.
        /// </summary>
        private string ConvertDate(string text)
        {
            text = text.Replace("\"", "");
            // Month and day are trimmed and padded to two digits; the split needs at least three
            // parts.
            if (text.Contains("/"))
            {
                string date = text.Substring(0, 10).TrimEnd();
                string[] sarr = date.Split('/');
                int i;
                for (i = 0; i < 2; i++)
                {
                    sarr[i] = sarr[i].TrimStart();
                    if (sarr[i].Length == 1)
                        sarr[i] = "0" + sarr[i];
                }
                // A two-digit year gets "19" prepended.
                if (sarr[2].Length == 2)
                    sarr[2] = "19" + sarr[2];

                string time = text.Substring(10).TrimStart();
                // Times longer than eight characters are cut at their last colon, dropping the
                // final field.
                if (time.Length > 8)
                {
                    int z = time.LastIndexOf(':');
                    time = time.Substring(0, z);
                }

                return sarr[2] + "-" + sarr[0] + "-" + sarr[1] + "T" + time + "Z";
            }
            else
            {
                // A single-digit day preceded by two spaces leaves an empty token at index 2, so
                // the day index moves to 3 and time and year shift with it.
                string[] sarr = text.Split(' ');
                int i = 2;
                if (sarr[i] == "") i++;
                if (sarr[i].Length == 1)
                    sarr[i] = "0" + sarr[i];
                return sarr[i + 2] + "-" + ConvMonth(sarr[1]) + "-" + sarr[i] + "T" + sarr[i + 1] + "Z";
            }
        }

        protected string rooturi = "urn://www.belnelia.com/xml/ace/search/pipeline";
        /// <summary>
        /// Namespace URI bound to "taxon" and given to every element CreateFieldNode creates.
        /// </summary>
        protected string categoryuri = "urn://www.belnelia.com/xml/ace/taxonomy/output";

        protected XmlNamespaceManager nsmgr;

        /// <summary>
        /// Static, so one generator is shared by every scanner instance.
        /// </summary>
        static private Random random = null;
        /// <summary>
        /// Built lazily on first "unit-operation-type" field; null until then.
        /// </summary>
        private Dictionary<string, string> AspenPlusMapping;
        private string hysysdirectory = "";
        private int hysystimeout = 120;
        /// <summary>
        /// Registry path under LocalMachine read by the constructor for the directory and time out
        /// values.
        /// </summary>
        private string HysysRegKey = @"SOFTWARE\Wow6432Node\BelneLia\AspenSearch";

        /// <summary>
        /// Source document that the path, XPath and XSLT lookups run against; set by the subclass
        /// loaders.
        /// </summary>
        protected XmlDocument _xmlDoc;
        /// <summary>
        /// Output document that PostProcessing binds and field creation writes into.
        /// </summary>
        protected XmlDocument _resultDoc;
        /// <summary>
        /// Node list cached by ObjectsCount and read by the filtering methods and "Cached::" paths.
        /// </summary>
        protected XmlNodeList _selectedNodeList;
        protected XmlNode _attributesNode;
        /// <summary>
        /// Null means no filter; otherwise holds positions into _selectedNodeList in their original
        /// order.
        /// </summary>
        protected ArrayList _nodeindex;
        protected string _filename;
        /// <summary>
        /// Flags parallel to processtype, read by OutputProcessType.
        /// </summary>
        protected bool[] _processexists;
        /// <summary>
        /// Flags parallel to modeltypedisplay, set by DeriveModelType overrides and read by
        /// FacetGeneration.
        /// </summary>
        protected bool[] _modeltypeexists;
        protected bool[] _productsexists;
        /// <summary>
        /// One row per entry of processtype in the same order; each row starts and ends with a
        /// comma, so every name sits between two commas.
        /// </summary>
        protected string[] components = new string[]{
                /*polymer*/
                ",Poly(carbonate),Poly(ester),Poly(ethylene),PET,Poly(propylene),Poly(styrene),PVC,",
                /*metal*/
                ",Alumina,AL(OH)3,Copper,Nickel,Iron,",
                /*inorganic*/
                ",Potash,Caustic-soda,Chlorine,Potassium-carbonate,Soda-ash,Ammonia,Nitric-Acid,Phosphoric-Acid,Sulfuric-Acid,",
                /*industrial gas*/
                ",Acetylene,Argon,Helium,Neon,",
                /*organic*/
                ",Acetaldehyde,Acetic-Acid,Acrylonitrile,Adipic-Acid,N-Butyl-Acetate,Cyclohexane,Ethanol,Ethyl-Acetate,Ethylene-Glycol,Ethylene-Oxide,Formaldehyde,Formic-Acid,Glycerine,Isopropanol,Methanol,Phenol,Vinyl-Chloride,",
                /*petrochemical*/
                ",Benzene,Butadiene,Butane,Butylene,Cumene,Ethylbenzene,Ethylene,Isobutane,Isobutylene,Propylene,Styrene,Toluene,Xylene,",
                /*oil and gas*/
                ",CH4,C2H6,H2S,CO,CO2,WATER,"
        };
        /// <summary>
        /// Process category names; positions match components, _processexists and SearchProcess
        /// results.
        /// </summary>
        protected string[] processtype = new string[]{
                "Polymers & Plastics",
                "Metals & Minerals",
                "Inorganic Chemical",
                "Industrial Gases",
                "Organic Chemical",
                "Petrochemical",
                "Oil & Gas"
        };
        /// <summary>
        /// Display names for the model-purpose facet; position i pairs with _modeltypeexists[i].
        /// </summary>
        protected string[] modeltypedisplay = new string[]{
                "Dynamic Simulation",
                "Dynamic Pressure Relief",
                "Steady-State Simulation",
                "Steady-State Optimization",
                "Steady-State Sensitivity",
                "Steady-State Case Studies",
                "Equation-Oriented Simulation",
                "Data Fitting",
                "Plant Operations Monitoring",
                "Property Data Fitting",
                "Property Estimation",
                "Property Analysis",
                "Reaction Kinetics"
        };

        /// <summary>
        /// Characters InvalidName rejects in addition to the XML name rules.
        /// </summary>
        private char[] badchars = new char[] { '/', '+', '(', '*', '=', '$', ',', ')', ':' };

        /// <summary>
        /// Abbreviations whose position plus one gives the month number in ConvMonth; matching is
        /// exact and case-sensitive.
        /// </summary>
        private string[] months = new string[]{
                "Jan",
                "Feb",
                "Mar",
                "Apr",
                "May",
                "Jun",
                "Jul",
                "Aug",
                "Sep",
                "Oct",
                "Nov",
                "Dec"
        };
    }
}
