/*
 * Builds a drawable flowsheet model from a HYSYS process-flow-diagram XML document produced by the
 * scanner. Open runs the pipeline: it extracts scanner data, builds the flowsheet hierarchy, loads
 * an embedded icon library, then walks the main flowsheet and each unrestricted subflowsheet. For
 * each one it places blocks, streams and data tables (ParseFSO), routes streams and control
 * signals and reads stream results (LoadStreamRoute), then resizes. Shared state is m_flowsheet,
 * whose IconLib must be loaded before any block is parsed, and bLoaded, which stops repeat loads
 * until Reset clears it. PFD coordinates are divided by defaultscale (40) to reach model units.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using pfslib;
using MetadataSDK;
using MetadataSDK.pfslib;
using HysysPfdExtractor;
using System.Globalization;
using System.Reflection;

namespace Metadata_SDK
{
    using pfsicon = global::MetadataSDK.pfsicon;
    /// <summary>
    /// Reader for HYSYS case files that turns the scanner's HysysPFD document into a Flowsheet with
    /// positioned, iconned and routed objects.
    /// </summary>
    public class HscPfdReader : PfdReader
    {
        /// <summary>
        /// Set by Open and cleared by Reset; while true, the Open overloads return without
        /// rebuilding.
        /// </summary>
        protected bool bLoaded;
        /// <summary>
        /// Divisor from PFD coordinates to model units; for example X=400 becomes 10 and LabelX=480
        /// becomes 12.
        /// </summary>
        protected float defaultscale = 40.0f;
        /// <summary>
        /// File type of the last load through the three-argument Open, compared there to decide
        /// whether a reload is needed.
        /// </summary>
        protected string filetp = string.Empty;
        public HscPfdReader(ACEScanner scanner)
        {
            this._scanner = scanner;
            this.bLoaded = false;
            this.bNoGraphics = false;
        }
        /// <summary>
        /// Drops the built flowsheet and marks the scanner's parser unparsed, so the next Open
        /// extracts and rebuilds everything from scratch.
        /// </summary>
        public override void Reset()
        {
            if (m_flowsheet != null)
            {
                m_flowsheet.Clear();
                m_flowsheet = null;
            }

            HscScanner scanner = _scanner as HscScanner;
            if (scanner != null)
                scanner.Parser.IsParsed = false;
            bLoaded = false;
        }
        public override void Open(System.IO.Stream file, System.Xml.XmlDocument xmldoc)
        {
            Open(string.Empty, xmldoc);
            return;
        }
        /// <summary>
        /// Loads only once per Reset; the first ExtractData argument is true only when xmldoc has
        /// no document element. Scanner extraction must run before HysysPFD is read, and the icon
        /// library must be loaded before ParseFSO, because SetHysysIcon reads m_flowsheet.IconLib.
        /// </summary>
        public override void Open(string filename, System.Xml.XmlDocument xmldoc)
        {
            if (bLoaded)
                return;

            bLoaded = true;
            if (xmldoc.DocumentElement == null)
                _scanner.ExtractData(true, true);
            else
                _scanner.ExtractData(false, true);

            m_flowsheet = new Flowsheet();
            Assembly currentAssembly = typeof(HscPfdReader).Assembly;
            
            // The XAML icon set is always used here; only the three-argument overload can pick the
            // SVG set.
            System.IO.Stream file = currentAssembly.GetManifestResourceStream("MetadataSDK.Hysys-Xaml.xml");

            m_flowsheet.IconLib.LoadStream(file);
            HscScanner scanner = _scanner as HscScanner;
            XmlDocument hysysPFDDoc = scanner.HysysPFD;

            // Builds the flowsheet tree first, so SearchFlowsheet below can find each subflowsheet
            // by name.
            m_flowsheet.ExtractHysysFlowsheet(hysysPFDDoc, "Main", "");
            bool bComponentsLoaded = false;
            // Index 0 of the loop handles the main flowsheet from the document root; index i>0
            // handles nodeList[i-1]. That is why the bound is <= Count: two subflowsheet names
            // give three passes.
            XmlNodeList nodeList = hysysPFDDoc.SelectNodes("//FlowSheet[not(restricted)]/name");
            for (int index = 0; index <= nodeList.Count; index++)
            {
                XmlNode node;
                string name;
                Flowsheet flowsheet;
                if (index == 0)
                {
                    node = hysysPFDDoc.DocumentElement;
                    name = "Main";
                    flowsheet = m_flowsheet;
                    flowsheet.FullHierarchalName = name;  
                }
                else
                {
                    node = nodeList[index - 1];
                    name = node.InnerText;
                    // A name with no matching Flowsheet yields null, and that pass is skipped
                    // entirely.
                    flowsheet = m_flowsheet.SearchFlowsheet(name);
                    if (flowsheet != null)
                        flowsheet.FullHierarchalName = name;
                    // The matched node is the name element, so its parent FlowSheet element is the
                    // one whose Block/Stream/DataTable children are parsed.
                    node = node.ParentNode;
                }
                if (flowsheet != null)
                {
                    flowsheet.m_scale = 0.03f;
                    flowsheet.ExtractModelTables(xmldoc);
                    XmlNodeList blockNodes = node.SelectNodes("Block | Stream | DataTable");
                    foreach (XmlNode blockNode in blockNodes)
                    {
                        ParseFSO(flowsheet, blockNode, hysysPFDDoc);
                    }
                    // The result is true when a sub-PFD already had components, or when any stream
                    // carried composition data, which enables the component filter after the loop.
                    if (hysysPFDDoc != null && LoadStreamRoute(flowsheet, hysysPFDDoc))
                        bComponentsLoaded = true;

                    flowsheet.ResizeHysysBlocks();
                    flowsheet.CalcSize();
                }
            }
            
            // Runs once on the main flowsheet after every flowsheet has contributed its streams.
            if (bComponentsLoaded)
                m_flowsheet.FilterMinorComponents();

            m_flowsheet.CalcResult(0);
            m_flowsheet.CalcResult1();
            m_flowsheet.CalcResult2(0);
            m_flowsheet.ConnectPorts();

            // The embedded resource stream is released only after all icons have been read from
            // it.
            file.Dispose();
        }

        /// <summary>
        /// Reloads unless a load already happened and the SVG-ness of the new type matches the last
        /// one. For example, a first load as "xaml" followed by "svg" rebuilds, while "xaml"
        /// followed by "wpf" returns early, since neither is svg. Unlike the two-argument overload,
        /// it does not call ConnectPorts at the end.
        /// </summary>
        public override void Open(string filename, System.Xml.XmlDocument xmldoc, string filetype)
        {
            string iconfile = string.Empty;
            if (bLoaded == true && filetp.Equals("svg", StringComparison.OrdinalIgnoreCase) 
                == filetype.Equals("svg", StringComparison.OrdinalIgnoreCase))  //not open again
                return;

            if (xmldoc.DocumentElement == null)
                _scanner.ExtractData(true, true);
            else
                _scanner.ExtractData(false, true);

            m_flowsheet = new Flowsheet();
            HscScanner scanner = _scanner as HscScanner;
            XmlDocument hysysPFDDoc = scanner.HysysPFD;

            m_flowsheet.ExtractHysysFlowsheet(hysysPFDDoc, "Main", "");
            bLoaded = true;            

            // Remembered before the icon file is chosen, so the next call compares against this
            // type even if loading later fails.
            filetp = filetype;
            if (filetype.Equals("svg", StringComparison.OrdinalIgnoreCase))
                iconfile = "MetadataSDK.Hysys-Svg.xml";
            else
                iconfile = "MetadataSDK.Hysys-Xaml.xml";

            Assembly currentAssembly = typeof(HscPfdReader).Assembly;

            System.IO.Stream file = currentAssembly.GetManifestResourceStream(iconfile);
            // Clears any previously loaded icon model before loading the chosen icon set.
            m_flowsheet.IconLib.ClearModel();
            m_flowsheet.IconLib.LoadStream(file);
            bool bComponentsLoaded = false;
            XmlNodeList nodeList = hysysPFDDoc.SelectNodes("//FlowSheet[not(restricted)]/name");
            for (int index = 0; index <= nodeList.Count; index++)
            {
                XmlNode node;
                string name;
                Flowsheet flowsheet;
                if(index == 0)
                {
                    node = hysysPFDDoc.DocumentElement;
                    name = "Main";
                    flowsheet = m_flowsheet;
                    if (flowsheet != null)
                        flowsheet.FullHierarchalName = name;
                }
                else{
                    node = nodeList[index - 1];
                    name = node.InnerText;
                    flowsheet = m_flowsheet.SearchFlowsheet(name);
                    if(flowsheet!= null) 
                        flowsheet.FullHierarchalName = name;
                    node = node.ParentNode;
                }
                if(flowsheet != null)
                {
                    flowsheet.m_scale = 0.03f;
                    flowsheet.ExtractModelTables(xmldoc);
                    XmlNodeList blockNodes = node.SelectNodes("Block | Stream | DataTable");
                    foreach(XmlNode blockNode in blockNodes)
                    {
                        ParseFSO(flowsheet, blockNode, hysysPFDDoc);
                    }
                    if (hysysPFDDoc != null && LoadStreamRoute(flowsheet, hysysPFDDoc))
                        bComponentsLoaded = true;

                    flowsheet.ResizeHysysBlocks();
                    flowsheet.CalcSize();
                }
            }
            if (bComponentsLoaded)
                m_flowsheet.FilterMinorComponents();

            m_flowsheet.CalcResult(0);
            m_flowsheet.CalcResult1();
            m_flowsheet.CalcResult2(0);

            file.Dispose();
        }

        /// <summary>
        /// Reads one Block, Stream or DataTable element and applies its size, position, label
        /// offset, icon, rotation and mirror to the matching model object. Data tables are
        /// positioned and return early. Other objects get extra data from the matching HysysPFD
        /// node, and their position is finally shifted by their icon centre.
        /// </summary>
        private void ParseFSO(Flowsheet flowsheet, XmlNode root, XmlDocument pfddoc)
        {
            string fsname = "";
            string icon = "";
            bool isstream = false;
            bool isTable = false;
            if(root.Name == "Stream")
                isstream = true;

            bool labelAdjusted = false;

            if (root.Name == "DataTable")
                isTable = true;

            float width = 0;
            float height = 0;
            float x = 0;
            float y = 0;
            float xn = 0;
            float yn = 0;
            float csw = 0;
            float csh = 0;
            foreach(XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    case "name":
                        fsname = GetNodeValue(node);
                        break;
                    case "Model":
                        if (GetNodeValue(node) == "ProcessDataTableObject")
                            isTable = true;
                        break;
                    case "Height":
                        // Width and Height here are divided by 75, not defaultscale; for example
                        // Width=150 gives 2. They are used only for data tables.
                        height = GetNodeFloatValue(node) / 75f;
                        break;
                    case "Width":
                        width = GetNodeFloatValue(node) / 75f;
                        break;
                    case "IsStream":
                        isstream = true;
                        break;
                    case "Icon":
                        icon = GetNodeValue(node);
                        break;
                    case "X":
                        x = GetNodeFloatValue(node) / defaultscale;
                        break;
                    case "Y":
                        y = GetNodeFloatValue(node) / defaultscale;
                        break;
                    case "LabelX":
                        xn = GetNodeFloatValue(node) / defaultscale;
                        break;
                    case "LabelY":
                        yn = GetNodeFloatValue(node) / defaultscale;
                        // Only a LabelY element marks the label as present, so LabelX alone stays
                        // an absolute value.
                        labelAdjusted = true;
                        break;

                }
            }

            // Converts the label to an offset from the object; for example x=10 and xn=12 give
            // xn=2.
            if (labelAdjusted)
            {
                xn -= x;
                yn -= y;
            }
            Block block;
            // Model objects are looked up by the tagged ID, but table lookup below uses the raw
            // name.
            string taggedid = flowsheet.HysysTaggedID(fsname);
            if (isstream)
                block = flowsheet.SearchBlock(taggedid, ObjectTypeEnum.Stream);
            else
            {
                if (isTable)
                {
                    CustomTable table = flowsheet.SearchModelTable(fsname);
                    block = table;
                    if (table == null)
                        return;

                    // Tables with no size get a default derived from row count; for example 11
                    // rows gives height 5 and width 8, and the table is placed at (x+8, y+5).
                    if (height == 0 && width == 0)
                    {
                        height = ((CustomTable)block).RowCount/2.2f;
                        width = 8;
                    }
                    ((CustomTable)block).SetScale(2);
                    block.SetIcon(flowsheet.IconLib);
                    block.SetPosition(x + width, y + height);

                    return;
                }
                 else
                    block = flowsheet.SearchBlock(taggedid, ObjectTypeEnum.Block);
            }
            if (block == null)
                return;
            block.m_IconName = icon;
            block.SetPosition(x, y);
            bool bSubflowsheet = false;
            // An object counts as a subflowsheet only when an unrestricted FlowSheet with that
            // name exists in the PFD.
            if (!string.IsNullOrEmpty(block.m_SubflowsheetName))
                bSubflowsheet = (pfddoc.SelectSingleNode("//FlowSheet[not(restricted) and name=" + XmlUtility.GetXPathString(block.m_SubflowsheetName)
                    + "]") != null);



            // These defaults survive only if hysnode is found; a missing node forces both to 0
            // below.
            float scalex = 1, scaley = -1;
            string nodetype = "Block";
            if (isstream)
                nodetype = "Stream";

            XmlNode hysnode = null;
            if (pfddoc != null)
            {
                try
                {
                    string fsvalue = XmlUtility.GetXPathString(flowsheet.Name);
                    string namevalue = XmlUtility.GetXPathString(fsname);
                    // The MAIN flowsheet's objects are direct children of HysysPFD; for others,
                    // the first FlowSheet with the given name anywhere under the root is searched.
                    // An XPath error leaves hysnode null.
                    if (flowsheet.Name == "MAIN")
                        hysnode = pfddoc.SelectSingleNode("/HysysPFD/" + nodetype + "[name=" + namevalue + "]");
                    else
                        hysnode = pfddoc.SelectSingleNode("/HysysPFD//FlowSheet[name=" + fsvalue + "]/" + nodetype + "[name=" + namevalue + "]");
                    if (hysnode != null && hysnode.Attributes["Icon"] != null)
                    {
                        icon = hysnode.Attributes["Icon"].Value;
                    }
                }
                catch (System.Xml.XPath.XPathException)
                { }
            }
            string modelName = block.m_ModelName;
            // Strips the suffix and prefix before icon lookup. Replace removes every occurrence,
            // so "DynamicValveObject" becomes "DynamicValve" and then "Valve".
            if (modelName.EndsWith("Object"))
                modelName = modelName.Replace("Object", "");
                    
            if (modelName.StartsWith("Dynamic"))
                modelName = modelName.Replace("Dynamic", "");
            // Template operations and names ending in FCCOp always get the subflowsheet icon
            // treatment, even without a matching FlowSheet element.
            if (modelName == "TemplateOp")
                bSubflowsheet = true;
            if (modelName.EndsWith("FCCOp"))
                bSubflowsheet = true;
            block.m_IconName = icon;
            XmlNode attrnode = null;
            bool bRotated = false;
            if (pfddoc != null && hysnode != null)
            {
                // Unlike the earlier Width/Height, csw and csh stay in raw PFD units and are
                // divided by defaultscale only where positions and sizes need model units.
                attrnode = hysnode.SelectSingleNode("Width");
                if(attrnode != null)
                    csw = float.Parse(attrnode.FirstChild.Value, CultureInfo.InvariantCulture.NumberFormat);
                attrnode = hysnode.SelectSingleNode("Height");
                if(attrnode != null)
                    csh = float.Parse(attrnode.FirstChild.Value, CultureInfo.InvariantCulture.NumberFormat);
                attrnode = hysnode.SelectSingleNode("Rotation");
                string rotated = string.Empty;
                if(attrnode != null) rotated = attrnode.FirstChild.Value;
                attrnode = hysnode.SelectSingleNode("Mirror");
                string mirror = string.Empty;
                if(attrnode != null) mirror = attrnode.FirstChild.Value;
                // 180-degree rotation keeps the width/height axes, so only 90 and 270 set
                // bRotated.
                if (rotated == "pfdRotate180")
                    block.m_RotateMirrorState.RotateState = pfsicon.Rotation.r180;
                else if (rotated == "pfdRotate90")
                {
                    block.m_RotateMirrorState.RotateState = pfsicon.Rotation.r90;
                    bRotated = true;
                }
                else if (rotated == "pfdRotate270")
                {
                    block.m_RotateMirrorState.RotateState = pfsicon.Rotation.r270;
                    bRotated = true;
                }
                if (mirror == "pfdMirrorX")
                    block.m_RotateMirrorState.MirrorState = pfsicon.Mirror.MirrorX;
                else if (mirror == "pfdMirrorY")
                    block.m_RotateMirrorState.MirrorState = pfsicon.Mirror.MirrorY;

                // For a 90/270 rotation the axes swap; for example csw=80 and csh=40 give
                // scalex=10 and scaley=20, while unrotated gives 20 and 10.
                if (bRotated)
                {
                    scalex = csh * 0.25f;
                    scaley = csw * 0.25f;
                }
                else
                {
                    scalex = csw * 0.25f;
                    scaley = csh * 0.25f;
                }
                block.SetHysysSize(csw / defaultscale, csh / defaultscale);
            }
            if (hysnode == null)
                scalex = scaley = 0;

            block.SetHysysIcon(m_flowsheet.IconLib, modelName, scalex, scaley, bSubflowsheet, bRotated);

            // Zero csw means no size was found, so the position stays the raw top-left corner and
            // no label position is set.
            if (csw != 0)
            {
                block.SetHysysScale(csw, csh);
                float cx, cy;
                block.GetCenter(out cx, out cy);
                // Shifts the anchor by the icon centre fraction; for example csw=80 and cx=0.5 add
                // 1 to x. The label offset is reduced by the same amount, so the label stays put
                // in absolute terms.
                x += csw / defaultscale * cx;
                y += csh / defaultscale * cy;
                block.SetPosition(x, y);
                xn -= csw / defaultscale * cx;
                yn -= csh / defaultscale * cy;
                block.SetLabelPosition(xn, yn);
            }
        }
        /// <summary>
        /// Returns null when the child element is missing, so callers comparing two missing values
        /// see them as equal.
        /// </summary>
        private string GetNodeValue(XmlNode root, string nodename)
        {
            XmlNode node = root.SelectSingleNode(nodename);
            return node != null ? node.InnerText : null;
        }        
        /// <summary>
        /// Builds an absolute XPath prefix ending in "/" that selects the flowsheet's element. It
        /// walks up through parents and stops before the top ancestor, whose Parent is null. For
        /// example, B under A under the root gives
        /// "/HysysPFD/FlowSheet[name=A-literal]/FlowSheet[name=B-literal]/", and MAIN gives
        /// "/HysysPFD/".
        /// </summary>
        private string GetXpath(Flowsheet flowsheet)
        {
            string xpath = string.Empty;
            if(flowsheet.Name == "MAIN")
                 xpath = "/HysysPFD/";
            else
            {
                StringBuilder sb = new StringBuilder(128);
                Flowsheet parent = flowsheet;
                do
                {
                    sb.Insert(0, "FlowSheet[name=" + XmlUtility.GetXPathString(parent.Name) + "]/");                    
                    parent = parent.Parent;
                } while (parent.Parent != null);
                xpath = "/HysysPFD/" + sb.ToString();
            }
            return xpath;
        }        

        // stream route
        private bool LoadStreamRoute(Flowsheet flowsheet, XmlDocument doc)
        {
            // Starts true only for a subflowsheet that already has components; in that case
            // compositions add no component names.
            bool bComponentsLoaded = true;
            XmlNode nodeR = null;
            if (flowsheet.Name == "MAIN")
                bComponentsLoaded = false;
            else if (flowsheet.Components.Count == 0) // load component list from sub-PFDs
                bComponentsLoaded = false;

            string xFlowSheetName = GetXpath(flowsheet);
            XmlNodeList nodeList = doc.SelectNodes(xFlowSheetName + "Stream");
            foreach (XmlNode node in nodeList)
            {
                // Stream elements are matched to model streams by tagged ID; streams with no model
                // counterpart are skipped.
                string name = node.SelectSingleNode("name").FirstChild.Value;
                string taggedid = flowsheet.HysysTaggedID (name);
                Stream stream = (Stream)flowsheet.SearchBlock(taggedid, ObjectTypeEnum.Stream);
                if(stream != null)
                {
                    string rotation = GetNodeValue(node, "rotation");
                    string labelpos1 = GetNodeValue(node, "labpos1");
                    string labelpos2 = GetNodeValue(node, "labpos2");
                    float lx, ly, x, y;
                    lx = ly = x = y = 0;
                    int nozzleConnection = 0;
                    XmlNodeList nozzleList = node.SelectNodes("Nozzle");
                    // Each nozzle contributes its own points, but lx and ly carry over across
                    // nozzles of the same stream, so routing continues from the last point added.
                    foreach (XmlNode nozzleNode in nozzleList)
                    {
                        bool reverse = false;
                        string type = nozzleNode.Attributes["type"].Value;
                        XmlNode otherNozzleNode = nozzleNode.SelectSingleNode("OtherNozzle");
                        if(otherNozzleNode != null)
                        {
                            string othernozzle = otherNozzleNode.Attributes["name"].Value;
                            if(type == "in")
                                stream.m_nozzlein = othernozzle;
                            else
                                stream.m_nozzleout = othernozzle;
                        }
                        XmlNodeList points = nozzleNode.SelectNodes("Point");
                        int pcount = points.Count;
                        if(pcount > 0)
                        {
                            XmlNode point;
                            // The end point of the nozzle's path is checked: the first point for
                            // "in" and the last for "out". If its coordinate text equals either
                            // label position, the points are read in reverse order. Rotation "1"
                            // compares Y text; any other rotation compares X text.
                            if(type == "in")
                                point = points[0];
                            else
                                point = points[pcount - 1];
                            string px = GetNodeValue (point, "X");
                            string py = GetNodeValue (point, "Y");
                            if (rotation == "1")
                            {
                                if (py == labelpos1 || py == labelpos2)
                                    reverse = true;
                            }
                            else
                            {
                                if (px == labelpos1 || px == labelpos2)
                                    reverse = true;
                            }

                            int i = reverse ? pcount - 1 : 0;
                            while (reverse ? i >= 0 : i < pcount)
                            {
                                XmlNode pointnode = points[i];
                                // Points whose X or Y fails to parse are skipped, but the index
                                // still advances.
                                if (float.TryParse(pointnode.SelectSingleNode("X").FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out x)
                                    && float.TryParse(pointnode.SelectSingleNode("Y").FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out y))
                                {
                                    x/=defaultscale;                                y/=defaultscale;
                                    // Keeps segments orthogonal. A point sharing x or y with the
                                    // previous one records that direction. A diagonal jump first
                                    // inserts an elbow: after a same-x step from (2,3), the next
                                    // point (5,7) adds (2,7) and then (5,7). The first point is
                                    // compared against the origin (0,0).
                                    if( Math.Abs(x - lx) < 0.01 ) // same x
                                    {
                                        nozzleConnection = 1; // nozzle is horizotal
                                    }                                
                                    else if( Math.Abs(y - ly) < 0.01 ) // same y
                                    {
                                        nozzleConnection = 2; // nozzle is vertical
                                    }
                                    else if(nozzleConnection == 1)
                                    {
                                        stream.AddPoint( lx, y );
                                    }
                                    else if(nozzleConnection == 2)
                                    {
                                        stream.AddPoint( x, ly );
                                    }
                                    stream.AddPoint(x, y);
                                    lx = x; ly = y;
                                }
                                if (reverse)
                                    i--;
                                else
                                    i++;
                            }
                        }
                    }
                    // After all points are added, each end is checked against its source and sink
                    // block.
                    stream.CheckEndConnectivity(stream.m_SourceBlock, true);
                    stream.CheckEndConnectivity(stream.m_SinkBlock, false);
                    float f = 0;
                    double dflow = 0;
                    XmlNodeList compositions = node.SelectNodes("Composition");
                    if(compositions != null && compositions.Count > 0)
                    {
                        flowsheet.m_masscomposition = true;
                        flowsheet.m_molecomposition = true;
                        // Arrays are sized to the composition count, and an entry stays 0 when its
                        // fraction is missing or unparsable.
                        stream.m_flowcomposition = new double[compositions.Count];
                        stream.m_flowcomposition_mass = new double[compositions.Count];

                        int ncount = -1;
                        foreach(XmlNode composition in compositions)
                        {
                            // The index is incremented before any continue, so later fractions
                            // stay aligned with their component position.
                            ncount++;
                             nodeR = composition.SelectSingleNode("component");
                            // Component names are collected only from the first stream with
                            // compositions, because bComponentsLoaded turns true after it.
                            if (!bComponentsLoaded && nodeR != null && nodeR.FirstChild != null)
                                flowsheet.Components.Add(nodeR.FirstChild.Value);
                            nodeR = composition.SelectSingleNode("molarfraction");
                            if( nodeR != null && nodeR.FirstChild != null)
                            {
                                // A molar fraction that fails to parse also skips reading the mass
                                // fraction of the same entry.
                                if (!float.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out f))
                                    continue;
                                stream.m_flowcomposition[ncount] = f;
                            }
                             nodeR = composition.SelectSingleNode("massfraction");
                            if (nodeR != null && nodeR.FirstChild != null)
                            {
                                if (!float.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out f))
                                    continue;
                                stream.m_flowcomposition_mass[ncount] = f;
                            }
                        }
                        bComponentsLoaded = true;
                    }
                     nodeR = node.SelectSingleNode("vaporfraction");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        string phase = nodeR.FirstChild.Value;
                        // The phase compares exact text: "1" is vapor and "0" is liquid, and
                        // anything else, such as "0.5" or "1.0", is mixed. The same element is
                        // read again below as a number.
                        if(phase == "1")
                            stream.m_phase = Stream.PHASE_VAPOR;
                        else if(phase == "0")
                            stream.m_phase = Stream.PHASE_LIQUID;
                        else
                            stream.m_phase = Stream.PHASE_MIXED;
                    }
                     nodeR = node.SelectSingleNode("massflow");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        if (double.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dflow))
                        {
                            // The mass flow is both passed to SetTotalFlow and stored as
                            // m_massflow.
                            stream.SetTotalFlow(dflow);
                            stream.m_massflow = dflow;
                        }
                    }
                     nodeR = node.SelectSingleNode("massflowUnit");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        stream.m_massflowunit = nodeR.FirstChild.Value;
                    }
                     nodeR = node.SelectSingleNode("temperature");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        if (double.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dflow))
                            stream.m_temperature = dflow;
                    }
                     nodeR = node.SelectSingleNode("temperatureUnit");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        stream.m_temperatureunit = nodeR.FirstChild.Value;
                    }

                     nodeR = node.SelectSingleNode("pressure");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        if (double.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dflow))
                            stream.m_pressure = dflow;
                    }
                     nodeR = node.SelectSingleNode("pressureUnit");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        stream.m_pressureunit = nodeR.FirstChild.Value;
                    }

                     nodeR = node.SelectSingleNode("moleflow");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        if (double.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dflow))
                            stream.m_moleflow = dflow;
                    }
                     nodeR = node.SelectSingleNode("moleflowUnit");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        stream.m_moleflowunit = nodeR.FirstChild.Value;
                    }

                     nodeR = node.SelectSingleNode("vaporfraction");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        if (double.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dflow))
                            stream.m_vaporfraction = dflow;
                    }
                     nodeR = node.SelectSingleNode("stdliqvolflow");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        if (double.TryParse(nodeR.FirstChild.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out dflow))
                            stream.m_standardvolumeflow = dflow;
                    }
                     nodeR = node.SelectSingleNode("stdliqvolflowUnit");
                    if (nodeR != null && nodeR.FirstChild != null)
                    {
                        stream.m_standardvolumeflowunit = nodeR.FirstChild.Value;
                    }

                }

            }

            /*# ++ properly read controlsignal here ++ # */
            XmlNodeList signalNodeList = doc.SelectNodes (xFlowSheetName+ "Block/ControlSignal");

            if( signalNodeList != null )
            {
                for(int signalCount=0; signalCount < signalNodeList.Count; signalCount++)
                {
                    if( signalNodeList[signalCount].ChildNodes.Count != 0 )
                    {
                        Stream stream = new Stream();
                        stream.HysysBlock = true;
                        stream.m_nStrClass = 3;
                        stream.ShowFlowRate = false;
                        stream.m_ID = "ControlSignal_" + signalCount;
                        flowsheet.AddObject(stream);

                        XmlNode otherNozzleNode = signalNodeList[signalCount].SelectSingleNode("OtherNozzle");
                        if( otherNozzleNode != null )
                        {
                            XmlNode nameNode = signalNodeList[signalCount].SelectSingleNode("name");

                            XmlNode nozzle  = signalNodeList[signalCount].SelectSingleNode("Nozzle");

                            XmlNode parentname = signalNodeList[signalCount].ParentNode.SelectSingleNode("name");
                            // The owning block is found by its raw name, while the other end is
                            // tried as a block first and then as a stream.
                            Block topblock = flowsheet.SearchBlock(parentname.InnerText, ObjectTypeEnum.Block);
                            Block otherend;
                            otherend = flowsheet.SearchBlock(otherNozzleNode.Attributes["block"].Value, ObjectTypeEnum.Block);
                            if(otherend == null)
                            {
                                otherend = flowsheet.SearchBlock(otherNozzleNode.Attributes["block"].Value, ObjectTypeEnum.Stream);
                            }
                            // An "in" nozzle means the signal flows into the owning block, so that
                            // block is the sink. An "out" nozzle makes it the source. Any other
                            // type leaves both ends unset.
                            if(nozzle.Attributes["type"].Value == "in")
                            {
                                stream.m_SinkBlock = topblock;
                                stream.m_nozzleout = nameNode.InnerText;
                                stream.m_SourceBlock = otherend;
                                stream.m_nozzlein = otherNozzleNode.Attributes["name"].Value;
                            }
                            else if( nozzle.Attributes["type"].Value == "out")
                            {
                                stream.m_SourceBlock = topblock;
                                stream.m_nozzlein = nameNode.InnerText;
                                stream.m_SinkBlock = otherend;
                                stream.m_nozzleout = otherNozzleNode.Attributes["name"].Value;
                            }
                        }

                        float fx = 0, fy = 0;
                        int nozzle_connection = 0;
                        XmlNodeList pointlist = signalNodeList[signalCount].SelectNodes("Point");
                        foreach(XmlNode pointnode in pointlist)
                        {
                            // Unlike stream points, these coordinates use float.Parse, so
                            // unparsable text throws. The same orthogonal elbow rule applies,
                            // starting from (0,0).
                            float fx1 = float.Parse(pointnode.SelectSingleNode("X").FirstChild.Value, CultureInfo.InvariantCulture.NumberFormat)/defaultscale;
                            float fy1 = float.Parse(pointnode.SelectSingleNode("Y").FirstChild.Value, CultureInfo.InvariantCulture.NumberFormat)/defaultscale;
                            if( Math.Abs(fx1 - fx) < 0.01)
                            {
                                nozzle_connection = 1; // nozzle is horizotal
                            }                                
                            else if( Math.Abs(fy1 - fy) < 0.01)
                            {
                                nozzle_connection = 2; // nozzle is vertical
                            }
                            else if(nozzle_connection == 1)
                            {
                                stream.AddPoint( fx, fy1 );
                            }
                            else if(nozzle_connection == 2)
                            {
                                stream.AddPoint( fx1, fy );
                            }
                            stream.AddPoint(fx1, fy1);
                            fx = fx1; fy = fy1;
                        }


                    }

                }
            }
            // The return value feeds Open's decision to filter minor components on the main
            // flowsheet.
            return bComponentsLoaded;
        }

        private string GetNodeValue (XmlNode node)
        {
            return node.InnerText;
        }
        /// <summary>
        /// Empty text gives 0; other text is parsed with the invariant culture, so "1.5" reads as
        /// 1.5.
        /// </summary>
        private float GetNodeFloatValue(XmlNode node)
        {
            string val = GetNodeValue(node);
            if (val == "")
                return 0;
            return float.Parse(val, CultureInfo.InvariantCulture.NumberFormat);
        }
    }
    /// <summary>
    /// Reader selected for a specific HYSYS variant; it adds no members and behaves exactly like
    /// HscPfdReader.
    /// </summary>
    public class HscV84PfdReader : HscPfdReader
    {
        public HscV84PfdReader(ACEScanner scanner) : base(scanner)
        {
        }
    }
}
