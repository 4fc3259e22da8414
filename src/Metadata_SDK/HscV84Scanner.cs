/*
 * Turns a loaded simulation case, held as a CaseDefinition XML document, into catalogue data.
 * Initialization records the file name and returns an empty document along with a new parser.
 * ItemCount and GetPath answer keyword queries with counts and path strings, many of them
 * "Cached::" references by index, and hand any other keyword to the base class.
 * SOLRFieldsGeneration reads both the case document and the keyword results already in _resultDoc.
 * It writes dublin nodes and flat attribute fields, with helpers for stream types, per-block
 * results, utilities and design warnings. SaveMvoVar separately hangs monitored tags onto matching
 * stream entries in the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Metadata_SDK
{
    /// <summary>
    /// Adds case-file keyword handling and field generation on top of HscScanner; keywords not
    /// recognised here go to the base implementation. The finalizer calls the inherited Dispose
    /// with false.
    /// </summary>
    public class HscV84Scanner : HscScanner, IDisposable
    {
        /// <summary>
        /// Entry i is the XPath that DeriveModelType tests for model type i of modeltypedisplay. An
        /// empty entry leaves that type false, and "*" would mark it always true. The text() tests
        /// compare the CaseMode value exactly, so "Dynamic" and "SteadyState" are case-sensitive.
        /// </summary>
        private String[] modeltypepaths = {
            "CaseDescription/CaseMode[text()='Dynamic']", //this extracts text node
            "/CaseDefinition/Blocks/Block[Type='ReliefValve']",
            "CaseDescription/CaseMode[text()='SteadyState']", //this extracts text node
            "/CaseDefinition/CaseDescription/Optimizer",
            "/CaseDefinition/CaseDescription/CaseStudies/CaseStudy",
            "",
            "/CaseDefinition/FlowSheets/FlowSheet[Type='ASIFlowsheetObject']",
            "",
            "",
            "",
            "",
            "",
            ""
        };

        /// <summary>
        /// Block types reported as utilities. CheckUtilityObject matches by position, so entry i
        /// here pairs with entry i of UtilityNames. Both arrays hold 23 entries and must stay in
        /// the same order; for example "PipeSizingUtility" is reported as utility "Pipe Sizing".
        /// </summary>
        private String[] UtilityObjects = {

                "AcolplusDesign",
                "BPTableUtility",
                "CO2FreezeUtility",
                "ColdPropertyUtility",
                "CriticalPropertyUtility",
                "DataRecon",
                "DynamicDepressuring",
                "Derv",
                "EnvelopeUtility",
                "HydrateUtility",
                "MasterPhaseEnvelopeUtility",
                "PM",
                "PetAssayTableUtility",
                "LPDataGen",
                "PipeSizingUtility",
                "ProductionAllocation",
                "PropBalance",
                "PropertyTable",
                "HtfsplusDesign",
                "SwingCut",
                "TraySizingUtility",
                "UserPropertyUtility",
                "VesselSizing"
        };

        /// <summary>
        /// Labels written to the utility field, one for each UtilityObjects entry at the same
        /// index.
        /// </summary>
        private string[] UtilityNames = {
            "AirCooled Design/Rating",
            "Boiling Point Curves",
            "CO2 Freezing Out",
            "Cold Properties",
            "Critical Properties",
            "Data Recon",
            "Depressuring - Dynamics",
            "Derivative",
            "Envelope",
            "Hydrate Formation",
            "Master Phase Envelope",
            "Parametric",
            "Petroleum Assay",
            "PIMS Support",
            "Pipe Sizing",
            "Production Allocation",
            "Property Balance",
            "Property Table",
            "Shell&Tube Exchanger Design",
            "Swing Cut",
            "Tray Sizing",
            "User Property",
            "Vessel Sizing"

        };

        public HscV84Scanner(string fileExtension) : base(fileExtension) { }

        public override XmlDocument Initialization(string filename)
        {
            DeleteTempFile();
            useStream = false;
            XmlContent = null;
            fullfilename = filename;
            int i = filename.LastIndexOf('\\');
            _filename = filename.Substring(i + 1);
            parser = new HscV84Parser();
            _isDataExtracted = false;
            _xmlDoc = new XmlDocument();
            return _xmlDoc;
        }

        /// <summary>
        /// Starts from 1, so Databank and Block report one item without any query. Context is
        /// turned into an XPath literal once, and only EquipmentID uses it, to select blocks of the
        /// given Type.
        /// </summary>
        public override int ItemCount(string keyword, string context)
        {
            int ret = 1;
            string target = global::MetadataSDK.XmlUtility.GetXPathString(context);
            switch (keyword)
            {
                case "ModelTables":
                    ret = ObjectsCount("MODELTABLES");
                    break;
                case "TableName":
                    ret = ObjectsCount("MODELTABLES/Table");
                    break;
                case "Equipment":
                    // Each call's result overwrites ret, so only the count from FilterSelected,
                    // the last step, is returned.
                    ret = ObjectsCount("Blocks/Block/Type");
                    ret = RemoveDuplicates(-1);
                    ret = FilterSelected(1, "StreamObject", true);
                    break;
                case "EquipmentID":
                    ret = ObjectsCount("Blocks/Block[Type=" + target + "]/TaggedName");
                    break;
                case "MaterialStream":
                    // The trailing .. climbs from the matching Type back to its Stream element, so
                    // the counted items are whole streams and GetPath can read their TaggedName
                    // child.
                    ret = ObjectsCount("Streams/Stream/Type[text()='MaterialStream']/..");
                    break;
                case "HeatStream":
                    ret = ObjectsCount("Streams/Stream/Type[text()='EnergyStream']/..");
                    break;
                case "Component":
                    ret = ObjectsCount("Components/Component");
                    break;
                case "Reaction":
                    ret = ObjectsCount("ReactionManager/ReactionSets/ReactionSet");
                    break;
                case "Assay":
                    ret = ObjectsCount("OilManager/Assays/Assay/Name");
                    break;
                case "Databank":
                    break;
                case "Block":
                    break;
                default:
                    ret = base.ItemCount(keyword, context);
                    break;

            }
            return ret;
        }

        /// <summary>
        /// Maps a keyword and item index to a path string without touching the document. "Cached::"
        /// paths carry the index and, after a further colon, a child to read; for example,
        /// Component with index 2 gives "Cached::2:Name". "HysysPFD::" paths address stream
        /// attributes filtered by the context type.
        /// </summary>
        public override string GetPath(string keyword, int index, string context)
        {
            string ExtractResult = "";
            string target = global::MetadataSDK.XmlUtility.GetXPathString(context);
            switch (keyword)
            {
                case "ModelTables":
                    ExtractResult = "Cached::" + index;
                    break;
                case "TableName":
                    ExtractResult = "ModelTableName::Cached::" + index;
                    break;
                case "Title":
                    ExtractResult = "CaseDescription/CaseName";
                    break;
                case "ProcessType":
                    ExtractResult = OutputProcessType(index);
                    break;
                case "PhysicalProperty":
                    ExtractResult = "FluidPackages/FluidPackage/PropertyPackage/Method";
                    break;
                case "Component":
                    ExtractResult = "Cached::" + index + ":Name";
                    break;
                case "Equipment":
                    ExtractResult = "Cached::" + index;
                    break;
                case "EquipmentID":
                    ExtractResult = "Cached::" + index;
                    break;
                case "MaterialStream":
                    ExtractResult = "Cached::" + index + ":TaggedName";
                    break;
                case "HeatStream":
                    ExtractResult = "Cached::" + index + ":TaggedName";
                    break;
                case "Temperature":
                    // With target being the XPath literal for context, this selects the
                    // temperature attribute of the Stream whose type attribute equals it; the
                    // neighbouring cases differ only in the attribute name.
                    ExtractResult = "HysysPFD::HysysPFD/Stream[@type=" + target + "]/@temperature";
                    break;
                case "Pressure":
                    ExtractResult = "HysysPFD::HysysPFD/Stream[@type=" + target + "]/@presure";
                    break;
                case "Moleflow":
                    ExtractResult = "HysysPFD::HysysPFD/Stream[@type=" + target + "]/@moleflow";
                    break;
                case "Massflow":
                    ExtractResult = "HysysPFD::HysysPFD/Stream[@type=" + target + "]/@massflow";
                    break;
                case "Standardvolflow":
                    ExtractResult = "HysysPFD::HysysPFD/Stream[@type=" + target + "]/@stdliqvolflow";
                    break;
                case "Vaporfraction":
                    ExtractResult = "HysysPFD::HysysPFD/Stream[@type=" + target + "]/@vaporfraction";
                    break;
                case "StreamType":
                    // These keywords get the same literal marker string in place of a path.
                    ExtractResult = "!!DELETE!!";
                    break;
                case "ANAME":
                case "DBNAME":
                    ExtractResult = "!!DELETE!!";
                    break;
                case "Reaction":
                    ExtractResult = "Cached::" + index + ":Name";
                    break;
                case "Assay":
                    ExtractResult = "Cached::" + index + ":Assay/Name";
                    break;
                // UnitType, Databank and Chemistry return an empty string and never reach the base
                // GetPath.
                case "UnitType":
                    break;
                case "Databank":
                    break;
                case "Chemistry":
                    break;
                default:
                    ExtractResult = base.GetPath(keyword, index, context);
                    break;
            }
            return ExtractResult;
        }

        /// <summary>
        /// Links one monitored variable to a stream already written to the result. The Path
        /// property is cut to the text after ".FlowSheetObjects.", and only paths that then start
        /// with "Streams." go on. The stream name ends at the first dot, and the rest, dots
        /// included, is the variable. For example, "X.FlowSheetObjects.Streams.Feed.Temperature"
        /// gives stream "Feed" and variable "Temperature".
        /// </summary>
        public override void SaveMvoVar(XmlDocument result, XmlNode root)
        {
            XmlNode path = root.SelectSingleNode("MvoVarProperty[@PropertyName='Path']");

            //return early if this node has no path property
            if (path == null)
            {
                return;
            }

            string pathstr = path.InnerText;
            pathstr = ExtractString(pathstr, ".FlowSheetObjects.");
            if (pathstr == "")
                return;
            //PI MVO path:
            //Advisor.Bridge:Advisor.Bridge:Results.Streams.5.M-102.A_Cond.H
            //Hysys MVO path:
            //Advisor.Bridge.Advisor.Bridge.FlowSheetObjects.Results.Streams.5.M-102.A_Cond.H
            //result node:
            //result/Process/Stream/MvoVar
            if (pathstr.StartsWith("Streams."))
            {
                pathstr = ExtractString(pathstr, "Streams.");
                int index = pathstr.IndexOf('.');
                string streamName = global::MetadataSDK.XmlUtility.GetXPathString(pathstr.Substring(0, index));
                string streamvar = pathstr.Substring(index + 1);
                // Matches any child of a /Process/Stream element, in the result's namespace, whose
                // text equals the name, so the MvoVar is appended under that child entry rather than
                // under Stream itself.
                // Only the first match is used, and an unknown stream adds nothing.
                XmlNamespaceManager ns = new XmlNamespaceManager(result.NameTable);
                ns.AddNamespace("x", rooturi);
                string StreamExpression = "/x:Process/x:Stream/*[text()=" + streamName + "]";
                XmlNode streamNode = result.SelectSingleNode(StreamExpression, ns);
                if (streamNode != null)
                {
                    XmlNode MvoVarNode = result.CreateElement("MvoVar");
                    XmlNode description = result.CreateElement("Description");
                    description.InnerText = streamvar;
                    MvoVarNode.AppendChild(description);
                    XmlNode datasource = result.CreateElement("DataSource");
                    datasource.InnerText = "IP21-SOC";
                    MvoVarNode.AppendChild(datasource);
                    XmlNode name = result.CreateElement("TagName");
                    // The tag name comes from the TagName attribute of the node passed in, not
                    // from its Path property.
                    name.InnerText = root.Attributes["TagName"].Value;
                    MvoVarNode.AppendChild(name);
                    streamNode.AppendChild(MvoVarNode);
                }
            }
        }

        /// <summary>
        /// attname is appended to the GetPath result verbatim with no separator, so it must carry
        /// its own. Keywords whose GetPath is empty read attname alone.
        /// </summary>
        public override String ExtractAttribute(string keyword, int index, string context, string attname)
        {
            string path = GetPath(keyword, index, context);
            path += attname;
            return GetValue(path);
        }

        /// <summary>
        /// An assay anywhere in the case makes it Refining before components are looked at.
        /// Otherwise the distinct trimmed, lower-cased component names are tested against
        /// components[i] for each i in order, and the first i whose list contains ",name," wins.
        /// Because of the surrounding commas each list must start and end with a comma:
        /// ",water,methane," matches a case component " Methane " but not "meth". With no match the
        /// result is empty.
        /// </summary>
        protected override string GetProcessType()
        {
            if (ObjectExists("/CaseDefinition/OilManager/Assays/Assay"))
                return "Refining";
            XmlNodeList NodeList = _xmlDoc.SelectNodes("/CaseDefinition/Components/Component/Name");
            if (NodeList == null)
                return string.Empty;
            HashSet<string> CompList = new HashSet<string>();
            String tempStr;
            foreach (XmlNode node in NodeList)
            {
                tempStr = node.InnerText.Trim();
                tempStr = tempStr.ToLower(CultureInfo.InvariantCulture);
                if (!CompList.Contains(tempStr))
                    CompList.Add(tempStr);
            }
            String checkStr;
            int i;

            for (i = 0; i < processtype.Length; i++)
            {
                tempStr = components[i].ToLower(CultureInfo.InvariantCulture);
                foreach (String comp in CompList)
                {
                    checkStr = ("," + comp + ",");
                    if (tempStr.Contains(checkStr))
                    {
                        return processtype[i];
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Recomputes every flag on each call and reuses the array once it is allocated. The loop
        /// runs over modeltypedisplay, so modeltypepaths needs at least that many entries, with
        /// each index pairing a display entry with its XPath.
        /// </summary>
        protected override void DeriveModelType()
        {
            int i;
            int ncount = modeltypedisplay.Length;
            if (_modeltypeexists == null)
                _modeltypeexists = new bool[ncount];

            for (i = 0; i < modeltypedisplay.Length; i++)
            {
                _modeltypeexists[i] = false;
                if (modeltypepaths[i] == "*")
                    _modeltypeexists[i] = true;
                else if (modeltypepaths[i] != "")
                    if (ObjectExists(modeltypepaths[i]))
                        _modeltypeexists[i] = true;
            }
        }


        /// <summary>
        /// Case-level values are queried straight from _xmlDoc first. Then ModelTables, Equipment
        /// and Stream elements already present in _resultDoc are read; if none exist, those loops
        /// write nothing. XPath against _resultDoc uses the x prefix from nsmgr. When no dublin
        /// node is found, the title, description and modified entries are skipped, but the
        /// attribute fields are still written.
        /// </summary>
        protected override void SOLRFieldsGeneration()
        {
            XmlNode dublin = _resultDoc.DocumentElement.SelectSingleNode("//x:dublin", nsmgr);
            if (dublin != null)
            {
                ExtractAndCreateDCNode(dublin, "title", "/CaseDefinition/CaseDescription/CaseName");
                ExtractAndCreateDCNode(dublin, "description", "/CaseDefinition/CaseDescription/CaseNotes");
                // XML text has no file, so no modified time.
                if (fullfilename != null)
                    ExtractFileModifiedTimeNode(dublin, "modified", fullfilename);
            }

            ExtractAndCreateFieldNode(null, _attributesNode, "file-product-version", "CaseDescription/BuildNumber", false, 0, 21);
            // The four-argument overload below writes each distinct trimmed value once, so
            // repeated component names give one field.
            ExtractAndCreateFieldNode(_attributesNode, "components", "/CaseDefinition/Components/Component/Name", 0);
            ExtractAndCreateFieldNode(_attributesNode, "component-formula", "/CaseDefinition/Components/Component/Formula", 100);
            ExtractAndCreateFieldNode(null, _attributesNode, "assay-type", "/CaseDefinition/OilManager/Assays/Assay/Name", false, 0, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "required-add-ins", "/CaseDefinition/Blocks/Block/Type[contains(.,'Extn.')]", false, 0, 21);
            ExtractAndCreateFieldNode(null, _attributesNode, "simulation-title", "/CaseDefinition/CaseDescription/CaseName");
            ExtractAndCreateFieldNode(null, _attributesNode, "physical-properties", "/CaseDefinition/FluidPackages/FluidPackage/PropertyPackage/Method");

            ExtractAndCreateFieldNode(null, _attributesNode, "chemistry", "/CaseDefinition/ReactionManager/ChemistrySets/ChemistrySet/Name", true, 2, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "chemistry-id", "/CaseDefinition/ReactionManager/ChemistrySets/ChemistrySet/Name");
            ExtractAndCreateFieldNode(null, _attributesNode, "reactions", "/CaseDefinition/ReactionManager/ReactionSets/ReactionSet/Name", true, 2, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "Model Tables", "/CaseDefinition/MODELTABLES/Table", true, 3, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "pump-has-performance-curve", "/CaseDefinition/Blocks/Block[Type='Pump']/CurveActive[text()='true']", true, 0, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "pump-has-electric-drive", "/CaseDefinition/Blocks/Block[Type='Pump']/ElectricDrive[text()='true']", true, 0, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "compressor-has-performance-curve", "/CaseDefinition/Blocks/Block[Type='Compressor']/CurveActive[text()='true'] | /CaseDefinition/Blocks/Block[Type='Expander']/CurveActive[text()='true']", true, 0, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "compressor-has-electric-drive", "/CaseDefinition/Blocks/Block[Type='Compressor']/ElectricDrive[text()='true'] | /CaseDefinition/Blocks/Block[Type='Expander']/ElectricDrive[text()='true']", true, 0, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "turbine-has-performance-curve", "/CaseDefinition/Blocks/Block[Type='Expander']/CurveActive[text()='true']", true, 0, 0);
            ExtractAndCreateFieldNode(null, _attributesNode, "turbine-has-igv-curve", "/CaseDefinition/Blocks/Block[Type='Expander']/IGVCurve[text()='true']", true, 0, 0);
            ExtractHeuristics();

            ExtractAndCreateFieldNode(null, _attributesNode, "reaction-id", "/CaseDefinition/ReactionManager/Reactions/Reaction/Name");
            ExtractAndCreateFieldNode(null, _attributesNode, "reaction-type", "/CaseDefinition/ReactionManager/Reactions/Reaction/Type", 20);

            // Each TableName text becomes a modeltable-id field; the earlier "Model Tables" field
            // is read from the case document instead.
            XmlNodeList nodeList = _resultDoc.DocumentElement.SelectNodes("//x:ModelTables/x:TableName/child::text()", nsmgr);
            foreach (XmlNode node in nodeList)
            {
                CreateFieldNode(_attributesNode, "modeltable-id", node.InnerText);
            }

            nodeList = _resultDoc.DocumentElement.SelectNodes("//x:Equipment/child::text()", nsmgr);
            foreach (XmlNode node in nodeList)
            {
                String equipmentType = node.InnerText;
                CreateFieldNode(_attributesNode, "unit-operation-type", equipmentType);
                CheckUtilityObject(equipmentType);
                // Iterates the children of the Equipment element itself, so only EquipmentID
                // elements nested under that type are paired with it. Each id adds a
                // unit-operation-id field and the type-specific block fields.
                foreach (XmlNode childnode in node.ParentNode)
                {
                    if (childnode.Name == "EquipmentID")
                    {
                        String equipmentID = childnode.InnerText;
                        CreateFieldNode(_attributesNode, "unit-operation-id", equipmentID);
                        ExtractBlockResults(_attributesNode, equipmentType, equipmentID);
                    }
                }
            }
            ExtractStreamType();
            // Takes only the direct text of each child of a Stream result element, so MvoVar
            // entries appended by SaveMvoVar under a stream entry add no ids.
            nodeList = _resultDoc.DocumentElement.SelectNodes("//x:Stream/*/child::text()", nsmgr);
            foreach (XmlNode node in nodeList)
            {
                String streamID = node.InnerText;
                CreateFieldNode(_attributesNode, "stream-id", streamID);
            }
        }

        /// <summary>
        /// Writes one stream-type field per stream, chosen by a case-insensitive prefix of its Type
        /// text; "MaterialStream" gives Material and "EnergyStream" gives Heat. The tests run in
        /// order and stop at the first match. Empty types and types matching no prefix add nothing,
        /// and no de-duplication happens here.
        /// </summary>
        private void ExtractStreamType()
        {
            XmlNodeList nodelist = _xmlDoc.SelectNodes("/CaseDefinition/Streams/Stream/Type");
            if (nodelist == null) return;
            string elementname = "stream-type";
            String tempstr;
            foreach (XmlNode node in nodelist)
            {
                tempstr = node.InnerText;
                if (String.IsNullOrEmpty(tempstr))
                    continue;

                if (tempstr.StartsWith("MATERIAL", StringComparison.OrdinalIgnoreCase))
                    CreateFieldNode(_attributesNode, elementname, "Material", 0);
                else if (tempstr.StartsWith("HEAT", StringComparison.OrdinalIgnoreCase) ||
                         tempstr.StartsWith("Energy", StringComparison.OrdinalIgnoreCase))
                    CreateFieldNode(_attributesNode, elementname, "Heat", 0);
                else if (tempstr.StartsWith("WORK", StringComparison.OrdinalIgnoreCase))
                    CreateFieldNode(_attributesNode, elementname, "Work", 0);
                else if (tempstr.StartsWith("ColumnInt", StringComparison.OrdinalIgnoreCase))
                    CreateFieldNode(_attributesNode, elementname, "ColumnInternal", 0);
                else if (tempstr.StartsWith("DRU", StringComparison.OrdinalIgnoreCase))
                    CreateFieldNode(_attributesNode, elementname, "DRU", 0);
            }
        }

        /// <summary>
        /// Writes each distinct value once per call. Values are trimmed and then compared exactly,
        /// so "Water" and "water" both appear, while an empty value is written at most once.
        /// </summary>
        protected void ExtractAndCreateFieldNode(XmlNode taxroot, String element, String xpath, Int32 dataType)
        {
            XmlNodeList nodelist = _xmlDoc.SelectNodes(xpath);
            if (nodelist == null) return;
            HashSet<String> nodeHash = new HashSet<String>();
            String nodestr;
            foreach (XmlNode node in nodelist)
            {
                nodestr = node.InnerText.Trim();
                if (!nodeHash.Contains(nodestr))
                {
                    CreateFieldNode(taxroot, element, nodestr, dataType);
                    nodeHash.Add(nodestr);
                }
            }
        }

        /// <summary>
        /// Returns the template text held by the parser set up in Initialization.
        /// </summary>
        public override string FileTemplates()
        {
            return parser.FileTemplates;
        }

        /// <summary>
        /// Two design checks. Flooding comes from the DesignLimit entries of tray section sizing,
        /// and a valve counts as choked only when its Choked element is exactly "true".
        /// </summary>
        private void ExtractHeuristics()
        {
            ExtractAndCreateHeuristicsNode("column-flooding", "flooded-columns", "/CaseDefinition/Blocks/Block[Type='TraySection']/SizingUtilities/Sizing/DesignLimit", "OwnerName");
            ExtractAndCreateHeuristicsNode("valve-choked", "choked-valves", "/CaseDefinition/Blocks/Block[Type='Valve'][Choked='true']/Name", "Name");
        }

        /// <summary>
        /// Adds type-specific fields for one equipment id. Apart from the Reboiler name test,
        /// blockid is not used: the queries select across every block of the type. A case with
        /// three Column blocks therefore runs the stage-count query three times, once per id.
        /// </summary>
        private void ExtractBlockResults(XmlNode taxroot, String eqtype, String blockid)
        {
            string target = global::MetadataSDK.XmlUtility.GetXPathString(eqtype);
            string xpath;
            XmlNode node;
            string recip;
            switch (eqtype)
            {
                case "Column":
                    ExtractAndCreateFieldNode(null, taxroot, "column-number-of-stages",
                        "/CaseDefinition/Blocks/Block[Type='Column']/NumberOfStages", 1);
                    break;
                case "Expander":
                case "Compressor":
                    // One reciprocating block of this type anywhere in the case makes every id of
                    // the type report reciprocating; otherwise the type is centrifugal.
                    xpath = "/CaseDefinition/Blocks/Block[Type=" + target + "]/Reciprocating[text()='true'] ";
                    if (_xmlDoc.SelectSingleNode(xpath) != null)
                    {
                        recip = "reciprocating";
                    }
                    else
                    {
                        recip = "centrifugal";
                    }
                    CreateFieldNode(taxroot, "compressor-type", recip);
                    break;
                case "HeatExchanger":
                    ExtractAndCreateFieldNode(null, taxroot, "heat-exchanger-min-temperature-approach",
                        "/CaseDefinition/Blocks/Block[Type='HeatExchanger']/MinimumApproach", 1);
                    //reboiler info stays with Heat Exchanger Blocks, but also with Heater Blocks
                    if (blockid.StartsWith("Reboiler"))
                    {
                        CreateFieldNode(taxroot, "column-reboiler-type", "Heat Exchanger", 0);
                    }

                    // Uses the first HeatExchanger block's model, falling back to "Simple" when
                    // the element is missing.
                    node = _xmlDoc.SelectSingleNode("/CaseDefinition/Blocks/Block[Type='HeatExchanger']/HeatExchangerModel");
                    CreateFieldNode(taxroot, "heat-exchanger-model-type", (node == null) ? "Simple" : node.InnerText, 10);
                    break;
                case "AirCooler":
                    XmlNode n1 =
                        _xmlDoc.SelectSingleNode("/CaseDefinition/Blocks/Block[Type='AirCooler']/AirCoolerDesignMode");
                    CreateFieldNode(taxroot, "heat-exchanger-model-type", (n1 == null) ? "Simple" : n1.InnerText, 10);
                    break;
                case "Heater":
                case "BPReboiler":
                    if (blockid.StartsWith("Reboiler"))
                    {
                        // A BPReboiler is reported as Regular and a Heater under its own type
                        // name. Either happens only when the id starts with Reboiler, compared
                        // case-sensitively.
                        CreateFieldNode(taxroot, "column-reboiler-type", eqtype == "BPReboiler" ? "Regular" : eqtype, 0);
                    }
                    break;
                case "Lng":
                    ExtractAndCreateFieldNode(null, taxroot, "heat-exchanger-model-type", "/CaseDefinition/Blocks/Block[Type='Lng']/LngModel", 10);
                    ExtractAndCreateFieldNode(null, taxroot, "heat-exchanger-min-temperature-approach", "/CaseDefinition/Blocks/Block[Type='Lng']/MinimumApproach", 1);
                    break;
                case "DynamicFiredHeater":
                    ExtractAndCreateFieldNode(null, taxroot, "heat-exchanger-model-type", "/CaseDefinition/Blocks/Block[Type='DynamicFiredHeater']/FiredHeaterModel", 10);
                    break;
                case "AhValve":
                    ExtractAndCreateFieldNode(null, taxroot, "valve-type", "/CaseDefinition/Blocks/Block[Type='AhValve']/ValveType");
                    break;

            }
        }

        /// <summary>
        /// Returns everything after the first occurrence of prefix, or an empty string when prefix
        /// is absent; ("a.Streams.F.T", "Streams.") gives "F.T".
        /// </summary>
        private String ExtractString(String path, String prefix)
        {
            int p1 = path.IndexOf(prefix);
            if (p1 < 0)
                return "";
            return path.Substring(p1 + prefix.Length);

        }

        /// <summary>
        /// Exact, case-sensitive lookup. On a match, the label at the same index is written once
        /// and the search stops; non-utility types add nothing.
        /// </summary>
        private void CheckUtilityObject(String unittype)
        {
            for (int i = 0; i < UtilityObjects.Length; ++i)
            {
                if (unittype == UtilityObjects[i])
                {
                    CreateFieldNode(_attributesNode, "utility", UtilityNames[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// Passes false to the inherited Dispose.
        /// </summary>
        ~HscV84Scanner()
        {
            Dispose(false);
        }
    }
}
