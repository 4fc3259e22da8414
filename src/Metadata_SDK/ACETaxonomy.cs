/*
 * Fills an XML taxonomy template with values from an ACEScanner and returns the filled document as
 * XML text. ExtractData walks the template depth first: the scanner decides which elements apply,
 * how many values a leaf has at its location, and what they are. Leaves with several values are
 * cloned into siblings carrying a temporary index attribute, so the walk can recognise and skip
 * them. Elements marked with a deleted attribute are removed once their level is walked. Optimiser
 * variables, scanner post-processing and scanner file templates are applied last.
 */
using System.IO;
using System.Reflection;
using System.Xml;

namespace Metadata_SDK
{
    /// <summary>
    /// Extracts data from a simulator
    /// </summary>
    public class ACETaxonomy
    {
        #region Variable &c

        ACEScanner _scanner;
        /// <summary>
        /// The template being filled; ExtractData changes it in place, so a second call starts from
        /// the already filled document rather than the template.
        /// </summary>
        XmlDocument _xmlDoc;

        #endregion

        #region Constructor & Initialization

        public ACETaxonomy()
        {
            // Load taxonomy
            Assembly source = typeof(ACETaxonomy).Assembly;
            using (Stream taxonomyXml = source.GetManifestResourceStream("MetadataSDK.Taxonomy.xml"))
            {
                using (StreamReader sr = new StreamReader(taxonomyXml))
                {
                    _xmlDoc = new XmlDocument();
                    _xmlDoc.LoadXml(sr.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Uses the given XML text as the template in place of the embedded resource.
        /// </summary>
        public ACETaxonomy(string data)
        {
            _xmlDoc = new XmlDocument();
            _xmlDoc.LoadXml(data);
        }

        #endregion

        #region Extraction

        /// <summary>
        /// Extract data from the simulation
        /// </summary>
        /// <param name="scanner">simulation scanner</param>
        /// <param name="atmvoDoc">optimiser variables, may be null</param>
        /// <returns>the filled taxonomy</returns>
        public string ExtractData(ACEScanner scanner, XmlDocument atmvoDoc)
        {
            _scanner = scanner;
            _scanner.ExtractData(true, false);
            // The walk starts at the root element, so the root itself also passes through
            // SaveData.
            ExtractItem(_xmlDoc.DocumentElement);
            if (atmvoDoc != null)
                SaveMvoVars(atmvoDoc);
            // Post-processing sees the document after all values and optimiser variables are in
            // place.
            _scanner.PostProcessing(_xmlDoc);
            string fileTemplates = _scanner.FileTemplates();

            // merge file templates with SimulationResultsData
            if (!string.IsNullOrEmpty(fileTemplates))
            {
                XmlDocument templateDoc = new XmlDocument();
                // Leading newlines and spaces are stripped because whitespace before an XML
                // declaration makes the text fail to load.
                templateDoc.LoadXml(fileTemplates.TrimStart(new char[] { '\r', '\n', ' ' }));
                if (templateDoc.DocumentElement != null)
                {
                    // The merged template becomes the last child of the first child under the
                    // document's last top-level node.
                    XmlNode insertTo = _xmlDoc.LastChild.FirstChild;
                    XmlNode insertFrom = _xmlDoc.ImportNode(templateDoc.DocumentElement, true);
                    insertTo.AppendChild(insertFrom);
                }

            }

            // return the taxonomy
            return _xmlDoc.OuterXml;
        }

        private void ExtractItem(XmlNode node)
        {
            // A node with an index attribute is a copy SaveData already filled; HasIndex strips
            // the marker and the node is not filled again.
            if (!HasIndex(node))
                SaveData(node);

            // ChildNodes is live, so copies SaveData inserts after a leaf appear later in this
            // loop; moreItems counts them so they are skipped with only their index marker
            // removed.
            int moreItems = 0;
            foreach (XmlNode taxonomyNode in node.ChildNodes)
            {
                // process sibling nodes
                if (moreItems > 0)
                {
                    HasIndex(taxonomyNode);
                    moreItems--;
                    continue;
                }

                if (taxonomyNode is XmlElement)
                {
                    if (_scanner.Applicable(taxonomyNode))
                    {
                        if (taxonomyNode.HasChildNodes)
                            ExtractItem(taxonomyNode);
                        else
                            moreItems = SaveData(taxonomyNode);
                    }
                    else
                        taxonomyNode.Attributes.Append(_xmlDoc.CreateAttribute("deleted"));
                }
            }

            // remove those not applicable by simulator type
            XmlNode isNode = node.FirstChild;
            // The next sibling is taken before each removal so the walk can continue past a
            // removed node.
            while (isNode != null)
            {
                if ((isNode is XmlElement) && (isNode.Attributes["deleted"] != null))
                {
                    XmlNode nextNode = isNode.NextSibling;
                    node.RemoveChild(isNode);
                    isNode = nextNode;
                }
                else
                    isNode = isNode.NextSibling;
            }
        }

        private int SaveData(XmlNode node)
        {
            // build location element
            string location = "";
            // Builds a ';'-separated path of ancestor text labels, outermost first, skipping
            // ancestors without direct text; parent label B under grandparent label A gives "A;B".
            XmlNode locationNode = node.ParentNode;
            while (locationNode != null)
            {
                // Get the Label text of the parent node, otherwise "". 
                string currentNodeLabel = GetText(locationNode);
                if (location != "" && currentNodeLabel != "")
                    location = ";" + location;
                if (currentNodeLabel != "")
                    location = currentNodeLabel + location;
                locationNode = locationNode.ParentNode;
            }

            // get number of data for this element
            int dataCount = _scanner.ItemCount(node.Name, location);
            // With no data the node is only marked deleted, the loops below do not run and -1 is
            // returned, which gives the caller nothing to skip.
            if (dataCount == 0)
                node.Attributes.Append(_xmlDoc.CreateAttribute("deleted"));

            // copy node if more than 1 data
            for (int i = 1; i < dataCount; i++)
            {
                // duplicate node
                XmlNode copyNode = node.CloneNode(true);

                // add index
                AddIndex(copyNode, i);

                // add node to taxonomy
                node.ParentNode.InsertAfter(copyNode, node);
            }

            // save data to taxonomy
            for (int i = 0; i < dataCount; i++)
            {
                // Value i goes to the i-th node in document order from the original; each copy is
                // inserted straight after the original, so three values give original, index 2,
                // index 1, and the index value marks a copy without giving its position.
                string data = _scanner.Extract(node.Name, i, location);

                // do not include in taxonomy
                if (data == "!!DELETE!!")
                    node.Attributes.Append(_xmlDoc.CreateAttribute("deleted"));

                // add to taxonomy
                else if (data != "")
                {
                    // add attributes
                    if ((node.Attributes.Count > 0) && (node.ParentNode.Name == "SimulationResultsData"))
                    {
                        // SetNamedItem replaces the same-named attribute, so the count stays fixed
                        // and each attribute is fetched from the scanner once per value.
                        int j = 0;
                        for (; j < node.Attributes.Count; j++)
                        {
                            // add attribute
                            XmlAttribute attrib = _xmlDoc.CreateAttribute(node.Attributes[j].Name);

                            // set its value
                            attrib.Value = _scanner.ExtractAttribute(node.Name, i, location, node.Attributes[j].Name);

                            // replace it in place
                            node.Attributes.SetNamedItem(attrib);
                        }
                    }
                    XmlText nodeData = _xmlDoc.CreateTextNode(data);
                    node.AppendChild(nodeData);
                }

                // work on next node
                if (i < dataCount - 1)
                    node = node.NextSibling;
            }
            // Equals the number of copies inserted after this node.
            return dataCount - 1;
        }

        private void AddIndex(XmlNode node, int index)
        {
            XmlAttribute indexAttrib = _xmlDoc.CreateAttribute("index");
            indexAttrib.Value = index.ToString();
            node.Attributes.Append(indexAttrib);
        }

        private bool HasIndex(XmlNode node)
        {
            // The marker is removed when found, so a node answers true only once.
            if (node.Attributes["index"] != null)
            {
                XmlAttribute index = node.Attributes["index"];
                node.Attributes.Remove(index);
                return true;
            }
            return false;
        }

        private string GetText(XmlNode node)
        {
            if (!node.HasChildNodes)
                return "";

            // Returns the first direct text child only, ignoring text inside child elements.
            foreach (XmlNode item in node.ChildNodes)
            {
                if (item is XmlText)
                {
                    XmlText text = item as XmlText;
                    return text.InnerText;
                }
            }

            return "";
        }

        private void SaveMvoVars(XmlDocument atmvoDoc)
        {
            // The path is absolute, so it is evaluated from the document root; MvoVar entries
            // without a TagID attribute are ignored.
            XmlNodeList mvoTagIds = atmvoDoc.DocumentElement.SelectNodes("/Simulations/Simulation/MvoVars/MvoVar");
            foreach (XmlNode tagId in mvoTagIds)
                if (tagId.Attributes["TagID"] != null)
                    _scanner.SaveMvoVar(_xmlDoc, tagId);
        }

        #endregion

    }
}
