/*
 * Builds and runs the application's top-level GTK window. Build lays out the fixed widgets. The
 * constructor then installs exception handlers and the UI-thread helpers. It loads settings,
 * builds menus and reads the config description. ShowDefaultDataTree rebuilds the notebook around
 * a fresh data tree and USB board link. Background callbacks (protocol errors, upgrade progress,
 * conversion progress, GUI enabling) are marshalled back to the GTK loop through MainThread. The
 * ValueChanged subscription on the data tree drives the "(modified)" config-file label.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Gdk;
using GLib;
using Gtk;
using System.Text;
using System.Linq;
using PritaRel.Tools;
using PritaRel.Board;
using PritaRel.Graphics;
using PritaRel.GuiTools;
using PritaRel.Config;
using UFE_PritaRel.USB;
using UserInput = PritaRel.Tools.UserInput;
using ConfigureMode = PritaRel.Board.ConfigureMode;
using Utils = PritaRel.Tools.Utils;
using App = PritaRel.App;
using UFE_PritaRel.Scripting;
using PritaRel.Scripting;

public class MainWindow: Gtk.Window, IGuiApplication
{
    /// <summary>
    /// Relative file names passed to JsonConverter.LoadConfigDescTree and to the Settings
    /// constructor (current settings, then defaults).
    /// </summary>
    const string m_descFilename = "config-desc.json";
    const string m_settingsFilename = "app-settings.json";
    const string m_settingsDefaultFilename = "app-settings-defaults.json";

    LibMenu m_libMenu;
    Settings<App.AppSettings.Application> m_appSettings;  // App specific settings
    App.AppMenu m_appMenu;
    /// <summary>
    /// Id of the GLib timeout that polls conversion progress; 0 means no timer is registered.
    /// </summary>
    uint m_progressTimer = 0;
    /// <summary>
    /// Created in ShowDefaultDataTree, so AppScriptingObject returns null until that has run.
    /// </summary>
    App.AppScripting m_appScripting;
    App.AppBoardTab m_appBoardTab;

    Gtk.UIManager UIManager;
    Gtk.VBox vbox1;
    Gtk.MenuBar menubar;
    Gtk.HBox hbox8;
    Gtk.Fixed fixed2;
    Gtk.Label lblAppTitle;
    Gtk.Label lblVersion;
    Gtk.HBox hbox1;
    Gtk.Image imageDramedor;
    Gtk.Fixed fixed1;
    Gtk.Image imageUSB;
    Gtk.VBox vbox5;
    Gtk.Label lblConfigFile;
    Gtk.Label lblConfigDataFilename;
    Gtk.Label lblWarning;
    Gtk.Label lblProgress;
    Gtk.HBox hbox13;
    Gtk.ProgressBar progressBar;
    Gtk.Button butProgressCancel;
    Gtk.ScrolledWindow scrolledwindow1;
    Gtk.Notebook notebook;
    /// <summary>
    /// Replaced on every ShowDefaultDataTree call; the instance made in Build is destroyed there
    /// with the other notebook pages.
    /// </summary>
    BoardTab boardTab;
    Gtk.Label label1;

    UserInput UserInput { get; }
    MainThread MainThread { get; }

    public BoardLink Link { get; private set; }
    public UFE_BaseSynchronization AppScriptingObject => m_appScripting;

    public ILibSettings LibSettings => m_appSettings;

    /// <summary>
    /// Forwards to the current boardTab, so the value does not survive a boardTab replacement
    /// unless it is copied first, as ShowDefaultDataTree does.
    /// </summary>
    public string DaqFilename
    {
        get
        {
            return boardTab.DaqFilename;
        }
        set
        {
            boardTab.DaqFilename = value;
        }
    }

    public Gdk.Pixbuf DramedorLogo => imageDramedor.Pixbuf;

    /// <summary>
    /// Assigned once in the constructor. The lambda reads m_appMenu and Link when it is invoked, so
    /// it always uses the current link.
    /// </summary>
    public Action<bool> AppMonitoring { get; }

    public AppAssemblyInfoId AppAssemblyInfo
    {
        get
        {
            AppAssemblyInfoId infoId;

            FileVersionInfo assemblyInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            infoId.Description = assemblyInfo.FileDescription;
            infoId.Comments = assemblyInfo.Comments;
            infoId.Company = assemblyInfo.CompanyName;
            infoId.Copyright = assemblyInfo.LegalCopyright;
            infoId.Version = $"{assemblyInfo.FileMajorPart}.{assemblyInfo.FileMinorPart}.{assemblyInfo.FileBuildPart}.{assemblyInfo.FilePrivatePart}";
            return infoId;
        }
    }

    /// <summary>
    /// Returns one "Assembly:  name  (version)" line per loaded assembly, ordered by full name
    /// descending. The out value is the largest MinorRevision among the listed assemblies, or 0 if
    /// none is listed.
    /// </summary>
    public string LibAssemblyVersion(out int x_latestSvnReleased)
    {
        x_latestSvnReleased = 0;
        StringBuilder sb = new StringBuilder();
        var allAssemblies = AppDomain.CurrentDomain.GetAssemblies().OrderByDescending(x => x.FullName);
        foreach (Assembly a in allAssemblies)
        {
            string name = a.GetName().Name;
            // A case-sensitive substring test, so any name containing one of these words anywhere
            // is skipped, not only names that start with it.
            if (name.IndexOf("System") == -1 && name.IndexOf("mscorlib") == -1 && name.IndexOf("Microsoft") == -1 && name.IndexOf("vshost") == -1)
            {
                string version = a.GetName().Version.ToString();
                // MinorRevision is the low 16 bits of Revision; e.g. Revision 70000 gives 70000 -
                // 65536 = 4464.
                if (a.GetName().Version.MinorRevision > x_latestSvnReleased)
                    x_latestSvnReleased = a.GetName().Version.MinorRevision;
                sb.AppendFormat("Assembly:  {0}  ({1})\r\n", name, version);
            }
        }

        return sb.ToString();
    }

    public string ConfigFilename { get; set; } = String.Empty;

    public MainWindow(): base(Gtk.WindowType.Toplevel)
    {
        {
            // Exceptions reaching the AppDomain are shown, and then the process ends with exit
            // code 1.
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs e) =>
            {
                UserInput.ShowAlways(e.ExceptionObject as Exception, "An exception occurred");
                Environment.Exit(1);
            };

            // Exceptions raised inside GLib callbacks are shown, but ExitApplication = false keeps
            // the application running.
            ExceptionManager.UnhandledException += (UnhandledExceptionArgs args) =>
            {
                args.ExitApplication = false;
                UserInput.ShowAlways(args.ExceptionObject as Exception, "An exception occurred");
            };

            WindowPosition = WindowPosition.CenterAlways;

            // Must run before any widget field is touched below, because Build is what creates
            // them.
            Build();

            Icon = BoardTab.LibIcon;
            imageUSB.Pixbuf = BoardTab.LibImageUsb;
            imageDramedor.Pixbuf = BoardTab.LibImageDramedor;

            // Every dialog raised through UserInput goes through FlexibleMessageBox with default
            // text properties.
            UserInput = new UserInput((string x_text, string x_title, UserInputChoices x_buttons) =>
            {
                return FlexibleMessageBox.Show(x_text, x_title, x_buttons, FlexibleMessageBox.TextProperties.Default);
            });

            // Gtk.Application.Invoke queues the action on the GTK main loop. That lets worker
            // threads update widgets through MainThread.
            MainThread = new MainThread(l_action => Gtk.Application.Invoke(delegate
            {
                l_action();
            }));
            FlexibleMessageBox.MainThreadHandle = MainThread;
            App.DaqTools.UserInput = UserInput;
            App.DaqTools.MainThread = MainThread;

            // Setting an Action performing exception handling
            Action<System.Action, string> tryCatchAction = (x_action, x_msg) =>
             {
                 try
                 {
                     x_action();
                 }
                 catch (Exception e)
                 {
                     notebook.Hide();
                     UserInput.ShowAlways(e, $"An error occurred while {x_msg}!");
                 }
             };

            tryCatchAction(() =>
            {
                // The settings file is read together with its defaults file. Some of its values
                // are copied into the static DaqTools fields used by acquisition and plotting.
                m_appSettings = new Settings<App.AppSettings.Application>(m_settingsFilename, m_settingsDefaultFilename);

                App.DaqTools.CsvSeparator = m_appSettings.AppSettings.Board.CsvSeparator;
                App.DaqTools.Colors = m_appSettings.AppSettings.DataProcessing.PlotColors.Colors;
                App.DaqTools.TimeOverflowPeriod = m_appSettings.AppSettings.Board.TimeOverflowPeriod;
            }, "reading the app settings");

            tryCatchAction(() =>
            {
                AccelGroup accelGroup = new AccelGroup();
                AddAccelGroup(accelGroup);

                // Picks the format the file menu uses to read and write configs: XML when
                // DefaultConfigExtXML is set, otherwise JSON.
                var configReadWriteExtension = m_appSettings.BoardLibSettings.Configuration.DefaultConfigExtXML ? ConfigFileExtension.XML : ConfigFileExtension.JSON;

                m_libMenu = new USBLibMenu(this, accelGroup, configReadWriteExtension);

                // Only the out value is used here. The returned assembly listing is discarded.
                LibAssemblyVersion(out int svn);
                lblVersion.Text = "Version: " + AppAssemblyInfo.Version + $"({svn})";

                m_libMenu.ConfigLoaded += (string x_configFilename, DataTreeRoot x_dataTree) =>
                {
                    // The handler is detached during CopyFrom, so a loaded file does not mark
                    // itself as modified through OnDataTreeValueChanged.
                    Link.DataTree.ValueChanged -= OnDataTreeValueChanged;
                    try
                    {
                        // The loaded tree is copied into the existing Link.DataTree rather than
                        // replacing it, so the link and the generated pages keep their references.
                        Link.DataTree.CopyFrom(x_dataTree);
                    }
                    finally
                    {
                        // Runs even if CopyFrom throws. The handler is re-attached, and the label
                        // is reset to the unmodified form with the new name.
                        Link.DataTree.ValueChanged += OnDataTreeValueChanged;
                        UpdateFileName(x_configFilename);
                    }
                };

                m_libMenu.ConfigSaved += (string x_filename) =>
                {
                    UpdateFileName(x_filename);
                };

                // Build's ShowAll made the button visible. It stays hidden until
                // OnConversionStartEnd signals a start.
                butProgressCancel.Visible = false;
                butProgressCancel.Clicked += (sender, e) =>
                {
                    App.DaqTools.Abort();
                };

                // The order of these Add calls is the left-to-right order of the menus: File,
                // Util, the app menu, Help.
                menubar.Add(m_libMenu.CreateFileMenu(true));
                menubar.Add(m_libMenu.CreateUtilMenu());
                m_appMenu = new App.AppMenu(this, m_appSettings.AppSettings);
                m_appMenu.OnConversionStartEnd += OnConversionStartEnd;
                menubar.Add(m_appMenu.CreateAppMenu());
                menubar.Add(m_libMenu.CreateHelpMenu());
                menubar.ShowAll();

            }, "creating menus");

            // The monitoring action lets the user pick a file and a channel. It then starts
            // monitoring with the CompareHG amplitude, writing to the current Link.Writer.
            AppMonitoring = x_modal => m_appMenu.ProcessWithChannelSelection( (x_file, x_ch) => App.DaqTools.startMonitoring(x_file, x_ch, App.DaqProcess.AmplitudeId.CompareHG, Link.Writer, x_modal) );
            DescTreeRoot descTree = null;

            tryCatchAction(() =>
            {
                // If this load fails, descTree stays null and ShowDefaultDataTree receives null.
                descTree = JsonConverter.LoadConfigDescTree(m_descFilename, false);
            }, "reading the config description file");



            tryCatchAction(() =>
            {
                ShowDefaultDataTree(descTree);
                // The socket server is started only after the link exists, since
                // ShowDefaultDataTree creates it.
                if (m_appSettings.BoardLibSettings.Configuration.SocketServer.StartSocketServer)
                    m_libMenu.OnSocketServer(true);
            }, "building GUI for config description");
        }
    }

    /// <summary>
    /// Setting RetVal to true cancels the close when CheckQuit refuses. Otherwise the link is
    /// disposed and the GTK loop is stopped.
    /// </summary>
    protected void OnDeleteEvent(object sender, DeleteEventArgs a)
    {
        System.Console.WriteLine("OnDeleteEvent");
        Debug.WriteLine("OnDeleteEvent");

        if (!m_libMenu.CheckQuit())
        {
            a.RetVal = true;
        }
        else
        {
            // Any exception from disposing the link is swallowed, so quitting always goes ahead.
            try
            {
                (Link as IDisposable)?.Dispose();
                Link = null;
            }
            catch
            {
            }

            a.RetVal = false;
            Gtk.Application.Quit();
        }
    }

    /// <summary>
    /// Updates ConfigFilename and both labels together. With x_changed false (the default) the
    /// "(modified)" marker is removed.
    /// </summary>
    void UpdateFileName(string x_fileName, bool x_changed = false)
    {
        ConfigFilename = x_fileName;
        lblConfigDataFilename.Markup = GuiHelpers.SetFileNameMarkup(x_fileName, x_changed);
        lblConfigFile.Text = x_changed ? "Config File (modified) : " : "Config File :";
    }

    /// <summary>
    /// Tears down every notebook page and rebuilds the window around a new DataTreeRoot. That
    /// covers the board tab, a fresh USBBoardLink, the generated parameter pages, the app board tab
    /// and scripting object, and an optional debug tab.
    /// </summary>
    void ShowDefaultDataTree(DescTreeRoot x_descTree)
    {
        // Read before boardTab is set to null, because DaqFilename forwards to boardTab. The saved
        // name is handed to the new tab in Initialize.
        string daqFilename = DaqFilename;
        Link = null;
        boardTab = null;

        notebook.HideAll();

        // We remove all pages from the notebook
        foreach (var child in notebook.Children.ToArray())
        {
            child.Destroy();
        }

        // A new tree has no file yet, so the name is cleared and shown as unmodified.
        UpdateFileName("");

        DataTreeRoot dataTree = new DataTreeRoot(x_descTree);
        // Every value edit in the tree from now on flags the config as modified.
        dataTree.ValueChanged += OnDataTreeValueChanged;
        lblAppTitle.Markup = "<span font='14'><b>" + dataTree.Desc.ApplicationTitle + "</b></span>";

        Title = dataTree.Desc.ApplicationTitle;

        boardTab = new BoardTab();
        // The warning label is shown only while the reported warning text is non-empty. Its markup
        // is set a few lines below.
        boardTab.OnMismatchFwVersionDetected += x_warning => lblWarning.Visible = !string.IsNullOrEmpty(x_warning);
        // The USB image toggles with each blink event during acquisition. OnDaqEnded hides it.
        boardTab.OnDaqBlink += x_on => imageUSB.Visible = x_on;
        boardTab.Events = Gdk.EventMask.ButtonPressMask;
        boardTab.Name = "boardTab1";
        lblWarning.Markup = "<span foreground=\"red\">Warning: XML config File is not directly compatible with FPGA firmware !</span>";

        boardTab.AutoBoardIdEnabled = m_appSettings.BoardLibSettings.BoardId.AutoBoardId;

        notebook.Add(boardTab);

        label1 = new Label();
        label1.Name = "label1";
        label1.LabelProp = Mono.Unix.Catalog.GetString("Board");
        notebook.SetTabLabel(boardTab, label1);
        // The message is queued without waiting: at exit the GTK loop is gone when the serial thread is aborted.
        Action<string> l_protocolException = (string x_msg) => MainThread.RunOnMainThread(() => UserInput.Show(x_msg,
              "Error during Protocol communication (asynchronous cmd/ans)"), true);
        // The link calls this to build its protocol object. The object carries the board settings
        // and the error callback above.
        Func<UFE_USB,UFE_PritaRel.Protocol.UFE_USBProtocol> l_protocolCreator = ( UFE_USB x_usb ) => new App.Protocol( x_usb, m_appSettings.BoardLibSettings, l_protocolException );
        // The null-conditional keeps this false while boardTab is null during a rebuild.
        Func<bool> fnBusAssociationOn = ()=> boardTab?.AutoBoardIdEnabled ?? false;
        var l_usbLink = new USBBoardLink(dataTree, m_appSettings.BoardLibSettings, l_protocolCreator, MainThread, UserInput, fnBusAssociationOn );
        Link = l_usbLink;

        // With automatic board id off, the link is given the configured default id straight away.
        if (!m_appSettings.BoardLibSettings.BoardId.AutoBoardId)
        {
            Link.SetBoardId(m_appSettings.BoardLibSettings.BoardId.Default, true);
        }

        Link.OnDaqEnded += () => MainThread.RunOnMainThread(() => imageUSB.Visible = false);
        // Enabling or disabling happens on the GTK thread and covers the board tab and both menus
        // together.
        Link.OnGuiEnabled += x_en =>
            MainThread.RunOnMainThread(() =>
            {
                boardTab.SetGuiEnable(x_en);
                m_libMenu.SetGuiEnable(x_en);
                m_appMenu.SetGuiEnable(x_en);


            }, true);

        l_usbLink.OnFx3UpgradeDone += OnFx3UpgradeDone;
        l_usbLink.OnFx3UpgradeStatus += OnFx3UpgradeStatus;


        // Generation method, which produces widgets containing info to visualize and modify parameters
        var genOptions = GuiGenerator.GenerationOptions.None;
        if (m_appSettings.AppSettings.Board.AbsoluteChannelIndex)
        {
            genOptions |= GuiGenerator.GenerationOptions.AbsoluteIndexes;
        }
        foreach (DataTreeArray dataTreeArray in dataTree.GuiRoots)
        {
            Widget guiWidget = GuiGenerator.GenerateForConfig(dataTreeArray,
                x_dev => { if (x_dev == null) Link.BoardConfigure(ConfigureMode.All); else Link.BoardConfigure(ConfigureMode.All, new[] { x_dev }, true); },
                (DataTreeArray x_usr) => Link.UpdateUserParameters(x_usr), genOptions);

            // We add the pages created to the notebook
            if (guiWidget is object)
            {
                notebook.Add(guiWidget);
                Label guiPageName = new Label(dataTreeArray.Name);
                notebook.SetTabLabel(guiWidget, guiPageName);
            }
        }

        // Initialize runs after the link and the generated pages exist, and receives the DAQ file
        // name saved at the start.
        boardTab.Initialize(Link, LibSettings, daqFilename);

        var daqTabOptions = new App.AppBoardTab.CheckDaq();
        daqTabOptions.m_resetCounters = m_appSettings.AppSettings.Readout.ResetCounters;
        daqTabOptions.m_resetFifo = m_appSettings.AppSettings.Readout.ResetFifo;
        daqTabOptions.m_resetSigStartReadout = m_appSettings.AppSettings.Readout.ResetSigStartReadout;
        daqTabOptions.m_monitoringQueue = m_appSettings.BoardLibSettings.Readout.MonitoringQueue;

        // The three callbacks plot the CompareHG amplitude, CompareLG amplitude and TimeDiff time
        // histograms of the current DAQ file. The fourth starts non-modal monitoring.
        m_appBoardTab = new App.AppBoardTab(boardTab.VboxApplication
            , () => m_appMenu.ProcessDaqFileWithChannelSelection(
                (x_file, x_ch)=>App.DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_ch, App.DaqProcess.AmplitudeId.CompareHG), DaqFilename, true)
            , () => m_appMenu.ProcessDaqFileWithChannelSelection(
                (x_file, x_ch)=>App.DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_ch, App.DaqProcess.AmplitudeId.CompareLG), DaqFilename, true)
            , () => m_appMenu.ProcessDaqFileWithChannelSelection(
                (x_file, x_ch)=>App.DaqTools.DaqToPlotTimeHistogram(x_file, x_ch, App.DaqProcess.EdgeType.TimeDiff), DaqFilename, true)
            , () => AppMonitoring(false)
            , daqTabOptions );
        m_appScripting = new App.AppScripting(m_appBoardTab);

        // The readout options held by the app board tab are pushed into the link before each
        // acquisition starts.
        Link.OnDaqBeforeStart += () => m_appBoardTab.SetDaqOptions(Link);
        // A monitor that is already running is pointed at the writer of the acquisition just
        // started.
        Link.OnDaqStarted += () => { if (App.DaqTools.MonitoringOn) App.DaqTools.Monitor.Writer = Link.Writer; };

        // The USB image is rescaled to 80x30 from its current pixbuf.
        imageUSB.Pixbuf = imageUSB.Pixbuf.ScaleSimple(80, 30, Gdk.InterpType.Tiles);

        // Create debug configuration tab if desired.
        if (m_appSettings.AppSettings.Debug.TabVisible)
        {
            DebugTab debugTab = new DebugTab();
            var testDelayButton = new Button("FPGA Test Delay");
            testDelayButton.Clicked += (sender, e) =>
            {
                App.FpgaTools.TestDelay(Link);
            };
            debugTab.AddWidget(testDelayButton);
            debugTab.Initialize(Link);

            debugTab.Events = Gdk.EventMask.ButtonPressMask;
            debugTab.Name = "debugTab1";
            notebook.Add(debugTab);
            var debugTabLabel = new Gtk.Label();
            debugTabLabel.Name = "label1";
            debugTabLabel.LabelProp = Mono.Unix.Catalog.GetString("Debug");
            notebook.SetTabLabel(debugTab, debugTabLabel);
        }

        // Each tab label is cast to Label and given 3 pixels of horizontal padding. Every tab
        // added above uses a Label.
        foreach(var w in notebook.Children )
        {
            ( notebook.GetTabLabel(w) as Label ).SetPadding(3, 0);
        }

        notebook.ShowAll();
    }

    /// <summary>
    /// Any value change marks the menu's file as changed and shows the current name with the
    /// "(modified)" marker.
    /// </summary>
    void OnDataTreeValueChanged(DataTreeVar x_dataTreeVar, object x_previousValue)
    {
        m_libMenu.FileChanged = true;
        UpdateFileName(ConfigFilename, true);
    }

    /// <summary>
    /// Runs on the GTK thread. The bar is set to full, the message is shown, then the progress
    /// widgets are hidden and the bar reset for the next run.
    /// </summary>
    void OnFx3UpgradeDone(string x_message)
    {
        MainThread.RunOnMainThread(() =>
        {
            progressBar.Fraction = 1.0;
            UserInput.Show(x_message, "FX3 upgrade", MessageSeverity.Information);
            lblProgress.Visible = false;
            progressBar.Visible = false;
            progressBar.Fraction = 0.0;
        }, true);

    }

    void OnFx3UpgradeStatus(byte x_value, string x_message)
    {
        MainThread.RunOnMainThread(() =>
        {
            lblProgress.Visible = true;
            progressBar.Visible = true;
            lblProgress.Text = $"EEPROM programming: {x_message}";
            // x_value is read as a percentage; e.g. 45 gives a fraction of 0.45.
            progressBar.Fraction = x_value / 100.0;
        }, true);
    }

    /// <summary>
    /// Conversion start or end callback
    /// </summary>
    void OnConversionStartEnd(bool x_end, string x_message)
    {
        MainThread.RunOnMainThread(() =>
        {
            // On start the label always shows. On end it stays visible only to show a non-empty
            // final message; e.g. end with "" hides the label, bar and button.
            lblProgress.Visible = x_end == false || x_message != "";
            progressBar.Visible = x_end == false;
            butProgressCancel.Visible = x_end == false;
            if (x_end)
            {
                // The polling timer started at the conversion start is removed, and the id is
                // cleared back to 0.
                Source.Remove(m_progressTimer);
                m_progressTimer = 0;
                progressBar.Fraction = 0.0;
                lblProgress.Text = x_message;
            }
            else
            {
                // Add polling to read progress
                m_progressTimer = GLib.Timeout.Add(1000, () =>
                {
                    progressBar.Fraction = App.DaqTools.ProgressValue;
                    return true;
                });
                lblProgress.Text = "DAQ Conversion: " + x_message;
            }
        }, true);
    }

    /// <summary>
    /// Creates and arranges every fixed widget. The menubar, title and version row, logo, USB image
    /// and status column, and the scrolled notebook stack vertically in that order.
    /// </summary>
    protected virtual void Build()
    {
        Stetic.Gui.Initialize(this);
        UIManager = new Gtk.UIManager();
        ActionGroup defaultGroup = new ActionGroup("Default");
        UIManager.InsertActionGroup(defaultGroup, 0);
        AddAccelGroup(UIManager.AccelGroup);
        Name = "MainWindow";
        Title = Mono.Unix.Catalog.GetString("MainWindow");
        // This replaces the CenterAlways value the constructor sets before calling Build.
        WindowPosition = WindowPosition.CenterOnParent;
        AllowShrink = true;
        DefaultWidth = 1100;
        DefaultHeight = 850;

        vbox1 = new VBox();
        vbox1.Name = "vbox1";
        vbox1.Spacing = 6;

        // The menubar comes from the UIManager as an empty placeholder. The constructor fills it
        // with the library and app menus.
        UIManager.AddUiFromString("<ui><menubar name='menubar'/></ui>");
        menubar = (MenuBar)UIManager.GetWidget("/menubar");
        menubar.Name = "menubar";
        vbox1.Add(menubar);
        Box.BoxChild menubarChild = (Box.BoxChild)vbox1[menubar];
        menubarChild.Position = 0;
        menubarChild.Expand = false;
        menubarChild.Fill = false;

        hbox8 = new HBox();
        hbox8.Name = "hbox8";
        hbox8.Spacing = 6;

        fixed2 = new Fixed();
        fixed2.WidthRequest = 800;
        fixed2.Name = "fixed2";
        fixed2.HasWindow = false;

        lblAppTitle = new Label();
        lblAppTitle.Name = "lblAppTitle";
        lblAppTitle.Xalign = 0F;
        lblAppTitle.LabelProp = Mono.Unix.Catalog.GetString("AppTitle");
        fixed2.Add(lblAppTitle);
        Fixed.FixedChild appTitleChild = (Fixed.FixedChild)fixed2[lblAppTitle];
        appTitleChild.X = 10;
        appTitleChild.Y = 8;
        hbox8.Add(fixed2);
        Box.BoxChild fixed2Child = (Box.BoxChild)hbox8[fixed2];
        fixed2Child.Position = 0;
        fixed2Child.Expand = false;
        fixed2Child.Fill = false;

        lblVersion = new Label();
        lblVersion.Name = "lblVersion";
        lblVersion.Yalign = 1F;
        lblVersion.LabelProp = Mono.Unix.Catalog.GetString("Version");
        lblVersion.Justify = Justification.Right;
        hbox8.Add(lblVersion);
        Box.BoxChild versionChild = (Box.BoxChild)hbox8[lblVersion];
        versionChild.Position = 1;
        versionChild.Expand = false;
        vbox1.Add(hbox8);
        Box.BoxChild hbox8Child = (Box.BoxChild)vbox1[hbox8];
        hbox8Child.Position = 1;
        hbox8Child.Expand = false;
        hbox8Child.Fill = false;

        hbox1 = new HBox();
        hbox1.Name = "hbox1";
        hbox1.Spacing = 6;
        hbox1.BorderWidth = 2;

        imageDramedor = new Gtk.Image();
        imageDramedor.Name = "imageDramedor";
        hbox1.Add(imageDramedor);
        Box.BoxChild imageDramedorChild = (Box.BoxChild)hbox1[imageDramedor];
        imageDramedorChild.Position = 0;
        imageDramedorChild.Expand = false;
        imageDramedorChild.Fill = false;

        fixed1 = new Fixed();
        fixed1.WidthRequest = 80;
        fixed1.HeightRequest = 80;
        fixed1.Name = "fixed1";
        fixed1.HasWindow = false;

        imageUSB = new Gtk.Image();
        imageUSB.WidthRequest = 80;
        imageUSB.HeightRequest = 80;
        imageUSB.Name = "imageUSB";
        imageUSB.Xalign = 0F;
        imageUSB.Yalign = 0F;
        fixed1.Add(imageUSB);
        hbox1.Add(fixed1);
        Box.BoxChild fixed1Child = (Box.BoxChild)hbox1[fixed1];
        fixed1Child.Position = 1;
        fixed1Child.Expand = false;
        fixed1Child.Fill = false;

        vbox5 = new VBox();
        vbox5.Name = "vbox5";
        vbox5.Spacing = 6;

        lblConfigFile = new Label();
        lblConfigFile.Name = "lblConfigFile";
        lblConfigFile.Xalign = 0F;
        lblConfigFile.LabelProp = Mono.Unix.Catalog.GetString("Config File :");
        vbox5.Add(lblConfigFile);
        Box.BoxChild configFileChild = (Box.BoxChild)vbox5[lblConfigFile];
        configFileChild.Position = 0;
        configFileChild.Expand = false;
        configFileChild.Fill = false;

        lblConfigDataFilename = new Label();
        lblConfigDataFilename.Name = "lblConfigDataFilename";
        lblConfigDataFilename.Xalign = 0F;
        lblConfigDataFilename.LabelProp = Mono.Unix.Catalog.GetString("FileName...");
        vbox5.Add(lblConfigDataFilename);
        Box.BoxChild configDataFilenameChild = (Box.BoxChild)vbox5[lblConfigDataFilename];
        configDataFilenameChild.Position = 1;
        configDataFilenameChild.Expand = false;
        configDataFilenameChild.Fill = false;

        lblWarning = new Label();
        lblWarning.Name = "lblWarning";
        lblWarning.Xalign = 0F;
        lblWarning.LabelProp = Mono.Unix.Catalog.GetString("FW version warning...");
        vbox5.Add(lblWarning);
        Box.BoxChild warningChild = (Box.BoxChild)vbox5[lblWarning];
        warningChild.Position = 2;
        warningChild.Expand = false;
        warningChild.Fill = false;

        lblProgress = new Label();
        lblProgress.Name = "lblProgress";
        lblProgress.Xalign = 0F;
        lblProgress.LabelProp = Mono.Unix.Catalog.GetString("CSV conversion :");
        vbox5.Add(lblProgress);
        Box.BoxChild progressLabelChild = (Box.BoxChild)vbox5[lblProgress];
        progressLabelChild.Position = 3;
        progressLabelChild.Expand = false;
        progressLabelChild.Fill = false;

        hbox13 = new HBox();
        hbox13.Name = "hbox13";
        hbox13.Spacing = 6;

        progressBar = new ProgressBar();
        progressBar.Name = "progressBar";
        hbox13.Add(progressBar);
        Box.BoxChild progressBarChild = (Box.BoxChild)hbox13[progressBar];
        progressBarChild.Position = 0;

        butProgressCancel = new Button();
        butProgressCancel.CanFocus = true;
        butProgressCancel.Name = "butProgressCancel";
        butProgressCancel.UseUnderline = true;
        butProgressCancel.Label = Mono.Unix.Catalog.GetString("Cancel");
        hbox13.Add(butProgressCancel);
        Box.BoxChild cancelChild = (Box.BoxChild)hbox13[butProgressCancel];
        cancelChild.Position = 1;
        cancelChild.Expand = false;
        cancelChild.Fill = false;
        vbox5.Add(hbox13);
        Box.BoxChild hbox13Child = (Box.BoxChild)vbox5[hbox13];
        hbox13Child.Position = 4;
        hbox13Child.Expand = false;
        hbox13Child.Fill = false;
        hbox1.Add(vbox5);
        Box.BoxChild vbox5Child = (Box.BoxChild)hbox1[vbox5];
        vbox5Child.Position = 2;
        vbox5Child.Expand = false;
        vbox5Child.Fill = false;
        vbox1.Add(hbox1);
        Box.BoxChild hbox1Child = (Box.BoxChild)vbox1[hbox1];
        hbox1Child.Position = 2;
        hbox1Child.Expand = false;
        hbox1Child.Fill = false;

        scrolledwindow1 = new ScrolledWindow();
        scrolledwindow1.CanFocus = true;
        scrolledwindow1.Name = "scrolledwindow1";
        scrolledwindow1.ShadowType = ShadowType.In;
        Viewport viewport = new Viewport();
        viewport.ShadowType = ShadowType.None;

        notebook = new Notebook();
        notebook.CanFocus = true;
        notebook.Name = "notebook";
        notebook.CurrentPage = 0;
        notebook.BorderWidth = 2;

        // A placeholder board tab. ShowDefaultDataTree destroys it and builds the real one.
        boardTab = new BoardTab();
        boardTab.Events = Gdk.EventMask.ButtonPressMask;
        boardTab.Name = "boardTab";
        boardTab.AutoBoardIdEnabled = false;
        notebook.Add(boardTab);

        label1 = new Label();
        label1.Name = "label1";
        label1.LabelProp = Mono.Unix.Catalog.GetString("Board");
        notebook.SetTabLabel(boardTab, label1);
        label1.ShowAll();
        viewport.Add(notebook);
        scrolledwindow1.Add(viewport);
        vbox1.Add(scrolledwindow1);
        Box.BoxChild scrolledChild = (Box.BoxChild)vbox1[scrolledwindow1];
        scrolledChild.Position = 3;
        Add(vbox1);
        // ShowAll makes every child visible. The lines after it then hide the USB image, warning
        // and progress widgets, so they start hidden until events show them.
        if (Child != null)
        {
            Child.ShowAll();
        }
        imageUSB.Hide();
        lblWarning.Hide();
        lblProgress.Hide();
        progressBar.Hide();
        Show();
        // Closing the window goes through OnDeleteEvent, which can cancel it.
        DeleteEvent += OnDeleteEvent;
    }
}
