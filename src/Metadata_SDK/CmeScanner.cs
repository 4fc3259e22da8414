/*
 * Adapts a base scanner to XML files of type "cme", whose paths sit under the root
 * "/oomf/simulation/". Each Initialization overload replaces the inherited _xmlDoc with a freshly
 * loaded document, so a scanner holds one document at a time. ItemCount picks an XPath per keyword
 * and counts its matches. GetPath returns a path string for the same keywords, often starting with
 * a marker such as "Cached::" or "DeleteIfEmpty::".
 */
using System.IO;
using System.Xml;
using MetadataSDK;

namespace Metadata_SDK
{
    public class CmeScanner : ACEScanner
    {
        public override string FileType()
        {
            return "cme";
        }

        /// <summary>
        /// Unlike the (Stream, string) overload, this one leaves _filename unchanged.
        /// </summary>
        public override XmlDocument Initialization(string filename)
        {
            _xmlDoc = new XmlDocument();
            _xmlDoc.Load(filename);
            return _xmlDoc;
        }

        public override XmlDocument Initialization(Stream file)
        {
            _xmlDoc = new XmlDocument();
            _xmlDoc.Load(file);
            return _xmlDoc;
        }

        public override XmlDocument Initialization(Stream file, string name)
        {
            _xmlDoc = new XmlDocument();
            _xmlDoc.Load(file);
            _filename = name;
            return _xmlDoc;
        }

        public override string RootElement()
        {
            return "/oomf/simulation/";
        }

        /// <summary>
        /// Rejects only nodes named "Engineering" or "CSV"; every other node is accepted.
        /// </summary>
        public override bool Applicable(XmlNode node)
        {
            if (node.Name == "Engineering" ||
                node.Name == "CSV")
                return false;
            return true;
        }

        public override int ItemCount(string keyword, string context)
        {
            // Keywords not handled below, such as "Solver", report a count of 1.
            var count = 1;
            var blockname = XmlUtility.GetXPathString(context);
            switch (keyword)
            {
                case "Module":
                    count = ObjectsCount("modules/module");
                    break;

                case "Block":
                    count = ObjectsCount("blocks/block");
                    break;

                case "Model":
                    count = ObjectsCount($"blocks/block[@name={blockname}]/blockAttributes/blockAttribute[@name='MODEL']");
                    break;

                case "BlockPort":
                    count = ObjectsCount($"blocks/block[@name={blockname}]/blockPorts/blockPort");
                    break;

                case "Variable":
                    // For variables, the context carries two parts: part 0 is the block name and
                    // part 1 is the port name.
                    var bn = XmlUtility.GetXPathString(GetSubContext(context, 0));
                    var pn = XmlUtility.GetXPathString(GetSubContext(context, 1));
                    count = ObjectsCount($"blocks/block[@name={bn}]/blockPorts/blockPort[@name={pn}]/variables/variable");
                    break;

                case "ObjectiveFunction":
                    count = ObjectsCount("objectiveFunctions/objectiveFunction");
                    break;
            }
            return count;
        }

        public override string GetPath(string keyword, int index, string context)
        {
            // An unrecognised keyword yields an empty path.
            var xpath = "";
            switch (keyword)
            {
                case "Module":
                case "Block":
                case "ObjectiveFunction":
                case "BlockPort":
                    // The index picks the entry at that position among the cached matches; "Model"
                    // always reads entry 0.
                    xpath += $"Cached::{index}:@name";
                    break;

                case "Model":
                    xpath += "Cached::0:@value";
                    break;

                case "PortSpec":
                case "PortType":
                    var blockName = XmlUtility.GetXPathString(GetSubContext(context, 0));
                    var portName = XmlUtility.GetXPathString(GetSubContext(context, 1));
                    xpath += $"DeleteIfEmpty::blocks/block[@name={blockName}]/blockPorts/blockPort[@name={portName}]";
                    // Both keywords share the port path and differ only in the attribute appended.
                    if (keyword == "PortSpec")
                    {
                        xpath += "/@portSpec";
                        break;
                    }
                    xpath += "/@portType";
                    break;

                case "Variable":
                    // Resolves in two steps: it reads the @index of the cached entry, then
                    // replaces xpath entirely, dropping the "Cached::" marker, with a lookup of
                    // the variable whose @index equals that value.
                    xpath += $"Cached::{index}:@index";
                    var indexVariable = GetValue(xpath);
                    xpath = $"variables/variable[@index={XmlUtility.GetXPathString(indexVariable)}]/@name";
                    break;

                case "Description":
                    // Part 2 of the context is the variable name.
                    var variableName = XmlUtility.GetXPathString(GetSubContext(context, 2));
                    xpath += $"DeleteIfEmpty::variables/variable[@name={variableName}]/@description";
                    break;

                case "Solver":
                    // The path is fixed and ignores both index and context.
                    xpath += "solver/@name";
                    break;
            }
            return xpath;
        }
    }
}
