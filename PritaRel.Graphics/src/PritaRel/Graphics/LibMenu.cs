/*
 * Builds the GTK File, Help and config-utility menus of a board GUI application and carries out
 * their actions: opening, creating and saving configuration trees, running C# scripts, showing
 * help, and exporting or importing variable layouts and configuration bit arrays. Every action
 * reaches the application through m_guiApp. Its LibSettings keeps last-used directories and
 * recent-file lists, and its Link holds the live data tree, the acquisition state and the
 * user-input dialogs. Loading or creating a configuration raises ConfigLoaded with the new
 * DataTreeRoot, and a successful save raises ConfigSaved. Actions that would drop the current
 * configuration first go through CheckFileChanged, which can save or cancel, and quitting also
 * checks for a running acquisition.
 */
using Gtk;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UFE_PritaRel.Scripting;
using PritaRel.Config;
using PritaRel.GuiTools;
using PritaRel.Scripting;
using PritaRel.Tools;

namespace PritaRel.Graphics
{
    /// <summary>
    /// Abstract base that subclasses finish by supplying the utility menu, GUI enabling and the
    /// socket-server action; the help handlers below also test whether the instance is a USBLibMenu
    /// to pick the scripting type they document.
    /// </summary>
    public abstract class LibMenu : Config.IConfigLoader
    {
        /// <summary>
        /// Raised after a file is opened, with its path, or after a new configuration is created,
        /// with an empty name; the tree is handed to handlers and is not assigned to Link here.
        /// </summary>
        public delegate void ConfigLoadedHandler(string x_configFilename, DataTreeRoot x_dataTree);
        public event ConfigLoadedHandler ConfigLoaded;

        /// <summary>
        /// Raised only when ConfigUtils.SaveConfigFile reports success, after FileChanged is
        /// cleared and the file is added to the recent list.
        /// </summary>
        public delegate void ConfigSavedHandler(string x_filename);
        public event ConfigSavedHandler ConfigSaved;

        protected readonly IGuiApplication m_guiApp;

        /// <summary>
        /// Accelerator group that the keyboard shortcuts of the File menu items are registered in.
        /// </summary>
        private readonly Gtk.AccelGroup m_accelGroup;

        /// <summary>
        /// Alternating description and glob entries for the open dialog; the pair for the default
        /// extension comes first.
        /// </summary>
        private readonly string[] m_configFileFilter;

        /// <summary>
        /// Stays null until CreateFileMenu runs and serves as that method's guard against building
        /// the menu twice.
        /// </summary>
        protected Gtk.Menu m_fileMenu;

        // Set to true if the config. is changed
        // Set this to false after eery reset
        public bool FileChanged { get; set; }

        /// <summary>
        /// Both dependencies are checked before any field is set, and the default extension only
        /// decides which file type the open dialog lists first.
        /// </summary>
        protected LibMenu(IGuiApplication x_guiApp, Gtk.AccelGroup x_accelGroup, ConfigFileExtension x_defaultConfigExt = ConfigFileExtension.XML)
        {
            if (x_guiApp == null)
                throw new NullReferenceException("The IGuiApplication 'x_guiApp' in LibMenu is null");

            if (x_accelGroup == null)
                throw new NullReferenceException("The AccelGroup 'x_accelGroup' in LibMenu is null");

            m_guiApp = x_guiApp;
            m_accelGroup = x_accelGroup;
            FileChanged = false;

            // Configuration files filter
            switch (x_defaultConfigExt)
            {
                case ConfigFileExtension.XML:
                    // For XML the dialog lists XML files first and JSON second; the JSON case
                    // below swaps the two pairs.
                    m_configFileFilter = new string[] { "XML configuration file", "*.xml", "JSON configuration file", "*.json" };
                    break;
                case ConfigFileExtension.JSON:
                    m_configFileFilter = new string[] { "JSON configuration file", "*.json", "XML configuration file", "*.xml" };
                    break;
                default:
                    // Any enum value other than XML or JSON leaves the filter unset, so the
                    // constructor fails.
                    throw new ArgumentException("x_defaultConfigExt");
            }
        }
        public abstract Gtk.MenuItem CreateUtilMenu();

        /// <summary>
        /// Builds the File menu once and returns its top-level item for the caller to place in a
        /// menu bar; the socket-server entry appears only when x_socketServer is true.
        /// </summary>
        public Gtk.MenuItem CreateFileMenu(bool x_socketServer)
        {
            if (m_fileMenu != null)
                throw new InvalidOperationException("File menu already created");

            Gtk.MenuItem e_MenuItem;
            m_fileMenu = GuiMenu.AddSubMenu("File", out e_MenuItem);

            GuiMenu.AddMenuItem(m_fileMenu, "New Config", () => OnNewConfig(), 'n', m_accelGroup);
            GuiMenu.AddMenuItem(m_fileMenu, "Open Config", () => OnOpenConfig(), 'o', m_accelGroup);
            // ConfigFilename is read at click time, so a blank name makes OnSaveConfig fall
            // through to the Save As dialog.
            GuiMenu.AddMenuItem(m_fileMenu, "Save Config", () => OnSaveConfig(m_guiApp.ConfigFilename), 's', m_accelGroup);
            // Uses the same 's' key as Save Config but with Control plus Mod1, so the two
            // shortcuts differ only by modifier.
            GuiMenu.AddMenuItem(m_fileMenu, "Save Config As", () => OnSaveConfigAs(), 's', m_accelGroup, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask);
            GuiMenu.AddMenuSeparator(m_fileMenu);

            // The callback is handed the submenu, and OnRecentConfigs rebuilds its items from the
            // settings list.
            GuiMenu.AddSubMenu(m_fileMenu, "Recent Configs", x_menu => OnRecentConfigs(x_menu));
            GuiMenu.AddMenuSeparator(m_fileMenu);

            GuiMenu.AddMenuItem(m_fileMenu, "Run Script", () => OnRunScript(), 'r', m_accelGroup);
            GuiMenu.AddSubMenu(m_fileMenu, "Recent Scripts", x_menu => OnRecentScripts(x_menu));
            GuiMenu.AddMenuSeparator(m_fileMenu);

            if (x_socketServer)
            {
                GuiMenu.AddMenuItem(m_fileMenu, "Socket Server", () => OnSocketServer());
                GuiMenu.AddMenuSeparator(m_fileMenu);
            }

            GuiMenu.AddMenuItem(m_fileMenu, "Quit", () => OnQuit(), 'q', m_accelGroup);

            return e_MenuItem;
        }

        /// <summary>
        /// Helper for subclasses to place the Config submenu inside their own utility menu.
        /// </summary>
        protected void CreateConfigSubMenu(Gtk.Menu x_utilMenu)
        {
            Gtk.Menu e_subMenu = GuiMenu.AddSubMenu(x_utilMenu, "Config");

            GuiMenu.AddMenuItem(e_subMenu, "Dump Variables Layout", () => OnDumpVariablesLayout());
            GuiMenu.AddMenuItem(e_subMenu, "Export Devices Configuration to Binary Files", () => OnExportConfigToBin());
            GuiMenu.AddMenuItem(e_subMenu, "Export Configuration BitArray", () => OnExportConfigBitArray());
            GuiMenu.AddMenuItem(e_subMenu, "Import Configuration BitArray", () => OnImportConfigBitArray());
        }

        /// <summary>
        /// Builds the Help menu and returns its top-level item; unlike the File menu it has no
        /// guard against being built more than once.
        /// </summary>
        public Gtk.MenuItem CreateHelpMenu()
        {
            Gtk.MenuItem e_MenuItem;
            var e_helpMenu = GuiMenu.AddSubMenu("Help", out e_MenuItem);

            GuiMenu.AddMenuItem(e_helpMenu, "About", () => OnAbout());
            GuiMenu.AddMenuItem(e_helpMenu, "Scripting", () => OnScriptingHelp());
            GuiMenu.AddMenuItem(e_helpMenu, "ScriptingFromSocket", () => OnScriptingFromSocketHelp());
            GuiMenu.AddMenuItem(e_helpMenu, "Socket", () => OnSocketHelp());
            GuiMenu.AddMenuItem(e_helpMenu, "Variables Path", () => OnDumpVariablesPath());

            return e_MenuItem;
        }

        /// <summary>
        /// Public entry that runs the same unsaved-changes check and new-tree path as the menu
        /// item.
        /// </summary>
        public void NewConfig()
        {
            OnNewConfig();
        }

        /// <summary>
        /// A null name and a blank name are rejected with different exceptions; any exception
        /// thrown while opening is swallowed and reported to the caller only as false.
        /// </summary>
        public bool OpenConfigFile(string x_filename)
        {
            if (x_filename == null)
                throw new NullReferenceException("The file name 'x_filename' in LibMenu.OpenConfigFile is null");

            if (string.IsNullOrWhiteSpace(x_filename))
                throw new ArgumentException("The file name 'x_filename' in LibMenu.OpenConfigFile is invalid");

            bool e_retVal = false;
            try
            {
                e_retVal = OnOpenConfig(x_filename);
            }
            catch { }

            return e_retVal;
        }

        /// <summary>
        /// Falls back to the current ConfigFilename when no name is given, and returns false
        /// without showing any dialog when both are blank; exceptions are swallowed into false.
        /// </summary>
        public bool SaveConfigFile(string x_filename = null)
        {
            bool e_retVal = false;
            try
            {
                if (string.IsNullOrWhiteSpace(x_filename))
                    x_filename = m_guiApp.ConfigFilename;

                if (!string.IsNullOrWhiteSpace(x_filename))
                {
                    e_retVal = OnSaveConfig(x_filename);
                }
            }
            catch { }
            return e_retVal;
        }

        /// <summary>
        /// Returns true when the application may quit. While data is being transferred the user
        /// must confirm with OK, which stops the acquisition, or else the quit is refused. Any
        /// exception along the way lets the quit go ahead.
        /// </summary>
        public bool CheckQuit()
        {
            try
            {
                if (m_guiApp.Link?.IsTransferingData ?? false)
                {
                    if (m_guiApp?.Link?.UserInput.ShowAlways("A DAQ is still running :\nPress 'Cancel' to stop it manually or press 'OK' to " +
                        "force the stop and quit (some data might be lost)", "Quit", UserInputChoices.OK_Cancel) == UserInputResponse.OK)
                    {
                        m_guiApp.Link.StopAcquisition();
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                        return false;
                }

                // Passing true only changes the prompt wording to mention quitting.
                return CheckFileChanged("Quit", true);
            }
            catch { return true; }
        }

        public abstract void SetGuiEnable(Board.GuiEnable x_en);

        public abstract void OnSocketServer(bool x_start = false);

        /// <summary>
        /// With a null name the user picks a file in a dialog. The directory is stored before
        /// parsing, so a failed file still updates the last-used directory. Returns false when the
        /// dialog is cancelled, when parsing fails or when no tree comes back.
        /// </summary>
        private bool OnOpenConfig(string x_filename = null)
        {
            if (!CheckFileChanged("Open Configuration"))
                return true;

            // Get last used config directory or default one
            string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.CONFIGURATION_FILE);
            // A caller-supplied name, as from the recent list, skips the dialog entirely.
            string l_filename = x_filename ?? GuiHelpers.PickFileToRead("Choose a configuration file to open", m_configFileFilter, x_currentDirectory: l_dir);

            if (l_filename != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.CONFIGURATION_FILE, Path.GetDirectoryName(l_filename));

                DataTreeRoot l_root = null;
                string l_error;
                try
                {
                    // The file is parsed against the description of the link's current tree;
                    // l_error receives a non-fatal message that does not stop the load.
                    l_root = ConfigUtils.OpenConfigFile(l_filename, m_guiApp.Link.DataTree.Desc, out l_error);

                    m_guiApp?.LibSettings?.AddRecentConfig(l_filename);
                }
                catch (MissingConfigDataNode x_e)
                {
                    // A missing data node is only warned about, and unlike other failures it
                    // leaves the file in the recent list.
                    m_guiApp?.Link?.UserInput.Show($"Error reading configuration file {l_filename}: " + x_e.Message, MessageSeverity.Warning);
                    return false;
                }
                catch (Exception x_e)
                {
                    // Other failures drop the file from the recent list, so an unreadable entry
                    // disappears from Recent Configs.
                    m_guiApp?.LibSettings?.RemoveRecentConfig(l_filename);

                    ShowError("reading configuration file '" + l_filename + "'", x_e, x_shortMsg: true);
                    return false;
                }

                if (l_root != null)
                {
                    if (l_error != null) m_guiApp?.Link?.UserInput.Show(l_error, MessageSeverity.Info);

                    // FileChanged is cleared before ConfigLoaded fires, so handlers start from an
                    // unchanged state.
                    FileChanged = false;
                    ConfigLoaded?.Invoke(l_filename, l_root);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates an empty tree from the current link's description and announces it with an empty
        /// file name, unless the user cancels the unsaved-changes prompt.
        /// </summary>
        private void OnNewConfig()
        {
            if (!CheckFileChanged("New Configuration"))
                return;
            ConfigLoaded?.Invoke("", new DataTreeRoot(m_guiApp.Link.DataTree.Desc));
        }

        /// <summary>
        /// Saves the link's live tree; a blank name goes to Save As, which calls back here with the
        /// chosen path. A false result from ConfigUtils returns false with no message, while an
        /// exception is shown as a short warning.
        /// </summary>
        private bool OnSaveConfig(string x_filename)
        {
            if (string.IsNullOrWhiteSpace(x_filename))
                return OnSaveConfigAs();

            bool e_retVal = false;
            try
            {
                // The JSON compact-mode setting is passed on each save, so a settings change
                // applies to the next save.
                if (ConfigUtils.SaveConfigFile(x_filename, m_guiApp.Link.DataTree, m_guiApp.LibSettings.BoardLibSettings.Configuration.DefaultConfigExtJsonCompactMode))
                {
                    FileChanged = false;
                    m_guiApp?.LibSettings?.AddRecentConfig(x_filename);

                    ConfigSaved?.Invoke(x_filename);

                    e_retVal = true;
                }
            }
            catch (Exception x_e)
            {
                ShowError("Saving configuration '" + x_filename + "'", x_e, x_shortMsg: true);
            }

            return e_retVal;
        }

        /// <summary>
        /// The dialog filter follows the DefaultConfigExtXML setting rather than the constructor's
        /// default extension. Declining the overwrite prompt, or getting a null response because
        /// Link is null, clears the name and nothing is saved.
        /// </summary>
        private bool OnSaveConfigAs()
        {
            bool e_retVal = false;

            string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.CONFIGURATION_FILE);
            string l_filename;

            if (m_guiApp.LibSettings.BoardLibSettings.Configuration.DefaultConfigExtXML)
                l_filename = GuiHelpers.PickFileToWrite("Choose a file to save an XML configuration", new string[] { "XML configuration file", "*.xml" }, x_currentDirectory: l_dir);
            else
                l_filename = GuiHelpers.PickFileToWrite("Choose a file to save an JSON configuration", new string[] { "JSON configuration file", "*.json" }, x_currentDirectory: l_dir);

            if (!string.IsNullOrWhiteSpace(l_filename))
            {
                // The directory is remembered even if the overwrite is declined below.
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.CONFIGURATION_FILE, Path.GetDirectoryName(l_filename));

                if (File.Exists(l_filename))
                {
                    if (m_guiApp?.Link?.UserInput.Show("Overwrite existing file?", "Save Configuration", UserInputChoices.Yes_No, UserInputResponse.Yes) != UserInputResponse.Yes)
                        l_filename = null;
                }

                if (!string.IsNullOrWhiteSpace(l_filename))
                {
                    e_retVal = OnSaveConfig(l_filename);
                }
            }

            return e_retVal;
        }

        /// <summary>
        /// Destroys the old items and adds one per entry of LastConfigs, walked from last to first;
        /// the children are copied to an array first because destroying them alters the collection
        /// being iterated.
        /// </summary>
        private void OnRecentConfigs(Gtk.Menu x_menu)
        {
            x_menu.HideAll();

            foreach (var w in x_menu.Children.ToArray())
            {
                w.Destroy();
            }

            foreach (var l_filename in m_guiApp.LibSettings.LastConfigs.Reverse())
            {
                // Each item captures its own file name and reopens it through the full
                // unsaved-changes and error path; the result is ignored.
                GuiMenu.AddMenuItem(x_menu, l_filename, () => OnOpenConfig(l_filename));
            }
            x_menu.ShowAll();
        }

        /// <summary>
        /// Picks or receives a script, then opens a ScriptWindow configured from the readout and
        /// configuration settings. The file joins the recent list only after the window is built,
        /// and any exception removes it and shows the full error.
        /// </summary>
        private void OnRunScript(string x_filename = null)
        {
            // Get last used Script directory or default one
            string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.SCRIPT_FILE);
            string l_filename = x_filename ?? GuiHelpers.PickFileToRead("Choose a script file to run", new string[] { "C# script file", "*.cs" }, x_currentDirectory: l_dir);

            if (l_filename != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.SCRIPT_FILE, Path.GetDirectoryName(l_filename));

                try
                {
                    System.Action l_traceFunc = null;

                    if (m_guiApp.LibSettings.BoardLibSettings.Readout.MonitoringQueue)
                        l_traceFunc = () => m_guiApp.AppMonitoring.Invoke(true);

                    // With EventDisplay off the window gets 0 bytes per event, for example 0 even
                    // when BytesPerEvent holds 64.
                    uint l_bytesPerEvent = m_guiApp.LibSettings.BoardLibSettings.Readout.EventDisplay ? m_guiApp.LibSettings.BoardLibSettings.Readout.BytesPerEvent : 0;

                    TextBufferRangeAutoDelete l_autoDelete = null;
                    // The first setting element turns auto-delete on when positive; for example
                    // {0, 500} gives no auto-delete, and {1000, 500} passes both values.
                    if (m_guiApp.LibSettings.BoardLibSettings.Configuration.TextBufferRangeAutoDelete[0] > 0)
                     l_autoDelete = new TextBufferRangeAutoDelete(m_guiApp.LibSettings.BoardLibSettings.Configuration.TextBufferRangeAutoDelete[0], m_guiApp.LibSettings.BoardLibSettings.Configuration.TextBufferRangeAutoDelete[1]);

                    // The window is constructed and not stored; the file name, link, this menu and
                    // the scripting object are handed to it.
                    new ScriptWindow(l_filename, m_guiApp.Link, this, m_guiApp.LibSettings.BoardLibSettings.Configuration.ScriptWindowSize, m_guiApp.AppScriptingObject, x_monitoring: l_traceFunc, x_bytesPerEvent: l_bytesPerEvent,
                                     x_logMessageSeverityLevel: m_guiApp.LibSettings.BoardLibSettings.Configuration.LogMessageSeverityLevel, x_textBufferRangeAutoDelete: l_autoDelete);

                    m_guiApp?.LibSettings?.AddRecentScript(l_filename);
                }
                catch (Exception x_e)
                {
                    m_guiApp?.LibSettings?.RemoveRecentScript(l_filename);

                    ShowError("reading script'" + l_filename + "'", x_e);
                }
            }
        }

        /// <summary>
        /// Same rebuild as OnRecentConfigs, but over LastScripts, and each item reruns the script
        /// through OnRunScript.
        /// </summary>
        private void OnRecentScripts(Gtk.Menu x_menu)
        {
            x_menu.HideAll();

            foreach (var w in x_menu.Children.ToArray())
            {
                w.Destroy();
            }

            foreach (var l_filename in m_guiApp.LibSettings.LastScripts.Reverse())
            {
                GuiMenu.AddMenuItem(x_menu, l_filename, () => OnRunScript(l_filename));
            }
            x_menu.ShowAll();
        }

        /// <summary>
        /// Quits the GTK main loop only after CheckQuit has approved.
        /// </summary>
        public void OnQuit()
        {
            if (CheckQuit())
                Gtk.Application.Quit();
        }

        private void OnAbout()
        {
            using (var l_about = new Gtk.AboutDialog())
            {
                try
                {
                    int l_version;
                    var l_libAssemblyInformation = m_guiApp.AppAssemblyInfo;

                    l_about.ProgramName = l_libAssemblyInformation.Description;
                    l_about.Copyright = m_guiApp.LibAssemblyVersion(out l_version);
                    l_about.Version = "- version " + l_libAssemblyInformation.Version + $"({l_version})";
                    l_about.Comments = l_libAssemblyInformation.Comments + "\r\n\r\n" + l_libAssemblyInformation.Copyright;

                    l_about.Website = "http://frontend.example";

                    l_about.Logo = m_guiApp.DramedorLogo;
                    // Made transient for the active window and centred on it so the dialog stays
                    // above the main window.
                    l_about.TransientFor = GuiHelpers.ActiveWindow;
                    l_about.WindowPosition = WindowPosition.CenterOnParent;
                    l_about.Run();
                }
                finally
                {
                    l_about.Destroy();
                }
            }
        }

        /// <summary>
        /// Help text documents USBBoardScripting for a USBLibMenu instance and EthBoardScripting
        /// for any other; false selects the plain scripting variant.
        /// </summary>
        private void OnScriptingHelp()
        {
            string e_helpText;
            if (this is USBLibMenu)
                e_helpText = UFE_ScriptSynchronization.BuildHelp(m_guiApp.AppScriptingObject, typeof(USBBoardScripting), false);
            else
                e_helpText = UFE_ScriptSynchronization.BuildHelp(m_guiApp.AppScriptingObject, typeof(EthBoardScripting), false);

            FlexibleMessageBox.Show(e_helpText, "Scripting help", UserInputChoices.OK, FlexibleMessageBox.TextProperties.WhiteBackgroung | FlexibleMessageBox.TextProperties.LeftJustified);
        }

        /// <summary>
        /// Same type choice as OnScriptingHelp, with true selecting the socket-driven scripting
        /// variant.
        /// </summary>
        private void OnScriptingFromSocketHelp()
        {
            string e_helpText;
            if (this is USBLibMenu)
                e_helpText = UFE_ScriptSynchronization.BuildHelp(m_guiApp.AppScriptingObject, typeof(USBBoardScripting), true);
            else
                e_helpText = UFE_ScriptSynchronization.BuildHelp(m_guiApp.AppScriptingObject, typeof(EthBoardScripting), true);

            FlexibleMessageBox.Show(e_helpText, "Scripting From Socket help", UserInputChoices.OK, FlexibleMessageBox.TextProperties.WhiteBackgroung | FlexibleMessageBox.TextProperties.LeftJustified);
        }

        /// <summary>
        /// Builds socket-server help for the same scripting type chosen by the menu's subclass.
        /// </summary>
        private void OnSocketHelp()
        {
            string e_helpText;
            if (this is USBLibMenu)
                e_helpText = UFE_SocketServer.BuildHelp(m_guiApp.AppScriptingObject, typeof(USBBoardScripting));
            else
                e_helpText = UFE_SocketServer.BuildHelp(m_guiApp.AppScriptingObject, typeof(EthBoardScripting));

            FlexibleMessageBox.Show(e_helpText, "Socket help", UserInputChoices.OK, FlexibleMessageBox.TextProperties.WhiteBackgroung | FlexibleMessageBox.TextProperties.LeftJustified);
        }

        /// <summary>
        /// Writes one CSV per board parameter group, device and update entry into the picked
        /// folder. The tree is built fresh from the description, so the live values in Link's tree
        /// are not used. Entries with the same name write to the same file.
        /// </summary>
        private void OnDumpVariablesLayout()
        {
            // Get last used directory or default one
            string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.VARIABLES_LAYOUT_FILE);
            string l_folder = GuiHelpers.PickDirectory("Select where to save Variables layout file(s)", x_currentDirectory: l_dir);

            if (l_folder != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.VARIABLES_LAYOUT_FILE, l_folder);

                // Create a new DataTree just for Variables layout file(s) dump
                var l_tree = new DataTreeRoot(m_guiApp.Link.DataTree.Desc);

                // Save board variable
                foreach (var w in l_tree.Board.Parameters)
                {
                    // Board parameter groups pass only their parameter list, with no device index.
                    ConfigUtils.WriteVariablesLayout(Path.Combine(l_folder, "variables-layout-" + w.Name + ".csv"), w.Parameters);
                }

                // Save Devices variable
                int l_nDevice = 0;
                foreach (var w in l_tree.Devices)
                {
                    ConfigUtils.WriteVariablesLayout(Path.Combine(l_folder, "variables-layout-" + w.Name + ".csv"), w, l_nDevice);
                    l_nDevice++;
                }

                // Save Updates variable
                l_nDevice = 0;
                foreach (var w in l_tree.UpdateUserSetGet)
                {
                    ConfigUtils.WriteVariablesLayout(Path.Combine(l_folder, "variables-layout-" + w.Name + ".csv"), w, l_nDevice);
                    l_nDevice++;
                }

                m_guiApp?.Link?.UserInput.Show("Variables layout file(s) saved", MessageSeverity.Warning);
            }
        }

        /// <summary>
        /// Writes CSV path files for devices, update entries, board parameter groups and the
        /// USB/Ethernet settings, using a fresh tree from the description and no device indices.
        /// </summary>
        private void OnDumpVariablesPath()
        {
            // Get last used directory or default one
            string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.VARIABLES_PATH_FILE);
            string l_folder = GuiHelpers.PickDirectory("Select where to save Variables path file(s)", x_currentDirectory: l_dir);

            if (l_folder != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.VARIABLES_PATH_FILE, l_folder);

                // Create a new DataTree just for Variables path file(s) dump
                var l_tree = new DataTreeRoot(m_guiApp.Link.DataTree.Desc);

                // Save Devices variable
                foreach (var w in l_tree.Devices)
                {
                    ConfigUtils.WriteVariablesPath(Path.Combine(l_folder, "variables-path-" + w.Name + ".csv"), w);
                }

                // Save Updates variable
                foreach (var w in l_tree.UpdateUserSetGet)
                {
                    ConfigUtils.WriteVariablesPath(Path.Combine(l_folder, "variables-path-" + w.Name + ".csv"), w);
                }

                // Save Board variable
                foreach (var w in l_tree.Board.Parameters)
                {
                    ConfigUtils.WriteVariablesPath(Path.Combine(l_folder, "variables-path-" + w.Name + ".csv"), w.Parameters);
                }

                // Save USB/ETH settings variable
                var l_usbEthSettings = l_tree.Board.UsbEthSettings;
                // The settings block is written once, under its own name, from its Settings
                // collection.
                ConfigUtils.WriteVariablesPath(Path.Combine(l_folder, "variables-path-" + l_usbEthSettings.Name + ".csv"), l_usbEthSettings.Settings);


                m_guiApp?.Link?.UserInput.Show("Help on Variables path file(s) saved", MessageSeverity.Warning);
            }
        }
        
        /// <summary>
        /// Shares the variables-layout directory category with the layout and bit-array exports,
        /// and lets Link write the binary files.
        /// </summary>
        private void OnExportConfigToBin()
        {
            // Get last used directory or default one
            string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.VARIABLES_LAYOUT_FILE);
            string l_folder = GuiHelpers.PickDirectory("Select where to save configuration BitArray file(s)", x_currentDirectory: l_dir);

            if (l_folder != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.VARIABLES_LAYOUT_FILE, l_folder);

                m_guiApp.Link.ExportConfigToBin(l_folder);
            }
        }

        /// <summary>
        /// For each device of the live tree, fills a BitArray of BitSize bits and writes one line
        /// per 32-bit word as "0x" plus eight uppercase hex digits. For example, a 40-bit device
        /// needs ceil(40/32) = 2 words and gets a two-line file.
        /// </summary>
        private void OnExportConfigBitArray()
        {
            if (m_guiApp.Link != null && m_guiApp.Link.DataTree != null)
            {
                // Get last used directory or default one
                string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.VARIABLES_LAYOUT_FILE);
                string l_folder = GuiHelpers.PickDirectory("Select where to save configuration BitArray file(s)", x_currentDirectory: l_dir);

                if (l_folder != null)
                {
                    m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.VARIABLES_LAYOUT_FILE, l_folder);

                    // Use StringBuilder to optimize writting speed
                    var l_strBuilder = new System.Text.StringBuilder();
                    foreach (var w in m_guiApp.Link.DataTree.Devices)
                    {
                        var l_bitArray = new System.Collections.BitArray((int)w.BitSize);
                        w.WriteToBitArray(l_bitArray);

                        // BitArray.CopyTo work only on int[]; the device's own words, as the import reads them
                        var l_int = new int[(int)Math.Ceiling(w.BitSize / 32.0)];
                        l_bitArray.CopyTo(l_int, 0);
                        
                        // The builder is reused, so clearing it keeps each file limited to its own
                        // device's words.
                        l_strBuilder.Clear();
                        foreach (var x in l_int)
                        {
                            l_strBuilder.AppendLine("0x" + x.ToString("X8"));
                        }
                        
                        // Files are named after the device, and an existing file of that name is
                        // overwritten.
                        File.WriteAllText(Path.Combine(l_folder, "configuration-BitArray-" + w.Name + ".txt"), l_strBuilder.ToString());
                    }

                    m_guiApp?.Link?.UserInput.Show("Configuration BitArray file(s) saved", MessageSeverity.Warning);
                }
            }
        }

        /// <summary>
        /// Imports a file in the export format into the one active configuration device. All lines
        /// are checked and parsed before the device is touched, so a bad line leaves the device
        /// unchanged.
        /// </summary>
        private void OnImportConfigBitArray()
        {
            if (m_guiApp.Link != null && m_guiApp.Link.DataTree != null)
            {
                // Only configuration subdevice are supported. Updates subdevices aren't supported
                var l_configDevice = m_guiApp.Link.ActiveConfigDevices;

                // Zero or several active devices both abort, because the file carries no device
                // name to pick one.
                if (l_configDevice.Length != 1)
                {
                    m_guiApp?.Link?.UserInput.Show("Error : Only one configuration device must be select in the configuration. Impossible to import", MessageSeverity.Warning);
                    return;
                }

                // This reads from the data-tree-dump directory category, not the layout category
                // the export writes to.
                string l_dir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.DATA_TREE_DUMP);
                string l_file = GuiHelpers.PickFileToRead("Select file to import configuration BitArray file", x_currentDirectory: l_dir);

                if (l_file != null)
                {
                    m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.DATA_TREE_DUMP, Path.GetDirectoryName(l_file));

                    string[] l_lines = File.ReadAllLines(l_file);

                    int l_n32Bits = (int)Math.Ceiling(l_configDevice[0].BitSize / 32.0);
                    // For example, a 40-bit device needs exactly 2 lines; any extra or missing
                    // line, including a trailing blank one, aborts.
                    if (l_lines.Length != l_n32Bits)
                    {
                        m_guiApp?.Link?.UserInput.Show("Error : Selected device doesn't contain the same number of bits than the import file. Impossible to import", MessageSeverity.Warning);
                        return;
                    }
                    int[] l_int = new int[l_n32Bits];

                    for (int i = 0; i < l_int.Length; i++)
                    {
                        // Exactly 10 characters fit "0x" plus eight hex digits, such as
                        // "0x0000ABCD"; the reported line number counts from 0.
                        if (l_lines[i].Length != 10)
                        {
                            m_guiApp?.Link?.UserInput.Show($"Error : Wrong 32-bits hex format at line {i}. Impossible to import", MessageSeverity.Warning);
                            return;
                        }

                        try
                        {
                            // Base-16 parsing accepts the "0x" prefix and reads words with the top
                            // bit set as negative, so "0xFFFFFFFF" becomes -1 and keeps all 32
                            // bits.
                            l_int[i] = Convert.ToInt32(l_lines[i], 16);
                        }
                        catch
                        {
                            m_guiApp?.Link?.UserInput.Show($"Error : Wrong 32-bits hex format at line {i}. Impossible to import", MessageSeverity.Warning);
                            return;
                        }
                    }

                    // For example, 2 words give 64 bits, which are cut to a 40-bit device's length
                    // before use.
                    var l_bitArray = new System.Collections.BitArray(l_int);
                    // BitArray size is a multiple of 32-bit, if we want the device BitArray size (smaller), we need to resize it manually
                    l_bitArray.Length = (int)l_configDevice[0].BitSize;

                    l_configDevice[0].ReadFromBitArray(l_bitArray);
                    m_guiApp?.Link?.UserInput.Show("Configuration BitArray file imported", MessageSeverity.Warning);
                }
            }
        }

        /// <summary>
        /// Titles the message "An error occurred while &lt;context&gt;!"; the short form shows only
        /// the exception text as a warning, and the long form passes the whole exception. Nothing
        /// is shown when Link is null.
        /// </summary>
        protected void ShowError(string x_context, Exception x_e, bool x_shortMsg = false)
        {
            string l_title = $"An error occurred while {x_context}!";

            if (!x_shortMsg)
                m_guiApp?.Link?.UserInput.Show(x_e, l_title);
            else
                m_guiApp?.Link?.UserInput.Show(x_e.Message, l_title, MessageSeverity.Warning);
        }

        /// <summary>
        /// Returns true when the caller may go on. With no changes it returns true without asking.
        /// Yes or OK saves to ConfigFilename, going through Save As when that is blank, and a
        /// failed or declined save cancels. Any other response, null included, throws; CheckQuit
        /// turns that into permission to quit.
        /// </summary>
        private bool CheckFileChanged(string x_title, bool x_quit = false)
        {
            bool l_cancel = false;

            if (FileChanged)
            {
                string l_msg = "The current configuration has changed,\ndo you want to save it" + (x_quit ? " before quiting?" : "?");
                // No is the default answer, so dismissing the prompt that way discards the
                // changes.
                var l_response = m_guiApp?.Link?.UserInput.Show(l_msg, x_title, UserInputChoices.Yes_No_Cancel, UserInputResponse.No);
                switch (l_response)
                {
                    case UserInputResponse.Cancel:
                        l_cancel = true;
                        break;

                    case UserInputResponse.OK:
                    case UserInputResponse.Yes:
                        if (!OnSaveConfig(m_guiApp.ConfigFilename))
                            l_cancel = true;
                        break;

                    case UserInputResponse.No:
                        // Do nothing
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported user input response: " + l_response);
                }
            }

            return !l_cancel;
        }
    }
}
