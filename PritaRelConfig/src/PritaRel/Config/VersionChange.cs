/*
 * Describes how one config entry changed at a given version: an earlier name, an earlier parent, a
 * legacy parent, or a formula that converts an old value. UpdateValue applies the formula by text
 * substitution and evaluates it with a DataTable shared by all instances.
 */
using System.Data;

namespace PritaRel.Config
{
    public class VersionChange
    {
        public VersionNumber ConfigVersion
        {
            get;
            private set;
        }
        public string PreviousName
        {
            get;
            private set;
        }
        public string PreviousParent
        {
            get;
            private set;
        }

        public string ConversionFormula
        {
            get;
            private set;
        }

        public string LegacyParent
        {
            get;
            private set;
        }

        public bool HasPreviousName
        {
            get { return !string.IsNullOrWhiteSpace(PreviousName); }

        }
        public bool HasPreviousParent
        {
            get { return !string.IsNullOrWhiteSpace(PreviousParent); }
        }
        public bool HasLegacyParent
        {
            get { return !string.IsNullOrWhiteSpace(LegacyParent); }
        }
        public bool HasConversionFormula
        {
            get { return !string.IsNullOrWhiteSpace(ConversionFormula); }
        }

        public VersionChange(string x_treeName, string x_configVersion, string x_previousName, string x_previousParent = null, string x_conversionFormula = null, string x_legacyParent = null)
        {
            // At least one of previous name, formula or legacy parent must be non-blank; a
            // previous parent alone is not enough.
            if (string.IsNullOrWhiteSpace(x_previousName) && string.IsNullOrWhiteSpace(x_conversionFormula) && string.IsNullOrWhiteSpace(x_legacyParent))
            {
                throw new ConfigException("Versioning for '" + x_treeName + "' must have either a previous name (PreviousName) or a conversion formula (ConversionFormula) or legacy parent (LegacyParent)");
            }

            ConfigVersion = new VersionNumber(x_configVersion);
            PreviousName = x_previousName;
            PreviousParent = x_previousParent;
            ConversionFormula = x_conversionFormula;
            LegacyParent = x_legacyParent;
        }

        // Use a DataTable to compute the value
        // The value os represented by the variable 'value'
        // e.g. ConversionFormula = "value * 0.5"
        static DataTable m_dataTable;

        /// <summary>
        /// Returns false and leaves x_value unchanged when there is no formula.
        /// </summary>
        public bool UpdateValue(ref string x_value)
        {
            var l_rt = HasConversionFormula;
            if (l_rt)
            {
                // The shared DataTable is created on first use.
                if (m_dataTable == null)
                {
                    m_dataTable = new DataTable();
                }

                // Every occurrence of the text value is replaced by x_value before evaluation,
                // e.g. value * 0.5 with 10 becomes 10 * 0.5, which computes to 5 and is returned
                // as its string form.
                x_value = m_dataTable.Compute(ConversionFormula.Replace("value", x_value), string.Empty).ToString();
            }

            return l_rt;
        }
    }
}
