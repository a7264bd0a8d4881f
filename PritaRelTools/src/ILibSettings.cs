/*
 * Declares directory categories and a settings contract that keeps recent configuration and script
 * file lists, board settings and one last-used directory per category.
 */
using System;

namespace PritaRel.Tools
{
    public enum DirectoryCategory { Config, DAQ, Script, FX3Upgrade, ConfigExport, CitirocExport, HelpConfigExport, ConfigImport,
        /// <summary>
        /// Aliases share their target's value, so each alias names the same category as its target:
        /// Configuration is CitirocExport, not Config, and DataFile, Data and TreeFiles are all
        /// DAQ.
        /// </summary>
        CONFIGURATION_FILE = Config, Configuration = CitirocExport, SCRIPT_FILE = Script, DataFile = DAQ, Data = DAQ, TreeFiles = DAQ,
        EEPROM = FX3Upgrade, ExportFiles = CitirocExport, DATA_TREE_DUMP = ConfigImport,
        VARIABLES_LAYOUT_FILE = HelpConfigExport, VARIABLES_PATH_FILE = HelpConfigExport };

    /// <summary>
    /// Remembers recent configuration and script files, and the last directory used for each
    /// DirectoryCategory.
    /// </summary>
    public interface ILibSettings
    {
        String[] LastConfigs { get; }
        String[] LastScripts { get; }
        BoardLibSettings BoardLibSettings { get; }

        void AddRecentConfig(string x_configFilename);
        void RemoveRecentConfig(string x_configFilename);

        void AddRecentScript(string x_configFilename);
        void RemoveRecentScript(string x_configFilename);

        /// <summary>
        /// Aliases of one category give the same key, so one stored directory serves all of them.
        /// </summary>
        string GetLastDirectory(DirectoryCategory x_categoryName);
        void SetLastDirectory(DirectoryCategory x_categoryName, string x_directory);
    }
}
