/*
 * Converts a line-oriented backup text file into an XmlDocument under <Root>, in passes over one
 * shared StreamReader. Scan turns '?'-delimited section headers and backslash-terminated items
 * into nested elements with space-joined Path attributes, and tracks placement in _curRoot and
 * _curPath. ScanResults continues from where Scan stopped and keeps template text. After the
 * summary marker it turns DSET lines into value vectors, then seeks back to read the LSET and
 * IDSET definitions that name those values. PostProcessModelTables then fills custom-table rows by
 * resolving dotted paths in the finished document, using unit and property-name tables from
 * embedded resources held in three dictionaries that Scan recreates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Globalization;

namespace Metadata_SDK
{
    /// <summary>
    /// Parsing state lives in instance fields that every pass reads and writes. The passes of one
    /// Open call therefore cannot be interleaved with another call on the same instance.
    /// </summary>
    public class BkpParser
    {
        #region Members and Properties
        /// <summary>
        /// Source for every pass: Open assigns it, Scan and ScanResults read forward from its
        /// current position, and ScanLSET and ScanIDSET seek it back to the start.
        /// </summary>
        protected StreamReader _reader;
        /// <summary>
        /// Output document; Open replaces it with an empty &lt;Root&gt; before scanning, and every
        /// helper creates its nodes through it.
        /// </summary>
        protected XmlDocument _xmlDoc;
        /// <summary>
        /// Element that AddToRoot appends the next section under, where null means the document
        /// element; CreateSection, CreatePrefix and BacktrackPrefix move it.
        /// </summary>
        XmlElement _curRoot;
        /// <summary>
        /// Full header text of the last section, after any '%M ' prefix is removed; CreateSection
        /// compares a new header's prefix with it to decide whether to nest directly under
        /// _curRoot.
        /// </summary>
        String _curPath;
        /// <summary>
        /// Set once a line starting with $_SUMMARY_FILE is read, either by NextWord during Scan or
        /// by ScanResults. Scan stops once it is set, and ScanResults then skips its own forward
        /// search.
        /// </summary>
        bool _bSummarySection;
        /// <summary>
        /// Word after VERSION on the first line, set only by Open(string); CreateCustomTableSection
        /// parses it as a number.
        /// </summary>
        String _version = string.Empty;

        /// <summary>
        /// Keys are unit table ids normalized through int.Parse, so "07" and "7" share one entry;
        /// filled by ReadUnits.
        /// </summary>
        Dictionary<String, BkpUnit> _units; // for conversion (Unit Codes)
        /// <summary>
        /// Keyed by format name. DSET lines add names with 1 as the second constructor argument;
        /// LSET references and TRAY_NO IDSET lines add them with 2.
        /// </summary>
        Dictionary<String, BkpFormat> _formats; // for conversion (Display Formats)
        /// <summary>
        /// Keys are property words from PROPERTIES IDSET lines, added with empty values;
        /// ConvertFormat replaces a value when the property resource lists that word.
        /// </summary>
        Dictionary<String, String> _properties; // for conversion (Property Names)
        /// <summary>
        /// Stays open on the embedded unit resource for the whole parse so LoadUnit can rewind it
        /// and read unit names on demand; Open disposes it at the end.
        /// </summary>
        StreamReader _unitreader;

        List<string> UnResolvedPaths = new List<string>();

        /// <summary>
        /// Trimmed lines between the template start and end markers, joined without separators; it
        /// stays null until ScanResults meets an end-marker line.
        /// </summary>
        string fileTemplates;
        public string FileTemplates { get { return fileTemplates; } }
        #endregion


        #region Private methods

        /// <summary>
        /// Reads only the first line, through _reader, which is disposed afterwards, and returns
        /// the word that follows VERSION. For a first line containing VERSION 36.0 it returns
        /// "36.0". With no VERSION word, or an empty file (GetString swallows the null-line error),
        /// it returns an empty string.
        /// </summary>
        string GetFileVersion(string filename)
        {
            string sVersion = "-99";
            string base_line = string.Empty;

            // The file is opened here separately from the parse, so it must be readable twice;
            // this reader is disposed before Open opens the file again.
            using (_reader = new StreamReader(filename))
            {


                if (_reader != null)
                {
                    base_line = _reader.ReadLine();
                }


            }

            var pos = 0;
            string word;
            // GetString hands out successive space-separated words from pos; the loop stops on
            // VERSION or when the line runs out.
            do
            {
                word = GetString(ref base_line, ref pos, false);
            } while (word!="VERSION" && word!="");

            // If the loop ended on an empty word, pos is already at the end of the line, so this
            // also yields an empty string.
            sVersion = GetString(ref base_line, ref pos, false);

            return sVersion;
        }

        /// <summary>
        /// Parses the named file. It reads the version first, then scans the whole file with a new
        /// reader, and disposes the unit resource reader before returning.
        /// </summary>
        public virtual XmlDocument Open(String filename)
        {
            // Only a non-empty name triggers the version read; a null or empty name then fails in
            // the StreamReader constructor below.
            if (!string.IsNullOrEmpty(filename))
            {
                _version = GetFileVersion(filename);
            }

            using (_reader = new StreamReader(filename))

            {
                _xmlDoc = new XmlDocument();
                // Every parse starts from a bare <Root> element, so nothing from an earlier call
                // is carried into the new document.
                _xmlDoc.LoadXml("<Root></Root>");
                // Order matters. Scan leaves _reader where the input part ended. ScanResults reads
                // on from there and needs the dictionaries Scan created. PostProcessModelTables
                // needs both the input sections and the Results tree.
                Scan();
                ScanResults();
                PostProcessModelTables();

                // ReadItem and ConvertFormat read _unitreader during the passes, so it is released
                // only after all of them.
                if (_unitreader != null)
                    _unitreader.Dispose();

                _reader.Close();
                _reader.Dispose();
            }

            return _xmlDoc;
        }

        /// <summary>
        /// Runs the same passes over a stream the caller has already opened; the stream is not
        /// closed here. _version is not updated, so custom tables use whatever value an earlier
        /// Open(string) left, or an empty one. The stream must support seeking for ScanLSET and
        /// ScanIDSET.
        /// </summary>
        public XmlDocument Open(Stream file)
        {
            _reader = new StreamReader(file);
            _xmlDoc = new XmlDocument();
            _xmlDoc.LoadXml("<Root></Root>");
            Scan();
            ScanResults();
            PostProcessModelTables();

            if (_unitreader != null)
                _unitreader.Dispose();

            return _xmlDoc;
        }

        /// <summary>
        /// Builds the input part of the document. After loading the unit tables and reading the
        /// first line as a header, it alternates two calls. NextDelimiter discards words up to the
        /// next '?', backslash or $CONFIG. NextGroup then collects the words up to the closing
        /// delimiter. A '?' group is a section header, and a backslash group is one item for the
        /// current section.
        /// </summary>
        protected void Scan()
        {
            _bSummarySection = false;
            // The dictionaries are recreated for each parse, so units, formats and properties from
            // an earlier file do not carry over into this one.
            _units = new Dictionary<String, BkpUnit>();
            _formats = new Dictionary<String, BkpFormat>();
            _properties = new Dictionary<String, String>();

            // _units must be filled before any item is read, because ReadItem resolves unit pairs
            // through it.
            ReadUnits();

            String line;
            line = _reader.ReadLine();
            // An empty input adds nothing here, and ScanResults then finds no lines either.
            if (line == null)
                return;

            int pos = 0;

            String str, word, delimiter;
            XmlElement oRoot = null;
            _curPath = "";
            // The first line may be a HEADER line of key/value pairs; ScanFirstLine can also pull
            // following lines into line through NextWord.
            ScanFirstLine(ref line);

            // True between a STYLESHEET header and the next ordinary section; items read in
            // between are dropped.
            bool bComments = false;
            do
            {
                delimiter = NextDelimiter(ref line, ref pos);
                if (delimiter == "$CONFIG")
                {
                    ScanConfigSection();
                    break;
                }

                if (delimiter == "?")
                {
                    str = NextGroup(ref line, ref pos, "?");
                    if (str.StartsWith("HIDE_BUFFER "))
                    {
                        // Hidden buffer content is skipped word by word, across lines, up to the
                        // END_HIDEBUF word.
                        SkipTo("END_HIDEBUF", ref line, ref pos);
                    }
                    else if (str == "PASTE_ITEMS" || str == "PASTE_PARAMS")
                    {
                        // Pasted blocks are skipped line by line; SkipToNext leaves pos on the
                        // next '?' so the following NextDelimiter sees it as the start of a
                        // header.
                        SkipToNext("?", ref line, ref pos);
                    }
                    else if (str.StartsWith("STYLESHEET "))
                    {
                        bComments = true;
                        // Discards words up to the next backslash; items that follow are ignored
                        // while bComments is set.
                        SkipTo("\\", ref line, ref pos);
                    }
                    else if (str.StartsWith("EOBUFFER"))
                    {
                        // Discards whole lines until one contains \@, marks the spot with an empty
                        // top-level EOBUFFER element, and resumes at the start of the next line.
                        // If no such line exists, line ends up null and the loop ends.
                        while ((line = _reader.ReadLine()) != null)
                        {
                            if(!line.Contains("\\@"))
                                continue;
                            var nod = CreateElement("EOBUFFER", "");
                            _xmlDoc.DocumentElement.AppendChild(nod);
                            line = _reader.ReadLine();
                            pos = 0;
                            break;
                        }
                    }
                    else if (str.StartsWith("CUSTOMFORMS"))
                    {
                        bComments = false;
                        // Table sections go under a shared MODELTABLES element; ReadItem
                        // recognises their items by that parent.
                        oRoot = CreateCustomTableSection(str);
                    }
                    else
                    {
                        bComments = false;
                        // Any other header becomes a nested section element and the target for the
                        // items that follow.
                        oRoot = CreateSection(str);
                    }
                }
                else if (delimiter == "\\")
                {
                    word = NextGroup(ref line, ref pos, "\\");
                    if (_bSummarySection)
                    {
                        // NextWord met the summary marker while this item was being collected;
                        // everything after it belongs to ScanResults.
                        break;
                    }

                    // continue jumps to the loop condition, so the skipped item is never parsed.
                    if (bComments)
                        continue;

                    // Empty groups, such as two adjacent backslashes, produce no element.
                    if (word != "")
                        ReadItem(word, oRoot);
                }
            }
            while (delimiter != "" && line != null);
        }

        /// <summary>
        /// Fills every Row of each custom table with the value, unit and input flag that
        /// GetCXSVariableValues finds for the row's Path. This overwrites the Value copied from the
        /// table layout. A path that resolves to nothing still gets "N/A", an empty unit and the
        /// flag computed for it, because the lookup returns three entries whenever the document
        /// exists.
        /// </summary>
        protected void PostProcessModelTables()
        {
            XmlNodeList lsNodeList = _xmlDoc.GetElementsByTagName("MODELTABLES");

            if (lsNodeList == null)
                return;

            foreach (XmlElement oModelTablesElement in lsNodeList)
            {
                var lsRowsList = oModelTablesElement.GetElementsByTagName("Row");
                if (lsRowsList == null)
                    continue;

                foreach (XmlElement rowEle in lsRowsList)
                {
                    XmlAttribute attrPath = rowEle.Attributes["Path"];
                    // A row without a Path is looked up with an empty path, which matches no
                    // marker segment and yields the N/A triple.
                    String sStreamOrBlockName = attrPath != null ? attrPath.Value : string.Empty;
                    string[] valuesList = this.GetCXSVariableValues(sStreamOrBlockName);

                    // Only an empty array skips a row, and the lookup returns one only when the
                    // document is null.
                    if (valuesList == null || valuesList.Length == 0)
                        continue;

                    // Positions are fixed: value, unit, then "True" or "False" for input data
                    // versus result data.
                    if (valuesList.Length > 0 && valuesList[0] != null)
                    {
                        rowEle.SetAttribute("Value", valuesList[0].ToString());
                    }
                    if (valuesList.Length > 1 && valuesList[1] != null)
                    {
                        rowEle.SetAttribute("Unit", valuesList[1].ToString());
                    }
                    if (valuesList.Length > 2 && valuesList[2] != null)
                    {
                        rowEle.SetAttribute("IsInput", valuesList[2].ToString());
                    }
                }
            }

        }

        /// <summary>
        /// Splits a dotted path on every '.', keeping empty pieces between adjacent dots but
        /// dropping a trailing one. It then pads with empty strings to at least ten entries, so
        /// callers can index up to 9 without range checks. "Input.TEMP" gives "Input", "TEMP" and
        /// eight empty strings, and an empty path gives ten empty strings.
        /// </summary>
        string[] Split(string path)
        {
            var returnList = new List<string>();

            var str = string.Empty;
            foreach (var c in path)
            {
                if (c == '.')
                {
                    returnList.Add(str);
                    str = string.Empty;
                    continue;
                }

                str = str + c;
            }

            if (!string.IsNullOrEmpty(str))
            {
                returnList.Add(str);
            }

            while (returnList.Count < 10)
            {
                returnList.Add(string.Empty);
            }


            return returnList.ToArray();
        }

        /// <summary>
        /// Resolves a dotted path against the document and returns the value, the unit and
        /// "True"/"False" for input. The path is reduced to three parts: a stream or block name,
        /// the kind of the last marker segment, and the remaining segments in sVarSetName, which
        /// Split then indexes. The first matching node wins. A miss returns "N/A", an empty unit
        /// and the flag as set so far.
        /// </summary>
        string[] GetCXSVariableValues(string Path)
        {
            List<String> retList = new List<String>();


            // An empty array is returned only here; every other path yields exactly three entries.
            if (_xmlDoc == null)
                return retList.ToArray();

            var bIsInput = false;
            var NA = "N/A";

            var pcs = Path.Split('.');
            var sStreamOrBlockName = string.Empty;
            var sSectionName = string.Empty;
            var sVarSetName = string.Empty;
            string innerLevel = string.Empty;


            var next = false;

            int i = 0;

            // A Streams or Blocks marker takes the next segment as the name and skips it via next.
            // Other non-empty segments accumulate into sVarSetName, which each marker resets.
            // Data.Streams.S1.Input.TEMP gives innerLevel Streams, name S1 and sVarSetName
            // Input.TEMP, because Data is discarded at the reset.
            foreach (var p in pcs)
            {
                if (next)
                {
                    i++;
                    next = false;
                    continue;
                }

                if (p == "Streams" || p == "Blocks")
                {
                    innerLevel = p;
                    // Consecutive markers join their names with '.', so Blocks.B1.Streams.S2 gives
                    // the name B1.S2 with innerLevel Streams.
                    if (i < pcs.Length - 1)
                    {
                        if (string.IsNullOrEmpty(sStreamOrBlockName))
                            sStreamOrBlockName += pcs[i + 1];
                        else
                            sStreamOrBlockName += "." + pcs[i + 1];
                    }

                    var pcs1 = pcs[i + 1];
                    sVarSetName = string.Empty;

                    next = true;
                    i++;
                    continue;
                }

                // This marker carries no name; the segments after it form the option path that the
                // Design-Spec lookup below indexes.
                if (p == "Flowsheeting Options")
                {
                    innerLevel = p;
                    sVarSetName = string.Empty;
                    i++;
                    continue;
                }

                if (!string.IsNullOrEmpty(p))
                {
                    if (sVarSetName.Length == 0)
                        sVarSetName += p;
                    else
                        sVarSetName = sVarSetName + "." + p;
                }

                i++;
            }

            XmlNodeList lsNodeList = null;
            String sValue;
            String sUnit;
            XmlNodeList oResultNodeList;

            // The last marker seen decides which part of the document is searched.
            switch (innerLevel)
            {
                case "Streams":
                    #region STREAM section

                    var strName = sStreamOrBlockName;
                    // Segment 0 chooses input data, taken from the top-level STREAM sections, or
                    // output data, taken from Results. Segment 1 is the variable, and later
                    // segments qualify it.
                    var splittedVarSetName = Split(sVarSetName);
                    switch (splittedVarSetName[0])
                    {
                        case "Input":
                            bIsInput = true;

                            // Input streams sit at Root/STREAM/<type>/Stream with a Name
                            // attribute, built by CreateSection from headers such as STREAM
                            // MATERIAL S1; only the MATERIAL type is searched.
                            lsNodeList = _xmlDoc.ChildNodes;
                            if (lsNodeList == null || lsNodeList.Count <= 0)
                                break;

                            var oRootChildNodeList = (lsNodeList[0] as XmlElement).ChildNodes;
                            if (oRootChildNodeList == null)
                                break;

                            foreach (XmlElement oStreamElement in oRootChildNodeList)
                            {
                                if (oStreamElement.Name == "STREAM")
                                {
                                    var oMatchingNodeList = oStreamElement.ChildNodes;
                                    foreach (XmlElement oChildMaterialElement in oMatchingNodeList)
                                    {
                                        var virtualType = oChildMaterialElement.Name;
                                        switch (virtualType)
                                        {
                                            case "MATERIAL":
                                                var oMatchingResultList = oChildMaterialElement.ChildNodes;
                                                if (oMatchingResultList != null)
                                                {
                                                    foreach (XmlElement virtualMaterialSubElement in oMatchingResultList)
                                                    {
                                                        var name = virtualMaterialSubElement.Attributes["Name"] != null
                                                            ? virtualMaterialSubElement.Attributes["Name"].Value
                                                            : string.Empty;
                                                        if (name == strName)
                                                        {
                                                            // The variable is matched by tag name anywhere below
                                                            // the stream element; exactly one match returns its
                                                            // text and its Unit attribute.
                                                            var elements = virtualMaterialSubElement.GetElementsByTagName(splittedVarSetName[1]);

                                                            if (elements != null)
                                                            {
                                                                if (elements.Count == 1)
                                                                {
                                                                    sValue = elements[0].InnerText != null ? elements[0].InnerText : string.Empty;
                                                                    sUnit = elements[0].Attributes["Unit"] != null
                                                                        ? elements[0].Attributes["Unit"].Value
                                                                        : string.Empty;

                                                                    retList.Add(sValue);
                                                                    retList.Add(sUnit);
                                                                    retList.Add(bIsInput.ToString());
                                                                    return retList.ToArray();
                                                                }
                                                                else if (splittedVarSetName[1] == "FLOW")
                                                                {
                                                                    // When the tag is not unique and the variable is
                                                                    // FLOW, segment 2 is the substream and segment 3 the
                                                                    // component. These are matched against SSID1 and CID
                                                                    // in each MOLE-FLOW Element, and the unit is left
                                                                    // empty.
                                                                    var cid = splittedVarSetName[3];
                                                                    var substreamID1 = splittedVarSetName[2];

                                                                    var molFlows = virtualMaterialSubElement.GetElementsByTagName("MOLE-FLOW");
                                                                    if (molFlows != null)
                                                                    {
                                                                        foreach (XmlElement molFlow in molFlows)
                                                                        {
                                                                            var lsAllElements = molFlow.GetElementsByTagName("Element");
                                                                            if (lsAllElements != null)
                                                                                foreach (XmlElement element in lsAllElements)
                                                                                {
                                                                                    var subStreamNode = element.GetElementsByTagName("SSID1");
                                                                                    var componentNames = element.GetElementsByTagName("CID");
                                                                                    if (subStreamNode.Count == 1 && componentNames.Count == 1 &&
                                                                                        subStreamNode[0].InnerText == substreamID1 && componentNames[0].InnerText == cid)
                                                                                    {
                                                                                        var flowValue = element.GetElementsByTagName("FLOW");
                                                                                        if (flowValue != null && flowValue.Count == 1)
                                                                                        {
                                                                                            var flow = flowValue[0].InnerText;
                                                                                            retList.Add(flow);
                                                                                            retList.Add(string.Empty);
                                                                                            retList.Add(bIsInput.ToString());
                                                                                            return retList.ToArray();
                                                                                        }
                                                                                    }
                                                                                }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                            break;
                        case "Output":
                            bIsInput = false;

                            // Output values come from ScanResults. Each Results/STREAM element
                            // holds one section from one DSET line, and TranslateResults has named
                            // that section's value children.
                            var oResultElementList = _xmlDoc.GetElementsByTagName("Results");
                            if (oResultElementList == null)
                                break;

                            foreach (XmlElement oResult in oResultElementList)
                            {
                                var streamList = oResult.GetElementsByTagName("STREAM");
                                if (streamList == null)
                                    continue;

                                foreach (XmlElement oStreamElement in streamList)
                                {
                                    var streamAttribute = oStreamElement.Attributes["Name"];
                                    if (streamAttribute == null || streamAttribute.Value != strName)
                                        continue;

                                    // A RES_X variable looks up the value named X among the
                                    // children of RES_STR sections.
                                    if (splittedVarSetName[1].StartsWith("RES_"))
                                    {
                                        var tempValue = splittedVarSetName[1].Replace("RES_", "");

                                        oResultNodeList = oStreamElement.GetElementsByTagName("RES_STR");
                                        if (oResultNodeList == null)
                                            continue;

                                        foreach (XmlElement oRessubElement in oResultNodeList)
                                        {
                                            var res_list = oRessubElement.ChildNodes;
                                            if (res_list == null)
                                                continue;

                                            foreach (XmlElement oSubnode in res_list)
                                            {
                                                var finalAttrs = oSubnode.Attributes["Name"];

                                                if (finalAttrs == null)
                                                    continue;

                                                if (finalAttrs.Value == tempValue)
                                                {
                                                    sValue = oSubnode.Attributes["Value"] != null ? oSubnode.Attributes["Value"].Value : string.Empty;
                                                    sUnit = oSubnode.Attributes["Unit"] != null ? oSubnode.Attributes["Unit"].Value : string.Empty;

                                                    retList.Add(sValue);
                                                    retList.Add(sUnit);
                                                    retList.Add(bIsInput.ToString());
                                                    return retList.ToArray();
                                                }
                                            }
                                        }
                                    }
                                    else if (splittedVarSetName[1] == "STR_MAIN")
                                    {
                                        // STR_MAIN values are matched by the name in segment 2.
                                        // When several share that name, the substream and
                                        // component from segments 3 and 4 pick one. A single match
                                        // is returned without checking them.
                                        var oMatchingResultList = oStreamElement.GetElementsByTagName("STR_MAIN");
                                        if (oMatchingResultList == null)
                                            continue;

                                        foreach (XmlElement virtualMaterialSubElement in oMatchingResultList)
                                        {
                                            var firstLevelNodes = virtualMaterialSubElement.ChildNodes;

                                            if (firstLevelNodes == null)
                                                continue;

                                            var allSecondLvlMatchingContainers = new List<XmlElement>();

                                            foreach (XmlElement firstLvlCon in firstLevelNodes)
                                            {
                                                var firstLvlConName = firstLvlCon.Attributes["Name"] != null ? firstLvlCon.Attributes["Name"].Value : string.Empty;
                                                if (firstLvlConName != splittedVarSetName[2])
                                                    continue;

                                                allSecondLvlMatchingContainers.Add(firstLvlCon);
                                            }


                                            if (allSecondLvlMatchingContainers.Count > 1)
                                            {
                                                foreach (var secondLvlCon in allSecondLvlMatchingContainers)
                                                {
                                                    var substream = secondLvlCon.Attributes["Substream"] != null ? secondLvlCon.Attributes["Substream"].Value : string.Empty;
                                                    var component = secondLvlCon.Attributes["Component"] != null ? secondLvlCon.Attributes["Component"].Value : string.Empty;

                                                    if (substream != splittedVarSetName[3] || component != splittedVarSetName[4])
                                                        continue;

                                                    sValue = secondLvlCon.Attributes["Value"] != null ? secondLvlCon.Attributes["Value"].Value : string.Empty;
                                                    sUnit = secondLvlCon.Attributes["Unit"] != null ? secondLvlCon.Attributes["Unit"].Value : string.Empty;

                                                    retList.Add(sValue);
                                                    retList.Add(sUnit);
                                                    retList.Add(bIsInput.ToString());

                                                    return retList.ToArray();
                                                }
                                            }
                                            else if (allSecondLvlMatchingContainers.Count == 1)
                                            {
                                                var secondLvlCon = allSecondLvlMatchingContainers[0];

                                                sValue = secondLvlCon.Attributes["Value"] != null ? secondLvlCon.Attributes["Value"].Value : string.Empty;
                                                sUnit = secondLvlCon.Attributes["Unit"] != null ? secondLvlCon.Attributes["Unit"].Value : string.Empty;

                                                retList.Add(sValue);
                                                retList.Add(sUnit);
                                                retList.Add(bIsInput.ToString());

                                                return retList.ToArray();
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }

                    #endregion
                    break;
                case "Blocks":
                    #region BLOCK seciton

                    var blockStreamName = sStreamOrBlockName;
                    var blockSplittedVarSetName = Split(sVarSetName);
                    switch (blockSplittedVarSetName[0])
                    {
                        case "Input":
                            bIsInput = true;

                            // Input blocks sit at Root/BLOCK/<block name>, created from headers
                            // such as BLOCK B1. The variable is looked up by tag name under the
                            // first element named like the block. If nothing matches, it is tried
                            // again with underscores turned into hyphens, so TEMP_OUT becomes
                            // TEMP-OUT.
                            lsNodeList = _xmlDoc.ChildNodes;
                            if (lsNodeList == null || lsNodeList.Count <= 0)
                                break;

                            var blockParentChildren = (lsNodeList[0] as XmlElement).ChildNodes;
                            if (blockParentChildren == null)
                                break;

                            foreach (XmlElement oBlockElement in blockParentChildren)
                            {
                                if (oBlockElement.Name != "BLOCK")
                                    continue;

                                var blockChildren = oBlockElement.ChildNodes;
                                if (blockChildren == null)
                                    continue;

                                foreach (var oChildMaterialElement in blockChildren)
                                {
                                    var sElement = (XmlElement)oChildMaterialElement;
                                    var checkParent = oBlockElement.GetElementsByTagName(blockStreamName);
                                    if (checkParent == null || checkParent.Count <= 0)
                                        continue;

                                    var oMatchingResultList = (checkParent[0] as XmlElement).GetElementsByTagName(blockSplittedVarSetName[1]);

                                    if (oMatchingResultList == null)
                                        continue;

                                    if (oMatchingResultList.Count == 0)
                                    {
                                        var tempStringVarName = blockSplittedVarSetName[1].Replace("_", "-");
                                        oMatchingResultList = (checkParent[0] as XmlElement).GetElementsByTagName(tempStringVarName);

                                        if (oMatchingResultList == null)
                                            continue;
                                    }

                                    if (oMatchingResultList.Count <= 0)
                                        continue;

                                    sValue = oMatchingResultList[0].InnerText != null ? oMatchingResultList[0].InnerText : string.Empty;
                                    sUnit = oMatchingResultList[0].Attributes["Unit"] != null ? oMatchingResultList[0].Attributes["Unit"].Value : string.Empty;

                                    retList.Add(sValue);
                                    retList.Add(sUnit);
                                    retList.Add(bIsInput.ToString());
                                    return retList.ToArray();
                                }
                            }
                            break;
                        case "Output":
                            bIsInput = false;

                            // Each Results/BLOCK element with the block's Name holds one section
                            // from one DSET line; the first value whose Name equals the variable,
                            // or its hyphenated form, wins.
                            var oResultElementList = _xmlDoc.GetElementsByTagName("Results");
                            if (oResultElementList == null)
                                break;

                            foreach (XmlElement oResult in oResultElementList)
                            {
                                var oBlockNodeList = oResult.GetElementsByTagName("BLOCK");
                                if (oBlockNodeList == null)
                                    continue;

                                foreach (XmlElement oBlockElement in oBlockNodeList)
                                {
                                    var attrs = oBlockElement.Attributes["Name"];
                                    if (attrs == null || attrs.Value != blockStreamName)
                                        continue;

                                    var res_list = oBlockElement.ChildNodes;
                                    if (res_list == null)
                                        continue;

                                    foreach (XmlElement oSubnode in res_list)
                                    {
                                        var subnodes = oSubnode.ChildNodes;
                                        if (subnodes == null)
                                            continue;

                                        foreach (XmlElement oRessubElement in subnodes)
                                        {
                                            var finalAttrs = oRessubElement.Attributes["Name"];
                                            var attrValue = finalAttrs != null ? finalAttrs.Value : string.Empty;

                                            // Variables containing one of the five CO2E tokens are
                                            // stored without their BAL_ prefix, so BAL_TOTCO2E is
                                            // matched as TOTCO2E.
                                            var tempName = blockSplittedVarSetName[1].Contains("FEEDCO2E") || blockSplittedVarSetName[1].Contains("PRODCO2E") || blockSplittedVarSetName[1].Contains("NETSTRCO2E") || blockSplittedVarSetName[1].Contains("UTILCO2E") || blockSplittedVarSetName[1].Contains("TOTCO2E") ? blockSplittedVarSetName[1].Replace("BAL_", "") : blockSplittedVarSetName[1];
                                            if (attrValue != tempName && attrValue != tempName.Replace("_", "-"))
                                                continue;

                                            sValue = oRessubElement.Attributes["Value"] != null ? oRessubElement.Attributes["Value"].Value : string.Empty;
                                            sUnit = oRessubElement.Attributes["Unit"] != null ? oRessubElement.Attributes["Unit"].Value : string.Empty;

                                            retList.Add(sValue);
                                            retList.Add(sUnit);
                                            retList.Add(bIsInput.ToString());
                                            return retList.ToArray();
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }

                    #endregion
                    break;
                case "Flowsheeting Options":
                    // Only Design-Spec paths are resolved. Segment 1 is an element name inside
                    // DESIGN-SPEC sections, and segment 2 says whether the value counts as input.
                    // Segment 3 names the element whose text is returned, with no unit.
                    var optionSplittedVarSetName = Split(sVarSetName);
                    if (optionSplittedVarSetName[0] != "Design-Spec")
                        break;

                    var designSpecList = _xmlDoc.GetElementsByTagName("DESIGN-SPEC");
                    if (designSpecList == null)
                        break;

                    foreach (XmlElement oDesignSpecElement in designSpecList)
                    {
                        var specList = oDesignSpecElement.GetElementsByTagName(optionSplittedVarSetName[1]);
                        if (specList == null)
                            continue;

                        // The flag is set before the lookup, so a miss after this point still
                        // reports True.
                        if (optionSplittedVarSetName[2] == "Input")
                            bIsInput = true;

                        foreach (XmlElement oSpecElement in specList)
                        {
                            var specValues = oSpecElement.GetElementsByTagName(optionSplittedVarSetName[3]);
                            if (specValues == null || specValues.Count <= 0)
                                continue;

                            sValue = specValues[0].InnerText;

                            retList.Add(sValue);
                            retList.Add(string.Empty);
                            retList.Add(bIsInput.ToString());
                            return retList.ToArray();
                        }
                    }
                    break;
                default:
                    break;
            }



            // Fallback reached by every path that matched nothing above.
            retList.Add(NA);
            retList.Add(string.Empty);
            retList.Add(bIsInput.ToString());

            return retList.ToArray();
        }

        /// <summary>
        /// Treats the item as XML held in braces. The characters after each '{' up to the next '}'
        /// are concatenated, doubled quotes collapsed, and the result parsed. Each TabLayout
        /// becomes a Tab element under the table, with a Columns list of ColumnLayout attribute
        /// names. Its Rows list copies each RowLayout's Name, Path, Value and Units, the last as
        /// Unit. PostProcessModelTables later overwrites the row values.
        /// </summary>
        void ScanCustomTables(string line, XmlElement oRoot)
        {
            var n = -1;
            var result = string.Empty;

            foreach (var c in line)
            {
                n++;
                if (c == '{')
                {
                    for (var p = n + 1; p < line.Length; p++)
                    {
                        if (line[p] == '}')
                            break;

                        result = result + line[p];
                    }
                }
            }
            // Each pair of double quotes becomes one, so Name=""T1"" turns into Name="T1" before
            // parsing.
            result = result.Replace("\"\"", "\"");


            var xmlDoc = new XmlDocument();
            // Malformed XML makes LoadXml throw an XmlException; nothing in Scan or Open catches
            // it, so it ends the whole Open call.
            xmlDoc.LoadXml(result);

            var XMLDataList = xmlDoc.GetElementsByTagName("TabLayout");
            if (XMLDataList != null)
            {
                foreach (XmlElement XMLDataItem in XMLDataList)
                {
                    #region read attribute values and create custom table element in xml doc

                    var lsAttrs = XMLDataItem.Attributes["Name"];
                    var tabName = lsAttrs != null ? lsAttrs.Value : string.Empty;

                    var tabElement = CreateElement("Tab", tabName);
                    // Tabs are appended directly rather than through AddToRoot, so they carry no
                    // Path attribute.
                    oRoot.AppendChild(tabElement);

                    #endregion

                    if (tabElement == null)
                        continue;

                    #region reading and creating columns info

                    var colsElement = XMLDataItem.GetElementsByTagName("TabLayout.Columns");

                    // A Columns element is added even when the layout has no column layouts, and
                    // likewise a Rows element below.
                    if (colsElement != null)
                    {
                        var lsColumnAttrs = CreateElement("Columns", "");

                        foreach (XmlElement columns in colsElement)
                        {
                            var lsColumnLayoutNodeList = columns.GetElementsByTagName("ColumnLayout");
                            if (lsColumnLayoutNodeList == null)
                                continue;

                            foreach (XmlElement colLayOut in lsColumnLayoutNodeList)
                            {
                                var lsColumnLayoutAttr = colLayOut.Attributes["AttributeName"];
                                var colName = lsColumnLayoutAttr != null ? lsColumnLayoutAttr.Value : string.Empty;

                                var oColumnElement = CreateElement("Column", "");
                                oColumnElement.SetAttribute("AttributeName", colName);

                                lsColumnAttrs.AppendChild(oColumnElement);
                            }
                        }

                        tabElement.AppendChild(lsColumnAttrs);
                    }

                    #endregion

                    #region reading and creating rows info

                    var rowsListInst = XMLDataItem.GetElementsByTagName("TabLayout.Rows");

                    if (rowsListInst != null)
                    {
                        var rowsAttr = CreateElement("Rows", "");


                        foreach (XmlElement row in rowsListInst)
                        {
                            var lsRowLayOut = row.GetElementsByTagName("RowLayout");
                            if (lsRowLayOut == null)
                                continue;

                            foreach (XmlElement RowLayOut in lsRowLayOut)
                            {
                                var lsRowLayOutAttr = RowLayOut.Attributes["Name"];
                                var rowName = lsRowLayOutAttr != null ? lsRowLayOutAttr.Value : string.Empty;

                                var lsRowLayOutPathAttr = RowLayOut.Attributes["Path"];
                                var rowPath = lsRowLayOutPathAttr != null ? lsRowLayOutPathAttr.Value : string.Empty;

                                var lsRowLayOutValueAttr = RowLayOut.Attributes["Value"];
                                var rowValue = lsRowLayOutValueAttr != null ? lsRowLayOutValueAttr.Value : string.Empty;

                                var lsRowLayOutUnitsAttr = RowLayOut.Attributes["Units"];
                                var rowUnits = lsRowLayOutUnitsAttr != null ? lsRowLayOutUnitsAttr.Value : string.Empty;

                                // The layout's Units attribute becomes Unit, the name
                                // PostProcessModelTables writes to.
                                var rowLayOutElement = CreateElement("Row", "");
                                rowLayOutElement.SetAttribute("Name", rowName);
                                rowLayOutElement.SetAttribute("Path", rowPath);
                                rowLayOutElement.SetAttribute("Value", rowValue);
                                rowLayOutElement.SetAttribute("Unit", rowUnits);


                                rowsAttr.AppendChild(rowLayOutElement);
                            }
                        }

                        tabElement.AppendChild(rowsAttr);
                    }

                    #endregion
                }

            }


        }

        /// <summary>
        /// Reads the first line as a header of key/value word pairs into a HEADER section, stopping
        /// at ';' or the end of input. Lines longer than 200 characters are not treated as a header
        /// at all. A '?' word, or a first key other than the two accepted ones, stops at once and
        /// leaves HEADER empty. For MM a Y b ; it creates &lt;MM&gt;a&lt;/MM&gt; and
        /// &lt;Y&gt;b&lt;/Y&gt;.
        /// </summary>
        void ScanFirstLine(ref string line)
        {
            if (line.Length > 200)
                return;

            // CreateSection also makes HEADER the current section, resetting _curRoot left over
            // from any earlier parse.
            XmlElement oHeader = CreateSection("HEADER");
            int pos = 0;
            string word;
            bool init = true;
            for (; ; )
            {
                word = NextWord(ref line, ref pos);
                if (word == "" || word == ";")
                    break;
                if (word == "?" || (init && word != "MM" && word != "ASPEN"))
                    return;
                init = false;

                // The value word may come from the next line, because NextWord reads on when the
                // current line is used up.
                String str = NextWord(ref line, ref pos);
                XmlElement oElement = CreateElement(word, "");
                oElement.InnerText = str;
                oHeader.AppendChild(oElement);
            }
        }

        /// <summary>
        /// Reads the lines after $CONFIG, one key per line, into a CONFIG section until a first
        /// word is '#' or the input ends. Only the three keys tested below are kept, each as an
        /// element holding one following word. Blank lines do not end the section, since NextWord
        /// skips ahead to the next non-empty line.
        /// </summary>
        void ScanConfigSection()
        {
            XmlElement oHeader = CreateSection("CONFIG");

            int pos;
            String line, word;
            for (; ; )
            {
                line = _reader.ReadLine();
                pos = 0;

                word = NextWord(ref line, ref pos);
                if (word == "" || word == "#")
                    break;

                if (word == "purebank")
                {
                    String str = NextWord(ref line, ref pos);
                    // A value starting with APV is skipped in favour of the word after it.
                    if (str.StartsWith("APV"))
                        str = NextWord(ref line, ref pos);

                    XmlElement oElement = CreateElement(word, "");
                    oElement.InnerText = str;
                    oHeader.AppendChild(oElement);
                }
                else if (word == "initializeicarus")
                {
                    String str = NextWord(ref line, ref pos);
                    XmlElement oElement = CreateElement(word, "");
                    oElement.InnerText = str;
                    oHeader.AppendChild(oElement);
                }
                else if (word == "submitdata")
                {
                    String str = NextWord(ref line, ref pos);
                    // submitdata is recorded only in its dlopt form, storing the word after dlopt.
                    if (str == "dlopt")
                    {
                        str = NextWord(ref line, ref pos);
                        XmlElement oElement = CreateElement(word, "");
                        oElement.InnerText = str;

                        oHeader.AppendChild(oElement);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the results part. Unless Scan already met the summary marker, it reads forward
        /// collecting template text and stops at the marker; with no marker it adds nothing to the
        /// document. Otherwise it adds Results and turns every DSET line into a section of value
        /// elements. Then the definition passes run in order: LSET and IDSET define formats,
        /// ConvertFormat loads the names and units they reference, and TranslateResults applies
        /// them.
        /// </summary>
        protected void ScanResults()
        {
            String line;
            if (!_bSummarySection)
            {
                var isInTemplateSection = false;
                var stringBuilder = new StringBuilder();

                while ((line = _reader.ReadLine()) != null)
                {
                    // After the start marker, every line not starting with the end marker is
                    // appended trimmed, and an end-marker line copies the buffer into
                    // fileTemplates. The summary check below still runs on each line.
                    if (isInTemplateSection)
                    {
                        if (!line.StartsWith("$_END_TEMPLATE_Model"))
                        {
                            stringBuilder.Append(line.Trim());
                        }
                        else
                        {
                            fileTemplates = stringBuilder.ToString();
                        }
                    }
                    else if (line.StartsWith("$_START_TEMPLATE_Model"))
                    {
                        // The start line itself is not buffered.
                        isInTemplateSection = true;
                        continue;
                    }

                    if (line.StartsWith("$_SUMMARY_FILE"))
                    {
                        _bSummarySection = true;
                        break;
                    }
                }
            }

            if (!_bSummarySection)
                return;

            // Results is a top-level element; PostProcessModelTables and GetCXSVariableValues find
            // it by tag name.
            XmlElement oResultElement = CreateElement("Results", "");
            _xmlDoc.DocumentElement.AppendChild(oResultElement);

            // Reading continues from the summary marker to the end of input; only lines beginning
            // with " DSET " produce elements.
            while ((line = _reader.ReadLine()) != null)
            {
                var pos = 0;

                if (line.StartsWith(" DSET "))
                {
                    // Skips the six characters of " DSET ".
                    pos = 6;
                    String type, model;
                    String ID, section;
                    String format;
                    if (ParseDSET(line, ref pos, out type, out model, out ID, out section, out format))
                    {
                        // Builds Results/<BLOCK or STREAM Name=ID model=...>/<section Name=ID
                        // format=...>, one pair for each accepted DSET line, so a block with
                        // several sections appears several times.
                        XmlElement oElement = CreateElement(type, ID);
                        oResultElement.AppendChild(oElement);
                        var oAttributes = _xmlDoc.CreateAttribute("model");
                        oAttributes.Value = model;
                        oElement.Attributes.Append(oAttributes);

                        XmlElement oElement1 = CreateElement(section, ID);
                        oElement.AppendChild(oElement1);
                        oAttributes = _xmlDoc.CreateAttribute("format");
                        oAttributes.Value = format;
                        oElement1.Attributes.Append(oAttributes);

                        // The first DSET naming a format registers it; ScanLSET fills definitions
                        // only for registered names.
                        if (!_formats.ContainsKey(format))
                            _formats.Add(format, new BkpFormat(format, 1));
                        // pos now sits after the format word, where the parenthesized vector
                        // starts.
                        ExtractVectorData(line, ref pos, oElement1);
                    }
                }
            }



            // Both passes rewind _reader, so the position reached here no longer matters.
            ScanLSET();
            ScanIDSET(oResultElement);
            ConvertFormat();
            TranslateResults();
        }

        bool ParseDSET(String line, ref int pos, out String type, out String model, out String ID, out String section, out String format)
        {
            model = "";
            ID = "";
            section = "";
            format = "";

            type = GetString(ref line, ref pos, false);
            if (type != "BLOCK" && type != "STREAM")
                return false;

            model = GetString(ref line, ref pos, false);
            ID = GetString(ref line, ref pos, false);
            section = GetString(ref line, ref pos, false);

            bool bOK = false;
            if (type == "BLOCK")
            {
                if (section.StartsWith("RES_"))
                    bOK = true;
                if (section.EndsWith("_RES"))
                    bOK = true;
                if (section.StartsWith("DET-RES"))
                    bOK = true;
                if (section.StartsWith("EDR_BLK"))
                    bOK = true;
                if (section == "ERRTXT")
                    bOK = true;
            }
            else if (type == "STREAM")
            {
                if (section == "STR_MAIN")
                    bOK = true;
                if (section == "RES_STR")
                    bOK = true;
            }

            if (bOK)
            {
                format = GetString(ref line, ref pos, false);
                if (format.Length > 0 && format[0] == '@')
                    format = format.Substring(1);
            }

            return bOK;
        }

        /// <summary>
        /// Reads the parenthesized list of values after the format word, continuing onto later
        /// lines when NextWord runs past the line end. Each plain word becomes a value element with
        /// a Value attribute and a one-space placeholder Name that TranslateResults later replaces.
        /// A &lt;n&gt; word adds Unit="n" to the value just before it, and is dropped if no value
        /// precedes it. Without a leading '(' nothing is added.
        /// </summary>
        void ExtractVectorData(String line, ref int pos, XmlNode root)
        {
            String word = NextWord(ref line, ref pos);
            if (word != "(")
                return;

            XmlElement oUnitElement = null;
            for (; ; )
            {
                word = NextWord(ref line, ref pos);
                if (word == "")
                    break;
                if (word == ")")
                    return;

                if (word[0] == '<')
                {
                    var index = word.IndexOf('>');
                    if (index > 0)
                    {
                        var str = word.Substring(1, index - 1);
                        if (oUnitElement != null)
                        {
                            var oAttributes = _xmlDoc.CreateAttribute("Unit");
                            oAttributes.Value = str;
                            oUnitElement.Attributes.Append(oAttributes);
                        }
                    }
                }
                else
                {
                    XmlElement oElement = CreateElement("value", " ");
                    var oAttributes = _xmlDoc.CreateAttribute("Value");

                    // The single token 0.D0 is rewritten as 0.0.
                    if (word == "0.D0")        // old convention?
                        word = "0.0";
                    else if (word.Contains("D+") || word.Contains("D-"))
                    {       // new XML convention
                        // Exponents written with D are parsed as ordinary doubles and printed with
                        // six decimals, so 1.5D+02 becomes 150.000000; a token that fails to parse
                        // keeps its original text.
                        try
                        {
                            var double_val = Double.Parse(word.Replace("D", "e"), CultureInfo.InvariantCulture.NumberFormat);
                            word = double_val.ToString("F6", CultureInfo.InvariantCulture.NumberFormat);
                        }
                        catch { }
                    }

                    oAttributes.Value = word;
                    oElement.Attributes.Append(oAttributes);
                    root.AppendChild(oElement);
                    // Remembered so that a following unit token attaches to this value.
                    oUnitElement = oElement;
                }
            }
        }

        /// <summary>
        /// A second pass over the whole input. For every LSET line naming a registered format, it
        /// stores the words up to the matching ')' as that format's Definition and registers each
        /// %name reference as a new format. In this single top-down pass, a referenced format gets
        /// its own Definition only if its LSET line comes later in the file. LSET F1 ( A %F2 ( B )
        /// ) stores "( A %F2 ( B ) ) " and adds F2.
        /// </summary>
        void ScanLSET()
        {
            String line;

            // StreamReader buffers ahead, so its buffer must be discarded after seeking the base
            // stream or stale text would be read; the seek also requires a seekable stream.
            _reader.BaseStream.Seek(0, SeekOrigin.Begin);
            _reader.DiscardBufferedData();

            const String id = " LSET ";
            for (; ; )
            {
                line = _reader.ReadLine();
                if (line == null)
                    break;

                if (line.StartsWith(id))
                {
                    int pos = id.Length;

                    String name = NextWord(ref line, ref pos);

                    if (!_formats.ContainsKey(name))
                        continue;

                    BkpFormat format = _formats[name];

                    String str = "";
                    int paren_level = 0;
                    for (; ; )
                    {
                        String word = NextWord(ref line, ref pos);
                        if (word == "")
                            break;

                        str += word + " ";

                        if (word == "(")
                            paren_level++;
                        else if (word == ")")
                        {
                            // Closing the outermost parenthesis ends the definition; nested pairs
                            // stay in the text.
                            if (--paren_level == 0)
                                break;
                        }
                        else if (word[0] == '%')
                        {
                            word = word.Substring(1);
                            if (!_formats.ContainsKey(word))
                                _formats.Add(word, new BkpFormat(word, 2));
                        }
                    }
                    format.Definition = str;
                }
            }
        }

        /// <summary>
        /// A third pass over the whole input. Each IDSET line has the form name ( category ) (
        /// items ), and the category decides what the items mean. COMPONENTS and SUBSTREAM items
        /// become the format's items. PROPERTIES words become items too, where a &lt;n&gt; word
        /// sets a unit and * words are skipped. TRAY_NO lines add one TRAY-NO element under Results
        /// for each nonzero word. Only registered formats are filled, except TRAY_NO ones, which
        /// register themselves.
        /// </summary>
        void ScanIDSET(XmlNode root)
        {
            String line;

            _reader.BaseStream.Seek(0, SeekOrigin.Begin);
            _reader.DiscardBufferedData();

            const String id = " IDSET ";
            for (; ; )
            {
                line = _reader.ReadLine();
                if (line == null)
                    break;

                if (line.StartsWith(id))
                {
                    int pos = id.Length;

                    String name = NextWord(ref line, ref pos);

                    int paren_level = 0;
                    String category = "";
                    // The first group is read up to its ')', and category becomes the last word at
                    // depth 1. So ( COMPONENTS ) gives COMPONENTS and leaves paren_level at 1 for
                    // the next group.
                    for (; ; )
                    {
                        String word = NextWord(ref line, ref pos);
                        if (word == "")
                            break;

                        if (word == "(")
                            paren_level++;
                        else if (word == ")")
                            break;
                        else if (paren_level == 1)
                            category = word;
                    }
                    if (category == "TRAY_NO" && !_formats.ContainsKey(name))
                        _formats.Add(name, new BkpFormat(name, 2));

                    if (!_formats.ContainsKey(name))
                        continue;

                    BkpFormat format = _formats[name];
                    format.Category = category;

                    String str = "";
                    int count = 0;
                    // The item group raises paren_level to 2, and its ')' at that depth ends
                    // processing of the line.
                    for (; ; )
                    {
                        String word = NextWord(ref line, ref pos);
                        if (word == "")
                            break;

                        if (word == "(")
                            paren_level++;
                        else if (word == ")")
                        {
                            if (paren_level == 2)
                                break;
                        }
                        else
                        {
                            if (format.Category == "COMPONENTS" || format.Category == "SUBSTREAM")
                            {
                                format.AddItem(word);
                                count++;
                            }
                            else if (format.Category == "TRAY_NO")
                            {
                                if (word != "0")
                                {
                                    var oNode = _xmlDoc.CreateElement("TRAY-NO");
                                    var oAttributes = _xmlDoc.CreateAttribute("ID");
                                    oAttributes.Value = format.Name;
                                    oNode.Attributes.Append(oAttributes);
                                    root.AppendChild(oNode);
                                }
                            }
                            else if (format.Category == "PROPERTIES")
                            {
                                if (word[0] == '*')
                                {
                                }
                                else if (word[0] == '<')
                                {
                                    int end_pos = word.IndexOf('>');
                                    if (end_pos > 0)
                                    {
                                        var unit = word.Substring(1, end_pos - 1);
                                        // count is the number of items added so far, so the unit
                                        // attaches to the item just before the <n> word; a unit
                                        // word before any item uses 0.
                                        format.SetUnit(count, unit);
                                    }
                                }
                                else
                                {
                                    if (!_properties.ContainsKey(word))
                                        _properties.Add(word, "");
                                    format.AddItem(word);
                                    count++;
                                }
                            }

                            // Definition keeps every non-parenthesis word, including unit and *
                            // words, whatever the category.
                            str = str + word + " ";
                        }
                    }
                    format.Definition = str;
                }
            }
        }

        void ReadUnits()
        {
            Assembly thisAssem = Assembly.GetCallingAssembly();

            // The reader stays open in _unitreader after this pass so LoadUnit can reuse it.
            _unitreader = new StreamReader(thisAssem.GetManifestResourceStream("MetadataSDK.rcunits.dat"));

            String line;
            int pos;
            int count = 0;
            int headings = 0;
            for (; ; )
            {
                line = _unitreader.ReadLine();
                if (line == null)
                    break;

                if (line.StartsWith("/*"))
                    continue;

                if (++headings < 3)
                    continue;

                if (count > 0)
                {
                    count--;
                    continue;
                }

                pos = 0;
                var id = GetString(ref line, ref pos, false);
                if (id == "ENDTABLE")
                    break;

                // int.Parse normalizes the id, turning "007" into "7", and throws on a non-numeric
                // id; a repeated id makes Dictionary.Add throw.
                id = int.Parse(id).ToString();
                var si = GetString(ref line, ref pos, false);
                var name = GetString(ref line, ref pos, false);

                count = int.Parse(si);

                _units.Add(id, new BkpUnit(id, name, headings, count));
            }
        }

        void ConvertFormat()
        {
            Assembly thisAssem = Assembly.GetCallingAssembly();

            var reader = new StreamReader(thisAssem.GetManifestResourceStream("MetadataSDK.rcpropnu.dat"));

            String line;
            int pos;
            int count = 0;
            for (; ; )
            {
                line = reader.ReadLine();
                if (line == null)
                    break;

                if (line.StartsWith("/*"))
                    continue;

                if (++count < 3)
                    continue;

                pos = 0;
                var appname = GetString(ref line, ref pos, false);
                if (_properties.ContainsKey(appname))
                {
                    var pname = GetString(ref line, ref pos, false);
                    _properties[appname] = pname;
                }
            }

            foreach (KeyValuePair<String, BkpFormat> item in _formats)
            {
                BkpFormat format = item.Value;
                int itemcount = format.Items;
                String name;
                String unitcode;
                for (int i = 0; i < itemcount; i++)
                {
                    name = format.GetItem(i, out unitcode);
                    if (_properties.ContainsKey(name))
                        name = _properties[name];
                    // Unit codes missing from the unit tables are passed over.
                    if (_units.ContainsKey(unitcode))
                    {
                        BkpUnit u = _units[unitcode];
                        unitcode = u.Category;
                        u.Referenced = true;
                    }
                }
            }

            // linecount is shared across LoadUnit calls, so each call continues from where the
            // previous one stopped; LoadUnit can only move forward from it.
            _unitreader.BaseStream.Seek(0, SeekOrigin.Begin);
            _unitreader.DiscardBufferedData();
            int linecount = 0;
            foreach (KeyValuePair<string, BkpUnit> item in _units)
            {
                BkpUnit unit = item.Value;
                if (unit.Referenced)
                {
                    if (!unit.Loaded)
                        LoadUnit(unit, ref linecount);
                }
            }
            reader.Dispose();
        }

        void LoadUnit(BkpUnit unit, ref int linecount)
        {
            String line;
            int pos;

            int fileline = unit.Position;
            while (linecount < fileline)
            {
                line = _unitreader.ReadLine();
                if (line.StartsWith("/*"))
                    continue;
                ++linecount;
            }

            int count = unit.Count;
            for (int i = 0; i < count; i++)
            {
                line = _unitreader.ReadLine();
                ++linecount;

                pos = 0;
                String str = GetString(ref line, ref pos, false);
                unit.AddUnit(i, str);
            }

            unit.Loaded = true;
        }

        /// <summary>
        /// Names the value elements of every result section. For each section element whose format
        /// is known, it parses the format's LSET definition once, then walks the value children in
        /// order. The i-th value gets the i-th item name, its Unit number becomes a unit name, and
        /// Component and Substream are added where defined. Values beyond the item count keep their
        /// placeholder name. Errors on one item, such as an unknown unit code, are swallowed so
        /// later items are still processed.
        /// </summary>
        void TranslateResults()
        {
            // Section elements are the grandchildren of Results; TRAY-NO elements are direct
            // children and are not selected.
            XmlNodeList lsNodeList = _xmlDoc.SelectNodes("/Root/Results/*/*");

            foreach (XmlNode oItem in lsNodeList)
            {
                var format = oItem.Attributes["format"].Value;
                if (!_formats.ContainsKey(format))
                    continue;

                var Name = oItem.Attributes["Name"].Value;

                BkpFormat bkpformat = null;

                try
                {
                    bkpformat = _formats[format];

                    // ParseLSET sets Parsed, so a format shared by several sections is expanded
                    // only once.
                    if (!bkpformat.Parsed)
                        ParseLSET(bkpformat, oItem);

                    XmlNodeList lsChildNodeList = oItem.SelectNodes("value");

                    int item_count = bkpformat.Items;
                    int itemNumber = 0;

                    foreach (XmlNode tempItem in lsChildNodeList)
                    {
                        if (itemNumber >= item_count)
                            break;

                        try
                        {
                            String unitcode;

                            String item_name = bkpformat.GetItem(itemNumber, out unitcode);
                            tempItem.Attributes["Name"].Value = item_name;
                            if (unitcode != "" && tempItem.Attributes["Unit"] != null)
                            {
                                BkpUnit unit = _units[unitcode];
                                // The stored unit number is 1-based, so Unit="2" on an item whose
                                // unit code is 7 becomes the name LoadUnit stored at index 1 of
                                // table 7.
                                int pos = int.Parse(tempItem.Attributes["Unit"].Value);
                                tempItem.Attributes["Unit"].Value = unit.GetUnit(pos - 1);
                            }
                            String component = bkpformat.GetComponent(itemNumber);
                            if (component != "")
                            {
                                var oAttributes = _xmlDoc.CreateAttribute("Component");
                                oAttributes.Value = component;
                                tempItem.Attributes.Append(oAttributes);
                            }
                            String substream = bkpformat.GetSubstream(itemNumber);
                            if (substream != "")
                            {
                                var oAttributes = _xmlDoc.CreateAttribute("Substream");
                                oAttributes.Value = substream;
                                tempItem.Attributes.Append(oAttributes);
                            }
                        }
                        catch (System.Exception)
                        {
                        }

                        itemNumber++;
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Expands a format's Definition into items by following its %references in order. A
        /// COMPONENTS reference is remembered, and a following &amp; makes the next PROPERTIES
        /// reference repeat each property once per component. Otherwise a PROPERTIES reference adds
        /// its items once. A SUBSTREAM reference stamps its first item's name as the substream of
        /// every item added since the latest '('. References to unknown formats are ignored.
        /// </summary>
        void ParseLSET(BkpFormat bkpformat, XmlNode root)
        {
            String Definition = bkpformat.Definition;
            int pos = 0;

            int nest_level = 0;
            int not_needed_items = 0;
            BkpFormat componentformat = null;
            bool dependent = false;
            for (; ; )
            {
                String word = GetString(ref Definition, ref pos, false);
                if (word == "")
                    break;

                if (word == "(")
                {
                    nest_level++;
                    // Records how many items existed at this '(' so a later SUBSTREAM reference
                    // covers only items added inside it. For ( %P %S ) with two property items,
                    // positions 1 and 2 get the substream.
                    not_needed_items = bkpformat.Items;
                }
                else if (word == ")")
                    nest_level--;
                else if (word == "&")
                    dependent = true;
                else if (word[0] == '%')
                {
                    word = word.Substring(1);
                    if (!_formats.ContainsKey(word))
                        continue;

                    BkpFormat format = _formats[word];

                    if (format.Category == "COMPONENTS")
                        componentformat = format;
                    else if (format.Category == "SUBSTREAM")
                    {
                        String name;
                        String substreamname = format.GetItem(0, out name);
                        int itemcount = bkpformat.Items;
                        for (int i = not_needed_items; i < itemcount; i++)
                            bkpformat.SetSubstream(i + 1, substreamname);
                    }
                    else if (format.Category == "PROPERTIES")
                    {
                        // A dependent expansion consumes the remembered component list, so each &
                        // pairs with one COMPONENTS reference.
                        if (dependent && componentformat != null)
                        {
                            LoadLSETItem(bkpformat, format, componentformat);
                            dependent = false;
                            componentformat = null;
                        }
                        else
                            LoadLSETItem(bkpformat, format, null);

                    }
                }
            }
            bkpformat.Parsed = true;
        }

        /// <summary>
        /// Appends the items of a PROPERTIES format to an LSET format, translating each name
        /// through _properties. Without components each property becomes one item. With components
        /// each property repeats once per component, in property-major order, recording the
        /// component ID. So 2 properties and 3 components give 6 items: property 1 for components 1
        /// to 3, then property 2. SetUnit and SetComponent receive the item count after AddItem,
        /// which is the position of the item just added.
        /// </summary>
        void LoadLSETItem(BkpFormat lsetformat, BkpFormat itemformat, BkpFormat componentformat)
        {
            int itemcount = itemformat.Items;
            for (int i = 0; i < itemcount; i++)
            {
                String unitcode;

                String name = itemformat.GetItem(i, out unitcode);
                if (_properties.ContainsKey(name))
                    name = _properties[name];

                if (componentformat == null)
                {
                    lsetformat.AddItem(name);
                    int count = lsetformat.Items;
                    if (unitcode != "")
                        lsetformat.SetUnit(count, unitcode);
                }
                else
                {
                    // For each component, the DBNAME1 of the matching CID entry in the main
                    // COMPONENTS section is looked up; when none exists, an Element with an empty
                    // DBNAME1 is appended to that section.
                    XmlNode mainComps = _xmlDoc.SelectSingleNode("/Root/COMPONENTS/MAIN/COMPONENTS");

                    int numOfComps = componentformat.Items;
                    for (int j = 0; j < numOfComps; j++)
                    {
                        string cname;
                        var componentID = componentformat.GetItem(j, out cname);
                        var componentIdXpath = global::MetadataSDK.XmlUtility.GetXPathString(componentID);

                        string finalValue = string.Empty;
                        var xpath = "/Root/COMPONENTS/MAIN/COMPONENTS/Element[CID=" + componentIdXpath + "]/DBNAME1/text()";

                        var node = _xmlDoc.SelectSingleNode(xpath);
                        if (node != null)
                        {
                            finalValue = node.InnerText;
                        }
                        else if (mainComps != null)
                        {
                            var newElement = _xmlDoc.CreateElement("Element");
                            var newDbname1 = _xmlDoc.CreateElement("DBNAME1");
                            newDbname1.InnerText = finalValue;
                            newElement.AppendChild(newDbname1);
                            mainComps.AppendChild(newElement);
                        }

                        lsetformat.AddItem(name);
                        var count = lsetformat.Items;

                        if (unitcode != "")
                            lsetformat.SetUnit(count, unitcode);

                        lsetformat.SetComponent(count, componentID);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a Table element for a CUSTOMFORMS header under the shared MODELTABLES element. Text
        /// before the last '.' of the table name is the flowsheet and the rest the table name. So
        /// CUSTOMFORMS A.B.T1 gives Flowsheet A.B and Name T1, and a name without dots gets MAIN.
        /// HasValues is False when the version parses below 32 and True otherwise, including when
        /// no version is known. A non-numeric version makes Double.Parse throw.
        /// </summary>
        XmlElement CreateCustomTableSection(String section)
        {

            String str = section.Replace("CUSTOMFORMS ", "");

            String flowsheet = "MAIN";

            if (str.Contains("."))
            {
                var index = str.LastIndexOf('.');
                flowsheet = str.Substring(0, index);
                str = str.Substring(index + 1);
            }

            var str_type = "Table";
            var str_path = "MODELTABLES";

            XmlElement name = CreateElement(str_type, str);
            name.SetAttribute("Flowsheet", flowsheet);
            if (!string.IsNullOrEmpty(_version) && Double.Parse(_version, CultureInfo.InvariantCulture) < 32)
                name.SetAttribute("HasValues", "False");
            else
                name.SetAttribute("HasValues", "True");

            // After any earlier table, _curPath holds its full CUSTOMFORMS header rather than
            // MODELTABLES, so later tables reach MODELTABLES through BacktrackPrefix, which climbs
            // to it from the previous table.
            if (str_path == _curPath)
            {
                AddToRoot(name);
            }
            else if (_curPath == "")
            {
                CreatePrefix(str_path);
                AddToRoot(name);
            }
            else
            {
                BacktrackPrefix(str_path);
                AddToRoot(name);
            }

            _curRoot = name;
            // The full header becomes _curPath even though the element goes under MODELTABLES.
            _curPath = section;
            return name;
        }

        /// <summary>
        /// Splits a header, after dropping any leading %M, into a prefix and a last word. It places
        /// an element named after that word under the chain of elements the prefix names. A
        /// trailing double-quoted name counts as one word, so A B "x y" gives the name x y, and A B
        /// C gives prefix A B and name C. For a prefix starting STREAM the element is named Stream
        /// and the last word becomes its Name attribute.
        /// </summary>
        XmlElement CreateSection(String line)
        {
            String name = "";
            String str = "";

            String path;
            if (line.StartsWith("%M "))
                line = line.Substring(3);
            int pos = line.Length - 1;
            bool into_quote = false;
            char ch;
            for (; pos >= 0; pos--)
            {
                ch = line[pos];
                if (ch == '"')
                {
                    if (into_quote)
                        break;
                    into_quote = true;
                }
                else if (!into_quote && ch == ' ')
                    break;
            }
            if (pos < 0)
                path = line;
            else
            {
                path = line.Substring(pos + 1);
                if (into_quote)
                    path = path.Substring(0, path.Length - 1).Trim();
                str = line.Substring(0, pos);
                if (str.StartsWith("STREAM "))
                {
                    name = path;
                    path = "Stream";
                }
            }

            XmlElement oElement = CreateElement(path, name);

            // Placement follows four cases. A one-word header starts a new top-level section. A
            // prefix equal to the previous header nests under that section, so BLOCK B1 followed
            // by BLOCK B1 SUB puts SUB inside B1. With no previous header the prefix chain is
            // built from _curRoot. Otherwise BacktrackPrefix finds or builds the chain.
            if (pos < 0)
            {
                _curRoot = null;
                AddToRoot(oElement);
            }
            else if (str == _curPath)
                AddToRoot(oElement);
            else if (_curPath == "")
            {
                CreatePrefix(str);
                AddToRoot(oElement);
            }
            else
            {
                BacktrackPrefix(str);
                AddToRoot(oElement);
            }

            _curRoot = oElement;
            // The stored header has any %M prefix already removed, so it compares directly with
            // later prefixes.
            _curPath = line;

            return oElement;
        }

        /// <summary>
        /// Creates one nested element per word of prefix, starting under _curRoot, and leaves
        /// _curRoot on the deepest; STREAM MATERIAL from the top gives Root/STREAM/MATERIAL.
        /// Existing elements are not reused here, so callers pass only the words still missing.
        /// </summary>
        void CreatePrefix(String prefix)
        {
            int pos = 0;
            for (; ; )
            {
                String prev = GetString(ref prefix, ref pos, false);
                if (prev == "")
                    break;

                XmlElement pElement = CreateElement(prev, "");
                AddToRoot(pElement);
                _curRoot = pElement;
            }
        }

        /// <summary>
        /// Climbs from _curRoot's parent looking for the element whose Path equals prefix, then
        /// creates whatever is missing below it. Words dropped from the end of prefix while
        /// climbing are collected in extra and recreated afterwards. When BLOCK B1 is followed by
        /// BLOCK B2, the prefix BLOCK equals the parent's Path, so B2 goes under the existing BLOCK
        /// element. Reaching Root, or running out of words, rebuilds the whole prefix from the top.
        /// </summary>
        void BacktrackPrefix(String prefix)
        {
            String extra = "";
            for (; ; )
            {
                XmlElement oRootNode = _curRoot.ParentNode as XmlElement;
                if (oRootNode == null || oRootNode.Name == "Root")
                {
                    _curRoot = null;
                    if (extra != "")
                        prefix += " " + extra;
                    CreatePrefix(prefix);
                    break;
                }

                String pathWithParentChild = oRootNode.Attributes["Path"].Value;
                if (pathWithParentChild == prefix)
                {
                    _curRoot = oRootNode;
                    if (extra != "")
                        CreatePrefix(extra);
                    break;
                }

                // The ancestor covers the first words of prefix; only the remaining words, plus
                // extra, are created beneath it.
                if (prefix.StartsWith(pathWithParentChild + " "))
                {
                    prefix = prefix.Substring(pathWithParentChild.Length + 1);
                    _curRoot = oRootNode;
                    if (extra != "")
                        prefix = prefix + " " + extra;
                    CreatePrefix(prefix);
                    break;
                }

                // The ancestor lies deeper than prefix along the same words, so climbing continues
                // until an exact match.
                while (pathWithParentChild.StartsWith(prefix + " "))
                {
                    _curRoot = oRootNode;
                    oRootNode = _curRoot.ParentNode as XmlElement;
                    pathWithParentChild = oRootNode.Attributes["Path"].Value;
                    if (pathWithParentChild == prefix)
                    {
                        _curRoot = oRootNode;
                        return;
                    }
                }

                // No match at this level: the last word of prefix moves into extra and the search
                // goes one level higher.
                int pos = prefix.LastIndexOf(' ');
                if (pos < 0)
                {
                    _curRoot = null;
                    if (extra != "")
                        prefix = prefix + " " + extra;
                    CreatePrefix(prefix);
                    break;
                }

                if (extra != "")
                    extra = " " + extra;
                extra = prefix.Substring(pos + 1) + extra;
                prefix = prefix.Substring(0, pos);
                _curRoot = oRootNode;
            }
        }

        static readonly char[] badchars = new char[] { '/', '+', '(', '*', '=', '$', ',', ')', ':' };
        /// <summary>
        /// A name is rejected when it starts with a digit, is not an XML name, or contains any of
        /// badchars, so a colon, which XML names allow, is rejected too. An empty name throws on
        /// name[0].
        /// </summary>
        static public bool InvalidName(string name)
        {
            if (Char.IsDigit(name[0]) || !XmlReader.IsName(name))
                return true;
            if (name.IndexOfAny(badchars) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Creates an element, adding a Name attribute when name is non-empty. An element name that
        /// InvalidName rejects becomes ESCAPE, and the original text replaces name, so 2ND becomes
        /// &lt;ESCAPE Name="2ND"&gt; and any name passed in is lost. Any exception, such as one
        /// from an empty element name, yields null.
        /// </summary>
        protected XmlElement CreateElement(String element, String name)
        {
            try
            {
                if (InvalidName(element))
                {
                    name = element;
                    element = "ESCAPE";
                }
                XmlElement oElement = _xmlDoc.CreateElement(element);
                if (name != "")
                {
                    var oAttributes = _xmlDoc.CreateAttribute("Name");
                    oAttributes.Value = name;
                    oElement.Attributes.Append(oAttributes);
                }
                return oElement;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends a section element under _curRoot, or under the document element when _curRoot is
        /// null. Its Path is the parent's Path plus its own tag name, so Root/BLOCK/B1 carries Path
        /// BLOCK B1. An escaped element contributes ESCAPE, not its original word. _curRoot must
        /// carry a Path, as every element placed through this method does.
        /// </summary>
        void AddToRoot(XmlElement oNode)
        {
            var root_path = oNode.Name;
            string full_path;

            if (_curRoot == null)
                full_path = root_path;
            else
                full_path = _curRoot.Attributes["Path"].Value + " " + root_path;
            var oAttributes = _xmlDoc.CreateAttribute("Path");
            oAttributes.Value = full_path;
            oNode.Attributes.Append(oAttributes);

            if (_curRoot == null)
                _xmlDoc.DocumentElement.AppendChild(oNode);
            else
                _curRoot.AppendChild(oNode);
        }

        /// <summary>
        /// Turns one item into an element under the current section, handing items of custom tables
        /// to ScanCustomTables. Otherwise the first word names the element and the rest is read in
        /// token pairs. A key = value pair becomes a child element. A &lt;code&gt; &lt;index&gt;
        /// pair adds a Unit to the preceding value. Any other pair of tokens is consumed and
        /// ignored.
        /// </summary>
        void ReadItem(String line, XmlElement oRoot)
        {
            if (oRoot.ParentNode.Name == "MODELTABLES")
            {
                ScanCustomTables(line, oRoot);
                return;
            }

            bool bHistorical = false;
            // A ' / ' in the text, or a COMPONENTS item, means repeated records: pairs go into
            // Element children, and each '/' starts a new one.
            if (line.IndexOf(" / ") >= 0 || line.StartsWith("COMPONENTS "))
                bHistorical = true;

            int pos = 0;
            String id = GetString(ref line, ref pos, false);
            XmlElement oElement = CreateElement(id, "");
            oRoot.AppendChild(oElement);
            XmlElement oSubElement = null;
            if (bHistorical)
            {
                oSubElement = CreateElement("Element", "");
                oElement.AppendChild(oSubElement);
            }

            String id2, equals;
            XmlElement oLeaf = null;
            for (; ; )
            {
                id = GetString(ref line, ref pos, false);
                if (id == "/")
                {
                    oSubElement = CreateElement("Element", "");
                    oElement.AppendChild(oSubElement);
                    id = GetString(ref line, ref pos, false);
                }
                if (id == "")
                    break;

                id2 = id;
                id = GetString(ref line, ref pos, false);
                // The value after key = is read in grouped mode, so a parenthesized value comes
                // back without its outer parentheses.
                if (id == "=")
                {
                    // A description is copied raw from three characters past the '=' up to the
                    // last ')' on the line, so quotes and parentheses inside it survive; with no
                    // ')' the value is None.
                    if (id2 == "DESCRIP")
                    {
                        // Bug fix. The next 3 lines allow for un-escaped quotes inside the description section.
                        var lastIndex = line.LastIndexOf(')');
                        if (lastIndex > 0)
                        {
                            equals = line.Substring(pos + 3, lastIndex - pos - 3);
                            pos = lastIndex + 1;
                        }
                        else
                        {
                            equals = "None";
                        }
                    }
                    else
                        equals = GetString(ref line, ref pos, true);
                    XmlElement oENode = CreateElement(id2, "");
                    if (bHistorical)
                        oSubElement.AppendChild(oENode);
                    else
                        oElement.AppendChild(oENode);

                    // GetString keeps the quotes on quoted strings that contain spaces, so they
                    // are removed here; {empty} marks an empty quoted string and leaves the
                    // element without text.
                    if (equals.StartsWith("\"") && equals.EndsWith("\""))
                    {
                        equals = equals.Substring(1, equals.Length - 2);
                    }
                    if (equals != "{empty}")
                    {
                        oENode.InnerText = equals;
                    }

                    oLeaf = oENode;
                }
                else if (id2.StartsWith("<"))
                {
                    if (id2.EndsWith(">"))
                    {
                        if (id.StartsWith("<"))
                        {
                            if (id.EndsWith(">"))
                            {
                                // Two angle-bracket tokens form a unit: the first is the unit
                                // table code and the second a 1-based index into that table,
                                // applied to the last value element.
                                if (oLeaf != null)
                                {
                                    var unitNum = id2.Substring(1, id2.Length - 2);
                                    // Three negative codes are mapped onto other table ids before
                                    // the lookup.
                                    if (unitNum == "-89")
                                    {
                                        unitNum = "11";
                                    }
                                    else if (unitNum == "-80")
                                    {
                                        unitNum = "10";
                                    }
                                    else if (unitNum == "-99")
                                    {
                                        unitNum = "12";
                                    }

                                    try
                                    {
                                        BkpUnit unit;
                                        _units.TryGetValue(unitNum, out unit);
                                        if (unit != null)
                                        {
                                            // A table not loaded yet is read now from the top of
                                            // the resource, with linecount restarting at 0 as
                                            // LoadUnit requires.
                                            if (!unit.Loaded)
                                            {
                                                int linecount;
                                                _unitreader.BaseStream.Seek(0, SeekOrigin.Begin);
                                                _unitreader.DiscardBufferedData();
                                                linecount = 0;
                                                unit.Referenced = true;
                                                LoadUnit(unit, ref linecount);
                                            }
                                            // For <7> <2> the value gets the name LoadUnit stored
                                            // at index 1 of table 7; an unknown code adds nothing,
                                            // and parse errors are swallowed.
                                            int pos2 = int.Parse(id.Substring(1, id.Length - 2));

                                            var oAttributes = _xmlDoc.CreateAttribute("Unit");
                                            oAttributes.Value = unit.GetUnit(pos2 - 1);
                                            oLeaf.Attributes.Append(oAttributes);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Discards words, reading further lines as needed, until one equals keyword or the input
        /// ends; pos is left just past it.
        /// </summary>
        void SkipTo(String keyword, ref String line, ref int pos)
        {
            String word;
            for (; ; )
            {
                word = NextWord(ref line, ref pos);
                if (word == "")
                    break;
                if (word == keyword)
                    break;
            }
        }

        /// <summary>
        /// Drops the rest of the current line and reads whole lines until one contains keyword,
        /// leaving pos at its first occurrence; at end of input line becomes null, which ends
        /// Scan's loop.
        /// </summary>
        void SkipToNext(String keyword, ref String line, ref int pos)
        {
            while ((line = _reader.ReadLine()) != null)
            {
                if (line.Contains(keyword))
                {
                    pos = line.IndexOf(keyword);
                    break;
                }
            }
        }

        /// <summary>
        /// Discards words until a '?', a backslash or $CONFIG and returns it; returns an empty
        /// string at end of input or at the summary marker.
        /// </summary>
        String NextDelimiter(ref String line, ref int pos)
        {
            String word;
            String str = "";
            for (; ; )
            {
                word = NextWord(ref line, ref pos);
                if (word == "")
                    break;
                if (word == "?" || word == "\\" || word == "$CONFIG")
                {
                    str = word;
                    break;
                }
            }
            return str;
        }

        /// <summary>
        /// Joins the words before the next delimiter with single spaces and consumes the delimiter,
        /// so the original spacing is not kept. Once the group reads exactly DESCRIP DESCRIP =,
        /// NextText takes the rest raw up to the next backslash, across lines and without quotes.
        /// That backslash then ends the group.
        /// </summary>
        String NextGroup(ref String line, ref int pos, String delimiter)
        {
            String word;
            StringBuilder str = new StringBuilder();
            int count = 0;
            for (; ; )
            {
                if (str.Length == 17 && str.ToString() == "DESCRIP DESCRIP =")
                    word = NextText(ref line, ref pos);
                else
                    word = NextWord(ref line, ref pos);

                if (word == "")
                    break;

                if (word == delimiter)
                {
                    break;
                }
                else
                {
                    if (count++ > 0)
                        str.Append(' ');
                    str.Append(word);
                }
            }
            return str.ToString();
        }

        /// <summary>
        /// Copies characters from pos up to, but not including, the next backslash, dropping double
        /// quotes and continuing onto following lines with nothing between them. It stops at end of
        /// input, and pos is left on the backslash for NextWord to return it.
        /// </summary>
        String NextText(ref String line, ref int pos)
        {
            var strBuilder = new StringBuilder();

            for (; pos < line.Length; )
            {
                if (line[pos] == '\\')
                    break;
                if (line[pos] != '"')
                    strBuilder.Append(line[pos]);
                if (++pos == line.Length)
                {
                    line = _reader.ReadLine();
                    if (line == null)
                        break;
                    pos = 0;
                }
            }

            return strBuilder.ToString();
        }

        /// <summary>
        /// Returns the next word, reading new lines when the current one is used up. It returns an
        /// empty string at end of input, and also when a line starts with $_SUMMARY_FILE, which
        /// sets _bSummarySection and is consumed. A word starting GRAPHICS_BACKUP ends the input
        /// part: two more lines are read, and $CONFIG is returned if the second begins with it,
        /// else an empty string.
        /// </summary>
        String NextWord(ref String line, ref int pos)
        {
            String str;
            for (; ; )
            {
                str = GetString(ref line, ref pos, false);

                if (str != "")
                    break;

                if ((line = _reader.ReadLine()) == null)
                    return "";

                if (line.StartsWith("$_SUMMARY_FILE"))
                {
                    _bSummarySection = true;
                    return "";
                }

                pos = 0;
            }
            if (str.StartsWith("GRAPHICS_BACKUP"))
            {
                if ((line = _reader.ReadLine()) != null)
                    if ((line = _reader.ReadLine()) != null)
                        if (line.StartsWith("$CONFIG"))
                            return "$CONFIG";
                return "";
            }

            return str;
        }

        /// <summary>
        /// Returns the next token of line from pos and advances pos past it. Leading spaces are
        /// skipped, and an exhausted line gives an empty string, as does any exception, such as a
        /// null line. A token is a parenthesized group when bGrouped is set, a quoted string, a
        /// lone ( or ), or a run of non-space characters.
        /// </summary>
        string GetString(ref String line, ref int pos, bool bGrouped)
        {
            try
            {
                while (pos < line.Length && line[pos] == ' ')
                    pos++;

                if (pos >= line.Length)
                    return ("");

                int start = pos;

                // Grouped mode returns the text inside the matching parentheses, so (1 (2) 3)
                // gives 1 (2) 3, with pos after the closing one.
                if (bGrouped && line[pos] == '(')
                {
                    start = pos = pos + 1;
                    int paren_level = 0;
                    while (pos < line.Length)
                    {
                        var c = line[pos];
                        if (c == '(')
                            paren_level++;
                        if (c == ')')
                        {
                            if (paren_level-- == 0)
                                break;
                        }
                        pos++;
                    }
                    pos++;
                    return line.Substring(start, pos - start - 1);
                }

                // A doubled quote inside a quoted string is stepped over and stays doubled in the
                // result. Strings containing a space keep their quotes and others lose them, so "a
                // b" stays quoted and "ab" becomes ab. An empty string gives {empty}.
                if (line[pos] == '"')
                {
                    var str = String.Empty;

                    pos++;
                    bool spaces = false;
                    while (pos < line.Length)
                    {
                        if (line[pos] == '"')
                        {
                            if ((pos + 1 < line.Length) && line[pos + 1] == '"')
                            {
                                pos++;
                            }
                            else
                                break;
                        }
                        if (line[pos] == ' ')
                            spaces = true;
                        pos++;
                        // The string continues on the next line: this line's part is appended and
                        // reading resumes at the start of the next one with no line break added. A
                        // start of -1 marks the continuation and is clamped to 0.
                        if (pos >= line.Length)
                        {
                            var n = pos - start + 1;
                            if (spaces)
                            {
                                if (start < 0)
                                    start = 0;
                                if (n + start >= line.Length)
                                {
                                    n = line.Length - start;
                                }
                                str += line.Substring(start, n);
                            }
                            else
                            {
                                if (n + start + 1 >= line.Length)
                                {
                                    n = line.Length - start - 1;
                                }
                                str += line.Substring(start + 1, n);
                            }
                            line = _reader.ReadLine();
                            start = -1;
                            pos = 0;
                            spaces = false;
                        }
                    }
                    pos++;
                    if (spaces)
                    {
                        if (start < 0) start = 0;
                        var n = pos - start;
                        if (n + start >= line.Length)
                        {
                            n = line.Length - start;
                        }
                        str += line.Substring(start, n);
                    }
                    else
                    {
                        var n = pos - start - 2;
                        if (n + start + 1 >= line.Length)
                        {
                            n = line.Length - start - 1;
                        }
                        str += line.Substring(start + 1, n);
                    }

                    // A result that begins with a quote but does not end with one gets a closing
                    // quote appended.
                    if (str == "")
                    {
                        str = "{empty}";
                    }
                    else if (str[0] == '"' && str[str.Length - 1] != '"')
                    {
                        str += '"';
                    }

                    return str;
                }
                else if (line[pos] == '(' || line[pos] == ')')
                {
                    pos++;
                    return line.Substring(start, pos - start);
                }

                // A plain word ends at a space or at a ')' that closes nothing inside the word. So
                // f(x) stays whole, while abc) yields abc and leaves the ) for the next call.
                var level = 0;
                while (pos < line.Length && line[pos] != ' ')
                {
                    if (line[pos] == '(')
                        level++;
                    if (line[pos] == ')')
                    {
                        if (level-- == 0)
                            break;
                    }
                    pos++;
                }

                return line.Substring(start, pos - start);
            }
            catch (System.Exception)
            {

            }

            return "";
        }

        #endregion
    }
}
