using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UFE_PritaRel;

namespace UFE_PritaRel.Config
{
    /// <summary>
    /// Exception that describes an inconsistency in config versions control.
    /// </summary>
    public class ConfigException : Exception
    {
        public ConfigException(string x_message) : base(x_message) { }
    }

    /// <summary>
    /// A class representing a change applied between two version of the config file
    /// </summary>
    public class UFE_VersionChange
    {
        /// <summary>
        /// Config version that applies for this change.
        /// </summary>
        public UFE_VersionNumber ConfigVersion { get; private set; }

        /// <summary>
        /// Previous tag for the attribute or for the node changed in this version
        /// </summary>
        public string PreviousName { get; private set; }

        /// <summary>
        /// Config version 1.4+ : if PreviousName changed, this provides the old parent tag of the
        /// attribute or the node changed in this version
        /// </summary>
        public string PreviousParent { get; private set; }

        /// <summary>
        /// Formula to transform the value of an attribute in the given version.
        /// </summary>
        public string ConversionFormula { get; private set; }

        /// <summary>
        /// Whether this version has a previous name for the attribute of node
        /// </summary>
        public bool HasPreviousName { get { return !string.IsNullOrWhiteSpace(PreviousName); } }

        /// <summary>
        /// Whether this version has a previous parent for the attribute of node
        /// </summary>
        public bool HasPreviousParent { get { return !string.IsNullOrWhiteSpace(PreviousParent); } }

        /// <summary>
        /// Whether this version requires a conversion
        /// </summary>
        public bool HasConversionFormula { get { return !string.IsNullOrWhiteSpace(ConversionFormula); } }

        /// <summary>
        /// Basic constructor for version change. Might throw a <see cref="ConfigException"/> in case
        /// of misconfiguration.
        /// </summary>
        /// <param name="x_configVersion">Config version that applies for this change.</param>
        /// <param name="x_previousName">(optional) Previous name of the attribute or node</param>
        /// <param name="x_previousParent">(optional in version 1.4+) if previousName is set, provides the previous parent path of previousName</param>
        /// <param name="x_conversionFormula">(optional) Conversion formula to perform on the value related to this change. "value" will be replaced by the same attribute node's value.</param>
        public UFE_VersionChange(string x_configVersion, string x_previousName, string x_previousParent = null, string x_conversionFormula = null)
        {
            // A change that neither renames nor converts would do nothing, so it is rejected at
            // construction.
            if (string.IsNullOrWhiteSpace(x_previousName) &&
                string.IsNullOrWhiteSpace(x_conversionFormula))
            {
                throw new ConfigException("VersionUpdate must have either a previous name or a conversion formula");
            }
            ConfigVersion = new UFE_VersionNumber(x_configVersion);
            PreviousName = x_previousName;
            PreviousParent = x_previousParent;
            ConversionFormula = x_conversionFormula;
        }

        /// <summary>
        /// Convert an old version value to a new one by applying the conversion formula,
        /// if this change has one.
        /// </summary>
        /// <param name="x_value">Old value prior to the update, replaced by the updated value</param>
        /// <returns>true if a conversion formula was applied.</returns>
        public bool UpdateValue(ref string x_value)
        {
            // The formula is plain text substitution: every "value" in it is replaced by the old
            // value, e.g. "value*2" with "5" computes "10". An empty value leaves a broken
            // expression, which makes Compute throw.
            bool returnVal = HasConversionFormula;
            if (returnVal)
            {
                if (m_dataTable == null)
                {
                    m_dataTable = new System.Data.DataTable();
                }
                // DataTable.Compute evaluates the expression with the DataTable expression syntax;
                // its result is turned back to text with the current culture.
                x_value = m_dataTable.Compute(ConversionFormula.Replace("value", x_value), string.Empty).ToString();
            }
            return returnVal;
        }
        /// <summary>
        /// One table shared by all changes and created lazily on first use.
        /// </summary>
        static System.Data.DataTable m_dataTable;
    }

    /// <summary>
    /// Series of preformed changes applied to a config file version
    /// </summary>
    public class UFE_VersionUpdater
    {
        UFE_VersionChange[] m_versionChanges;

        /// <summary>
        /// List of the version changes, sorted by config version.
        /// </summary>
        public IReadOnlyList<UFE_VersionChange> VersionChanges { get { return m_versionChanges; } }

        /// <summary>
        /// Main constructor of the Updater.
        /// </summary>
        /// <param name="x_versionChanges">List of version changes to apply to the config file.</param>
        /// <exception cref="ConfigException">Throws an exception in case of misconfiguration</exception>
        public UFE_VersionUpdater(IEnumerable<UFE_VersionChange> x_versionChanges)
        {
            if (x_versionChanges == null)
            {
                throw new ConfigException("VersionMigrator null parameter: x_versionChanges");
            }
            // Sorting oldest first lets the lookups below take the first change newer than the
            // file's version as the next one to apply.
            m_versionChanges = x_versionChanges.OrderBy(v => v.ConfigVersion, UFE_VersionNumber.Comparer).ToArray();
            if (m_versionChanges.Length == 0)
            {
                throw new ConfigException("VersionMigrator empty list: x_versionChanges");
            }
        }

        /// <summary>
        /// Returns the attribute under its name in the file's version, i.e. the previous name of
        /// the oldest rename newer than x_xmlVersion; null if there is no such rename or the path
        /// is not found.
        /// </summary>
        public XmlAttribute FindXMLAttribute(XmlNode x_parentNode, UFE_VersionNumber x_xmlVersion)
        {
            XmlAttribute updateAttribute = null;

            XmlNode currentNode = x_parentNode;

            UFE_VersionChange updateChange = m_versionChanges.Where((v) => v.HasPreviousName && v.ConfigVersion.CompareTo(x_xmlVersion) > 0)
                .FirstOrDefault();
            if (updateChange != null)
            {
                if (updateChange.HasPreviousParent)
                {
                    // The previous parent is a backslash-separated path walked from x_parentNode;
                    // ".." goes up one level and any other part is matched with SelectSingleNode.
                    string[] previousParents = updateChange.PreviousParent.Split('\\');
                    for (int i = 0; i < previousParents.Length; ++i)
                    {
                        if (previousParents[i] == "..")
                            currentNode = currentNode.ParentNode;
                        else
                        {
                            currentNode = currentNode.SelectSingleNode(previousParents[i]);
                            if (currentNode == null)
                            {
                                break;
                            }
                        }
                    }
                }
                if (currentNode != null)
                    updateAttribute = currentNode.Attributes[updateChange.PreviousName];
            }
            return updateAttribute;
        }

        /// <summary>
        /// Same lookup as FindXMLAttribute but for a child element. Without a previous parent it
        /// searches directly under x_parentNode.
        /// </summary>
        public XmlNode FindXMLNode(XmlNode x_parentNode, UFE_VersionNumber x_xmlVersion)
        {
            XmlNode updateNode = null;

            UFE_VersionChange updateChange = m_versionChanges.Where((v) => v.HasPreviousName && v.ConfigVersion.CompareTo(x_xmlVersion) > 0)
                .FirstOrDefault();
            if (updateChange != null)
            {
                if (updateChange.HasPreviousParent)
                {
                    updateNode = x_parentNode;
                    string[] previousParents = updateChange.PreviousParent.Split('\\');
                    for (int i = 0; i < previousParents.Length; ++i)
                    {
                        if (previousParents[i] == "..")
                            updateNode = updateNode.ParentNode;
                        else
                        {
                            updateNode = updateNode.SelectSingleNode(previousParents[i]);
                            if (updateNode == null)
                            {
                                break;
                            }
                        }
                    }
                    if (updateNode != null)
                        updateNode = updateNode.SelectSingleNode(updateChange.PreviousName);
                }
                else
                    updateNode = x_parentNode.SelectSingleNode(updateChange.PreviousName);
            }
            return updateNode;
        }

        /// <summary>
        /// Modify the value to match the current configuration version applied to.
        /// </summary>
        /// <param name="x_value">value to modify</param>
        /// <param name="x_xmlVersion">Initial version of the value</param>
        /// <returns>true is the value was modified</returns>
        public bool UpdateValue(ref string x_value, UFE_VersionNumber x_xmlVersion)
        {
            bool returnVal = false;
            if (x_value != null)
            {
                // Only changes strictly newer than the file's version apply; a file already at a
                // change's version is left unconverted.
                var versionsToApply = m_versionChanges.Where((v) => v.HasConversionFormula && v.ConfigVersion.CompareTo(x_xmlVersion) > 0);
                foreach (var versionUpdate in versionsToApply)
                {
                    if (versionUpdate.UpdateValue(ref x_value))
                    {
                        returnVal = true;
                    }
                }
            }
            return returnVal;
        }
    }
}
