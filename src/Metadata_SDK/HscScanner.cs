/*
 * Reads a simulation case file and fills the base scanner's result document with index fields. A
 * caller first picks an Initialization overload: a path, a path list, a stream, a stream plus a
 * name, or XML text. ExtractData then opens the HscParser into the shared _xmlDoc. The keyword
 * overrides answer queries with path strings, and SOLRFieldsGeneration writes title, component,
 * reaction, equipment, utility and stream fields. A stream given with a name is copied to a temp
 * file whose path stays in fullfilename until DeleteTempFile removes it, on Dispose or on the next
 * load of a path or of such a stream. Parallel name tables turn internal object type names into
 * display names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

using MetadataSDK;

namespace Metadata_SDK
{
	public class HscScanner : ACEScanner, IDisposable
	{
		/// <summary>
		/// Extension given to the constructor; FileType returns it and the stream overloads use it
		/// to name their temp copies.
		/// </summary>
		protected string _fileExt;

		/// <summary>
		/// Created on demand by every Initialization overload; HysysPFD, HysysPFDXml, Parser and
		/// FileTemplates read through it, so using them before any Initialization throws
		/// NullReferenceException.
		/// </summary>
		protected HscParser parser;

		/// <summary>
		/// Set only by the path-array overload; from then on the single-path overload takes its
		/// filter branch instead of recording a file.
		/// </summary>
		private bool bMultiFiles;

		/// <summary>
		/// Path that ExtractData parses; after the stream-plus-name overload it is the temp copy,
		/// which DeleteTempFile removes.
		/// </summary>
		protected string fullfilename;

		private bool _disposed;

		/// <summary>
		/// DeleteTempFile removes nothing unless the stream-plus-name overload loaded the current
		/// case.
		/// </summary>
		protected bool useStream = false;

		/// <summary>
		/// Holds the XML text from the (content, fileName) overload; when it has children,
		/// ExtractData parses it in place of any file.
		/// </summary>
		protected XmlDocument XmlContent;

		/// <summary>
		/// Set after the case is parsed, so later ExtractData calls on this instance skip parsing;
		/// each Initialization of a new case clears it.
		/// </summary>
		protected bool _isDataExtracted;

		public XmlDocument HysysPFD
		{
			get { return parser.HysysPFD; }
		}
			
		public HscParser Parser
		{
			get
			{
				return parser;
			}
		}

		public XmlDocument HysysPFDXml
		{
			get { return parser.HysysPFD;  }
		}
		/// <summary>
		/// DeriveModelType indexes this in step with the base modeltypedisplay, so it must be at
		/// least that long; empty entries never match, and "*" would mark a model type as always
		/// present.
		/// </summary>
		private string[] modeltypepaths = { "CaseDescription[CaseMode='Dynamic']",
											"FlowSheetObjects/ReliefValveOpObject",
											"CaseDescription[CaseMode='SteadyState']",
											"CaseProperties/Optimizer",
											"CaseProperties/CaseStudies/CaseStudy",
											"",
											"/CaseDefinition//FlowSheet[Type='ASIFlowsheetObject']",
											"", "", "", "", "", "" };
		
		/// <summary>
		/// Parallel to UtilityNames: entry i here is the object type whose display name is
		/// UtilityNames[i], so both arrays must keep the same order and length.
		/// </summary>
		private string[] UtilityObjects = new string[] {"AcolplusDesignUtilObject", "BPTableUtilityObject", "CO2FreezeUtilityObject",
													 "ColdPropertyUtilityObject", "CriticalPropertyUtilityObject", "DataReconObject",
													 "DynamicDepressuringObject", "DervUtilObject", "EnvelopeUtilityObject",
													 "HydrateUtilityObject", "MasterPhaseEnvelopeUtilityObject", "PMUtilObject",
													 "PetAssayTableUtilityObject", "LPDataGenUtilObject", "PipeSizingUtilityObject",  
													 "ProductionAllocationUtilObject", "PropBalanceUtilObject", "PropertyTableObject",
													 "HtfsplusDesignUtilObject", "SwingCutUtilObject", "TraySizingUtilityObject", 
													 "UserPropertyUtilityObject", "VesselSizingObject"};

		private string[] UtilityNames = new string[] {"AirCooled Design/Rating", "Boiling Point Curves", "CO2 Freezing Out",
													 "Cold Properties", "Critical Properties", "Data Recon",
													 "Depressuring - Dynamics", "Derivative", "Envelope",
													 "Hydrate Formation", "Master Phase Envelope", "Parametric",
													 "Petroleum Assay", "PIMS Support", "Pipe Sizing",  
													 "Production Allocation", "Property Balance", "Property Table",
													 "Shell&Tube Exchanger Design", "Swing Cut", "Tray Sizing",
													 "User Property", "Vessel Sizing"};
		
		/// <summary>
		/// Parallel to EquipmentEngineeringNames by index; ConvertUnitType checks this table before
		/// falling back to suffix trimming.
		/// </summary>
		private string[] EquipmentInternalNames = new string[] {"HeatExOpObject", "FlashTankObject", "FBControlOpObject", "TraySectionObject",
													 "BPReboilerObject", "Condenser3OpObject", "PartialCondenserObject", "TraySizingUtilityObject",
													 "DynamicsDepressuringObject", "SurgeControllerObject", "TemplateOpObject", "KineticReactorOpObject",
													 "PFReactorOpObject"};

		private string[] EquipmentEngineeringNames = new string[] {"Heat Exchanger", "Separator", "PID Controller", "Tray Section",
													 "Reboiler", "3phase Condenser", "Partial Condenser", "Tray Sizing Utility",
													 "Depressuring Utility", "Surge Controller", "Sub Flowsheet", "CSTR",
													 "Plug Flow Reactor"};

		public HscScanner(string fileExtension)
			:base()
		{
			_fileExt = fileExtension;
		}

		public override string FileType()
		{
			return _fileExt;
		}

		public override void Unload()
		{
		}

		/// <summary>
		/// In multi-file mode the argument is a filter, and its last four characters become ".xml":
		/// "C:\a\case.hsc" gives "C:\a\case.xml". If that file exists an empty document comes back,
		/// otherwise null, and the parser is not touched. Otherwise the path is stored and the text
		/// after the last backslash becomes _filename ("C:\a\case.hsc" gives "case.hsc"; with no
		/// backslash, LastIndexOf gives -1 and the whole string is kept). Parsing waits for
		/// ExtractData.
		/// </summary>
		public override XmlDocument Initialization(string filename)
		{
			if (bMultiFiles)
			{	// fileName is really a filter name such as "*.hsc"
				string xfile = filename.Substring(0, filename.Length-4) + ".xml";
				if (File.Exists(xfile))
				{
					return new XmlDocument();
				}
				else
					return null;
			}
			else
			{
				// The previous stream's temp copy goes; the caller's file is never deleted.
				DeleteTempFile();
				useStream = false;
				XmlContent = null;
				fullfilename = filename;
				_isDataExtracted = false;
				int index = filename.LastIndexOf('\\');
				_filename = filename.Substring(index+1);
				if(parser == null)
				{
					parser = new HscParser();
				}
				_xmlDoc = new XmlDocument();
				return _xmlDoc;
			}
		}

		/// <summary>
		/// Unlike the other overloads, this one parses at once, passing all the paths together with
		/// the base HysysDirectory.
		/// </summary>
		public override void Initialization(string[] filenames)
		{
			bMultiFiles = true;
			if (parser == null)
			{
				parser = new HscParser();
			}
			parser.Open(filenames, HysysDirectory);
		}

		/// <summary>
		/// Copies the stream to a temp file named with _fileExt, parses it at once, then deletes
		/// both that copy and the empty file made by GetTempFileName. For example,
		/// "C:\Temp\tmp1A.tmp" gives "C:\Temp\tmp1A.hsc" when _fileExt is "hsc". The stream is read
		/// from its current position to the end.
		/// </summary>
		public override XmlDocument Initialization(Stream file)
		{ 
			if (parser == null)
			{
				parser = new HscParser();
			}
			string tmpfile = Path.GetTempFileName();
			string hscfile = tmpfile.Replace(".tmp", "." + _fileExt);
			FileStream outfile = File.Create(hscfile);
			byte[] buf;
			int	count; 
			buf = new byte[10 * 1024];
			// Read returns 0 only at the end of the stream; the last zero-length Write does
			// nothing and the loop then exits.
			do {
				count = file.Read(buf, 0, 10 * 1024); 
				outfile.Write(buf, 0, count); 
			}
			while (count > 0);
			outfile.Flush();
			outfile.Close();
			_xmlDoc = new XmlDocument();
			parser.Open(_xmlDoc, hscfile);
			File.Delete(hscfile);
			File.Delete(tmpfile);
			return _xmlDoc;
		}

		/// <summary>
		/// Copies the stream to a temp file but leaves parsing to ExtractData, so the copy has to
		/// outlive this call. The copy and its .tmp twin stay on disk until Dispose or the next
		/// load of a path or of a named stream.
		/// </summary>
		public override XmlDocument Initialization(Stream file, string name)
		{
			_isDataExtracted = false;
			XmlContent = null;
			if (parser == null)
			{
				parser = new HscParser();
			}
			string tmpfile = Path.GetTempFileName();
			string hscfile = tmpfile.Replace(".tmp", "." + _fileExt);
			_filename = name;
			// Must run before fullfilename is overwritten, so that the previous stream's temp copy
			// is the one removed, and before useStream is set, so that a caller's file is not.
			DeleteTempFile();
			useStream = true;
			fullfilename = hscfile;
			FileStream outfile = File.Create(hscfile);
			byte[] buf;
			int	count; 
			buf = new byte[10 * 1024];
			do {
				count = file.Read(buf, 0, 10 * 1024); 
				outfile.Write(buf, 0, count); 
			}
			while (count > 0);
			outfile.Flush();
			outfile.Close();
			_xmlDoc = new XmlDocument();
			return _xmlDoc;
		}

		/// <summary>
		/// LoadXml throws XmlException on malformed text. The text has no file, so fullfilename is
		/// cleared once the previous stream's temp copy is gone.
		/// </summary>
		public override XmlDocument Initialization(string content, string fileName)
		{
			if (parser == null)
			{
				parser = new HscParser();
			}
			DeleteTempFile();
			useStream = false;
			fullfilename = null;
			_filename = fileName;
			_isDataExtracted = false;
			XmlContent = new XmlDocument();
			XmlContent.LoadXml(content);
			_xmlDoc = new XmlDocument();
			return _xmlDoc;
		}

		/// <summary>
		/// Both flags are ignored. XML text or the file is parsed once per case.
		/// </summary>
		public override void ExtractData(bool bMetadata, bool bPFD)
		{
			if (_isDataExtracted)
			{
				return;
			}
			if (XmlContent != null && XmlContent.HasChildNodes)
			{
				parser.Open(_xmlDoc, XmlContent);
			}
			else
			{
				// The parser may hold an earlier case of this scanner.
				parser.IsParsed = false;
				parser.Open(_xmlDoc, fullfilename);
			}
			_isDataExtracted = true;
		}

		public override string RootElement()
		{
			return "/CaseDefinition/";
		}

		/// <summary>
		/// Every node except one named "Manufacturing" is kept.
		/// </summary>
		public override bool Applicable(System.Xml.XmlNode node)
		{
			if (node.Name == "Manufacturing")
				return false;
			else
				return true;
		}
		
		/// <summary>
		/// For Equipment, three base steps run in order and only the count from FilterSelected is
		/// returned. EquipmentID treats context as an element name under FlowSheetObjects and gives
		/// 0 when context is empty. Databank and Block keep the starting count of 1, and unknown
		/// keywords go to the base class.
		/// </summary>
		public override int ItemCount(string keyword, string context)
		{
			int count = 1;
			switch (keyword)
			{
				case "Equipment":
					count = ObjectsCount("FlowSheetObjects/*");
					count = RemoveDuplicates(1);
					count = FilterSelected(1, "StreamObject", true);
					break;
				case "EquipmentID":
					if (context == "")
					{
						count = 0;
						break;
					}
					count = ObjectsCount("FlowSheetObjects/"+context);
					break;
				case "MaterialStream":
					count = ObjectsCount("FlowSheetObjects/MaterialStreamObject");
					break;
				case "HeatStream":
					count = ObjectsCount("FlowSheetObjects/EnergyStreamObject");
					break;
				case "Component":
					count = ObjectsCount("Basis/ComponentLists/ComponentList/Components/Component");
					break;
				case "Reaction":
					count = ObjectsCount("Basis/FluidPackages/FluidPackage/FluidPackageData/ReactionPackage/ReactionSet");
					break;
				case "Assay":
					count = ObjectsCount("Basis/OilManager/Assays/Assay");
					break;
				case "Databank":
					break;
				case "Block":
					break;
				default:
					count = base.ItemCount(keyword, context);
					break;
			}
			return(count);
		}

		/// <summary>
		/// Returns a location string rather than a value. Prefixes such as "Cached::", "Name::" and
		/// "HysysPFD::" go unchanged to the base lookup, as in ExtractAttribute. Stream property
		/// keywords select the HysysPFD Stream whose name attribute equals context, escaped by
		/// GetXPathString. StreamType, ANAME and DBNAME return the "!!DELETE!!" marker, and
		/// UnitType, Databank and Chemistry return an empty string.
		/// </summary>
		public override string GetPath(string keyword, int index, string context)
		{
			string result = "";
			string tag = XmlUtility.GetXPathString(context);
			switch (keyword)
			{
				case "Title":
					result = "CaseDescription/CaseName";
					break;
				case "ProcessType":
					result = OutputProcessType(index);
					break;
				case "PhysicalProperty":
					result = "Basis/FluidPackages/FluidPackage/FluidPackageData/PropertyPackage/PropPackage/Value";
					break;
				case "Component":
					result = "Cached::" + index.ToString() + ":ComponentName/Value";
					break;
				case "Equipment":
					result = "Name::Cached::" + index.ToString();
					break;
				case "EquipmentID":
					result = "Cached::" + index.ToString() + ":TaggedName";
					break;
				case "MaterialStream":
					result = "Cached::" + index.ToString() + ":TaggedName";
					break;
				case "HeatStream":
					result = "Cached::" + index.ToString() + ":TaggedName";
					break;
				case "Temperature":
					result = "HysysPFD::HysysPFD/Stream[@name=" + tag + "]/@temperature";
					break;
				case "Pressure":
					result = "HysysPFD::HysysPFD/Stream[@name=" + tag + "]/@presure";
					break;
				case "Moleflow":
					result = "HysysPFD::HysysPFD/Stream[@name=" + tag + "]/@moleflow";
					break;
				case "Massflow":
					result = "HysysPFD::HysysPFD/Stream[@name=" + tag + "]/@massflow";
					break;
				case "Standardvolflow":
					result = "HysysPFD::HysysPFD/Stream[@name=" + tag + "]/@stdliqvolflow";
					break;
				case "Vaporfraction":
					result = "HysysPFD::HysysPFD/Stream[@name=" + tag + "]/@vaporfraction";
					break;
				case "StreamType":
				case "ANAME":
				case "DBNAME":
					result = "!!DELETE!!";
					break;
				case "Reaction":
					result = "Cached::" + index.ToString() + ":Value";
					break;
				case "Assay":
					result = "Cached::" + index.ToString() + ":AssayName/Value";
					break;
				case "UnitType":
					break;
				case "Databank":
					break;
				case "Chemistry":
					break;
				default:
					result = base.GetPath(keyword, index, context);
					break;
			}
			return(result);
		}

		/// <summary>
		/// Only Path values that contain ".FlowSheetObjects.Streams." are handled. For
		/// "X.FlowSheetObjects.Streams.Feed.Temperature" the stream name is "Feed" and the variable
		/// is "Temperature". The stream is found as any child of /Process/Stream, in the result's
		/// namespace, whose text equals the name. A new MvoVar element is appended there, and it
		/// copies root's TagName attribute, which root must therefore carry.
		/// </summary>
		public override void SaveMvoVar(XmlDocument result, XmlNode root)
		{
			XmlNode node = root.SelectSingleNode("MvoVarProperty[@PropertyName='Path']");
			if (node == null)
				return;
			string path = node.InnerText;
			path = ExtractString(path, ".FlowSheetObjects.");
			if (path == "")
				return;
			if (path.StartsWith("Streams."))
			{
				path = ExtractString(path, "Streams.");
				int pos = path.IndexOf('.');
				string stmname = path.Substring(0, pos);
				stmname = XmlUtility.GetXPathString(stmname);
				string varname = path.Substring(pos + 1);
				XmlNamespaceManager ns = new XmlNamespaceManager(result.NameTable);
				ns.AddNamespace("x", rooturi);
				string xpath = "/x:Process/x:Stream/*[text()=" + stmname + "]";
				XmlNode streamnode = result.SelectSingleNode(xpath, ns);
				if (streamnode != null)
				{
					XmlNode mvovarnode = result.CreateElement("MvoVar");
					XmlNode varnamenode = result.CreateElement("Description");
					varnamenode.InnerText = varname;
					mvovarnode.AppendChild(varnamenode);
					XmlNode datasourcenode = result.CreateElement("DataSource");
					datasourcenode.InnerText = "IP21-SOC";
					mvovarnode.AppendChild(datasourcenode);
					XmlNode tagnode = result.CreateElement("TagName");
					tagnode.InnerText = root.Attributes["TagName"].Value;
					mvovarnode.AppendChild(tagnode);
					streamnode.AppendChild(mvovarnode);
				}
			}
		}

		/// <summary>
		/// attname is appended directly, so it must carry its own separator, as in
		/// "Cached::2:TaggedName" plus the name.
		/// </summary>
		public override string ExtractAttribute(string keyword, int index, string context, string attname)
		{
			string xpath = GetPath(keyword, index, context);
			xpath += attname;
			return GetValue(xpath);
		}
		
		/// <summary>
		/// Strips "Object", then "Op", then renames: "HeatExOpObject" becomes "HeatExOp", then
		/// "HeatEx", then "Heatexchanger"; "PartialCondenserObject" becomes "Condenser";
		/// "TraySectionObject" becomes "Column".
		/// </summary>
		private string UnitOpNameConversion(string eqname)
		{
			if (eqname.EndsWith("Object"))
				eqname = eqname.Substring(0, eqname.Length - 6);
			if (eqname.EndsWith("Op"))
				eqname = eqname.Substring(0, eqname.Length - 2);
			
			if (eqname == "HeatEx")
				eqname = "Heatexchanger";
			else if (eqname.EndsWith("Condenser"))
				eqname = "Condenser";
			else if (eqname.EndsWith("Reboiler"))
				eqname = "Reboiler";
				
			if (eqname == "Lng")
				eqname = "LNG";
			else if (eqname == "TraySection")
				eqname = "Column";
					
			return eqname; 
		}

		/// <summary>
		/// Any assay makes the result "Refining". Otherwise the distinct trimmed, lower-cased
		/// component names from HysysPFD are tested against the base components[i] for each
		/// processtype[i] in order, and the first hit wins. components must be at least as long as
		/// processtype. A list written like ",n2,co2," matches "n2" as ",n2,", and an empty string
		/// comes back when nothing matches.
		/// </summary>
		protected override string GetProcessType()
		{
			if (ObjectExists("Basis/OilManager/Assays/Assay"))
				return "Refining";
			XmlDocument xmlDoc = HysysPFDXml;
			if (xmlDoc != null)
			{
				// Retrieves all the components in the composition.
				XmlNodeList list = xmlDoc.SelectNodes("//Composition/component");
				HashSet<string> copyList = new HashSet<string>();
				// Removes the duplicate components.
				foreach (XmlNode ndComponent in list)
				{
					string component = ndComponent.InnerText.Trim();
					component = component.Trim().ToLower(CultureInfo.InvariantCulture);
					if (!copyList.Contains(component))
						copyList.Add(component);
				}
				// Compares all the valid process types against the available list in composition.
				for (int i = 0; i < processtype.Length; i++)
				{
					string component = components[i].ToLower(CultureInfo.InvariantCulture);
					foreach (string comp in copyList)
					{
						// Enclosed in comma to add the exact component, for instance "N2" also exists in "HNO3,N2O"
						string temp = "," + comp + ",";
						if (component.Contains(temp))
							return processtype[i];
					}
				}
			}
			return string.Empty;
		}
		
		/// <summary>
		/// The flag array is allocated once and every flag is reset on each call, so repeated
		/// derivations do not keep stale results.
		/// </summary>
		protected override void DeriveModelType()
		{
			int count = modeltypedisplay.Length;
			if (_modeltypeexists == null)
			{
				_modeltypeexists = new bool[count];
			}
			for (int i = 0; i < modeltypedisplay.Length; ++i)
			{
				_modeltypeexists[i] = false;
				if (modeltypepaths[i] == "*")
				{
					_modeltypeexists[i] = true;
				}
				else if (modeltypepaths[i] != "" && ObjectExists(modeltypepaths[i]))
				{
					_modeltypeexists[i] = true;
				}
			}
		}
		
		/// <summary>
		/// The dublin title, description and modified fields are written only when an x:dublin node
		/// exists, the modified time only for a case read from a file. The others go under
		/// _attributesNode. The Equipment loop reads each type name
		/// from the Equipment element's text, writes its display type and any utility name, then
		/// walks that same element's EquipmentID children to write IDs and per-block results.
		/// Stream IDs come from the text of every child of each x:Stream.
		/// </summary>
		protected override void SOLRFieldsGeneration()
		{
			XmlNode taxroot = _resultDoc.DocumentElement.SelectSingleNode("//x:dublin", nsmgr);
			if (taxroot != null)
			{
				ExtractAndCreateDCNode(taxroot, "title", "/CaseDefinition/CaseDescription/CaseName");
				ExtractAndCreateDCNode(taxroot, "description", "/CaseDefinition/CaseProperties/Notes/Value");
				// XML text has no file, so no modified time.
				if (fullfilename != null)
					ExtractFileModifiedTimeNode(taxroot, "modified", fullfilename);
			}
			ExtractAndCreateFieldNode(null, _attributesNode, "file-product-version", "CaseDescription/HscFileRevision", false, 0, 21);
			ExtractAndCreateComponentsNode(_attributesNode, "components", "//Composition/component");
			ExtractAndCreateFieldNode(null, _attributesNode, "component-formula", "Basis/ComponentLists/ComponentList/Components/Component/ComponentFormula/Value", false, 0, 100);
			ExtractAndCreateFieldNode(null, _attributesNode, "assay-name", "Basis/OilManager/Assays/Assay/AssayName/Value", false, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "required-add-ins", "FlowSheetObjects/*/Type[contains(.,'Extn.')]", false, 0, 21);
			ExtractAndCreateFieldNode(null, _attributesNode, "simulation-title", "CaseDescription/CaseName");

			string xpath = "/CaseDefinition/Basis/FluidPackages/FluidPackage/FluidPackageData/PropertyPackage/FPSetup/AspenPropMethod/Value";
			xpath += " | /CaseDefinition/Basis/FluidPackages/FluidPackage/FluidPackageData/PropertyPackage/PropPackage[Value != 'Aspen Properties']/Value";
			xpath += " | /CaseDefinition/Basis/FluidPackages/FluidPackage/FluidPackageData/PropertyPackage/FPSetup/PropPackage/Value";
			ExtractAndCreateFieldNode(null, _attributesNode, "physical-properties", xpath);

			ExtractAndCreateFieldNode(null, _attributesNode, "chemistry", "Basis/ReactionPackage/ChemistrySetList/ChemistrySet", true, 2, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "chemistry-id", "Basis/ReactionPackage/ChemistrySetList/ChemistrySet/ChemistrySetName/Value");
			ExtractAndCreateFieldNode(null, _attributesNode, "reactions", "Basis/ReactionPackage/ReactionList/Reaction", true, 2, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "pump-has-performance-curve", "//PumpCurveActive[Value='1']", true, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "pump-has-electric-drive", "//PumpOpObjectParams/EMotorData/UseEM[Value='True']", true, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "compressor-has-performance-curve", "//CompressorObjectParams//CompExpCurve/CurveActive[Value='True']", true, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "compressor-has-electric-drive", "//CompressorObjectParams/UseEM[Value='True']", true, 0, 0);
			ExtractAndCreateFieldNode(null, _attributesNode, "turbine-has-performance-curve", "//ExpandOpObjectParams//CompExpCurve/CurveActive[Value='True']", true, 0, 0);			
			ExtractAndCreateFieldNode(null, _attributesNode, "turbine-has-igv-curve", "//ExpandOpObjectParams/CompCurveInputOption[Value='2']", true, 0, 0);

			ExtractHeuristics();
		
			ExtractAndCreateFieldNode(null, _attributesNode, "reaction-id", "Basis/ReactionPackage/ReactionList/Reaction/ReactionName/Value");
			ExtractAndCreateFieldNode(null, _attributesNode, "reaction-type", "Basis/ReactionPackage/ReactionList/Reaction/ReactionType/Value", 20);
			XmlNodeList lstnode = _resultDoc.DocumentElement.SelectNodes("//x:Equipment/child::text()", nsmgr);
			foreach (XmlNode node in lstnode)
			{
				string eqtype = node.InnerText;
				string eqname = ConvertUnitType(eqtype);
				CreateFieldNode(_attributesNode, "unit-operation-type", eqname);
				CheckUtilityObject(eqtype);
				foreach (XmlNode parent in node.ParentNode)
				{
					if (parent.Name == "EquipmentID")
					{
						string blockid = parent.InnerText;
						CreateFieldNode(_attributesNode, "unit-operation-id", blockid);
						ExtractBlockResults(_attributesNode, eqtype, blockid);
					}
				}
			}
			ExtractAndCreateFieldNode(null, _attributesNode, "stream-type", "FlowSheetObjects/*/Type[contains(.,'StreamObject')]", 10);
			lstnode = _resultDoc.DocumentElement.SelectNodes("//x:Stream/*/child::text()", nsmgr);
			foreach (XmlNode node in lstnode)
			{
				string strtag = node.InnerText;
				CreateFieldNode(_attributesNode, "stream-id", strtag);
			}
		}
		/// <summary>
		/// The XPath is run against HysysPFD, not _xmlDoc, and nothing is written when that
		/// document is null. Names are de-duplicated by trimmed text with case kept, so "N2" and
		/// "n2" both appear. This differs from GetProcessType, which lower-cases. The first-seen
		/// order is kept.
		/// </summary>
		protected void ExtractAndCreateComponentsNode(XmlNode taxroot, string element, string xpath)
		{
			XmlDocument xmlDoc = HysysPFDXml;
			if (xmlDoc != null)
			{
				XmlNodeList list = xmlDoc.SelectNodes(xpath);
				HashSet<string> copyList = new HashSet<string>();
				foreach (XmlNode node in list)
				{
					string component = node.InnerText == null ? string.Empty : node.InnerText.Trim();
					if (!copyList.Contains(component))
					{
						CreateFieldNode(taxroot, element, component, 0);
						copyList.Add(component);
					}
				}
			}
		}
		public override string FileTemplates()
		{
			return parser.FileTemplates;
		}

		private void ExtractHeuristics()
		{
			ExtractAndCreateHeuristicsNode("column-flooding", "flooded-columns", 
				"//TraySizingUtilityObjectParams//DesignLimit/Value[text()='Flooding']", "OwnerName");
		}
		
		/// <summary>
		/// rootelem is relative. For "TraySectionObject" and "T-100" it is
		/// FlowSheetObjects/TraySectionObject[TaggedName=&lt;escaped
		/// T-100&gt;]/TraySectionObjectParams. The compressor case instead matches Name anywhere in
		/// _xmlDoc, and the air-cooler case prefixes RootElement() to make the path absolute.
		/// </summary>
		private void ExtractBlockResults(XmlNode taxroot, string eqtype, string blockid)
		{
			string bid = XmlUtility.GetXPathString(blockid);
			string rootelem = "FlowSheetObjects/"+eqtype+"[TaggedName="+bid+"]/"+eqtype+"Params";
			switch (eqtype)
			{
				case "TraySectionObject":
					ExtractAndCreateFieldNode(null, taxroot,  
						"column-number-of-stages", rootelem + "/NumberOfStages/Value", 1);
					break;
				case "CompressorObject":
					// xpath checks to see if its a reciprocating compressor by evaluating the 
					// existence of ReciprocatingSettings subnode
					string xpath = "//CompressorObject[Name=" + bid + "]/CompressorObjectParams/ReciprocatingSettings";
					string cmptype = _xmlDoc.SelectSingleNode(xpath) == null ? "centrifugal" : "reciprocating";
					CreateFieldNode(taxroot, "compressor-type", cmptype);
					break;
				case "HeatExOpObject":
					ExtractAndCreateFieldNode(null,taxroot,
						"heat-exchanger-min-temperature-approach", 
						rootelem+"/HeatExchPerformance/MinimumApproach/Value", 
						1);
					if (blockid.StartsWith("Reboiler ")) 
						CreateFieldNode(taxroot, "column-reboiler-type", eqtype, 10);
					// The heat exchanger shares the model-type check that follows. A missing
					// HTFSEngine gives "Simple", one with an EDRData child gives "EDR", and any
					// other gives "HTFS".
					goto case "AirCoolerOpObject";
				case "AirCoolerOpObject":
					XmlNode HTFSDataNode = _xmlDoc.SelectSingleNode(RootElement()+rootelem+"/HTFSEngine");
					string method;
					if (HTFSDataNode == null)
						method = "Simple";
					else if (HTFSDataNode.SelectSingleNode("EDRData") != null) 
						method = "EDR";
					else
						method =  "HTFS";	
						
					CreateFieldNode(taxroot, "heat-exchanger-model-type", method);
					break;
				case "HeaterOpObject":
				case "BPReboilerObject":
					// Only block IDs that start with "Reboiler " (including the space) count as
					// column reboilers.
					if (blockid.StartsWith("Reboiler ")) 
						CreateFieldNode(taxroot, "column-reboiler-type", eqtype, 10);
					break;
				case "LngOpObject":
					ExtractAndCreateFieldNode(null, taxroot,  
						"heat-exchanger-model-type", rootelem+"/HeatExchPerformance/SolutionMethod2/Value", 10);
					ExtractAndCreateFieldNode(null, taxroot,  
						"heat-exchanger-min-temperature-approach", 
						rootelem+"/HeatExchPerformance/HeatExchangerSpecifications/ExchangerSpec/SpecifiedValue[@OwnerName='Min-approach']/Value", 
						1);
					break;
				case "DynamicFiredHeaterOpObject":
					ExtractAndCreateFieldNode(null,taxroot,  
						"heat-exchanger-model-type", rootelem+"/SSModel/Value", 10);
					break;
				case "AhValveObject":
					ExtractAndCreateFieldNode(null,taxroot,  
						"valve-type", rootelem+"/SolverType/CHPropName[Value='Valve Type']/../CHPropValue/Value");
					break;
			}
		}

		/// <summary>
		/// Returns the text after the first occurrence of prefix, or "" when prefix is absent;
		/// callers use "" to stop.
		/// </summary>
		private string ExtractString(string path, string prefix)
		{
			int pos = path.IndexOf(prefix);
			if (pos < 0)
				return "";
			return path.Substring(pos + prefix.Length);
		}
		
		/// <summary>
		/// The first exact match writes one utility field; a type not in the table writes nothing.
		/// </summary>
		private void CheckUtilityObject(string unittype)
		{
			for (int i = 0; i < UtilityObjects.Length; i++)
			{
				if (unittype == UtilityObjects[i])
				{
					CreateFieldNode(_attributesNode, "utility", UtilityNames[i]);
					break;
				}
			}
		}
		
		/// <summary>
		/// The table comes first. The suffix rules then run longest first, so "PumpOpObject"
		/// becomes "Pump" and not "PumpOp". "ProductionAllocationUtilObject" becomes
		/// "ProductionAllocationUtility", and "MixerObject" becomes "Mixer". Replace removes every
		/// occurrence of the suffix text, not only the final one.
		/// </summary>
		private string ConvertUnitType(string eqtype)
		{
			for (int i = 0; i < EquipmentInternalNames.Length; i++)
			{
				if (eqtype == EquipmentInternalNames[i])
				{
					return EquipmentEngineeringNames[i];
				}
			}
			if (eqtype.EndsWith("OpObject"))
				return eqtype.Replace("OpObject", "");
			else if (eqtype.EndsWith("UtilObject"))
				return eqtype.Replace("UtilObject", "Utility");
			else if (eqtype.EndsWith("Object"))
				return eqtype.Replace("Object", "");
			return eqtype;
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Deleting the temp copy is the only cleanup, and it runs on both the Dispose and the
		/// finalizer path; _disposed makes repeat calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// Dispose temp file, if exists
				DeleteTempFile();
				_disposed = true;
			}
		}

		/// <summary>
		/// Also removes the GetTempFileName twin by swapping the extension back, as
		/// "C:\Temp\tmp1A.hsc" gives "C:\Temp\tmp1A.tmp". Errors are swallowed so that Dispose and
		/// the finalizer never throw.
		/// </summary>
		protected void DeleteTempFile()
		{
			if (useStream && !string.IsNullOrEmpty(fullfilename) && File.Exists(fullfilename))
			{
				try
				{
					File.Delete(fullfilename);
					File.Delete(fullfilename.Replace("."+_fileExt,".tmp"));
				}
				catch
				{}
			}
		}

		/// <summary>
		/// Covers callers that never call Dispose, so the temp copy is still deleted when the
		/// object is collected.
		/// </summary>
		~HscScanner()
		{
			this.Dispose(false);
		}
	}
}
