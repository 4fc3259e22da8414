/*
 * Builds an in-memory tree of process flow diagram sheets and writes it out as XAML, SVG, an XML
 * layout document or a GDI+ drawing. Each Flowsheet keeps its own drawable objects (blocks,
 * streams, custom tables) in m_objects and its child sheets in m_subflowsheets, while the
 * component list, composition flags and the flow maximum are read from the root through the Parent
 * chain. Objects come either from XML (ExtractBlocks, ExtractHysysFlowsheet, ExtractResults,
 * ExtractModelTables) or from a line-based text file (ScanBkp finds a section, then LoadBkp parses
 * it). ConnectPorts, Resize, CalcSize and the CalcResult passes then prepare layout and flow
 * statistics. CalcResult sets each sheet's extremes, CalcResult1 folds children into parents, and
 * CalcResult2 reads the root maximum, so they run in that order. The icon library and the
 * StringBuilder for the SVG hierarchy list are static and shared by every instance.
 */
using MetadataSDK;
using MetadataSDK.pfslib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace pfslib
{
    public class Flowsheet
    {
        /// <summary>
        /// Shared by every instance. The first constructor creates it and each later one hands the
        /// same object to its Pfsenv, so loading a file through IconLibrary changes icons for all
        /// sheets.
        /// </summary>
        private static pfsicon.PfsIcon m_iconlib = null;
        /// <summary>
        /// Path last passed to the IconLibrary setter, kept alongside the shared library that the
        /// file was loaded into.
        /// </summary>
        private static string m_iconlibFile = null;
        /// <summary>
        /// Static buffer for the nested ul/li sheet hierarchy that GenSvg and GenSvg0 build while
        /// they recurse. GenSvg writes it into the hierarchy panel, and both GenSvg and GenMainSvg
        /// empty it before returning.
        /// </summary>
        private static StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Bounding box, in SVG user units, that GenMainSvg fits the whole drawing into while
        /// keeping its aspect ratio.
        /// </summary>
        const float ThumbnailWidth = 164.0f;
        const float ThumbnailHeight = 106.0f;

        /// <summary>
        /// SVG header written once per document by GenMainSvg and GenSvg. It holds horizontal and
        /// vertical linear gradients, five radial gradients centered in the middle and at each
        /// edge, and a CSS block for text, block rectangles, stream label rectangles and stream
        /// paths, including a 20-wide invisible stroke class for stream path areas.
        /// </summary>
        const string SvgDefs = "<defs><linearGradient id=\"linearx\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"0%\"><stop offset=\"0%\" style=\"stop-color:black;stop-opacity:1\" /><stop offset=\"45%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"55%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"100%\" style=\"stop-color:black;stop-opacity:1\" /></linearGradient><linearGradient id=\"lineary\" x1=\"0%\" y1=\"0%\" x2=\"0%\" y2=\"100%\"><stop offset=\"0%\" style=\"stop-color:black;stop-opacity:1\" /><stop offset=\"45%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"55%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"100%\" style=\"stop-color:black;stop-opacity:1\" /></linearGradient><radialGradient id=\"radial\" cx=\"50%\" cy=\"50%\" r=\"50%\" fx=\"50%\" fy=\"50%\"><stop offset=\"0%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"100%\" style=\"stop-color:black;stop-opacity:1\" /></radialGradient><radialGradient id=\"topradial\" cx=\"50%\" cy=\"100%\" r=\"50%\" fx=\"50%\" fy=\"100%\"><stop offset=\"0%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"100%\" style=\"stop-color:black;stop-opacity:1\" /></radialGradient><radialGradient id=\"bottomradial\" cx=\"50%\" cy=\"0%\" r=\"50%\" fx=\"50%\" fy=\"0%\"><stop offset=\"0%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"100%\" style=\"stop-color:black;stop-opacity:1\" /></radialGradient><radialGradient id=\"leftradial\" cx=\"100%\" cy=\"50%\" r=\"50%\" fx=\"100%\" fy=\"50%\"><stop offset=\"0%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"100%\" style=\"stop-color:black;stop-opacity:1\" /></radialGradient><radialGradient id=\"rightradial\" cx=\"0%\" cy=\"50%\" r=\"50%\" fx=\"0%\" fy=\"50%\"><stop offset=\"0%\" style=\"stop-color:rgb(238,238,238);stop-opacity:1\" /><stop offset=\"100%\" style=\"stop-color:black;stop-opacity:1\" /></radialGradient></defs>\n<style type=\"text/css\">text{stroke:black;fill:black;font-weight: 100;font-size: 12px;}.blockRect{ stroke-width: 0; }.streamRect{fill: rgb(255,255,255);stroke-width: 1;stroke: rgb(0,0,0);}.streamRect.hide{ display: none; }.svgStreamPath{stroke-width:2;}.svgStreamPathArea{stroke-width:20;stroke-opacity:0;}</style>";

        /// <summary>
        /// Set by ExtractHysysFlowsheet. When it is true, SearchBlock and SearchModelTable stop
        /// treating a dot as a sheet separator, and the legends label energy streams "Energy",
        /// leave out the Work line and use a fixed kg/s unit.
        /// </summary>
        private bool m_bHysysFlowsheet = false;
        /// <summary>
        /// Both Resize overloads set this when the width is 300 or less. GenXaml then writes the
        /// small stream resource instead of the regular one.
        /// </summary>
        public bool m_bSmallSize = false;

        /// <summary>
        /// Maps component names to colors. Objects fill it through GenSvg, and through Genaspfd
        /// where it is passed by reference. Keys ignore case, so names that differ only in case
        /// share one entry. GenCompositionSvg turns the map into the key, and GenSvg clears it
        /// afterwards.
        /// </summary>
        private Dictionary<string, string> m_composition = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Zoom factor used only by the parameterless Resize, which lowers it to 0.11 when it is
        /// larger.
        /// </summary>
        public float m_scale = 0.01f; // Scale: 100%
        
        private string m_filename;
        private string m_name;

        // for Hysys case
        internal string FullHierarchalName = String.Empty;
        /// <summary>
        /// Raw display text. The DisplayName getter returns it with '-' and '.' turned into '_'. It
        /// stays null for sheets that did not get a display name, which is why Genaspfd and
        /// Genaspfd0 check it before they read DisplayName.
        /// </summary>
        private string m_displayname;
        
        /// <summary>
        /// Null only on the root. Ncomp, MaxStreamFlow, MoleComposition, MassComposition and
        /// Components climb this link, so those values live on the root sheet.
        /// </summary>
        private Flowsheet m_parent;
        /// <summary>
        /// Child sheets in insertion order. Every recursive pass (drawing, generation, results,
        /// sizing) visits them in this order.
        /// </summary>
        public ArrayList m_subflowsheets;
        /// <summary>
        /// Drawable content of this sheet only: Block, Stream and CustomTable objects, in the order
        /// they were added. The XAML, SVG and XML generators write them in this same order.
        /// </summary>
        private ArrayList m_objects;
        private ArrayList m_curObjects;
        internal Pfsenv m_Env;   // The last state of scaling and translation

        /// <summary>
        /// Set on the root by ExtractResults, ExtractInputStreamData and FilterMinorComponents.
        /// Other sheets read it through Ncomp, and composition arrays are allocated with this
        /// length.
        /// </summary>
        internal int m_Ncomp; // # of components

        /// <summary>
        /// Component names whose positions index every stream's composition arrays. ExtractResults
        /// fills it with CID values and ExtractInputStreamData with DBNAME1 values.
        /// </summary>
        public ArrayList m_components; // name list of components
        internal int m_Nsections; // # of sections
        /// <summary>
        /// Distinct section names gathered by CheckSections. ViewSection uses 1-based indexes into
        /// this list, and 0 means no section filter.
        /// </summary>
        private ArrayList m_sections;  // name list of sections
        /// <summary>
        /// Component being viewed. In CalcResult and CalcResult2, 0 means total flow and k means
        /// component k, read from m_flowrate index k - 1.
        /// </summary>
        private int m_curCompo;
        /// <summary>
        /// Largest and smallest positive stream flow, together with their streams. CalcResult sets
        /// them per sheet, CalcResult1 folds each child's values into its parent, and the legend
        /// writers read them.
        /// </summary>
        internal double m_maxStreamFlow;
        internal double m_minStreamFlow;
        internal Stream m_maxStream;
        internal Stream m_minStream;

        /// <summary>
        /// Set by ExtractResults or ExtractInputStreamData when at least one stream received
        /// mole-based composition. It decides whether the mole chart data and the Mole radio button
        /// are enabled.
        /// </summary>
        internal bool m_molecomposition;
        /// <summary>
        /// Mass-based counterpart of m_molecomposition. When both are set, the XAML side panel
        /// preselects Mass.
        /// </summary>
        internal bool m_masscomposition;
        /// <summary>
        /// Set when input streams disagree on FLOWBASE or on flow unit. CalcResult then returns at
        /// once, so no maximum or minimum stream is computed.
        /// </summary>
        internal bool m_mixedflowbase;

        private XmlDocument m_xmlDoc;
        // sequences of Flowsheet objects
        private int m_blockSequence;
        private int m_streamSequence;
        private int m_termSequence;
        private Pfsobj m_curObject;
        // Mode
        private bool m_bSwfMode;
        /// <summary>
        /// Stored by GenXaml. GenResultXaml also reads it and leaves out the zoomable canvas layer
        /// when a static image is being produced.
        /// </summary>
        private bool m_bPngGeneration;
        /// <summary>
        /// Full pixel width of the page, set by Resize. The XAML page, the DockPanel and the zoom
        /// and scroll ranges are sized from it.
        /// </summary>
        private int m_fullwidth;

        // full size
        public float m_width;
        /// <summary>
        /// Full drawing size copied from Pfsenv by the parameterless Resize. GenMainSvg and GenSvg
        /// size their output from m_width and m_height.
        /// </summary>
        public float m_height;

        /// <summary>
        /// Dark stroke color per (int)StreamPhase index, used by every legend writer.
        /// phaseLightColors gives the matching end color for the XAML gradient. Indexes come from
        /// StreamPhase values and from stream phase minus one, so both arrays must stay longer than
        /// the largest index used.
        /// </summary>
        private string[] phaseColors = new string[] {
            "#880000", "#000088", "#008800", "Orange", "Silver", "#000000", "#880088"};

        private string[] phaseLightColors = new string[] {
            "#FF8888", "#8888FF", "#88FF88", "Orange", "Silver", "#888888", "#FF88FF"};

        /// <summary>
        /// Creates an empty root sheet named MAIN with its own Pfsenv. The static icon library is
        /// created only when none exists yet, so every later sheet shares the same library.
        /// </summary>
        public Flowsheet()
        {
            m_bHysysFlowsheet = false;
            m_bSmallSize = false;

            m_name = "MAIN";

            // for Hysys Case - V2
            FullHierarchalName = m_name;
            
            m_subflowsheets = new ArrayList();
            m_objects = new ArrayList();
            m_curObjects = new ArrayList();  // Be careful that this list may change outside
            m_components = new ArrayList();
            m_sections = new ArrayList();
            // Pfsenv receives the owning sheet here. Clear later sets this reference to null.
            m_Env = new Pfsenv(this);
            // Hereafter we use the same m_iconlib,
            // because there is no good way to set iconlib after the instance creation...
            if(m_iconlib == null){
                m_iconlib = new pfsicon.PfsIcon();
            }
            m_Env.m_iconlib = m_iconlib;
        }

        public Pfsenv Env
        {
            get { return m_Env; }
        }

        /// <summary>
        /// Appends to this sheet only, with no duplicate check. The Extract and Load methods, by
        /// contrast, look an ID up with SearchBlock before adding.
        /// </summary>
        public void AddObject(Pfsobj obj)
        {
            m_objects.Add(obj);
        }

        /// <summary>
        /// Places sheet under a dotted path relative to this one, splitting only at the first dot
        /// each time. For "A.B.C", child A receives "B.C", then its child B receives "C", and the
        /// new sheet is named C with B as its parent. If a step along the path has no matching
        /// child, the sheet is attached nowhere.
        /// </summary>
        public void AddSheet(Flowsheet sheet, string name)
        {
            // First, find the first dot
            int i = name.IndexOf('.');
            // If not dot is found
            if (i == -1)
            {
                sheet.SetName(name, this);
                m_subflowsheets.Add(sheet);
            }
            else
            {
                string s1 = name.Substring(0, i);
                string s2 = name.Substring(i + 1);
                // loop subsheets
                foreach (Flowsheet fs in m_subflowsheets)
                {
                    if (fs.Name == s1)
                    {
                        fs.AddSheet(sheet, s2);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Attaches sheet directly under this one, with no path splitting. With displayname "T-100"
        /// and name "TPL1", the stored text is "T-100 (TPL1)", which DisplayName returns as "T_100
        /// (TPL1)".
        /// </summary>
        public void AddHysysSheet(Flowsheet sheet, string name, string displayname)
        {
            sheet.SetName(name, this);
            if (displayname != null)
            {
                sheet.DisplayName = displayname + " (" + name + ")";
            }
            m_subflowsheets.Add(sheet);
        }

        /// <summary>
        /// The only place where a sheet receives its name and parent. AddSheet and AddHysysSheet
        /// call it before adding the child.
        /// </summary>
        public void SetName(string name, Flowsheet parent)
        {
            m_name = name;
            m_parent = parent;
        }
        /// <summary>
        /// The getter dereferences the raw field, so callers read it only after checking
        /// m_displayname for null.
        /// </summary>
        public string DisplayName
        {
            // replace '-' and '.' with '_'
            get { return m_displayname.Replace('-', '_').Replace('.', '_'); }
            set { m_displayname = value; }
        }
        /// <summary>
        /// GenXaml in stand-alone mode and Genaspfd both call Replace on this value, so it must be
        /// set before either of them runs.
        /// </summary>
        public string Filename
        {
            get { return m_filename; }
            set { m_filename = value; }
        }
        public string Name
        {
            get { return m_name; }
        }
        public Flowsheet Parent
        {
            get { return m_parent; }
        }

        /// <summary>
        /// Produces a name usable as a XAML element name and as an SVG id. Built fresh from m_name
        /// on every read.
        /// </summary>
        public string NormalizedName
        {
            get
            {
                // Recover Hystag to Pagename - "CCD101 @,." => "CCD101_____"
                Regex reg = new Regex(@"[+ -.~/@]");
                // Scripting requires visual element name beginning from a letter
                //  - digit name should be prefixed with "_".
                //  - Others should be mapped to "_" with regex above.
               
                if (!String.IsNullOrEmpty(m_name) && Char.IsDigit(m_name[0]))
                {
                    // A name that starts with a digit gets a leading underscore, so the result
                    // starts with '_' or a non-digit. For example, "101-A.B" becomes "_101_A_B".
                    return "_" + reg.Replace(m_name, "_"); //name is digit - prepend "_"
                }
                else
                {
                    // Inside the character class, ' -.' is a range from space to '.'. So every
                    // character from space through '.' is replaced, including ',', '#' and
                    // parentheses, along with '~', '/' and '@'.
                    return reg.Replace(m_name, "_"); //replaces invalid characters with "_"
                }
            }
        }

        /// <summary>
        /// Loads the file into the static library, so the change also reaches every other Flowsheet
        /// instance.
        /// </summary>
        public string IconLibrary
        {
            set
            {
                m_iconlibFile = value;
                m_iconlib.LoadFile(value);
            }
        }
        /// <summary>
        /// The setter replaces the static reference used by later constructors. Existing Pfsenv
        /// objects keep the library they were given when they were built.
        /// </summary>
        public pfsicon.PfsIcon IconLib
        {
            get { return m_iconlib; }
            set { m_iconlib = value; }
        }

        /// <summary>
        /// Looks only at this sheet's own objects. A sheet whose content lives entirely in
        /// sub-sheets reports empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return m_objects.Count == 0; }
        }

        /// <summary>
        /// Recursively empties this sheet and its children, then drops them. It sets the static
        /// icon library to null, so the next constructor creates a fresh one. It also drops m_Env,
        /// after which any method here that uses m_Env fails on this instance.
        /// </summary>
        public void Clear()
        {
            m_objects.Clear();
            m_components.Clear();
            foreach (Flowsheet fs in m_subflowsheets)
            {
                fs.Clear();
            }
            m_subflowsheets.Clear();
            // Bye Bye Big objects
            m_iconlib = null;
            m_Env = null;
        }

        /// <summary>
        /// Sub-sheets never use their own m_Ncomp here, because the call climbs to the root and
        /// returns the root's count. The four properties below follow the same rule.
        /// </summary>
        public int Ncomp
        {
            get
            {
                if (m_parent != null)
                {
                    return m_parent.Ncomp;
                }
                else
                {
                    return m_Ncomp;
                }
            }
        }
        /// <summary>
        /// Climbs to the root, where CalcResult1 leaves the largest stream flow of the whole tree.
        /// CalcResult2 on every sheet scales stream speeds by this value.
        /// </summary>
        public double MaxStreamFlow
        {
            get
            {
                if (m_parent != null)
                {
                    return m_parent.MaxStreamFlow;
                }
                else
                {
                    return m_maxStreamFlow;
                }
            }
        }
        public bool MoleComposition
        {
            get
            {
                if (m_parent != null)
                {
                    return m_parent.MoleComposition;
                }
                else
                {
                    return m_molecomposition;
                }
            }
        }
        public bool MassComposition
        {
            get
            {
                if (m_parent != null)
                {
                    return m_parent.MassComposition;
                }
                else
                {
                    return m_masscomposition;
                }
            }
        }

        /// <summary>
        /// Returns the root's list object itself, so every sheet indexes compositions by the same
        /// component order.
        /// </summary>
        public ArrayList Components
        {
            get
            {
                if (m_parent != null)
                {
                    return m_parent.Components;
                }
                else
                {
                    return m_components;
                }
            }
        }

        /// <summary>
        /// Counts this sheet plus all descendants. A root with children A and B, where A has one
        /// child, gives 1 + (1 + 1) + 1 = 4.
        /// </summary>
        public int Nsubflowsheets
        {
            get
            {
                int n = 1;
                foreach (Flowsheet subflowsheet in m_subflowsheets)
                {
                    n+= subflowsheet.Nsubflowsheets;
                }
                return n;
            }
        }

        //Block : Extract all the blocks form XPE
        public void ExtractBlocks(XmlDocument xmldoc, string flowsheetname)
        {
            // Adds a Block for each BLOCK element and a Stream for each stream it names. An empty
            // flowsheetname reads the BLOCK children of the first FLOWSHEET element's direct
            // children. Otherwise the method finds the named element under /Root/FLOWSHEET and
            // collects every BLOCK below that element's parent.
            XmlNodeList nlist;
            if (string.IsNullOrEmpty(flowsheetname))
            {
                // The [1] picks only the first FLOWSHEET element, and BLOCK elements must be its
                // grandchildren.
                nlist = xmldoc.SelectNodes("/Root/FLOWSHEET[1]/*/BLOCK");
            }
            else
            {
                string xPath = "/Root/FLOWSHEET/" + flowsheetname;
                // Names that cannot be element names are stored as ESCAPE elements that carry the
                // real name in a Name attribute. GetXPathString produces the quoted XPath literal
                // for comparing against it.
                if (Metadata_SDK.BkpParser.InvalidName(flowsheetname))
                {
                    xPath = string.Format("/Root/FLOWSHEET/ESCAPE[@Name={0}]", XmlUtility.GetXPathString(flowsheetname));
                }
                // Going up to the parent of the matched element widens the search to every BLOCK
                // descendant of that parent, not only those under the matched element.
                nlist = xmldoc.SelectSingleNode(xPath).ParentNode.SelectNodes(".//BLOCK");
            }
            if (nlist != null)
            {
                foreach (XmlNode nd in nlist)
                {
                    Block newBlock = null;
                    // Child order matters. BLKID creates the block, and BLKTYPE, IN and OUT apply
                    // to the most recent block, so any of them that comes before the first BLKID
                    // is ignored.
                    foreach (XmlNode n in nd.ChildNodes)
                    {
                        if( n.Name == "BLKID" )
                        {
                            // Each BLKID starts a new Block that is added right away, before its
                            // type and streams are known.
                            newBlock = new Block();
                            newBlock.m_ID = n.InnerText;
                            m_objects.Add(newBlock);
                        }
                        else if (n.Name == "BLKTYPE")
                        {
                            if (newBlock != null)
                            {
                                newBlock.m_ModelName = n.InnerText;
                            }
                        }
                        else if( n.Name == "IN" )
                        {
                            if (newBlock != null)
                            {
                                // Only tokens 0, 2, 4 and so on are taken as stream IDs, so "S1 X
                                // S2 Y" yields S1 and S2. Each ID is looked up first, so a stream
                                // named by two blocks becomes one shared object.
                                string[] stNames = n.InnerText.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < stNames.Length; i += 2)
                                {
                                    Stream newStream = (Stream)SearchBlock(stNames[i], ObjectTypeEnum.Stream);
                                    if (newStream == null)
                                    {
                                        newStream = new Stream();
                                        newStream.m_ID = stNames[i];
                                        m_objects.Add(newStream);
                                    }
                                    newBlock.m_inletstreams.Add(newStream);
                                }
                            }
                        }
                        else if (n.Name == "OUT")
                        {
                            if (newBlock != null)
                            {
                                string[] stNames = n.InnerText.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < stNames.Length; i += 2)
                                {
                                    Stream newStream = (Stream)SearchBlock(stNames[i], ObjectTypeEnum.Stream);
                                    if (newStream == null)
                                    {
                                        newStream = new Stream();
                                        newStream.m_ID = stNames[i];
                                        m_objects.Add(newStream);
                                    }
                                    newBlock.m_outletstreams.Add(newStream);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds this sheet from the PFD XML, then recurses into nested sheets. Each child element
        /// becomes one object: its name child gives the tag and its Model child decides the type,
        /// so name must come before Model for the ID to be set. Tags in sheets other than Main get
        /// tagpostfix appended, matching the form HysysTaggedID builds.
        /// </summary>
        public void ExtractHysysFlowsheet(XmlDocument pfddoc, string flowsheetname, string tagpostfix)
        {
            m_bHysysFlowsheet = true;

            //cater for main flowsheet
            if (m_name == "MAIN")
            {
                this.m_displayname = "Case (Main)";
            }

            XmlNodeList nlist;
            // "Main" reads every child of the document element. Any other name reads the children
            // of the FlowSheet element whose name child equals it.
            if (flowsheetname == "Main")
            {
                nlist = pfddoc.DocumentElement.ChildNodes;
            }
            else
            {
                nlist = pfddoc.SelectSingleNode("//FlowSheet[name=" + XmlUtility.GetXPathString(flowsheetname) + "]").ChildNodes;
            }
            if (nlist != null)
            {
                foreach (XmlNode nd in nlist)
                {
                    Block newBlock = null;
                    string tagName = "";
                    foreach (XmlNode n in nd.ChildNodes)
                    {
                        if (n.Name == "name")
                        {
                            tagName = n.InnerText;
                            // Only IDs in nested sheets carry the postfix, and Main keeps raw
                            // names. For example, "P-1" in sheet FS1 becomes "P-1 @FS1".
                            if (flowsheetname != "Main")
                            {
                                tagName += tagpostfix;
                            }
                        }
                        else if (n.Name == "Model")
                        {
                            string modelName = n.InnerText;
                            // A model ending in StreamObject becomes a Stream. EnergyStreamObject
                            // is additionally marked as an energy stream with no flow-rate
                            // display.
                            if (modelName.EndsWith("StreamObject"))
                            {
                                // assigning parameters to the newly created instance
                                newBlock = new Stream();
                                // HysysBlock is set on every object created on this path, streams
                                // included.
                                newBlock.HysysBlock = true;
                                newBlock.m_ModelName = modelName;

                                if (modelName == "EnergyStreamObject")
                                {
                                    Stream strm = newBlock as Stream;
                                    strm.m_nStrClass = Stream.CLASS_ENERGY;
                                    strm.ShowFlowRate = false;
                                }                              
                            }
                            else
                            {
                                // Ignore data tables
                                if (modelName == "ProcessDataTableObject")
                                {
                                    // This continue only moves on to the next child element. No
                                    // object is created for the data table, and newBlock keeps its
                                    // earlier value, which is null unless a Model came first.
                                    continue;
                                }

                                newBlock = new Block();
                                newBlock.HysysBlock = true;

                                newBlock.m_ModelName = modelName;
                            }

                            // Streams and blocks are both added under the tag read earlier from
                            // the name element. If a Model comes before any name, the ID is left
                            // empty.
                            newBlock.m_ID = tagName;
                            m_objects.Add(newBlock);
                        }
                        else if (n.Name == "FlowSheetName")
                        {
                            if (newBlock != null)
                            {
                                // Marks a block that holds a nested sheet. The nested Flowsheet
                                // objects themselves are created further down from the same
                                // FlowSheetName elements.
                                newBlock.m_SubflowsheetName = n.InnerText;
                            }
                        }
                    }
                }
            }
            // Add Connectivities between blocks
            foreach (Pfsobj o in m_objects)
            {
                // Connections are added only after every object of this sheet exists, because
                // ExtractConnectivity2 resolves stream names with SearchBlock.
                if (o.m_class == ObjectTypeEnum.Block)
                {
                    Block block = o as Block;
                    ExtractConnectivity2(pfddoc, block, tagpostfix);
                }
            }
            // Read Attached FlowSheets
            {
                string baseStr;
                if (flowsheetname == "Main")
                {
                    baseStr = "/HysysPFD";
                }
                else
                {
                    baseStr = "//FlowSheet[name=" + XmlUtility.GetXPathString(flowsheetname) + "]";
                }
                // Every block under this sheet's element that has a FlowSheetName child gets a new
                // child Flowsheet. The exception is a name that matches a later sibling FlowSheet
                // element carrying a restricted child; such sheets are left out.
                nlist = pfddoc.SelectNodes(baseStr + "/Block/FlowSheetName");
                if (nlist != null)
                {
                    foreach (XmlNode nd in nlist)
                    {
                        // Add New Flowsheet
                        Flowsheet newFlowsheet = new Flowsheet();
                        
                        string useFSName = nd.InnerText;

                        XmlNode pNode = nd.ParentNode;
                        if (pNode.SelectSingleNode("following-sibling::FlowSheet[restricted]/name[text() =" + XmlUtility.GetXPathString(useFSName) + "]") == null)
                        {
                            //use the name of parent flowsheet block as displayname to be appended with unknown flowsheet name
                            string parentNodeName = pNode.SelectSingleNode("name").InnerText;
                            // The owning block's name becomes the display text. Postfixes
                            // accumulate on recursion: sheet FS2 inside FS1 gets " @FS2 @FS1", so
                            // tag "V-1" there becomes "V-1 @FS2 @FS1". That is the same string
                            // HysysTaggedID("V-1") returns when called on FS2.
                            AddHysysSheet(newFlowsheet, useFSName, parentNodeName);

                            //HYSYS case, all the flowsheets (including main and subflowsheets)
                            //  post-fix flowsheet name with tag number and 
                            //  need to keep using the fixed identifier as the lookup key for each recursion
                            newFlowsheet.ExtractHysysFlowsheet(pfddoc, useFSName, " @" + useFSName + tagpostfix);
                        }
                    }
                }
            }
        }
        
        /*
         * This method will extract the complete list of connectivties from the PFD xml and add it to the respective blocks
        */
        private void ExtractConnectivity(XmlDocument xmldoc, Block block)
        {
            // Links block to its streams. It looks the block up under
            // /CaseDefinition/FlowSheetObjects by TaggedName and classifies each stream reference
            // by the name of the element holding it. DistillationObject keeps its references under
            // ConnectionInfo. Other objects use parameter children whose Type contains
            // StreamObject, or any nested Stream element.
            XmlNode xblock = xmldoc.SelectSingleNode("/CaseDefinition/FlowSheetObjects/*[TaggedName=" + XmlUtility.GetXPathString(block.m_ID) + "]");
            if (xblock != null)
            {
                string xpath = xblock.Name;
                XmlNodeList nlist = null;
                if (xpath == "DistillationObject")
                {
                   nlist = xblock.SelectNodes(xpath + "Params/ConnectionInfo/*/*/ExternalStream/TaggedName");
                }
                else
                {
                   nlist = xblock.SelectNodes(xpath + "Params/*[contains(Type,'StreamObject')]/TaggedName | " + xpath + "Params//Stream/TaggedName");
                }

                if (nlist != null)
                {
                    foreach (XmlNode tag in nlist)
                    {
                        string streamname = tag.InnerText;
                        Stream s = (Stream)SearchBlock(streamname, ObjectTypeEnum.Stream);
                        if (s != null)
                        {
                            // When the tag sits inside a Stream or ExternalStream wrapper, the
                            // wrapper's parent name carries the role. Names containing Inlet,
                            // Input or Feed make an inlet. Names containing Outlet, Output or
                            // Product, or ending in Prod, make an outlet. Any other name leaves
                            // the stream unlinked.
                            string taginfo = tag.ParentNode.Name;
                            if (taginfo == "Stream" || taginfo == "ExternalStream")
                            {
                                taginfo = tag.ParentNode.ParentNode.Name;
                            }
                            if ((taginfo.Contains("Inlet")) || (taginfo.Contains("Input")) || (taginfo.Contains("Feed")))
                            {
                                block.m_inletstreams.Add(s);
                                s.m_SinkBlock = block;
                            }
                            else if ((taginfo.Contains("Outlet")) || (taginfo.Contains("Output")) || (taginfo.Contains("Product")) || (taginfo.EndsWith("Prod")))
                            {
                                block.m_outletstreams.Add(s);
                                s.m_SourceBlock = block;
                            }
                        }
                    }
                }
            }
        }

        /*
         * This method will extract the complete list of connectivties from the PFD xml and add it to the respective blocks.
         */
        private void ExtractConnectivity2(XmlDocument pfddoc, Block block, string tagpostfix)
        {
            // Links block to its streams in the PFD XML. It finds each Nozzle under a Stream of
            // this sheet whose OtherNozzle owner is the block's raw tag, then reads the stream
            // name from the Nozzle's parent.
            string baseStr;
            string tagName = block.m_ID;
            if (m_name == "MAIN")
            {
                baseStr = "/HysysPFD";
            }
            else
            {
                baseStr = "//FlowSheet[name=" + XmlUtility.GetXPathString(m_name) + "]";
                // if tagName contain tagPostFix, strip that and use raw data
                if (tagName.Contains(tagpostfix))
                {
                    // Removing the postfix gives the name as written in the PFD XML. For example,
                    // "P-1 @FS1" with postfix " @FS1" becomes "P-1".
                    tagName = tagName.Replace(tagpostfix, "");
                }
            }



            XmlNodeList nlist = null;
            try
            {
                string blockName = XmlUtility.GetXPathString(tagName);
                // The trailing '..' selects the Nozzle that holds the matching OtherNozzle. Each
                // tag below is therefore a Nozzle, and its parent is the Stream.
                string xpath = baseStr + "/Stream/Nozzle/OtherNozzle[@owner=" + blockName + "]/..";
                nlist = pfddoc.SelectNodes(xpath);
            }
            catch (XPathException)
            {
                // For Name Mangle (`[`] `.`)
            }
            // If the expression could not be evaluated, nlist stays null and the block gets no
            // connections.
            if (nlist != null)
            {
                foreach (XmlNode tag in nlist)
                {
                    string streamname = tag.ParentNode.SelectSingleNode("name").InnerText;
                    // Stream objects carry the postfixed tag, so the postfix is added back to the
                    // raw XML name before the lookup.
                    Stream s = (Stream)SearchBlock(streamname + tagpostfix, ObjectTypeEnum.Stream);
                    if (s != null)
                    {
                        // A nozzle of type "in" makes the stream an outlet of this block, with the
                        // block as its source. Any other type makes it an inlet, with the block as
                        // its sink.
                        string taginfo = tag.Attributes["type"].Value;
                        if (taginfo == "in")
                        {
                            block.m_outletstreams.Add(s);
                            s.m_SourceBlock = block;
                        }
                        else
                        {
                            block.m_inletstreams.Add(s);
                            s.m_SinkBlock = block;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resizes each block of this sheet only. Sub-sheets are not visited.
        /// </summary>
        public void ResizeHysysBlocks()
        {
            if (m_objects == null)
            {
                return;
            }
            foreach( Pfsobj obj in m_objects )
            {
                if( obj.m_class == ObjectTypeEnum.Block )
                {
                    Block block = (Block) obj;
                    block.Resize();
                }
            }
        }

        public string HysysTaggedID(string ID)
        {
            if (this.m_parent == null)
            {
                return ID;
            }
            return m_parent.HysysTaggedID(ID + " @" + m_name);
        }

        /// <summary>
        /// Keeps every component: m_Ncomp becomes the full component count and nothing is removed.
        /// </summary>
        public void FilterMinorComponents()
        {
            m_Ncomp = m_components.Count;
        }
        /// <summary>
        /// Returns true when some stream in this sheet or any descendant has a fraction above
        /// threshold for component ith. Mass fractions are tested when this sheet's
        /// m_masscomposition is set; if that test fails, mole fractions are tested when
        /// m_molecomposition is set. An index past the end of an array counts as not major.
        /// </summary>
        private bool MajorComponent(int ith, double threshold)
        {
            if (m_objects == null)
            {
                return false;
            }
            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == ObjectTypeEnum.Stream)
                {
                    Stream st = (Stream) obj;
                    if (m_masscomposition && st.m_flowcomposition_mass != null &&
                        ith < st.m_flowcomposition_mass.Length && st.m_flowcomposition_mass[ith] > threshold)
                    {
                        return true;
                    }
                    else if( m_molecomposition && st.m_flowcomposition != null &&
                        ith < st.m_flowcomposition.Length && st.m_flowcomposition[ith] > threshold)
                    {
                        return true;
                    }
                }
            }
            if (m_subflowsheets != null)
            {
                foreach (Flowsheet fs in m_subflowsheets)
                {
                    if (fs.MajorComponent(ith, threshold))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // This function returns 0.0 when str is "*".
        private double StringToDouble(string str)
        {
            double val = 0.0;
            if (str == "*")
            {
                return val;
            }
            // Any text that TryParse rejects also leaves val at 0.0, so bad numbers read as zero
            // instead of throwing. With the invariant culture '.' is the decimal point, so "1.5E3"
            // gives 1500.
            double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out val);
            return val;
        }

        /// <summary>
        /// Adds a CustomTable for every Table element at any depth below MODELTABLES whose
        /// Flowsheet attribute equals FullHierarchalName, ignoring case. The root's name is "MAIN",
        /// so Flowsheet="main" matches it. A Table without the attribute matches only an empty
        /// FullHierarchalName.
        /// </summary>
        public void ExtractModelTables(XmlDocument xmldoc)
        {
            XmlNodeList mtables = xmldoc.GetElementsByTagName("MODELTABLES");
            if (mtables == null)
            {
                return;
            }

            //Loop through an iterator for each <MODELTABLES> element
            foreach (XmlElement mtablenode in mtables)
            {
                XmlNodeList elsTable = mtablenode.GetElementsByTagName("Table");
                if (elsTable == null)
                {
                    continue;
                }

                foreach (XmlElement elTable in elsTable)
                {
                    XmlAttribute elTableFlowsheetAttr = elTable.Attributes["Flowsheet"];
                    string flowsheetName = elTableFlowsheetAttr != null ? elTableFlowsheetAttr.Value : String.Empty;

                    //Compare the flowsheetName with this.FullHierarchalName
                    if (String.Compare(this.FullHierarchalName, flowsheetName, true) == 0)
                    {
                        XmlAttribute hasValueAttr = elTable.Attributes["HasValues"];
                        // HasValues is true only when the attribute is exactly "True". Values such
                        // as "true" or "1" give false.
                        bool hasValue = hasValueAttr != null && hasValueAttr.Value != null && hasValueAttr.Value.ToString() == "True";
                        XmlAttribute nameAttr = elTable.Attributes["Name"];
                        string name = nameAttr != null ? nameAttr.Value : String.Empty;

                        CustomTable customTable = new CustomTable();
                        customTable.m_ID = name;
                        customTable.HasValues = hasValue;

                        XmlNodeList elsRow = elTable.GetElementsByTagName("Row");
                        if (elsRow != null)
                        {
                            foreach (XmlElement elRow in elsRow)
                            {
                                CustomTable.Variable variable = new CustomTable.Variable();
                                // Every variable gets all three keys, with missing attributes
                                // stored as empty strings, so readers can index Value, Unit and
                                // Object without checking. IsInput defaults to the string "false".
                                Dictionary<String, String> properties = new Dictionary<String, String>();
                                properties.Add("Value", "");
                                properties.Add("Unit", "");
                                properties.Add("Object", "");

                                variable.Name = (elRow.Attributes["Name"]) != null ? elRow.Attributes["Name"].Value : String.Empty;
                                variable.CXSPath = (elRow.Attributes["Path"]) != null ? elRow.Attributes["Path"].Value : String.Empty;
                                properties["Value"] = (elRow.Attributes["Value"]) != null ? elRow.Attributes["Value"].Value : String.Empty;
                                properties["Unit"] = (elRow.Attributes["Unit"]) != null ? elRow.Attributes["Unit"].Value : String.Empty;
                                properties["Object"] = (elRow.Attributes["Object"]) != null ? elRow.Attributes["Object"].Value : String.Empty;
                                variable.IsInput = (elRow.Attributes["IsInput"]) != null ? elRow.Attributes["IsInput"].Value : "false";
                                variable.Properties = properties;

                                //add element variable to the collection.
                                customTable.AddVariable(variable);
                            }
                            // Tables are added whether or not they have rows, since
                            // GetElementsByTagName always returns a list, possibly empty.
                            if (!this.m_objects.Contains(customTable))
                            {
                                this.m_objects.Add(customTable);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies simulation results onto streams that already exist. The component count is first
        /// taken from the ANAME elements. When the file holds no STR_MAIN result entries, input
        /// data is read instead. Otherwise component IDs come from CID, and each result stream gets
        /// its phase, conditions, flows and composition.
        /// </summary>
        public void ExtractResults(XmlDocument xmldoc)
        {
            m_Ncomp = xmldoc.SelectNodes("/Root/COMPONENTS/MAIN/COMPONENTS/Element/ANAME").Count;
            // Result entries keyed by stream name. An empty list switches to input data, and a
            // non-empty one is processed below.
            XmlNodeList nlist = xmldoc.SelectNodes("/Root/Results/STREAM/STR_MAIN");
            if (nlist != null && nlist.Count == 0)
            {
                this.ExtractInputStreamData(xmldoc);
            }
            if (nlist != null && nlist.Count > 0)
            {
                // Extract Component Names
                XmlNodeList cidList = xmldoc.DocumentElement.SelectNodes("/Root/COMPONENTS/MAIN/COMPONENTS/Element/CID");
                if (cidList != null)
                {
                    foreach (XmlNode nd in cidList)
                    {
                        m_components.Add(nd.InnerText);
                    }
                    m_Ncomp = m_components.Count;
                }
                // Extract Stream IDs and Pressure and Phase
                foreach (XmlNode nd in nlist)
                {
                    // Streams must already exist, for example from block extraction. Result
                    // entries with unknown names are ignored.
                    string tagName = nd.Attributes["Name"].Value;
                    Stream s = (Stream)SearchBlock(tagName, ObjectTypeEnum.Stream);
                    if (s != null)
                    {
                        // Allocating m_flowrate marks the stream as having results, because
                        // CalcResult and CalcResult2 skip streams whose m_flowrate is null. The
                        // array has a single element; the total flow is kept in m_totalFlow.
                        s.m_flowrate = new double[1];
                        // Stream Conditions
                        {
                            XmlNode COMPTYPE = nd.SelectSingleNode("value[@Name='COMPTYPE']/@Value");
                            XmlNode MASSFLMX = nd.SelectSingleNode("value[@Name='MASSFLMX' and @Substream='MIXED']/@Value");
                            XmlNode MASSFLMXunit = nd.SelectSingleNode("value[@Name='MASSFLMX' and @Substream='MIXED']/@Unit");

                            XmlNode TEMP = nd.SelectSingleNode("value[@Name='TEMP' and @Substream='MIXED']/@Value");
                            XmlNode TEMPunit = nd.SelectSingleNode("value[@Name='TEMP' and @Substream='MIXED']/@Unit");
                            XmlNode PRES = nd.SelectSingleNode("value[@Name='PRES' and @Substream='MIXED']/@Value");
                            XmlNode PRESunit = nd.SelectSingleNode("value[@Name='PRES' and @Substream='MIXED']/@Unit");
                            XmlNode MOLEFLMX = nd.SelectSingleNode("value[@Name='MOLEFLMX' and @Substream='MIXED']/@Value");
                            XmlNode MOLEFLMXunit = nd.SelectSingleNode("value[@Name='MOLEFLMX' and @Substream='MIXED']/@Unit");
                            XmlNode VOLFLMX = nd.SelectSingleNode("value[@Name='VOLFLMX' and @Substream='MIXED']/@Value");
                            XmlNode VOLFLMXunit = nd.SelectSingleNode("value[@Name='VOLFLMX' and @Substream='MIXED']/@Unit");
                            XmlNode VFRAC = nd.SelectSingleNode("value[@Name='VFRAC' and @Substream='MIXED']/@Value");

                            // Only VAPOR, LIQUID and MIXED set the phase. Any other or missing
                            // COMPTYPE value leaves m_phase unchanged.
                            string stprop = COMPTYPE != null ? COMPTYPE.InnerText : "";
                            if (stprop == "VAPOR")
                            {
                                s.m_phase = Stream.PHASE_VAPOR;
                            }
                            else if (stprop == "LIQUID")
                            {
                                s.m_phase = Stream.PHASE_LIQUID;
                            }
                            else if (stprop == "MIXED")
                            {
                                s.m_phase = Stream.PHASE_MIXED;
                            }
                            // MASSFLMX feeds both m_totalFlow and m_massflow, and its unit becomes
                            // flowunit. The flow legend and the animation speeds are therefore
                            // based on mass flow.
                            if (MASSFLMX != null)
                            {
                                s.m_totalFlow = StringToDouble(MASSFLMX.InnerText);
                            }
                            if (MASSFLMXunit != null)
                            {
                                s.flowunit = MASSFLMXunit.InnerText;
                            }
                            if (TEMP != null)
                            {
                                s.m_temperature = StringToDouble(TEMP.InnerText);
                            }
                            if (TEMPunit != null)
                            {
                                s.m_temperatureunit = TEMPunit.InnerText;
                            }
                            if (PRES != null)
                            {
                                s.m_pressure = StringToDouble(PRES.InnerText);
                            }
                            if (PRESunit != null)
                            {
                                s.m_pressureunit = PRESunit.InnerText;
                            }
                            if (MOLEFLMX != null)
                            {
                                s.m_moleflow = StringToDouble(MOLEFLMX.InnerText);
                            }
                            if (MOLEFLMXunit != null)
                            {
                                s.m_moleflowunit = MOLEFLMXunit.InnerText;
                            }
                            if (MASSFLMX != null)
                            {
                                s.m_massflow = StringToDouble(MASSFLMX.InnerText);
                            }
                            if (MASSFLMXunit != null)
                            {
                                s.m_massflowunit = MASSFLMXunit.InnerText;
                            }
                            if (VOLFLMX != null)
                            {
                                s.m_standardvolumeflow = StringToDouble(VOLFLMX.InnerText);
                            }
                            if (VOLFLMXunit != null)
                            {
                                s.m_standardvolumeflowunit = VOLFLMXunit.InnerText;
                            }
                            if (VFRAC != null)
                            {
                                s.m_vaporfraction = StringToDouble(VFRAC.InnerText);
                            }
                        }
                        // Composition
                        s.m_flowcomposition = new double[m_Ncomp];
                        // Both arrays are sized from m_Ncomp, which equals m_components.Count
                        // here. They are indexed by each component's position in m_components, and
                        // components missing from that list are ignored.
                        s.m_flowcomposition_mass = new double[m_Ncomp];
                        // Mole fractions are read directly when MOLEFRAC is present. Otherwise
                        // each MOLEFLOW value is divided by the total MOLEFLMX: flows 2 and 6 with
                        // total 8 give 0.25 and 0.75. A zero total gives non-finite fractions,
                        // since double division does not throw.
                        if (nd.SelectSingleNode("value[@Name='MOLEFRAC' and @Substream='MIXED']") != null)
                        {
                            m_molecomposition = true;
                            XmlNodeList clist = nd.SelectNodes("value[@Name='MOLEFRAC' and @Substream='MIXED']");
                            foreach (XmlNode cd in clist)
                            {
                                int ith = m_components.IndexOf(cd.Attributes["Component"].Value);
                                if (ith >= 0)
                                {
                                    s.m_flowcomposition[ith] = StringToDouble(cd.Attributes["Value"].Value);
                                }
                            }
                        }
                        else if (nd.SelectSingleNode("value[@Name='MOLEFLOW' and @Substream='MIXED']") != null)
                        {
                            m_molecomposition = true;
                            XmlNode totalNode = nd.SelectSingleNode("value[@Name='MOLEFLMX' and @Substream='MIXED']/@Value");
                            double total = StringToDouble(totalNode.InnerText);
                            XmlNodeList clist = nd.SelectNodes("value[@Name='MOLEFLOW' and @Substream='MIXED']");
                            foreach (XmlNode cd in clist)
                            {
                                int ith = m_components.IndexOf(cd.Attributes["Component"].Value);
                                if (ith >= 0)
                                {
                                    s.m_flowcomposition[ith] = StringToDouble(cd.Attributes["Value"].Value) / total;
                                }
                            }
                        }
                        // Mass composition follows the same rule, using MASSFRAC, or MASSFLOW
                        // divided by MASSFLMX. It is handled independently of the mole branch, so
                        // a stream can carry both.
                        if (nd.SelectSingleNode("value[@Name='MASSFRAC' and @Substream='MIXED']") != null)
                        {
                            m_masscomposition = true;
                            XmlNodeList clist = nd.SelectNodes("value[@Name='MASSFRAC' and @Substream='MIXED']");
                            foreach (XmlNode cd in clist)
                            {
                                int ith = m_components.IndexOf(cd.Attributes["Component"].Value);
                                if (ith >= 0)
                                {
                                    s.m_flowcomposition_mass[ith] = StringToDouble(cd.Attributes["Value"].Value);
                                }
                            }
                        }
                        else if (nd.SelectSingleNode("value[@Name='MASSFLOW' and @Substream='MIXED']") != null)
                        {
                            m_masscomposition = true;
                            XmlNode totalNode = nd.SelectSingleNode("value[@Name='MASSFLMX' and @Substream='MIXED']/@Value");
                            double total = StringToDouble(totalNode.InnerText);
                            XmlNodeList clist = nd.SelectNodes("value[@Name='MASSFLOW' and @Substream='MIXED']");
                            foreach (XmlNode cd in clist)
                            {
                                int ith = m_components.IndexOf(cd.Attributes["Component"].Value);
                                if (ith >= 0)
                                {
                                    s.m_flowcomposition_mass[ith] = StringToDouble(cd.Attributes["Value"].Value) / total;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fallback when there are no result entries. It fills composition from each material
        /// stream's input specification and marks every found stream as PHASE_INPUT. Component
        /// names come from DBNAME1 and IDs from the sibling CID, so position k in compoIds matches
        /// m_components only while every Element has a CID.
        /// </summary>
        private void ExtractInputStreamData(XmlDocument xmldoc)
        {
            string mixflowbase = "";
            string mixflowunit = "";

            XmlNodeList nlist = xmldoc.SelectNodes("/Root/STREAM/MATERIAL/Stream");
            if (nlist != null && nlist.Count > 0)
            {
                // Extract Component Names
                ArrayList compoIds = new ArrayList();
                XmlNodeList clist = xmldoc.DocumentElement.SelectNodes("/Root/COMPONENTS/MAIN/COMPONENTS/Element/DBNAME1");
                if (clist != null)
                {
                    foreach (XmlNode cd in clist)
                    {
                        m_components.Add(cd.InnerText);
                        XmlNode cid = cd.ParentNode.SelectSingleNode("CID");
                        if (cid != null)
                        {
                            string stcid = cid.InnerText;
                            compoIds.Add(stcid);
                        }
                    }
                    m_Ncomp = m_components.Count;
                }
                // Extract Stream IDs and Pressure and Phase
                foreach (XmlNode nd in nlist)
                {
                    string tagName = nd.Attributes["Name"].Value;
                    Stream s = (Stream)SearchBlock(tagName, ObjectTypeEnum.Stream);
                    if (s != null)
                    {
                        s.m_phase = Stream.PHASE_INPUT;
                        s.m_flowrate = new double[1];

                        bool molefraction = false;
                        bool massfraction = false;
                        XmlNode node = nd.SelectSingleNode("SUBSTREAM/BASIS");
                        // BASIS decides which composition array exists. MOLE-FRAC allocates the
                        // mole array and MASS-FRAC the mass array. Any other basis leaves both
                        // null, so the component values below are not stored.
                        if (node != null)
                        {
                            if (node.InnerText == "MOLE-FRAC")
                            {
                                molefraction = true;
                                s.m_flowcomposition = new double[m_Ncomp];
                                m_molecomposition = true;
                            }
                            else if (node.InnerText == "MASS-FRAC")
                            {
                                massfraction = true;
                                s.m_flowcomposition_mass = new double[m_Ncomp];
                                m_masscomposition = true;
                            }
                        }
                        // Check Unit Basis
                        XmlNode basenode = nd.SelectSingleNode("SUBSTREAM/FLOWBASE");
                        // The first FLOWBASE seen becomes the reference, and any stream with a
                        // different one sets m_mixedflowbase. TOTFLOW units are handled the same
                        // way below: one stream in kg/hr and another in kmol/hr also set the flag,
                        // and then CalcResult computes nothing.
                        if (basenode != null)
                        {
                            if (mixflowbase == "")
                            {
                                mixflowbase = basenode.InnerText;
                            }
                            else if (basenode.InnerText != mixflowbase)
                            {
                                m_mixedflowbase = true;
                            }
                        }
                        XmlNode vnode = nd.SelectSingleNode("SUBSTREAM/TOTFLOW");
                        if (vnode != null)
                        {
                            double total = StringToDouble(vnode.InnerText);
                            s.m_totalFlow = total;
                            if (vnode.Attributes["Unit"] != null)
                            {
                                s.flowunit = vnode.Attributes["Unit"].Value;
                                if (mixflowunit == "")
                                {
                                    mixflowunit = s.flowunit;
                                }
                                else if (s.flowunit != mixflowunit)
                                {
                                    m_mixedflowbase = true;
                                }
                            }
                        }
                        // Extract Composition
                        // TOTAL
                        double total_flow = 1;
                        // Each component value is divided by SUBSTREAM/TOTAL, or by 1 when there
                        // is none, so FLOW 0.3 with TOTAL 1.5 stores 0.2. Values are read from
                        // under MOLE-FLOW whichever basis was chosen.
                        XmlNode totalnode = nd.SelectSingleNode("SUBSTREAM/TOTAL");
                        if (totalnode != null)
                        {
                            total_flow = StringToDouble(totalnode.InnerText);
                        }
                        clist = nd.SelectNodes("MOLE-FLOW//CID");
                        foreach (XmlNode cd in clist)
                        {
                            string stcid = cd.InnerText;
                            XmlNode massnode = cd.ParentNode.SelectSingleNode("FLOW");
                            double mass = StringToDouble(massnode.InnerText);
                            // Components are matched by CID through compoIds, not by name, and
                            // unknown IDs are skipped.
                            int ith = compoIds.IndexOf(stcid);
                            if (ith >= 0)
                            {
                                if (molefraction)
                                {
                                    s.m_flowcomposition[ith] = mass / total_flow;
                                }
                                else if (massfraction)
                                {
                                    s.m_flowcomposition_mass[ith] = mass / total_flow;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects names in pre-order: this sheet first, then each child's subtree in turn. The
        /// list is only appended to, so callers pass an empty list to get just this tree.
        /// </summary>
        public void GetFlowsheetNames(ref ArrayList names)
        {
            names.Add(m_name);
            if (m_subflowsheets != null)
            {
                foreach (Flowsheet fs in m_subflowsheets)
                {
                    fs.GetFlowsheetNames(ref names);
                }
            }

        }

        /// <summary>
        /// Index 0 clears the section filter, and index k selects the k-th name in m_sections; with
        /// sections ["A","B"], ith 2 selects "B". An index above the section count throws
        /// ArgumentOutOfRangeException. CalcSize then recomputes the drawing bounds.
        /// </summary>
        public void ViewSection(int ith)
        {
            if (ith == 0)
            {
                m_Env.m_CurSection = "";
            }
            else
            {
                m_Env.m_CurSection = (string)m_sections[ith - 1];
            }
            this.CalcSize();
        }

        public void ShowComposition(bool bOn)
        {
            m_Env.m_bShowComposition = bOn;
        }
        /// <summary>
        /// Setting the value reruns CalcResult for this sheet and its descendants with the new
        /// component.
        /// </summary>
        public int CurrentComponent
        {
            get { return m_curCompo; }
            set
            {
                m_curCompo = value;
                this.CalcResult(m_curCompo);
            }
        }

        /// <summary>
        /// Writes a sub-sheet as a hidden UserControl named by NormalizedName; the triggers from
        /// GenTrigger make it visible when its tree entry is checked. Descendants follow as
        /// siblings in the same output, not nested inside it. Result resources and the composition
        /// overlay appear only when the root has components.
        /// </summary>
        public void GenXaml0(StreamWriter sw)
        {
            // This Name is the TargetName GenTrigger uses, so both must be built from the same
            // NormalizedName.
            sw.WriteLine("<UserControl Name=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Visibility=\"Hidden\">");
            sw.WriteLine("<UserControl.Resources>");
            // Generate result resources
            if (Components.Count > 0)
            {
                this.GenResultXaml(sw);
            }
            sw.WriteLine("</UserControl.Resources>");
            sw.WriteLine("<Canvas>");
            sw.WriteLine("<Canvas Style=\"{Binding ElementName=ZoomTool,Path=Tag}\">");
            // Generate Drawing Code
            foreach (Pfsobj pfs in m_objects)
            {
                pfs.GenXaml(m_Env, sw, true);
            }
            sw.WriteLine("</Canvas>");
            // Background Results
            if (Components.Count > 0)
            {
                // The composition overlay uses the CompositionChart style that GenResultXaml wrote
                // into this control's resources.
                sw.WriteLine("<UserControl Name=\"Composition" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Style=\"{StaticResource CompositionChart}\"/>");
            }
            sw.WriteLine("</Canvas>");
            sw.WriteLine("</UserControl>");
            if (m_subflowsheets != null)
            {
                foreach (Flowsheet subflowsheet in m_subflowsheets)
                {
                    subflowsheet.GenXaml0(sw);
                }
            }
        }

        /// <summary>
        /// Writes the hierarchy tree: one expanded TreeViewItem per sheet, each with a radio button
        /// named "TV" plus NormalizedName. All buttons share group "pfd", so only one sheet is
        /// chosen at a time. Only the top entry starts checked, and children are nested inside
        /// their parent's item.
        /// </summary>
        public void GenFlowsheetButton(StreamWriter sw, bool bTop)
        {
            sw.WriteLine("<TreeViewItem IsExpanded=\"true\"><TreeViewItem.Header>");
            if (bTop)
            {
                sw.WriteLine("<RadioButton Name=\"TV" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" GroupName=\"pfd\" IsChecked=\"true\">" + XmlUtility.EscapeXmlChars(m_name) + "</RadioButton></TreeViewItem.Header>");
            }
            else
            {
                sw.WriteLine("<RadioButton Name=\"TV" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" GroupName=\"pfd\">" + XmlUtility.EscapeXmlChars(m_name) + "</RadioButton></TreeViewItem.Header>");
            }
            if (m_subflowsheets != null)
            {
                foreach (Flowsheet subsheet in m_subflowsheets)
                {
                    subsheet.GenFlowsheetButton(sw, false);
                }
            }
            sw.WriteLine("</TreeViewItem>");
        }

        /// <summary>
        /// Writes the triggers that tie each tree radio button to its sheet's visibility and
        /// highlight the active entry. For sub-sheets it adds triggers on elements named
        /// NormalizedName plus BUTTON, BLOCK and SCALE, so those names must stay in step with
        /// NormalizedName. Recurses with true for every child.
        /// </summary>
        public void GenTrigger(StreamWriter sw, bool bSubflowsheet)
        {
            sw.WriteLine("<Trigger SourceName=\"TV" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Property=\"IsChecked\" Value=\"true\" >");
            sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("</Trigger>");
            // This is needed because Sub-SubFlowsheets are visible by default.
            sw.WriteLine("<Trigger SourceName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Property=\"Visibility\" Value=\"Visible\" >");
            sw.WriteLine("<Setter TargetName=\"TV" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Property=\"Background\" Value=\"Black\" />");
            sw.WriteLine("</Trigger>");
            // I am a Subflowsheet

            if (bSubflowsheet)
            {

                sw.WriteLine("<Trigger SourceName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "BUTTON\" Property=\"IsChecked\" Value=\"true\" >");
                sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Property=\"Visibility\" Value=\"Visible\" />");
                sw.WriteLine("</Trigger>");
                sw.WriteLine("<Trigger SourceName=\"TV" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Property=\"IsMouseOver\" Value=\"true\" >");
                sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "BLOCK\" Property=\"Fill\" Value=\"Pink\" />");
                sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "BLOCK\" Property=\"Stroke\" Value=\"Red\" />");
                sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "SCALE\" Property=\"Tag\" Value=\"Grow\" />");
                sw.WriteLine("</Trigger>");
                sw.WriteLine("<Trigger SourceName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "BUTTON\" Property=\"IsMouseOver\" Value=\"true\" >");
                sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "BLOCK\" Property=\"Fill\" Value=\"Pink\" />");
                sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "BLOCK\" Property=\"Stroke\" Value=\"Red\" />");
                sw.WriteLine("<Setter TargetName=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "SCALE\" Property=\"Tag\" Value=\"Grow\" />");
                sw.WriteLine("</Trigger>");
            }
            if (m_subflowsheets != null)
            {
                foreach (Flowsheet subsheet in m_subflowsheets)
                {
                    subsheet.GenTrigger(sw, true);
                }
            }


        }
        /// <summary>
        /// Writes a thumbnail SVG of this sheet's own objects only. Both scale factors become the
        /// smaller one, so the drawing fits the 164 x 106 box without distortion. Width 1640 and
        /// height 530 give scaleX 0.1 and scaleY 0.2; both become 0.1 and the output is 164 x 53.
        /// </summary>
        public void GenMainSvg(StreamWriter sw)
        {
            int vw, vh;

            var scaleX = ThumbnailWidth / m_width;
            var scaleY = ThumbnailHeight / m_height;

            // Scale to smallest dimension
            if (scaleX > scaleY)
            {
                scaleX = scaleY;
                vw = (int) Math.Floor(m_width * scaleX);
                vh = (int)ThumbnailHeight;
            }
            else
            {
                scaleY = scaleX;
                vw = (int)ThumbnailWidth;
                vh = (int) Math.Floor(m_height * scaleY);
            }

            // The invariant culture keeps '.' as the decimal separator in the transform matrix,
            // whatever the thread culture is.
            var ci = CultureInfo.InvariantCulture;

            var matrix = "matrix(" + scaleX.ToString(ci) + " 0 0 " + scaleY.ToString(ci) + " 0 0)";
            var viewbox = " width=\"" + vw + "\" height=\"" + vh + "\" viewBox=\"0 0 " + vw + " " + vh + "\" enable-background=\"new 0 0  " + vw + " " + vh + "\" ";

            sw.WriteLine("<svg version=\"1.1\"" + viewbox + "style=\"fill:none;stroke:black;stroke-width:0.1%;\" xmlns=\"http://www.w3.org/2000/svg\">");
            sw.WriteLine(SvgDefs);
            sw.WriteLine("<g transform=\"" + matrix + "\">");
            if (m_objects != null)
            {
                foreach (Pfsobj pfs in m_objects)
                {
                    pfs.GenMainSvg(m_Env, sw);
                }
            }
            sw.WriteLine("</g>");
            sw.Write("</svg>");

            // Empties the shared hierarchy buffer; nothing in this method appends to it.
            sb.Remove(0, sb.Length);
        }

        /// <summary>
        /// Writes the full-size interactive SVG. This sheet's objects go in group "Main", and every
        /// sub-sheet becomes a group inside a defs element of class subflowsheet, so it is not
        /// rendered in place. Then come a stream summary placeholder and a key panel with
        /// composition colors, the stream legend and the hierarchy list. matrix is applied
        /// unchanged to every group.
        /// </summary>
        public void GenSvg(StreamWriter sw, string matrix)
        {
            sw.WriteLine("<div id=\"pfdsvg\" style=\"overflow-x:auto; overflow-y:auto;\">");
            // Unlike the thumbnail, this output keeps the full m_width x m_height and has no
            // viewBox. Each group also carries data-width and data-height.
            sw.WriteLine("<svg version=\"1.1\" width=\"" + m_width + "\" height=\"" + m_height + "\" style=\"fill:none;stroke:black;stroke-width:0.1%;\" xmlns=\"http://www.w3.org/2000/svg\">");
            sw.WriteLine("<metadata></metadata>");
            sw.WriteLine(SvgDefs);
            sw.WriteLine("<g id=\"Main\" transform=\"" + matrix + "\" data-width=\"" + m_width + "\" data-height=\"" + m_height + "\">");
            if (m_objects != null)
            {
                foreach (Pfsobj pfs in m_objects)
                {
                    // Objects add their component colors to m_composition here, which must happen
                    // before GenCompositionSvg reads it. Sub-sheets fill their own m_composition,
                    // so the key lists only the colors added by this sheet's objects.
                    pfs.GenSvg(m_Env, sw, m_composition);
                }
            }
            if (m_subflowsheets != null)
            {
                if (m_subflowsheets.Count > 0)
                {
                    sw.WriteLine("<defs class=\"subflowsheet\">");
                    // The hierarchy list is built as nested markup during recursion. A root with
                    // child A that has child B yields
                    // <ul><li>Main<ul><li>A<ul><li>B</li></ul></li></ul></li></ul>.
                    sb.Append("<ul><li>Main<ul>");
                }
                foreach (Flowsheet subflowsheet in m_subflowsheets)
                {
                    subflowsheet.GenSvg0(sw, matrix);
                }
                if (m_subflowsheets.Count > 0)
                {
                    sw.WriteLine("</defs>");
                    sb.Append("</ul></li></ul>");
                }
            }
            // Stream Summary Table
            GensvgFSStreamSummary(sw);
            sw.WriteLine("</g>");

            sw.WriteLine("<div id=\"keyPanel\">");
            
            sw.WriteLine("<div id=\"compositionsvg\">");
            GenCompositionSvg(sw);
            sw.WriteLine("</div>");
            
            sw.WriteLine("<div id=\"legendsvg\">");
            GensvgLegend(sw);
            sw.WriteLine("</div>");
            
            sw.WriteLine("<div id=\"hierarchysvg\">");
            sw.WriteLine(sb.ToString());
            sw.WriteLine("</div>");

            sw.WriteLine("</div>");

            sw.WriteLine("</svg>");
            sw.WriteLine("</div>");

            // Both are reset so that a second call on the same tree starts from an empty state.
            m_composition.Clear();
            sb.Remove(0, sb.Length);
        }

        /// <summary>
        /// Writes one 12 x 12 swatch and label per m_composition entry, 22 units apart starting at
        /// y = 5. Three entries give swatches at 5, 27 and 49 and an SVG height of 71. Nothing is
        /// written when the map is empty.
        /// </summary>
        void GenCompositionSvg(StreamWriter streamWriter)
        {
            if ((m_composition != null) && (m_composition.Count > 0))
            {
                TextWriter writer = new StringWriter();
                writer.WriteLine("<g>");

                int yindex = 5;

                foreach (KeyValuePair<string, string> pairs in m_composition)
                {
                    string color = pairs.Value;

                    // A value longer than two characters loses its first two characters and gains
                    // '#', so "FF1A2B3C" becomes "#1A2B3C". Shorter values are used unchanged.
                    if (color.Length > 2)
                    {
                        color = color.Substring(2);
                        color = "#" + color;
                    }

                    writer.WriteLine("<rect x=\"0\" y=\"" + yindex + "\" width=\"12\" height=\"12\" fill=\"" + color + "\" stroke=\"black\" stroke-width=\"0\" />");
                    int y = yindex + 13;
                    writer.WriteLine("<text x=\"17\" y=\"" + y + "\" style=\"stroke:black;fill:black\">" + XmlUtility.EscapeXmlChars(pairs.Key) + "</text>");
                    yindex = yindex + 22;
                }
                
                writer.WriteLine("</g>");
                
                streamWriter.WriteLine("<svg version=\"1.1\" width=\"100%\" height=\"" + yindex + "\" style=\"fill:none;stroke:black;\" xmlns=\"http://www.w3.org/2000/svg\">");
                streamWriter.Write(writer.ToString());
                streamWriter.WriteLine("</svg>");
            }
        }

        

        /// <summary>
        /// Writes one sub-sheet as a group whose id is "path" plus the escaped raw Name, not the
        /// normalized one. It appends the sheet's li entry to the shared buffer and recurses. Each
        /// call closes its own group and li, so the nesting of both the SVG and the list mirrors
        /// the sheet tree.
        /// </summary>
        void GenSvg0(StreamWriter sw, string matrix)
        {
            sw.WriteLine("<g id=\"path" + XmlUtility.EscapeXmlChars(this.Name) + "\"  transform=\"" + matrix + "\" data-width=\"" + m_width + "\" data-height=\"" + m_height + "\">");
            sb.Append("<li>").Append(XmlUtility.EscapeXmlChars(Name));
            if (m_objects != null)
            {
                foreach (Pfsobj pfs in m_objects)
                {
                    pfs.GenSvg(m_Env, sw, m_composition);
                }
            }
            if (m_subflowsheets != null)
            {
                if (m_subflowsheets.Count > 0)
                {
                    sw.WriteLine("<defs class=\"subflowsheet\">");
                    sb.Append("<ul>");
                }
                foreach (Flowsheet subflowsheet in m_subflowsheets)
                {
                    subflowsheet.GenSvg0(sw, matrix);
                }
                if (m_subflowsheets.Count > 0)
                {
                    sw.WriteLine("</defs>");
                    sb.Append("</ul>");
                }
            }
            sw.WriteLine("</g>");
            sb.Append("</li>");
        }

        /// <summary>
        /// Writes the sheet as XAML. With bStandAlone false the output is just a Canvas holding
        /// every object's drawing. With it true, a full Page: stream styles, legend and an
        /// AllFlowsheets template holding a side panel, this sheet, every sub-sheet through
        /// GenXaml0 and their triggers, inside a ScrollFrame. bPngGeneration drops these
        /// interactive parts and puts AllFlowsheets directly in a Canvas.
        /// </summary>
        public void GenXaml(StreamWriter sw, bool bStandAlone, bool bPngGeneration)
        {
            m_bPngGeneration = bPngGeneration;
            string s;
            if (bStandAlone)
            {
                s = "<Page xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
            }
            else
            {
                s = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n";
                s += "xmlns:yy=\"clr-namespace:AvalonPfsView;assembly=AvalonPfsView\"\r\n";
            }
            // Both sizes come from Resize: m_fullwidth is the full pixel width and m_Env.m_height
            // the drawing height.
            s += "Width=\"" + m_fullwidth + "\" Height=\"" + m_Env.m_height + "\">";
            sw.WriteLine(s);
            // Gegerate Resource Part
            if (bStandAlone)
            {
                // Matching comment syntax violation
                string name = m_filename.Replace("--", "__");
                // XML comments cannot contain "--", so a file name such as "a--b.bkp" is written
                // as "a__b.bkp".
                sw.WriteLine("<!-- file: " + XmlUtility.EscapeXmlChars(name) + " -->");
                sw.WriteLine("<Page.Resources>");
                s = MetadataSDK.Properties.Resources.PageResource;
                sw.WriteLine(s);
                if (m_bSmallSize)
                    s = MetadataSDK.Properties.Resources.StreamResourceSmall;
                else
                    s = MetadataSDK.Properties.Resources.StreamResource;
                sw.WriteLine(s);
                // Added for PNG generation
                if (!m_bPngGeneration)
                {
                    // Generate Canvas with pan and zoom
                    sw.WriteLine("<Style x:Key=\"ScaledCanvas\" TargetType=\"{x:Type Canvas}\">");
                    sw.WriteLine("<Setter Property=\"RenderTransform\">");
                    sw.WriteLine("<Setter.Value>");
                    sw.WriteLine("<TransformGroup>");
                    // ScaledCanvas scales about the page center, using the integer half of
                    // m_fullwidth, and translates by the XScroll and YScroll values. All three are
                    // bound by name to controls that GenScrollFrame writes.
                    sw.WriteLine("<ScaleTransform CenterX=\"" + m_fullwidth / 2 + "\" CenterY=\"" + m_Env.m_height / 2 + "\" ScaleX=\"{Binding ElementName=ZoomScale,Path=Value}\" ScaleY=\"{Binding ElementName=ZoomScale,Path=Value}\"/>");
                    sw.WriteLine("<TranslateTransform X=\"{Binding ElementName=XScroll,Path=Value}\" Y=\"{Binding ElementName=YScroll,Path=Value}\"/>");
                    sw.WriteLine("</TransformGroup>");
                    sw.WriteLine("</Setter.Value>");
                    sw.WriteLine("</Setter>");
                    sw.WriteLine("</Style>");
                    
                    // Generate Legend
                    if (m_components.Count > 0)
                    {
                        s = MetadataSDK.Properties.Resources.PieChartTemplate;
                        sw.WriteLine(s);
                    }
                    // The legend reflects the stream categories found anywhere in the tree,
                    // because TallyStreams recurses.
                    GenLegend(sw);
                }
                // Generate Main Windows controls
                sw.WriteLine("<Style x:Key=\"AllFlowsheets\" TargetType=\"{x:Type UserControl}\">");
                sw.WriteLine("<Setter Property=\"Template\">");
                sw.WriteLine("<Setter.Value>");
                sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");
                sw.WriteLine("<Canvas>");
                
                if (!m_bPngGeneration)
                {
                    // Need Left Panel for Displaying Results
                    sw.WriteLine("<DockPanel Width=\"" + m_fullwidth + "\" Height=\"" + m_Env.m_height + "\">");
                    sw.WriteLine("<Grid>");
                    sw.WriteLine("<Grid.ColumnDefinitions>");
                    sw.WriteLine("<ColumnDefinition Width=\"*\"/>");
                    // The right column of 160 units holds the side panel, and the left column
                    // takes the rest for the drawing.
                    sw.WriteLine("<ColumnDefinition Width=\"160\"/>");
                    sw.WriteLine("</Grid.ColumnDefinitions>");
                    sw.WriteLine("<ScrollViewer Grid.Column=\"1\" HorizontalScrollBarVisibility=\"Auto\" VerticalScrollBarVisibility=\"Hidden\">");
                    
                    sw.WriteLine("<StackPanel Background=\"#f6f6f6\" VerticalAlignment=\"Stretch\">");
                    
                    // The hierarchy tree is written only when there are sub-sheets to switch
                    // between.
                    if (m_subflowsheets.Count > 0)
                    {
                        sw.WriteLine("<TextBlock Margin=\"0,4\">Hierarchy:</TextBlock>");
                        sw.WriteLine("<TreeView Background=\"#f6f6f6\" BorderThickness=\"0\">");
                        this.GenFlowsheetButton(sw, true);
                        sw.WriteLine("</TreeView>");
                    }
                    // Places the Legend style that GenLegend wrote into the side panel.
                    sw.WriteLine("<UserControl Style=\"{StaticResource Legend}\" />");
                    
                    if (Components.Count > 0)
                    {
                        if (m_masscomposition || m_molecomposition)
                        {
                            // Mass is preselected when mass composition exists, otherwise Mole.
                            // Each radio button is disabled when its kind of data is absent. The
                            // booleans print as True or False, which XAML accepts.
                            bool bmass = m_masscomposition;
                            sw.WriteLine("<CheckBox Name=\"ShowCompo\" Tag=\"Collapsed\" Margin=\"0,4\">Show Composition</CheckBox>");
                            sw.WriteLine("<StackPanel Orientation=\"Horizontal\" Visibility=\"{Binding ElementName=ShowCompo,Path=Tag}\">");
                            sw.WriteLine("<RadioButton Name=\"Mass\" GroupName=\"compo\" IsChecked=\"" + bmass + "\" Tag=\"Hidden\" Margin=\"4\" IsEnabled=\"" + m_masscomposition + "\">Mass</RadioButton>");
                            sw.WriteLine("<RadioButton Name=\"Mole\" GroupName=\"compo\" IsChecked=\"" + !bmass + "\" Tag=\"Hidden\" Margin=\"4\" IsEnabled=\"" + m_molecomposition + "\">Mole</RadioButton>");
                            sw.WriteLine("</StackPanel>");
                            sw.WriteLine("<ListBox BorderThickness=\"0\" Background=\"#f6f6f6\" Visibility=\"{Binding ElementName=ShowCompo,Path=Tag}\">");
                            // Generate Color List
                            int jth = 0;
                            // jth counts only non-empty names, so the colors stay consecutive.
                            // Components ["A", "", "B"] give A color 0 and B color 1, with the
                            // palette sized by the full count of 3.
                            for (int j = 0; j < Components.Count; j++)
                            {
                                string comp = (string)Components[j];
                                if (comp == "")
                                {
                                    continue;
                                }
                                sw.WriteLine("<ListBoxItem>");
                                sw.WriteLine("<StackPanel Orientation=\"Horizontal\">");
                                string color = m_Env.GetColor(jth, Components.Count);
                                sw.WriteLine("<TextBlock Background=\"#" + color + "\" Foreground=\"#" + color + "\">___</TextBlock>");
                                sw.WriteLine("<TextBlock Margin=\"5,0,0,0\">" + XmlUtility.EscapeXmlChars(comp) + "</TextBlock>");
                                sw.WriteLine("</StackPanel>");
                                sw.WriteLine("</ListBoxItem>");
                                jth++;
                            }
                            sw.WriteLine("</ListBox>");
                        }
                    }
                    // The temperature toggle follows the same Tag pattern; its trigger is written
                    // near the end of the template.
                    sw.WriteLine("<CheckBox Name=\"ShowTemperature\" Tag=\"Collapsed\" Margin=\"0,4\">Show Temperature</CheckBox>");
                    sw.WriteLine("</StackPanel>");
                    sw.WriteLine("</ScrollViewer>");
                    sw.WriteLine("<StackPanel Width=\"1000\" Grid.Column=\"0\">");
                }

                if (!m_bPngGeneration && m_subflowsheets.Count > 0)
                {
                    // Because When Binding Fails, Canvas Size becomes 20,20 -> 
                    //   Main Flowsheet should be visible to define canvas size.
                    sw.WriteLine("<UserControl Name=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Visibility=\"Hidden\">");
                }
                else
                {
                    sw.WriteLine("<UserControl Name=\"" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Visibility=\"Visible\">");
                }
                if (!m_bPngGeneration)
                {
                    sw.WriteLine("<UserControl.Resources>");
                    // Generate result resources
                    if (m_components.Count > 0)
                    {
                        this.GenResultXaml(sw);
                    }
                    sw.WriteLine("</UserControl.Resources>");
                }
                sw.WriteLine("<Canvas>");
                // The inner canvas takes its style from ZoomTool's Tag, which stays empty until
                // the zoom tool is switched on.
                if (!m_bPngGeneration)
                {
                    sw.WriteLine("<Canvas Style=\"{Binding ElementName=ZoomTool,Path=Tag}\">");
                }
            }
            
            // Generate Drawing Code
            foreach (Pfsobj pfs in m_objects)
            {
                // Each object writes its own XAML. With bStandAlone false, this loop is the whole
                // body of the Canvas.
                pfs.GenXaml(m_Env, sw, bStandAlone);
            }

            if (bStandAlone)
            {
                if (!m_bPngGeneration)
                {
                    sw.WriteLine("</Canvas>");
                    
                    // Background Results
                    {
                        if (m_components.Count > 0)
                        {
                            sw.WriteLine("<UserControl Name=\"Composition" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Style=\"{StaticResource CompositionChart}\"/>");
                        }
                        // The temperature overlay is always written in interactive mode, while the
                        // composition overlay requires components.
                        sw.WriteLine("<UserControl Name=\"Temperature" + XmlUtility.EscapeXmlChars(this.NormalizedName) + "\" Style=\"{StaticResource TemperatureChart}\"/>");
                    }
                }
                sw.WriteLine("</Canvas>");
                sw.WriteLine("</UserControl>");
                if (!m_bPngGeneration)
                {
                    // Sub-sheets are written as hidden siblings of the main sheet inside the same
                    // StackPanel, so they all share the page's zoom and scroll frame.
                    foreach (Flowsheet subflowsheet in m_subflowsheets)
                    {
                        subflowsheet.GenXaml0(sw);
                    }
                    sw.WriteLine("</StackPanel>");
                    sw.WriteLine("</Grid>");
                    sw.WriteLine("</DockPanel>");
                }
                sw.WriteLine("</Canvas>");
                // Generate Trigger

                if (!m_bPngGeneration)
                {
                    sw.WriteLine("<ControlTemplate.Triggers>");
                    // Generate Triggers for Composition Display
                    if (Components.Count > 0)
                    {
                        if (m_masscomposition || m_molecomposition)
                        {
                            // Checking ShowCompo, Mole or Mass sets that control's own Tag to
                            // Visible. Other elements bind their Visibility to those Tags, which
                            // is how the overlay and the chosen chart appear.
                            sw.WriteLine("<Trigger SourceName=\"ShowCompo\" Property=\"IsChecked\" Value=\"true\" >");
                            sw.WriteLine("<Setter TargetName=\"ShowCompo\" Property=\"Tag\" Value=\"Visible\" />");
                            sw.WriteLine("</Trigger>");
                            sw.WriteLine("<Trigger SourceName=\"Mole\" Property=\"IsChecked\" Value=\"true\" >");
                            sw.WriteLine("<Setter TargetName=\"Mole\" Property=\"Tag\" Value=\"Visible\" />");
                            sw.WriteLine("</Trigger>");
                            sw.WriteLine("<Trigger SourceName=\"Mass\" Property=\"IsChecked\" Value=\"true\" >");
                            sw.WriteLine("<Setter TargetName=\"Mass\" Property=\"Tag\" Value=\"Visible\" />");
                            sw.WriteLine("</Trigger>");
                        }
                    }
                    
                    if (m_subflowsheets.Count > 0)
                    {
                        // Sheet-switching triggers are written only when there are sub-sheets.
                        // With bSubflowsheet false, the root skips the BUTTON, BLOCK and SCALE
                        // triggers, while its children get them.
                        GenTrigger(sw, false);
                    }
                    // Temperature
                    sw.WriteLine("<Trigger SourceName=\"ShowTemperature\" Property=\"IsChecked\" Value=\"true\" >");
                    sw.WriteLine("<Setter TargetName=\"ShowTemperature\" Property=\"Tag\" Value=\"Visible\" />");
                    sw.WriteLine("</Trigger>");
                    sw.WriteLine("</ControlTemplate.Triggers>");
                }
                sw.WriteLine("</ControlTemplate>");
                sw.WriteLine("</Setter.Value>");
                sw.WriteLine("</Setter>");
                sw.WriteLine("</Style>");
                if (!m_bPngGeneration)
                {
                    // Generate ScrollFrame Template
                    GenScrollFrame(sw);
                    sw.WriteLine("</Page.Resources>");
                    // The page body is just the ScrollFrame control, and its template hosts
                    // AllFlowsheets.
                    sw.WriteLine("<UserControl Style=\"{StaticResource ScrollFrame}\" />");
                }
                else
                {
                    sw.WriteLine("</Page.Resources>");
                    sw.WriteLine("<Canvas>");
                    sw.WriteLine("<UserControl Name=\"Flowsheets\" Style=\"{StaticResource AllFlowsheets}\"/>");
                    sw.WriteLine("</Canvas>");
                }
                sw.WriteLine("</Page>");
            }
            else
            {
                sw.WriteLine("</Canvas>");
            }
        }

        /// <summary>
        /// Writes the resources for the composition overlay. An XmlDataProvider "Composition" holds
        /// every stream's mole chart data, another "MassComposition" holds mass data, and the
        /// CompositionChart style displays them. Each chart's visibility is bound to the Tag of the
        /// Mole or Mass button, and the whole diagram to ShowCompo's Tag. The mole and mass checks
        /// read the root's flags.
        /// </summary>
        public void GenResultXaml(StreamWriter sw)
        {
            // Compose Pie Chart (First Key Graph)
            if (this.MoleComposition)
            {
                sw.WriteLine("<XmlDataProvider x:Key=\"Composition\" XPath=\"/Charts\">");
                sw.WriteLine("<x:XData>");
                sw.WriteLine("<Charts xmlns=\"\">");
                foreach (Pfsobj pfs in m_objects)
                {
                    if (pfs is Stream)
                    {
                        Stream st = pfs as Stream;
                        st.PieChartXaml(m_Env, sw, true, false);
                    }
                }
                sw.WriteLine("</Charts>");
                sw.WriteLine("</x:XData>");
                sw.WriteLine("</XmlDataProvider>");
            }
            // Mass data provider

            if (this.MassComposition)
            {
                sw.WriteLine("<XmlDataProvider x:Key=\"MassComposition\" XPath=\"/Charts\">");
                sw.WriteLine("<x:XData>");
                sw.WriteLine("<Charts xmlns=\"\">");
                foreach (Pfsobj pfs in m_objects)
                {
                    if (pfs is Stream)
                    {
                        Stream st = pfs as Stream;
                        st.PieChartXaml(m_Env, sw, true, true);
                    }
                }
                sw.WriteLine("</Charts>");
                sw.WriteLine("</x:XData>");
                sw.WriteLine("</XmlDataProvider>");
            }
            sw.WriteLine("<Style x:Key=\"CompositionChart\" TargetType=\"{x:Type UserControl}\">");
            sw.WriteLine("<Setter Property=\"Template\">");
            sw.WriteLine("<Setter.Value>");
            sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");
            sw.WriteLine("<Canvas>");
            sw.WriteLine("<Canvas Name=\"Diagram\" Visibility=\"{Binding ElementName=ShowCompo,Path=Tag}\">");
            
            if (!m_bPngGeneration)
            {
                sw.WriteLine("<Canvas Style=\"{Binding ElementName=ZoomTool,Path=Tag}\">");
            }
            if (this.MoleComposition)
            {
                // Select Mole is Visible
                sw.WriteLine("<ItemsControl ItemsSource=\"{Binding XPath=Chart}\" ItemTemplate=\"{StaticResource PieChartTemplate}\" Visibility=\"{Binding ElementName=Mole,Path=Tag}\">");
                sw.WriteLine("<ItemsControl.DataContext>");
                sw.WriteLine("<Binding Source=\"{StaticResource Composition}\" />");
                sw.WriteLine("</ItemsControl.DataContext>");
                sw.WriteLine("</ItemsControl>");
            }

            if (this.MassComposition)
            {
                sw.WriteLine("<ItemsControl ItemsSource=\"{Binding XPath=Chart}\" ItemTemplate=\"{StaticResource PieChartTemplate}\" Visibility=\"{Binding ElementName=Mass,Path=Tag}\">");
                sw.WriteLine("<ItemsControl.DataContext>");
                sw.WriteLine("<Binding Source=\"{StaticResource MassComposition}\" />");
                sw.WriteLine("</ItemsControl.DataContext>");
                sw.WriteLine("</ItemsControl>");
            }
            if (!m_bPngGeneration)
            {
                sw.WriteLine("</Canvas>");
            }
            sw.WriteLine("</Canvas>");
            sw.WriteLine("</Canvas>");
            sw.WriteLine("</ControlTemplate>");
            sw.WriteLine("</Setter.Value>");
            sw.WriteLine("</Setter>");
            sw.WriteLine("</Style>");
        }

        /// <summary>
        /// Builds the XML layout document as a string. A Root element carries the file name and the
        /// current thread culture, and one FlowSheet element carries the scale and scroll metrics.
        /// Each object's output, the nested Subflowsheet elements and the legend follow.
        /// m_composition is passed by reference so objects can add entries to it.
        /// </summary>
        public string Genaspfd()
        {
            XmlDocument aspfd = new XmlDocument();
            XmlDeclaration declare = aspfd.CreateXmlDeclaration("1.0", "utf-8", null);
            aspfd.AppendChild(declare);
            XmlElement el = aspfd.CreateElement("Root");
            string name = m_filename.Replace("--", "__");
            el.SetAttribute("FileName", name);
            el.SetAttribute("culture", Thread.CurrentThread.CurrentCulture.Name);
            aspfd.AppendChild(el);
            // Scale Calculation
            XmlElement el2 = aspfd.CreateElement("FlowSheet");
            // Uses NormalizedName, so this element's name matches the XAML and SVG names of the
            // sheet.
            el2.SetAttribute("Name", NormalizedName);
            if (m_displayname != null)
            {
                el2.SetAttribute("DisplayName", DisplayName);
            }
            float PfdScale = m_Env.m_scale * 100f;
            // The zoom ceiling is m_scale * 100 + 1, capped at 8; a value below 1, possible only
            // for a negative m_scale, becomes 2. With m_scale 0.05, PfdScale is 5 and scale 6.
            // With m_fullwidth 1000 and height 800, Width is 500 * 6 = 3000 and Height 2400. The
            // large deltas are then 600 and 480, the small ones 150 and 120. m_fullwidth / 2 is
            // integer division.
            float scale = m_Env.m_scale * 100.0f + 1f;
            if (scale < 1)
            {
                scale = 2f;
            }
            else if (scale > 8)
            {
                scale = 8f;
            }
            int w = (int)(m_fullwidth / 2 * scale);
            int h = (int)(m_Env.m_height / 2 * scale);
            // Delta is 1/5 of Width or Height
            int dlx = w / 5;
            int dly = h / 5;
            // Small Delta is 1/20 of Width or Height
            int sdx = w / 20;
            int sdy = h / 20;
            // "Scale" should be "ZoomScale"
            el2.SetAttribute("PfdScale", PfdScale.ToString(CultureInfo.InvariantCulture));
            el2.SetAttribute("Scale", scale.ToString(CultureInfo.InvariantCulture));
            el2.SetAttribute("Width", w.ToString());
            el2.SetAttribute("Height", h.ToString());
            el2.SetAttribute("LDelX", dlx.ToString());
            el2.SetAttribute("LDelY", dly.ToString());
            el2.SetAttribute("SDelX", sdx.ToString());
            el2.SetAttribute("SDelY", sdy.ToString());
            el.AppendChild(el2);
            
            foreach (Pfsobj pfs in m_objects)
            {
                pfs.Genaspfd(aspfd, el2, m_Env, ref m_composition);
            }
            foreach (Flowsheet subflowsheet in m_subflowsheets)
            {
                subflowsheet.Genaspfd0(aspfd, el2);
            }
            // The legend covers the whole tree and is attached to this sheet's element.
            GenLegend(aspfd, el2);
            // InnerXml includes the XML declaration added above.
            return (aspfd.InnerXml);
        }
        /// <summary>
        /// Writes this sheet as a Subflowsheet element inside the parent's Subflowsheets container,
        /// found by case-insensitive name or created on first use, so siblings share one container.
        /// Each sub-sheet passes its own m_composition to its objects, then recurses for its
        /// children.
        /// </summary>
        public void Genaspfd0(XmlDocument aspfd, XmlElement flowsheet)
        {
            XmlNode nd = null;
            foreach (XmlNode el in flowsheet.ChildNodes)
            {
                if (el.Name.Equals("Subflowsheets", StringComparison.OrdinalIgnoreCase))
                {
                    nd = el;
                    break;
                }
            }
            if (nd == null)
            {
                nd = aspfd.CreateElement("Subflowsheets");
                flowsheet.AppendChild(nd);
            }
            {
                // Add New Flowsheet
                XmlElement el = aspfd.CreateElement("Subflowsheet");
                el.SetAttribute("Name", this.NormalizedName);
                if (m_displayname != null)
                {
                    el.SetAttribute("DisplayName", DisplayName);
                }
                nd.AppendChild(el);
                foreach (Pfsobj pfs in m_objects)
                {
                    pfs.Genaspfd(aspfd, el, m_Env, ref m_composition);
                }
                foreach (Flowsheet sf in m_subflowsheets)
                {
                    sf.Genaspfd0(aspfd, el);
                }
            }
        }
        
        /// <summary>
        /// Marks which legend categories occur in this sheet and all its descendants. Energy and
        /// work class take priority over phase. Unplaced streams, and streams with m_bHysysBlock
        /// set but no icon name, are skipped. Phases other than those listed mark nothing.
        /// </summary>
        protected void TallyStreams(ref bool[] bExists)
        {
            foreach (Pfsobj pfs in m_objects)
            {
                if (pfs.m_class == ObjectTypeEnum.Stream)
                {
                    Stream st = (Stream)pfs;
                    // Ignore unplaced streams
                    if (st.m_bUnplaced) continue;
                    
                    // Ignore non-icon hysys streams
                    if (st.m_bHysysBlock && (st.m_IconName == null)) continue;

                    if (st.m_nStrClass == Stream.CLASS_ENERGY)
                    {
                        bExists[(int)StreamPhase.HEAT] = true;
                    }
                    else if (st.m_nStrClass == Stream.CLASS_WORK)
                    {
                        bExists[(int)StreamPhase.WORK] = true;
                    }
                    else if (st.m_phase == Stream.PHASE_VAPOR)
                    {
                        bExists[(int)StreamPhase.VAPOR] = true;
                    }
                    else if (st.m_phase == Stream.PHASE_LIQUID)
                    {
                        bExists[(int)StreamPhase.LIQUID] = true;
                    }
                    else if (st.m_phase == Stream.PHASE_MIXED)
                    {
                        bExists[(int)StreamPhase.MIXED] = true;
                    }
                    else if (st.m_phase == Stream.PHASE_UNKNOWN)
                    {
                        bExists[(int)StreamPhase.UNKNOWN] = true;
                    }
                    else if (st.m_phase == Stream.PHASE_INPUT)
                    {
                        bExists[(int)StreamPhase.INPUT] = true;
                    }
                }
            }
            
            foreach (Flowsheet subflowsheet in m_subflowsheets)
            {
                subflowsheet.TallyStreams(ref bExists);
            }

        }

        /// <summary>
        /// Appends a Legends element with one line per category present, in a fixed order, then
        /// lines for the largest and smallest flow streams. m_bHysysFlowsheet decides between the
        /// "Energy" label and the Heat and Work pair.
        /// </summary>
        private void GenLegend(XmlDocument aspfd, XmlElement currentFlowSheet)
        {
            bool[] bExists = new bool[(int)StreamPhase.PHASES];
            for (int i = 0; i < (int)StreamPhase.PHASES; i++)
            {
                bExists[i] = false;
            }
            this.TallyStreams(ref bExists);
            
            XmlElement el = aspfd.CreateElement("Legends");
            currentFlowSheet.AppendChild(el);
            if (bExists[(int)StreamPhase.VAPOR])
            {
                GenLegendLine(aspfd, el, (int)StreamPhase.VAPOR, "Vapor", 0);
            }
            if (bExists[(int)StreamPhase.LIQUID])
            {
                GenLegendLine(aspfd, el, (int)StreamPhase.LIQUID, "Liquid", 0);
            }
            if (bExists[(int)StreamPhase.MIXED])
            {
                GenLegendLine(aspfd, el, (int)StreamPhase.MIXED, "Mixed", 0);
            }
            if (m_bHysysFlowsheet)
            {
                if (bExists[(int)StreamPhase.HEAT])
                {
                    GenLegendLine(aspfd, el, (int)StreamPhase.HEAT, "Energy", 0);
                }
            }
            else
            {
                if (bExists[(int)StreamPhase.HEAT])
                {
                    GenLegendLine(aspfd, el, (int)StreamPhase.HEAT, "Heat", 0);
                }
                if (bExists[(int)StreamPhase.WORK])
                {
                    GenLegendLine(aspfd, el, (int)StreamPhase.WORK, "Work", 0);
                }
            }
            if (bExists[(int)StreamPhase.UNKNOWN])
            {
                GenLegendLine(aspfd, el, (int)StreamPhase.UNKNOWN, "No Result&#x0a;or Unknown", 0);
            }
            if (bExists[(int)StreamPhase.INPUT])
            {
                GenLegendLine(aspfd, el, (int)StreamPhase.INPUT, "Input Provided", 0);
            }

            if (m_maxStream != null)
            {
                // Ith is the stream's phase minus one, used as the color index. The input phase is
                // mapped to StreamPhase.INPUT explicitly, and a negative result falls back to
                // UNKNOWN inside GenLegendLine.
                int Ith = m_maxStream.m_phase - 1;
                string format = m_maxStream.LegendFlowFormat(m_maxStreamFlow);
                string unit;
                if (m_bHysysFlowsheet)
                {
                    unit = "kg/s";
                }
                else
                {
                    if (Ith == Stream.PHASE_INPUT - 1)
                    {
                        Ith = (int)StreamPhase.INPUT;
                    }
                    unit = m_maxStream.flowunit;
                }
                string text = "Max. " + m_maxStreamFlow.ToString(format) + " " + unit + "&#x0a;(" + m_maxStream.m_ID + ")";
                // Speed 21 gives the maximum line the same value CalcResult2 assigns to the
                // largest stream. The minimum line uses its stream's own m_flowspeed.
                GenLegendLine(aspfd, el, Ith, text, 21);
            }
            if (m_minStream != null)
            {
                int Ith = m_minStream.m_phase - 1;
                string format = m_minStream.LegendFlowFormat(m_minStreamFlow);
                string unit;
                if (m_bHysysFlowsheet)
                {
                    unit = "kg/s";
                }
                else
                {
                    if (Ith == Stream.PHASE_INPUT - 1)
                    {
                        Ith = (int)StreamPhase.INPUT;
                    }
                    unit = m_minStream.flowunit;
                }
                string text = "Min. " + m_minStreamFlow.ToString(format) + " " + unit + "&#x0a;(" + m_minStream.m_ID + ")";
                GenLegendLine(aspfd, el, Ith, text, m_minStream.m_flowspeed);
            }
        }

        void GensvgLegend(StreamWriter streamWriter)
        {
            TextWriter writer = new StringWriter();
            bool[] bExists = new bool[(int)StreamPhase.PHASES];
            for (int i = 0; i < (int)StreamPhase.PHASES; i++)
            {
                bExists[i] = false;
            }
            this.TallyStreams(ref bExists);

            writer.WriteLine("<g>");
            int yindex = 12;

            if (bExists[(int)StreamPhase.VAPOR])
            {
                GensvgLegendLine(writer, ref yindex, "Vapor", (int) StreamPhase.VAPOR, 12, 3);
            }
            if (bExists[(int)StreamPhase.LIQUID])
            {
                GensvgLegendLine(writer, ref yindex, "Liquid", (int) StreamPhase.LIQUID, 12, 3);
            }
            if (bExists[(int)StreamPhase.MIXED])
            {
                GensvgLegendLine(writer, ref yindex, "Mixed", (int) StreamPhase.MIXED, 12, 3);
            }
            if (m_bHysysFlowsheet)
            {
                if (bExists[(int)StreamPhase.HEAT])
                {
                    GensvgLegendLine(writer, ref yindex, "Energy", (int)StreamPhase.HEAT, 12, 3);
                }
            }
            else
            {
                if (bExists[(int)StreamPhase.HEAT])
                {
                    GensvgLegendLine(writer, ref yindex, "Heat", (int) StreamPhase.HEAT, 12, 3);
                }
                if (bExists[(int)StreamPhase.WORK])
                {
                    GensvgLegendLine(writer, ref yindex, "Work", (int) StreamPhase.WORK, 12, 3);
                }
            }
            if (bExists[(int)StreamPhase.UNKNOWN])
            {
                GensvgLegendLine(writer, ref yindex, "No Result or Unknown", (int) StreamPhase.UNKNOWN, 12, 3);
            }
            if (bExists[(int)StreamPhase.INPUT])
            {
                GensvgLegendLine(writer, ref yindex, "Input Provided", (int) StreamPhase.INPUT, 12, 3);
            }

            if (m_maxStream != null)
            {
                int Ith = m_maxStream.m_phase - 1;
                string format = m_maxStream.LegendFlowFormat(m_maxStreamFlow);
                string unit;
                if (m_bHysysFlowsheet)
                {
                    unit = "kg/s";
                }
                else
                {
                    if (Ith == Stream.PHASE_INPUT - 1)
                    {
                        Ith = (int)StreamPhase.INPUT;
                    }
                    unit = m_maxStream.flowunit;
                }
                string text = "Max. " + m_maxStreamFlow.ToString(format) + " " + unit + " (" + m_maxStream.m_ID + ")";
                GensvgLegendLine(writer, ref yindex, text, Ith, 36, 3);
            }
            if (m_minStream != null)
            {
                int Ith = m_minStream.m_phase - 1;
                string format = m_minStream.LegendFlowFormat(m_minStreamFlow);
                string unit;
                if (m_bHysysFlowsheet)
                {
                    unit = "kg/s";
                }
                else
                {
                    if (Ith == Stream.PHASE_INPUT - 1)
                    {
                        Ith = (int)StreamPhase.INPUT;
                    }
                    unit = m_minStream.flowunit;
                }
                string text = "Min. " + m_minStreamFlow.ToString(format) + " " + unit + " (" + m_minStream.m_ID + ")";
                GensvgLegendLine(writer, ref yindex, text, Ith, 3, 3);
            }

            writer.WriteLine("</g>");

            streamWriter.WriteLine("<svg version=\"1.1\" width=\"100%\" height=\"" + yindex + "\" style=\"fill:none;stroke:black;\" xmlns=\"http://www.w3.org/2000/svg\">");
            streamWriter.Write(writer.ToString());
            streamWriter.WriteLine("</svg>");
        }

        /// <summary>
        /// Adds one Legend element: a 50-unit horizontal line with a two-stop gradient from the
        /// phase color to its light variant. A positive speed gives the StreamNoAnim style with
        /// dash "speed 1", so 21 gives "21 1". Zero or less gives the Stream style with no dash.
        /// </summary>
        private void GenLegendLine(XmlDocument aspfd, XmlElement currentFlowSheet, int type, string text, int speed)
        {
            XmlElement el = aspfd.CreateElement("Legend");
            currentFlowSheet.AppendChild(el);
            el.SetAttribute("Name", text);
            el.SetAttribute("Points", "0,8 50,8");
            if (type < 0)
            {
                type = (int)StreamPhase.UNKNOWN;
            }
            if (speed > 0)
            {
                el.SetAttribute("Style", "StreamNoAnim");
                el.SetAttribute("StrokeDashArray", speed.ToString() + " 1");
            }
            else
            {
                el.SetAttribute("Style", "Stream");
                el.SetAttribute("StrokeDashArray", "");
            }
            XmlElement el2 = aspfd.CreateElement("Stroke");
            el.AppendChild(el2);
            el2.SetAttribute("StartPoint", "0,0");
            el2.SetAttribute("EndPoint", "1,1");
            XmlElement el3 = aspfd.CreateElement("GradientStops");
            el2.AppendChild(el3);
            XmlElement el4 = aspfd.CreateElement("GradientStop");
            el4.SetAttribute("Color", phaseColors[type]);
            el4.SetAttribute("Offset", "0.0");
            el3.AppendChild(el4);
            el4 = aspfd.CreateElement("GradientStop");
            el4.SetAttribute("Color", phaseLightColors[type]);
            el4.SetAttribute("Offset", "1.0");
            el3.AppendChild(el4);
        }

        /// <summary>
        /// Writes one dashed line and its escaped label, then moves yindex down by 20. Negative
        /// types use the UNKNOWN color.
        /// </summary>
        void GensvgLegendLine(TextWriter writer, ref int yindex, string text, int type, int dash, int gap)
        {
            if (type < 0)
            {
                type = (int)StreamPhase.UNKNOWN;
            }

            var color = phaseColors[type];

            writer.WriteLine("<line x1=\"0\" y1=\"" + yindex + "\" x2=\"50\" y2=\"" + yindex + "\" style=\"stroke-dasharray: " +
                             dash + ", " + gap + "; stroke: " + color + "; stroke-width: 2;\" />");


            var y = yindex + 4;

            writer.WriteLine("<text x=\"55\" y=\"" + y + "\" style=\"stroke:black;fill:black\">" + XmlUtility.EscapeXmlChars(text) + "</text>");

            yindex = yindex + 20;
        }

        // Legend area
        private void GenLegend(StreamWriter sw)
        {
            // XAML counterpart of the legend, written as the Legend style that the side panel
            // instantiates. Labels arrive already escaped, because GenLegendLine writes them raw
            // into a Text attribute, where &#x0a; becomes a line break.
            bool[] bExists = new bool[(int)StreamPhase.PHASES];
            for (int i = 0; i < (int)StreamPhase.PHASES; i++)
            {
                bExists[i] = false;
            }
            this.TallyStreams(ref bExists);

            sw.WriteLine("<Style x:Key=\"Legend\" TargetType=\"{x:Type UserControl}\">");
            sw.WriteLine("<Setter Property=\"Template\">");
            sw.WriteLine("<Setter.Value>");
            sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");
            sw.WriteLine("<StackPanel>");
            // Use dummy TextBlock
            sw.WriteLine("<TextBlock Margin=\"0,4\">Legend</TextBlock>");
            // Make StackPanel Instead of Foreach StackPanel
            sw.WriteLine("<StackPanel Name=\"LegendBox\" Orientation=\"Vertical\">");
            if (bExists[(int)StreamPhase.VAPOR])
            {
                GenLegendLine(sw, (int)StreamPhase.VAPOR, "Vapor", 0);
            }
            if (bExists[(int)StreamPhase.LIQUID])
            {
                GenLegendLine(sw, (int)StreamPhase.LIQUID, "Liquid", 0);
            }
            if (bExists[(int)StreamPhase.MIXED])
            {
                GenLegendLine(sw, (int)StreamPhase.MIXED, "Mixed", 0);
            }
            if (m_bHysysFlowsheet)
            {
                if (bExists[(int)StreamPhase.HEAT])
                {
                    GenLegendLine(sw, (int)StreamPhase.HEAT, "Energy", 0);
                }
            }
            else
            {
                if (bExists[(int)StreamPhase.HEAT])
                {
                    GenLegendLine(sw, (int)StreamPhase.HEAT, "Heat", 0);
                }
                if (bExists[(int)StreamPhase.WORK])
                {
                    GenLegendLine(sw, (int)StreamPhase.WORK, "Work", 0);
                }
            }
            if (bExists[(int)StreamPhase.UNKNOWN])
            {
                GenLegendLine(sw, (int)StreamPhase.UNKNOWN, "No Result&#x0a;or Unknown", 0);
            }
            if (bExists[(int)StreamPhase.INPUT])
            {
                GenLegendLine(sw, (int)StreamPhase.INPUT, "Input Provided", 0);
            }

            if (m_maxStream != null)
            {
                int Ith = m_maxStream.m_phase - 1;
                string format = m_maxStream.LegendFlowFormat(m_maxStreamFlow);
                string unit;
                if (m_bHysysFlowsheet)
                {
                    unit = "kg/s";
                }
                else
                {
                    if (Ith == Stream.PHASE_INPUT - 1)
                    {
                        Ith = (int)StreamPhase.INPUT;
                    }
                    unit = m_maxStream.flowunit;
                }
                // Only the variable parts are escaped, so the &#x0a; line-break reference survives
                // into the attribute.
                string text = XmlUtility.EscapeXmlChars("Max. " + m_maxStreamFlow.ToString(format) + " " + unit) + "&#x0a;(" + XmlUtility.EscapeXmlChars(m_maxStream.m_ID) + ")";
                GenLegendLine(sw, Ith, text, 21);
            }
            if (m_minStream != null)
            {
                int Ith = m_minStream.m_phase - 1;
                string format = m_minStream.LegendFlowFormat(m_minStreamFlow);
                string unit;
                if (m_bHysysFlowsheet)
                {
                    unit = "kg/s";
                }
                else
                {
                    if (Ith == Stream.PHASE_INPUT - 1)
                    {
                        Ith = (int)StreamPhase.INPUT;
                    }
                    unit = m_minStream.flowunit;
                }
                string text = XmlUtility.EscapeXmlChars("Min. " + m_minStreamFlow.ToString(format) + " " + unit) + "&#x0a;(" + XmlUtility.EscapeXmlChars(m_minStream.m_ID) + ")";
                GenLegendLine(sw, Ith, text, m_minStream.m_flowspeed);
            }
            sw.WriteLine("</StackPanel>");
            sw.WriteLine("</StackPanel>");
            sw.WriteLine("</ControlTemplate>");
            sw.WriteLine("</Setter.Value>");
            sw.WriteLine("</Setter>");
            sw.WriteLine("</Style>");
        }

        /// <summary>
        /// Writes an empty stream summary group whose metadata only names the six values it covers.
        /// No stream values are written here.
        /// </summary>
        private void GensvgFSStreamSummary(StreamWriter writer)
        {
            writer.WriteLine("<g actid=\"Stream Summary\" id=\"FSStreamSummary\" class=\"svgStreamSummaryTable\" >");

            writer.WriteLine("<desc>FSStreamSummary: Stream Summary Table</desc>");

            writer.WriteLine("<metadata>");
            writer.WriteLine("<simulatedvalue>");
            writer.WriteLine("<value name=\"Temperature\" />");
            writer.WriteLine("<value name=\"Pressure\" />");
            writer.WriteLine("<value name=\"Moleflow\" />");
            writer.WriteLine("<value name=\"Massflow\" />");
            writer.WriteLine("<value name=\"Standardvolumeflow\"/>");
            writer.WriteLine("<value name=\"Vapor Fraction\"/>");
            writer.WriteLine("</simulatedvalue>");
            writer.WriteLine("</metadata>");

            writer.WriteLine("</g>");
        }

        // Lab Element
        private void GenLegendLine(StreamWriter sw, int type, string text, int speed)
        {
            // A negative type uses the UNKNOWN colors. With speed above 0, the line is dashed
            // "speed 1" and an endless one-second animation moves the dash offset from speed + 1
            // down to 0, one full dash period; for speed 21 that is From=22. text is written
            // unescaped.
            if (type < 0)
            {
                type = (int)StreamPhase.UNKNOWN;
            }

            sw.WriteLine("<StackPanel Orientation=\"Horizontal\">");

            if (speed > 0)
            {
                sw.WriteLine("<Polyline Style=\"{StaticResource StreamNoAnim}\" Points=\"0,8 50,8\" StrokeDashArray=\"" + speed.ToString() + " 1\">");
            }
            else
            {
                sw.WriteLine("<Polyline Style=\"{StaticResource Stream}\" Points=\"0,8 50,8\">");
            }

            sw.WriteLine("<Polyline.Stroke>");
            sw.WriteLine("<LinearGradientBrush StartPoint=\"0,0\" EndPoint=\"1,1\">");
            sw.WriteLine("<LinearGradientBrush.GradientStops>");
            sw.WriteLine("<GradientStop Color=\"" + phaseColors[type] +
                            "\" Offset=\"0.0\" />");
            sw.WriteLine("<GradientStop Color=\"" + phaseLightColors[type] +
                            "\" Offset=\"1.0\" />");
            sw.WriteLine("</LinearGradientBrush.GradientStops>");
            sw.WriteLine("</LinearGradientBrush>");
            sw.WriteLine("</Polyline.Stroke>");
            if (speed > 0)
            {
                sw.WriteLine("<Polyline.Triggers>");
                sw.WriteLine("<EventTrigger RoutedEvent=\"Polyline.Loaded\">");
                sw.WriteLine("<EventTrigger.Actions>");
                sw.WriteLine("<BeginStoryboard>");
                sw.WriteLine("<Storyboard>");
                sw.WriteLine("<DoubleAnimation Storyboard.TargetProperty=\"(Polyline.StrokeDashOffset)\" From=\"" +
                    (speed + 1).ToString() + "\" To=\"0\" Duration=\"0:0:1\" RepeatBehavior=\"Forever\" />");
                sw.WriteLine("</Storyboard>");
                sw.WriteLine("</BeginStoryboard>");
                sw.WriteLine("</EventTrigger.Actions>");
                sw.WriteLine("</EventTrigger>");
                sw.WriteLine("</Polyline.Triggers>");
            }
            sw.WriteLine("</Polyline>");
            sw.WriteLine("<TextBlock Margin=\"5,0,0,0\" Text=\"" + text + "\"/>");
            sw.WriteLine("</StackPanel>");
        }

        /// <summary>
        /// Writes the ScrollFrame template: a grid holding AllFlowsheets plus a hidden zoom slider,
        /// scroll bars and value labels. Toggling ZoomTool shows them and puts ScaledCanvas into
        /// ZoomTool's Tag, which the flowsheet canvases use as their style. Zooming and panning are
        /// therefore active only while the tool is on.
        /// </summary>
        private void GenScrollFrame(StreamWriter sw)
        {
            // Template & Setter does not take name appropriately, so pull out the name
            sw.WriteLine("<Style x:Key=\"ScrollFrame\" TargetType=\"{x:Type UserControl}\">");
            sw.WriteLine("<Setter Property=\"Template\">");
            sw.WriteLine("<Setter.Value>");
            sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");
            // Uses the same capped zoom ceiling and metrics as Genaspfd. With m_scale 0.05, the
            // slider runs from 0.5 to 6, and the scroll bars span -w to w with viewport and large
            // step w/5 and small step w/20.
            float scale = m_Env.m_scale * 100.0f + 1f;
            if (scale < 1)
            {
                scale = 2f;
            }
            else if (scale > 8)
            {
                scale = 8f;
            }
            int w = (int)(m_fullwidth / 2 * scale);
            int h = (int)(m_Env.m_height / 2 * scale);
            // Delta is 1/5 of Width or Height
            int dlx = w / 5;
            int dly = h / 5;
            // Small Delta is 1/20 of Width or Height
            int sdx = w / 20;
            int sdy = h / 20;
            sw.WriteLine("<Grid>");
            sw.WriteLine("<Grid.ColumnDefinitions>");
            sw.WriteLine("<ColumnDefinition Width=\"30\" />");
            sw.WriteLine("<ColumnDefinition Width=\"40\" />");
            sw.WriteLine("<ColumnDefinition Width=\"200\" />");
            sw.WriteLine("<ColumnDefinition Width=\"170\" />");
            sw.WriteLine("<ColumnDefinition Width=\"*\" />");
            sw.WriteLine("</Grid.ColumnDefinitions>");
            sw.WriteLine("<Grid.RowDefinitions>");
            sw.WriteLine("<RowDefinition Height=\"30\" />");
            sw.WriteLine("<RowDefinition Height=\"20\" />");
            sw.WriteLine("<RowDefinition Height=\"210\" />");
            sw.WriteLine("<RowDefinition Height=\"*\" />");
            sw.WriteLine("</Grid.RowDefinitions>");
            sw.WriteLine("<Grid.Resources>");

            sw.WriteLine("<!-- Grid Resources -->");

            sw.WriteLine("</Grid.Resources>");

            // Smaller part belongs to main window, so need to be separated from flowsheet canvas
            sw.WriteLine("<!-- Stream Mapping Table -->");
            sw.WriteLine("<UserControl Name=\"Flowsheets\" Style=\"{StaticResource AllFlowsheets}\"/>");

            // Zoom & Pan Tool Box
            sw.WriteLine("<Rectangle Name=\"BackPane\" Grid.Row=\"0\" Grid.Column=\"0\" Grid.ColumnSpan=\"4\" Fill=\"White\" Visibility=\"Hidden\"/>");
            sw.WriteLine("<Rectangle Name=\"BackPane2\" Grid.Row=\"1\" Grid.Column=\"0\" Grid.RowSpan=\"2\" Fill=\"White\" Visibility=\"Hidden\"/>");

            sw.WriteLine("<Slider Name=\"ZoomScale\" Style=\"{StaticResource Slider}\" Grid.Row=\"3\" Grid.Column=\"0\" Grid.ColumnSpan=\"2\" Width=\"40\" Height=\"150\"");
            sw.WriteLine(" Orientation=\"Vertical\" HorizontalAlignment=\"Left\" VerticalAlignment=\"Top\" SmallChange=\"0.1\" AutoToolTipPlacement=\"TopLeft\" AutoToolTipPrecision=\"2\"");
            sw.WriteLine(" ToolTip=\"Zoom Scale\" Minimum=\"0.5\" Maximum=\"" + scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Value=\"1\" Margin=\"4,8,4,4\" Visibility=\"Hidden\"/>");

            sw.WriteLine("<TextBlock Name=\"XScrollValue\" Grid.Row=\"0\" Grid.Column=\"1\" Text=\"{Binding ElementName=XScroll,Path=Value,StringFormat=\\{0:F0\\}}\"");
            sw.WriteLine(" HorizontalAlignment=\"Center\" VerticalAlignment=\"Top\" FontWeight=\"Bold\" Visibility=\"Hidden\" Background=\"#CCCCFF\" Padding=\"4\" Margin=\"4\"/>");
            sw.WriteLine("<ScrollBar Name=\"XScroll\" Grid.Row=\"0\" Grid.Column=\"2\" Orientation=\"Horizontal\"" + " Width=\"200\" Background=\"#f5f1bf\"");
            sw.WriteLine(" Minimum=\"" + (-w) + "\" Maximum=\"" + w + "\" ViewportSize=\"" + dlx + "\"");
            sw.WriteLine(" LargeChange=\"" + dlx + "\" SmallChange=\"" + sdx + "\" Visibility=\"Hidden\">");
            sw.WriteLine("<ScrollBar.LayoutTransform>");
            // Rotating the bar by 180 degrees reverses which end holds its maximum value.
            sw.WriteLine("<RotateTransform Angle=\"180\" />");
            sw.WriteLine("</ScrollBar.LayoutTransform>");
            sw.WriteLine("</ScrollBar>");
            sw.WriteLine("<TextBlock Name=\"YScrollValue\" Grid.Row=\"1\" Grid.Column=\"0\" Grid.ColumnSpan=\"2\" Text=\"{Binding ElementName=YScroll,Path=Value,StringFormat=\\{0:F0\\}}\"");
            sw.WriteLine(" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\" FontWeight=\"Bold\" Visibility=\"Hidden\" Background=\"#CCCCFF\" Padding=\"4\" Margin=\"4,0,0,0\"/>");
            sw.WriteLine("<ScrollBar Name=\"YScroll\" Grid.Row=\"2\" Grid.Column=\"0\" Orientation=\"Vertical\" Height=\"200\" Background=\"#f5f1bf\"");
            sw.WriteLine(" Minimum=\"" + (-h) + "\" Maximum=\"" + h + "\" ViewportSize=\"" + dly + "\"");
            sw.WriteLine(" LargeChange=\"" + dly + "\" SmallChange=\"" + sdy + "\" Visibility=\"Hidden\">");
            sw.WriteLine("<ScrollBar.LayoutTransform>");
            sw.WriteLine("<RotateTransform Angle=\"180\" />");
            sw.WriteLine("</ScrollBar.LayoutTransform>");
            sw.WriteLine("</ScrollBar>");
            sw.WriteLine("<ToggleButton Name=\"ZoomTool\" Grid.Column=\"0\" Grid.Row=\"0\" ToolTip=\"Zoom and Pan Tool\" Margin=\"4\">Z</ToggleButton>");
            sw.WriteLine("</Grid>");
            sw.WriteLine("<ControlTemplate.Triggers>");
            sw.WriteLine("<Trigger SourceName=\"ZoomTool\" Property=\"IsChecked\" Value=\"true\" >");
            sw.WriteLine("<Setter TargetName=\"ZoomTool\" Property=\"Background\" Value=\"Red\" />");
            sw.WriteLine("<Setter TargetName=\"ZoomScale\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("<Setter TargetName=\"XScroll\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("<Setter TargetName=\"YScroll\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("<Setter TargetName=\"XScrollValue\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("<Setter TargetName=\"YScrollValue\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("<Setter TargetName=\"BackPane\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("<Setter TargetName=\"BackPane2\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("<Setter TargetName=\"ZoomTool\" Property=\"Tag\" Value=\"{StaticResource ScaledCanvas}\" />");
            sw.WriteLine("</Trigger>");
            sw.WriteLine("</ControlTemplate.Triggers>");
            sw.WriteLine("</ControlTemplate>");
            sw.WriteLine("</Setter.Value>");
            sw.WriteLine("</Setter>");
            sw.WriteLine("</Style>");


        }

        /// <summary>
        ///  Draw metafile on the context
        /// </summary>
        /// <param name="g"></param>
        public void Draw(Graphics g)
        {
            // Objects are reset before any drawing. Streams are drawn first, unless m_bSwfMode is
            // set, and everything else afterwards, so other objects are painted on top of streams.
            // Sub-sheets then draw onto the same Graphics.
            foreach (Pfsobj pfs in m_objects)
            {
                pfs.Reset();
            }
            // Draw Streams first
            if (!m_bSwfMode)
            {
                foreach (Pfsobj pfs in m_objects)
                {
                    if (pfs.m_class == ObjectTypeEnum.Stream)
                    {
                        pfs.Draw(g, m_Env);
                    }
                }
            }
            foreach (Pfsobj pfs in m_objects)
            {
                if (pfs.m_class != ObjectTypeEnum.Stream)
                {
                    pfs.Draw(g, m_Env);
                }
            }
            foreach (Flowsheet subflowsheet in m_subflowsheets)
            {
                subflowsheet.Draw(g);
            }
        }

        public void GetScrollValue(bool bVertical, out int minVal, out int maxVal, out int Value, out int delta)
        {
            // Scrolling and zooming state lives in m_Env; these three methods only forward to it.
            m_Env.GetScrollValue(bVertical, out minVal, out maxVal, out Value, out delta);
        }

        public void SetScrollValue(bool bVertical, int Value)   
        {
            m_Env.SetScrollValue(bVertical, Value);
        }

        public void Scroll(int dx, int dy)
        {
            m_Env.Scroll(dx, dy);
        }

        /// <summary>
        /// Creates terminal Blocks for a stream's open ends, each with the stream's ID and placed
        /// at an end of its first route. Nothing happens when that route has no points.
        /// </summary>
        private void AddTerminal(Stream stream)
        {
            if (stream.m_Route[0].Count == 0)
            {
                return;
            }
            // m_nTerminal is treated as a bit mask: every i from Side.Feed to Side.Prod whose bits
            // overlap it gets a block. Only i equal to Side.Feed makes a FEED block, at the first
            // route point; any other makes a PROD block at the last point.
            for (int i = (int)Side.Feed; i <= (int)Side.Prod; i++)
            {
                if ((stream.m_nTerminal & i) > 0)
                {
                    string name = (i == (int)Side.Feed) ? "FEED" : "PROD";
                    Block block = new Block();
                    m_objects.Add(block);
                    block.m_nTerminal = i;
                    block.m_ID = stream.m_ID;
                    block.m_ModelName = name;
                    // The icon follows the stream class: HEAT for energy, WORK for work, MATERIAL
                    // otherwise.
                    if (stream.m_nStrClass == Stream.CLASS_ENERGY)
                    {
                        block.m_IconName = "HEAT";
                    }
                    else if (stream.m_nStrClass == Stream.CLASS_WORK)
                    {
                        block.m_IconName = "WORK";
                    }
                    else
                    {
                        block.m_IconName = "MATERIAL";
                    }
                    ArrayList routes = stream.m_Route[0];
                    bool isFirstTerminal = (i == (int)Side.Feed);
                    Vector v = (isFirstTerminal ? routes[0] : routes[routes.Count - 1]) as Vector;
                    // The orientation comes from the route segment that touches the terminal.
                    block.m_RotateMirrorState = getArrowOrientation(routes, isFirstTerminal);
                    block.SetPosition(v.m_X, v.m_Y);
                    block.SetIcon(m_iconlib);
                }
            }
        }

        /// <summary>
        /// Picks a rotation from the direction of the end segment, from curV to nextV; feed
        /// terminals use the first two points, product terminals the last two. Upward (smaller y)
        /// gives Rotate90, else leftward Rotate180, else downward Rotate270, else none. A feed
        /// route from (0,0) to (0,-5) gives Rotate90. A single-point route keeps the default.
        /// </summary>
        private MetadataSDK.pfsicon.RotationAndMirror getArrowOrientation(ArrayList routes, bool isFirstTerminal)
        {
            MetadataSDK.pfsicon.RotationAndMirror result = new MetadataSDK.pfsicon.RotationAndMirror();

            if (routes.Count > 1)
            {
                Vector nextV, curV;
                if (isFirstTerminal)
                {
                    nextV = routes[1] as Vector;
                    curV = routes[0] as Vector;
                } else {
                    nextV = routes[routes.Count - 1] as Vector;
                    curV = routes[routes.Count - 2] as Vector;
                }
                
                result.RotateState = nextV.m_Y < curV.m_Y ? MetadataSDK.pfsicon.Rotation.Rotate90 :
                    nextV.m_X < curV.m_X ? MetadataSDK.pfsicon.Rotation.Rotate180 :
                    nextV.m_Y > curV.m_Y ? MetadataSDK.pfsicon.Rotation.Rotate270 : MetadataSDK.pfsicon.Rotation.RotateNone;
            }
            return result;
        }

        // m_scale is changed only for the actual window resize
        public void Resize(int width, int height, bool bPng)
        {
            // Sizes the window for width x height on this sheet and all sub-sheets. The drawing
            // width is 10 less than the full width unless producing PNG, so 800 gives 790
            // interactively.
            m_bSmallSize = width <= 300;
            m_Env.Reset();
            m_fullwidth = width;
            if (bPng)
            {
                m_Env.m_width = width;
            }
            else
            {
                m_Env.m_width = width - 10;
            }
            m_Env.m_height = height;
            m_Env.SetWindow();

            foreach (Flowsheet subsheet in m_subflowsheets)
            {
                subsheet.Resize(width, height, bPng);
            }
            // The 0.11 zoom cap applies per sheet after its children are sized, since each
            // sub-sheet runs the same check.
            if (m_Env.m_scale > 0.11)
            {
                m_Env.ZoomToScale(0.11f);
            }
        }

        /// <summary>
        /// Lets Pfsenv compute the window for m_scale, capped at 0.11, and records the resulting
        /// size. An environment width of 1234.2 gives m_width 1244.2, m_fullwidth 1245 and
        /// m_bSmallSize false. Each sub-sheet uses its own m_scale.
        /// </summary>
        public void Resize()
        {
            if (m_scale > 0.11)
            {
                m_scale = 0.11f;
            }
            m_Env.Reset();
            // 1280x1024 with scale -  0.9f,0.5f,0.1f,  0.05f = > for 2280 columns.
            m_Env.SetWindow(m_scale);
            m_width = m_Env.m_width + 10;
            m_fullwidth = (int)Math.Ceiling(m_width);
            m_bSmallSize = m_fullwidth <= 300;
            m_height = m_Env.m_height;
            foreach (Flowsheet subsheet in m_subflowsheets)
            {
                subsheet.Resize();
            }
        }

        // Enumerate all objects and Calculate the total size

        public void CalcSize()
        {
            // Recomputes the drawing bounds from blocks whose label location is set. Each
            // candidate starts from the current extremes, and only smaller minima or larger maxima
            // are taken. The bounds and coefficients change only if at least one block qualified;
            // otherwise the environment keeps its previous bounds.
            float minx = 1e30f, miny = 1e30f, maxx = -1e30f, maxy = -1e30f;
            bool bCalclabel = false;
            foreach (Pfsobj pfs in m_objects)
            {
                float pminx = minx, pmaxx = maxx, pmaxy = maxy, pminy = miny;
                if (pfs.GetField(m_Env, ref pminx, ref pmaxy, ref pmaxx, ref pminy))
                {
                    // The cast requires every object whose GetField returns true to be a Block.
                    Block block = (Block)pfs;
                    if (block.m_bLabelLocationSet)
                    {
                        bCalclabel = true;
                        if (pminx < minx)
                        {
                            minx = pminx;
                        }
                        if (pmaxx > maxx)
                        {
                            maxx = pmaxx;
                        }
                        if (pmaxy > maxy)
                        {
                            maxy = pmaxy;
                        }
                        if (pminy < miny)
                        {
                            miny = pminy;
                        }
                    }
                }
            }
            if (bCalclabel)
            {
                m_Env.m_minx = minx;
                m_Env.m_miny = miny;
                m_Env.m_maxx = maxx;
                m_Env.m_maxy = maxy;
                m_Env.CalcCoefficient();
            }
        }

        // Compare Flow and Record Max. Flow & Max. Flow Stream
        public void CalcResult(int compo)
        {
            // Finds the largest and smallest positive flow among this sheet's streams that have
            // results, for the total flow (compo 0) or for component compo. Flows 5, 0 and 12 give
            // max 12 and min 5. With no positive flow the max is 0 and the min stays at the 1e30
            // sentinel. A mixed flow basis returns before anything, sub-sheets included.
            if (m_mixedflowbase)
            {
                return;
            }
            double maxFlow = 0.0;
            double minFlow = 1e30;
            foreach (Pfsobj pfs in m_objects)
            {
                if (pfs is Stream)
                {
                    Stream stream = pfs as Stream;
                    if (stream.m_flowrate != null)
                    {
                        double val = (compo == 0) ? stream.m_totalFlow : stream.m_flowrate[compo - 1];
                        // Only positive flows count: maxFlow starts at 0, and zero flows are
                        // excluded from the minimum.
                        if (val > maxFlow)
                        {
                            maxFlow = val;
                            m_maxStream = stream;
                        }
                        if (val > 0.0 && val < minFlow)
                        {
                            minFlow = val;
                            m_minStream = stream;
                        }
                    }
                }
            }
            m_maxStreamFlow = maxFlow;
            m_minStreamFlow = minFlow;
            foreach (Flowsheet subsheet in m_subflowsheets)
            {
                subsheet.CalcResult(compo);
            }
        }

        /// <summary>
        /// Folds each child's maximum and minimum into this sheet after processing the child's own
        /// subtree. After a root call, the root holds the tree-wide extremes that MaxStreamFlow
        /// returns. Run it after CalcResult, which sets the per-sheet values.
        /// </summary>
        public void CalcResult1()
        {
            foreach (Flowsheet subsheet in m_subflowsheets)
            {
                subsheet.CalcResult1();
                if (subsheet.m_maxStreamFlow > m_maxStreamFlow)
                {
                    m_maxStreamFlow = subsheet.m_maxStreamFlow;
                    m_maxStream = subsheet.m_maxStream;
                }
                // A child with no positive flow keeps the 1e30 sentinel, so it never replaces a
                // real minimum.
                if (subsheet.m_minStreamFlow < m_minStreamFlow)
                {
                    m_minStreamFlow = subsheet.m_minStreamFlow;
                    m_minStream = subsheet.m_minStream;
                }
            }
        }

        /// <summary>
        /// Sets animation speed and dash density per stream. Speed is floor(flow * 20 / root max) +
        /// 1, running from 1 up to 21 at the maximum; max 100 and flow 37 give 8. In a component
        /// view, density is 12 - floor(10 * component / total); otherwise it stays 7. Without
        /// results or with a zero maximum, the total view gets speed 5 and a component view 0.
        /// </summary>
        public void CalcResult2(int compo)
        {
            double maxFlow = MaxStreamFlow;
            foreach (Pfsobj pfs in m_objects)
            {
                if (pfs is Stream)
                {
                    Stream stream = pfs as Stream;
                    int speed = 0;
                    int concen = 7;
                    if (maxFlow > 0 && stream.m_flowrate != null)
                    {
                        double val = (compo == 0) ? stream.m_totalFlow : stream.m_flowrate[compo - 1];
                        if (val > 0.0)
                        {
                            // Truncation happens before adding 1, so a stream at 4.9% of the
                            // maximum still gets speed 1, since 0.98 truncates to 0.
                            speed = (int)(val * 20.0 / maxFlow) + 1;
                        }
                        if (compo > 0 && stream.m_totalFlow > 0.0)
                        {
                            // A richer stream gets a lower number. The share is truncated to
                            // tenths first, so 0.29 counts as 2 and gives 10, a quarter share also
                            // gives 10, and a pure stream gives 2.
                            concen = 12 - (int)(stream.m_flowrate[compo - 1] * 10.0 / stream.m_totalFlow);
                        }
                    }
                    else
                    {
                        if (compo == 0)
                        {
                            speed = 5;
                        }
                    }
                    stream.m_flowspeed = speed;
                    stream.m_flowconc = concen;
                }
            }
            foreach (Flowsheet subsheet in m_subflowsheets)
            {
                subsheet.CalcResult2(compo);
            }
        }

        /// <summary>
        /// Lets every stream of this sheet and of its sub-sheets resolve its ports, passing the
        /// sheet each stream belongs to.
        /// </summary>
        public void ConnectPorts()
        {
            foreach (Pfsobj pfs in m_objects) 
            { 
                if (pfs is Stream)
                {
                    Stream stream = pfs as Stream;
                    stream.ConnectPorts(this);
                }
            }
            foreach (Flowsheet sheet in m_subflowsheets)
            {
                sheet.ConnectPorts();
            }
        }

        /// <summary>
        /// Returns the position just after word when line starts with it, and 0 otherwise;
        /// MatchLine("ID: B1", "ID:") is 3. A null line also returns the length of word, which is
        /// how LoadBkp's ENDAX loop stops at end of stream.
        /// </summary>
        internal static int MatchLine(string line, string word)
        {
            if (line != null && !line.StartsWith(word))
            {
                return 0;
            }
            return word.Length;
        }

        /// <summary>
        /// Returns the position just after the first occurrence of word at or beyond start, or 0 if
        /// it is absent. Searching "? MEASUREMENT" in "x ? MEASUREMENT T1" from 0 gives 2 + 13 =
        /// 15.
        /// </summary>
        internal static int FindLine(string line, int start, string word)
        {
            int begin = line.Substring(start).IndexOf(word);
            if (begin < 0)
            {
                return 0;
            }
            else
            {
                return start + begin + word.Length;
            }
        }

        /// <summary>
        /// Returns the next token, reading further lines while the current one has none left.
        /// Afterwards line and pos refer to where the token was found. At end of stream it returns
        /// "".
        /// </summary>
        internal static string NextWord(StreamReader sr, ref string line, ref int pos)
        {
            string s;
            while ((s = GetString(line, ref pos)) == "")
            {
                line = sr.ReadLine();
                if (null == line)
                {
                    return "";
                }
                pos = 0;
            }
            return s;
        }

        /// <summary>
        /// Skips spaces and parses the characters up to the next space as an int in the current
        /// culture. An empty token gives 0, and a non-numeric one throws. After MatchLine on "# of
        /// PFS Objects = 12", pos is 19 and the result is 12.
        /// </summary>
        internal static int GetInt(string line, ref int pos)
        {
            while (pos < line.Length && line[pos] == ' ')
            {
                pos++;
            }
            int begin = pos;
            while (pos < line.Length && line[pos] != ' ')
            {
                pos++;
            }
            if (pos <= begin)
            {
                return 0;
            }
            else
            {
                return int.Parse(line.Substring(begin, pos - begin));
            }
        }

        /// <summary>
        /// Uses the same token rule with the invariant culture. Unlike GetInt, an empty or invalid
        /// token throws FormatException.
        /// </summary>
        internal static float GetFloat(string line, ref int pos)
        {
            while (pos < line.Length && line[pos] == ' ')
            {
                pos++;
            }
            int begin = pos;
            while (pos < line.Length && line[pos] != ' ')
            {
                pos++;
            }
            return float.Parse(line.Substring(begin, pos - begin), CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Returns the next space-delimited token, or the text between double quotes when the token
        /// starts with one, and leaves pos after it. For ID: "A B" x from pos 3, it returns A B and
        /// leaves pos at 9. Only spaces count as separators, and "" means the line is exhausted.
        /// </summary>
        internal static string GetString(string line, ref int pos)
        {
            while (pos < line.Length && line[pos] == ' ')
            {
                pos++;
            }
            if (pos == line.Length)
            {
                return "";
            }
            int begin = pos;
            if (line[pos] == '"')
            {
                begin = pos = pos + 1;
                while (pos < line.Length && line[pos] != '"')
                {
                    pos++;
                }
                pos++;
                return line.Substring(begin, pos - begin - 1);
            }
            else
            {
                while (pos < line.Length && line[pos] != ' ')
                {
                    pos++;
                }
            }
            return line.Substring(begin, pos - begin);
        }

        // scan bkp file to detect Flowsheets
        // This is less robust since it detects keywords to detect flowsheet boundaries
        // which may not be defined at all (not using ViewPort, GROUP etc.)
        public bool ScanBkp(StreamReader sr, int mode, string flowsheet)
        {
            // Reads until the section for flowsheet is reached, returning true with the reader
            // positioned there, or false at end of stream. Mode 0 matches PFSVData for Main or a
            // #HIERPFSVDATA header whose next token is the name. Mode 1 stops at $_SUMMARY_FILE.
            // In every mode, measurements met on the way are added as MEASUREMENT blocks.
            Flowsheet fsheet = this;
            string line;
            Block block = null;
            while ((line = sr.ReadLine()) != null)
            {
                int pos = 0;
                // mode: 0 => aspen, 1 => aspen dynamic, 2 => hysys
                if (mode == 0)
                {
                    if (flowsheet == "Main" && line.StartsWith("PFSVData"))
                    {
                        return (true);
                    }
                    else if (line.StartsWith("#HIERPFSVDATA"))
                    {
                        line = sr.ReadLine();
                        pos = 0;
                        string hierName = Flowsheet.NextWord(sr, ref line, ref pos);
                        if (hierName == flowsheet)
                        {
                            return (true);
                        }
                    }
                }
                if (mode == 1 && line.StartsWith("$_SUMMARY_FILE"))
                {
                    return (true);
                }
                if ((pos = FindLine(line, pos, "? MEASUREMENT")) > 0)
                {
                    string tagname = Flowsheet.NextWord(sr, ref line, ref pos);
                    int p;
                    // The part before the last dot names the sheet, looked up by exact name among
                    // the descendants. "A.B.M1" looks for a sheet named "A.B" and creates tag M1.
                    // An unknown or absent sheet puts the block on this one.
                    if ((p = tagname.LastIndexOf('.')) >= 0)
                    {
                        string sheetname = (tagname.Substring(0, p));
                        tagname = tagname.Substring(p + 1);
                        if ((fsheet = this.SearchFlowsheet(sheetname)) == null)
                        {
                            // Hmm, The sheet is not defined ?
                            fsheet = this;
                        }
                    }
                    else
                    {
                        fsheet = this;
                    }
                    // Create New Measurement
                    block = new Block();
                    block.m_ID = tagname;
                    block.m_ModelName = "MEASUREMENT";
                    fsheet.m_objects.Add(block);
                }
            }
            return (false);
        }

        // Most PFS Objects expected to be Flowsheet object here
        public void LoadBkp(PfsStreamReader sr, XmlDocument xmldoc)
        {
            // Is Next Section Keyword
            bool bSection = false;
            // Parses the object list after the header "# of PFS Objects = N", one record per
            // iteration. Lines the record handlers do not consume are left for the next iteration.
            // If the first line is not the header, nothing is parsed. Afterwards the section list
            // and drawing bounds are recomputed.
            string line;
            string keyword = "# of PFS Objects = ";
            line = sr.ReadLine();
            int pos;
            if ((pos = Flowsheet.MatchLine(line, keyword)) > 0)
            {
                int numObjs = Flowsheet.GetInt(line, ref pos);
                for( int i = 0 ; i < numObjs ; i++ )
                {
                    // If already set
                    if (bSection == false)
                    {
                        line = sr.ReadLine();
                    }
                    // If no more set;
                    bSection = false;
                    if (line == null)
                    {
                        break;
                    }

                    // SIZE raises numObjs, so it does not use up one of the N object slots. Its
                    // coordinates are read but not stored.
                    if ((pos = MatchLine(line, "SIZE")) > 0)
                    {
                        float llx = Flowsheet.GetFloat(line, ref pos);
                        float lly = Flowsheet.GetFloat(line, ref pos);
                        float urx = Flowsheet.GetFloat(line, ref pos);
                        float ury = Flowsheet.GetFloat(line, ref pos);
                        ++numObjs;
                    }
                    // Block represents Aspen Block
                    else if ((pos = MatchLine(line, "BLOCK")) > 0)
                    {
                        // The ID line follows the record keyword. An existing object with that ID
                        // is reused so it is not added twice, then it reads its own lines and
                        // picks its icon.
                        line = sr.ReadLine();
                        if ((pos = MatchLine(line, "ID:")) > 0)
                        {
                            string aspenTagid = Flowsheet.GetString(line, ref pos);
                            Block block;
                            if ((block = SearchBlock(aspenTagid, ObjectTypeEnum.Block)) == null)
                            {
                                // New Block
                                block = new Block();
                                block.m_ID = aspenTagid;
                                m_objects.Add(block);
                            }
                            block.LoadBkp(sr, this);
                            block.SetIcon(m_iconlib);
                        }
                    }
                    // Stream represents Aspen Stream
                    else if ((pos = MatchLine(line, "STREAM")) > 0)
                    {
                        line = sr.ReadLine();
                        if ((pos = MatchLine(line, "ID:")) > 0)
                        {
                            string ppID = Flowsheet.GetString(line, ref pos);
                            Stream stream = null;
                            if ((stream = (Stream) SearchBlock(ppID, ObjectTypeEnum.Stream)) == null)
                            {
                                bool bValid = false;

                                // A dotted ID whose prefix (two or more characters) names a
                                // calculator, design-spec or transfer block is still parsed, so
                                // its lines are consumed, but the stream is not added to the
                                // sheet.
                                if (ppID.IndexOf('.') > 1 )
                                {
                                    //check whether the block is a SpecialBlock
                                    string ppFsBlockID = ppID.Substring(0, ppID.IndexOf('.'));
                                       if (xmldoc != null && this.IsSpecialBlock(xmldoc, ppFsBlockID))
                                       {
                                           bValid = true;
                                       }
                                }
                                stream = new Stream();
                                stream.m_ID = ppID;
                                if (!bValid)
                                {
                                    m_objects.Add(stream);
                                }
                            }
                            if (stream != null)
                            {
                                stream.LoadBkp(sr, this);

                                // Copy Feed-Product Stream Route to Blocks
                                if (stream.m_nTerminal != 0)
                                {
                                    AddTerminal(stream);
                                }
                            }
                        }
                    }

                    // AXobj represents MS Excel or Word
                    else if ((pos = MatchLine(line, "AXOBJECT")) > 0)
                    {
                        // The Dim values default to -1 when absent, which centers the table at
                        // (-1, -1).
                        float llx = -1f, lly = -1f, urx = -1f, ury = -1f;

                        line = sr.ReadLine();
                        if ((pos = MatchLine(line, "Dim:")) > 0)
                        {
                            llx = Flowsheet.GetFloat(line, ref pos);
                            lly = Flowsheet.GetFloat(line, ref pos);
                            urx = Flowsheet.GetFloat(line, ref pos);
                            ury = Flowsheet.GetFloat(line, ref pos);
                        }
                        line = sr.ReadLine();
                        if ((pos = MatchLine(line, "Path:")) > 0)
                        {
                            // Path : .....
                            string [] paths = line.Split( '.', ' ' );
                            // The last token after splitting on '.' and ' ' names the table, so
                            // "Path: FS.B1.TABLE1" gives TABLE1. The table is centered on Dim, so
                            // 0 0 10 4 gives (5, 2).
                            string modelTableName = paths[paths.Length-1];
                            CustomTable customTable;
                            if ((customTable = SearchModelTable(modelTableName)) == null)
                            {
                                customTable = new CustomTable();
                                customTable.m_ID = modelTableName;
                                m_objects.Add(customTable);
                            }
                            customTable.SetPosition((llx + urx) / 2, (lly + ury) / 2);
                            customTable.SetIcon(m_iconlib);

                            // Skip Other Descriptions
                            while (true)
                            {
                                // Lines are skipped up to ENDAX. At end of stream, MatchLine on
                                // null also ends the loop.
                                line = sr.ReadLine();
                                if ((pos = MatchLine(line, "ENDAX")) > 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else if ((MatchLine(line, "LEGEND") > 0) || (MatchLine(line, "DISPLAY") > 0))
                    {
                        // Skip Next Line
                        bool bSection2 = true;
                        // After LEGEND or DISPLAY, lines are skipped until one starts with a known
                        // section keyword. bSection keeps that line for the next iteration instead
                        // of reading a new one.
                        while (bSection2)
                        {
                            line = sr.ReadLine();
                            if (line == null)
                            {
                                break;
                            }
                            foreach (string stringName in _sectionHeaderArray)
                            {
                                if (line.StartsWith(stringName))
                                {
                                    bSection = true;
                                    bSection2 = false;
                                    break;
                                }
                            }

                        }
                    }
                }
            }
            CheckSections();
            CalcSize();
        }

        // Checks whether the block is a calculator, design-spec or transfer block
        private bool IsSpecialBlock(XmlDocument xmldoc, string block)
        {
            // Union query over the three sections. Escaped names use ESCAPE elements matched by
            // their Name attribute.
            string xpath = "/Root/CALCULATOR/" + block + "| /Root/DESIGN-SPEC/" + block + "| /Root/TRANSFER/" + block;
            if (Metadata_SDK.BkpParser.InvalidName(block))
            {
                xpath = string.Format("/Root/CALCULATOR/ESCAPE[@Name={0}]|/Root/DESIGN-SPEC/ESCAPE[@Name={0}]|/Root/TRANSFER/ESCAPE[@Name={0}]", XmlUtility.GetXPathString(block));
            }
            return (xmldoc.SelectSingleNode(xpath) != null);
        }

        /// <summary>
        /// Finds a CustomTable of exactly that type by ID. When m_bHysysFlowsheet is false and
        /// there are sub-sheets, the first dot splits off a sheet name: "FS1.T1" searches child FS1
        /// for "T1". If no child is named FS1, this sheet's own objects are searched for "T1".
        /// </summary>
        public CustomTable SearchModelTable(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (!m_bHysysFlowsheet && name.IndexOf('.') > 0 && m_subflowsheets.Count > 0)
            {
                int ith = name.IndexOf('.');
                string fname = name.Substring(0, ith);
                name = name.Substring(ith + 1);
                foreach (Flowsheet fs in m_subflowsheets)
                {
                    if (fs.m_name == fname)
                    {
                        return fs.SearchModelTable(name);
                    }
                }
            }
            foreach (Pfsobj pfs in m_objects)
            {
                if (pfs.GetType() == typeof(CustomTable) && (((CustomTable)pfs).m_ID == name))
                {
                    return ((CustomTable) pfs);
                }
            }
            return (null);
        }

        /// <summary>
        /// Same lookup rule for blocks and streams, matching m_class and ID: "B1.S3" searches child
        /// B1 for S3. A dot at the start of the name, or no sub-sheets, leaves the name whole.
        /// </summary>
        public Block SearchBlock(string name, ObjectTypeEnum oclass)
        {
            if (name == null)
            {
                return null;
            }
            if (!m_bHysysFlowsheet && name.IndexOf('.') > 0 && m_subflowsheets.Count > 0)
            {
                int ith = name.IndexOf('.');
                string fname = name.Substring(0, ith);
                name = name.Substring(ith + 1);
                foreach (Flowsheet fs in m_subflowsheets)
                {
                    if (fs.m_name == fname)
                    {
                        return fs.SearchBlock(name, oclass);
                    }
                }
            }
            foreach (Pfsobj pfs in m_objects)
            {
                if (pfs.m_class == oclass && (((Block)pfs).m_ID == name))
                {
                    return ((Block)pfs);
                }
            }
            return (null);
        }

        /// <summary>
        /// "(PARENT)" returns the parent, which is null on the root. Otherwise descendants are
        /// searched depth-first and the first exact name match wins; this sheet's own name is not
        /// compared.
        /// </summary>
        public Flowsheet SearchFlowsheet(string name)
        {
            if (name == "(PARENT)")
            {
                return m_parent;
            }
            foreach (Flowsheet fs in m_subflowsheets)
            {
                if (fs.m_name == name)
                {
                    return fs;
                }
                if (fs.m_subflowsheets.Count > 0)
                {
                    Flowsheet found;
                    found = fs.SearchFlowsheet(name);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return (null);
        }

        // Evaluate # of sections from all Stream Objects
        private void CheckSections()
        {
            // Collects distinct non-empty section names from this sheet's Block-class objects, in
            // order of first appearance. Sections A, empty, B, A give [A, B] and m_Nsections 2.
            // Names already in the list are skipped, so repeated calls add nothing new.
            foreach (Pfsobj pfs in m_objects)
            {
                if (pfs.m_class == ObjectTypeEnum.Block)
                {
                    string sectionName = ((Block)pfs).m_SectionName;
                    if (sectionName == null || sectionName == "")
                    {
                        continue;
                    }
                    bool bKnown = false;
                    foreach (string sectionTag in m_sections)
                    {
                        if (sectionTag == sectionName)
                        {
                            bKnown = true;
                            break;
                        }
                    }
                    if (bKnown == false)
                    {
                        m_sections.Add(sectionName);
                    }
                }
            }
            m_Nsections = m_sections.Count;
        }

        /// <summary>
        /// Keywords that end LoadBkp's LEGEND and DISPLAY skip. They are matched as line prefixes.
        /// </summary>
        private static string[] _sectionHeaderArray = new string[] {
            "VIEWPORT", "BLOCK", "STREAM", "GROUP", "DISPLAY", "TABLE", "LEGEND", "OLEOBJECT", "AXOBJECT" };
    }
}
