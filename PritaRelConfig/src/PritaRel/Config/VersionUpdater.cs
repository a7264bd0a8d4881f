using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace PritaRel.Config
{
    /// <summary>
    /// Holds the version changes of one configuration entry and uses them to find where a value
    /// lived, under which name, in a file written with an older version, and to convert that value.
    /// </summary>
    public class VersionUpdater
    {
        private VersionChange[] m_versionChanges;

        public IReadOnlyList<VersionChange> VersionChanges => m_versionChanges;

        public VersionUpdater(IEnumerable<VersionChange> x_versionChanges)
        {
            if (x_versionChanges == null)
            {
                throw new ConfigException("VersionMigrator null parameter: x_versionChanges");
            }
            // Sorted ascending by version, so every "first change newer than the file" lookup
            // below picks the oldest change the file has not seen yet.
            m_versionChanges = x_versionChanges.OrderBy(v => v.ConfigVersion, VersionNumber.Comparer).ToArray();
            // The check runs after sorting because the enumerable can only be counted once it is
            // materialized; an empty list is rejected.
            if (m_versionChanges.Length == 0)
            {
                throw new ConfigException("VersionMigrator empty list: x_versionChanges");
            }
        }

        /**
         * @param x_parentNode The XML parent node to find the XML attribute
         * @param x_xmlVersion The version in the XML file
         */
        public XmlAttribute FindXMLAttribute(XmlNode x_parentNode, VersionNumber x_xmlVersion)
        {
            XmlAttribute foundAttribute = null;

            // find its "old name" in a previous version
            XmlNode parentNode = x_parentNode;
            // Only the first matching rename newer than the file is used; if the file is two
            // renames behind, the later rename is never followed.
            var renameVersion = m_versionChanges
                .Where(v => v.HasPreviousName && v.ConfigVersion.CompareTo(x_xmlVersion) > 0)
                .FirstOrDefault();
            if (renameVersion != null)
            {
                if (renameVersion.HasPreviousParent)
                {
                    // The previous parent is a backslash-separated relative path, e.g. "..\\OLD"
                    // goes up one node, then down into the child element OLD.
                    string[] previousParents = renameVersion.PreviousParent.Split('\\');
                    for (int i = 0; i < previousParents.Length; ++i)
                    {
                        // '..' is an upnode operator, we look for the current Partent
                        if (previousParents[i] == "..")
                        {
                            parentNode = parentNode.ParentNode;
                        }
                        else
                        {
                            parentNode = parentNode.SelectSingleNode(previousParents[i]);
                            if (parentNode == null)
                            {
                                // A missing path step stops the walk with a null parent, so the
                                // method returns null instead of throwing.
                                break;
                            }
                        }
                    }
                }
                if (parentNode != null)
                {
                    // When the rename has no previous parent, the old attribute name is searched
                    // for on the given node itself.
                    foundAttribute = parentNode.Attributes[renameVersion.PreviousName];
                }
            }
            return foundAttribute;
        }

        /// <summary>
        /// Returns the path of the XML parent below FEB_CONFIG with a trailing slash, e.g. "A/B/",
        /// or "" when that path matches the current parent of the description.
        /// </summary>
        public static string GetXmlPath(DescTreeBitArrayNode x_desc, XmlNode x_xmlParentNode)
        {
            // we stop at the root
            if (string.IsNullOrEmpty(x_xmlParentNode.Name))
            {
                return "";
            }

            string xmlPath = "";
            // The walk goes up to FEB_CONFIG, so the node must lie under that element; otherwise
            // it runs to the document node and its null ParentNode.
            for (XmlNode parentNode = x_xmlParentNode; parentNode.Name != "FEB_CONFIG"; parentNode = parentNode.ParentNode)
            {
                xmlPath = parentNode.Name + "/" + xmlPath;
            }

            // TreeName is compared with a leading "/FEB_CONFIG/"; for example, a TreeName of
            // "/FEB_CONFIG/A/B" equals "/FEB_CONFIG/" + "A/B/" once "/" is appended.
            if (x_desc.Parent.TreeName + "/" == "/FEB_CONFIG/" + xmlPath)
            {
                return "";
            }

            return xmlPath;
        }

        /// <summary>
        /// The JSON counterpart of GetXmlPath; nodes are objects carrying a "Name" property, and
        /// Children arrays between them are skipped.
        /// </summary>
        public static string GetJsonPath(DescTreeBitArrayNode x_desc, JToken x_parentNode)
        {
            // we stop at the root
            if (string.IsNullOrEmpty((string)x_parentNode.SelectToken("Name")))
            {
                return "";
            }

            string jsonPath = "";
            for (var parentNode = x_parentNode; (string)parentNode.SelectToken("Name") != "FEB_CONFIG";)
            {
                // N.B. There is a floating null of the raw Children let, we cannot take the info
                if(string.IsNullOrEmpty((string)parentNode.SelectToken("Name")) == false)
                {
                    jsonPath = (string)parentNode.SelectToken("Name") + "/" + jsonPath;
                }

                // In Newtonsoft, an object inside an array has the array as its Parent, and a
                // Children array has a JProperty above it; the loop climbs until it reaches a
                // non-array token.
                do
                {
                    parentNode = parentNode.Parent;
                } while (parentNode.Type == JTokenType.Array);
            }

            if (x_desc.Parent.TreeName + "/" == "/FEB_CONFIG/" + jsonPath)
            {
                return "";
            }

            return jsonPath;
        }

        /**
         * @param x_parentNode The JSON parent node to find the JSON attribute
         * @param x_xmlVersion The version in the XML file
         */
        public JToken FindJsonAttribute(JToken x_parentNode, VersionNumber x_xmlVersion)
        {
            JToken foundAttribute = null;

            // find its "old name" in a previous version
            var parentNode = x_parentNode;
            VersionChange renameVersion = m_versionChanges.Where(v => v.HasPreviousName && v.ConfigVersion.CompareTo(x_xmlVersion) > 0).FirstOrDefault();
            if (renameVersion != null)
            {
                if (renameVersion.HasPreviousParent)
                {
                    string[] previousParents = renameVersion.PreviousParent.Split('\\');
                    for (int i = 0; i < previousParents.Length; ++i)
                    {
                        // '..' is an upnode operator, we look for the current Partent
                        if (previousParents[i] == "..")
                        {
                            parentNode = parentNode.Parent;
                        }
                        else
                        {
                            // The segment is put straight into the JSONPath filter, so a name
                            // containing a single quote breaks the query.
                            parentNode = parentNode.SelectToken($"$.[?(@.Name == '{previousParents[i]}')]");
                            if (parentNode == null)
                            {
                                break;
                            }
                        }
                    }
                }
                if (parentNode != null)
                {
                    // In JSON the old entry is an element of the parent's Children array matched
                    // by Name, not a property.
                    foundAttribute = parentNode.SelectToken($"$.Children[?(@.Name == '{renameVersion.PreviousName}')]");
                }
            }

            return foundAttribute;
        }
        /// <summary>
        /// Returns the XML node holding the entry's data in an older file; x_legacyNode is true
        /// whenever no rename applies, even if no legacy parent is found either.
        /// </summary>
        public XmlNode FindXMLNode(XmlNode x_parentNode, VersionNumber x_xmlVersion, out bool x_legacyNode)
        {
            // by default, we return the same attribute
            var foundNode = x_parentNode;
            x_legacyNode = false;

            // find its "old name" in a previous version
            VersionChange moveVersion = m_versionChanges.Where(v => v.HasPreviousName && v.ConfigVersion.CompareTo(x_xmlVersion) > 0).FirstOrDefault();
            if (moveVersion != null)
            {
                if (moveVersion.HasPreviousParent)
                {
                    string[] previousParents = moveVersion.PreviousParent.Split('\\');
                    for (int i = 0; i < previousParents.Length; ++i)
                    {
                        // '..' is an upnode operator, we look for the current Partent
                        if (previousParents[i] == "..")
                        {
                            foundNode = foundNode.ParentNode;
                        }
                        else
                        {
                            foundNode = foundNode.SelectSingleNode(previousParents[i]);
                            if (foundNode == null)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Without a previous parent, the old element is a direct child of the given
                    // node, found by its previous name.
                    foundNode = x_parentNode.SelectSingleNode(moveVersion.PreviousName);
                }
            }
            else
            {
                // find if it has a legacy parent
                moveVersion = m_versionChanges.Where(v => v.HasLegacyParent && v.ConfigVersion.CompareTo(x_xmlVersion) > 0).FirstOrDefault();
                // The flag is set before the check, so it stays true when no legacy change exists
                // and the given node is returned unchanged.
                x_legacyNode = true;
                if (moveVersion != null)
                {
                    // '..' is an upnode operator, we look for the current Partent
                    string[] legacyParents = moveVersion.LegacyParent.Split('\\');
                    for (int i = 0; i < legacyParents.Length; ++i)
                    {
                        // '..' is an upnode operator, we look for the current Partent
                        if (legacyParents[i] == "..")
                        {
                            foundNode = foundNode.ParentNode;
                        }
                        else
                        {
                            foundNode = foundNode.SelectSingleNode(legacyParents[i]);
                            // Every named segment is followed; a missing one stops the walk.
                            if (foundNode == null)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return foundNode;
        }


        /// <summary>
        /// The JSON counterpart of FindXMLNode, with the same rules for x_legacyNode.
        /// </summary>
        public JToken FindJsonNode(JToken x_parentNode, VersionNumber x_xmlVersion, out bool x_legacyNode)
        {
            // by default, we return the same attribute
            var foundNode = x_parentNode;
            x_legacyNode = false;

            // find its "old name" in a previous version
            VersionChange moveVersion = m_versionChanges.Where(v => v.HasPreviousName && v.ConfigVersion.CompareTo(x_xmlVersion) > 0).FirstOrDefault();
            if (moveVersion != null)
            {
                if (moveVersion.HasPreviousParent)
                {
                    string[] previousParents = moveVersion.PreviousParent.Split('\\');
                    for (int i = 0; i < previousParents.Length; ++i)
                    {
                        // '..' is an upnode operator, we look for the current Partent
                        if (previousParents[i] == "..")
                        {
                            foundNode = foundNode.Parent;
                        }
                        else
                        {
                            foundNode = foundNode.SelectToken($"$.[?(@.Name == '{previousParents[i]}')]");
                            if (foundNode == null)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The rename without a parent change searches the Children array of the given
                    // node by the previous name.
                    foundNode = x_parentNode.SelectToken($"$.Children[?(@.Name == '{moveVersion.PreviousName}')]");
                }
            }
            else
            {
                // find if it has a legacy parent
                moveVersion = m_versionChanges.Where(v => v.HasLegacyParent && v.ConfigVersion.CompareTo(x_xmlVersion) > 0).FirstOrDefault();
                x_legacyNode = true;
                if (moveVersion != null)
                {
                    // '..' is an upnode operator, we look for the current Partent
                    string[] legacyParents = moveVersion.LegacyParent.Split('\\');
                    for (int i = 0; i < legacyParents.Length; ++i)
                    {
                        // '..' is an upnode operator, we look for the current Partent
                        if (legacyParents[i] == "..")
                        {
                            foundNode = foundNode.Parent;
                        }
                        else
                        {
                            // As in the XML version, every legacy segment is followed, each as a
                            // child in Children.
                            foundNode = foundNode.SelectToken($"$.Children[?(@.Name == '{legacyParents[i]}')]");
                            if (foundNode == null)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return foundNode;
        }

        /// <summary>
        /// Applies, in ascending version order, every conversion newer than the file, so a value is
        /// chained through each format change once; a null value is left alone and returns false.
        /// </summary>
        public bool UpdateValue(ref string x_value, VersionNumber x_xmlVersion)
        {
            bool updated = false;
            if (x_value != null)
            {
                // VALUE CONVERTION
                var conversionList = m_versionChanges.Where(v => v.HasConversionFormula && v.ConfigVersion.CompareTo(x_xmlVersion) > 0);
                foreach (var conv in conversionList)
                {
                    // Each conversion gets the result of the previous one, so the order set in the
                    // constructor matters.
                    if (conv.UpdateValue(ref x_value))
                    {
                        updated = true;
                    }
                }
            }

            return updated;
        }
    }
}
