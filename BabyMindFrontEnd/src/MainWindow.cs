/*
 * Builds and runs the main application window for a data-acquisition board. The constructor
 * connects dialogs and main-loop marshalling to the static DAQ tool classes and installs global
 * exception handlers. It then calls Build for the widgets and runs settings, menus, description
 * loading and GUI generation as guarded steps. m_appSettings must load first because every later
 * step reads it. ShowDefaultDataTree rebuilds the notebook from the description tree, creates a
 * fresh data tree and board link, and routes link events back to the GUI. Firmware-upgrade and
 * conversion callbacks share one progress area and always update it through MainThread.
 */
using System;
using System.Linq;
using System.Diagnostics;

using Gtk;
using Gdk;

using PritaRel.GuiTools;
using PritaRel.Graphics;
using PritaRel.Config;
using PritaRel.Board;
using PritaRel.Tools;

using BabyMind.Lib;
using BabyMindFrontEnd.App;
using LibDaqTools = PritaRel.App.DaqTools;
using AmplitudeId = PritaRel.App.DaqProcess.AmplitudeId;
using EdgeType = PritaRel.App.DaqProcess.EdgeType;


public class MainWindow : Gtk.Window, IGuiApplication
{
    /// <summary>
    /// These file names are relative: the description is parsed by
    /// JsonConverter.LoadConfigDescTree, and the settings file and its defaults file are both
    /// handed to the Settings constructor.
    /// </summary>
    private const string m_descFilename = "config-desc.json";
    private const string m_settingsFilename = "app-settings.json";
    private const string m_settingsDefaultFilename = "app-settings-defaults.json";

    private LibMenu m_libMenu;
    /// <summary>
    /// UserInput and MainThread are created once in the constructor and shared with
    /// FlexibleMessageBox and both DaqTools classes, so every dialog and marshalled call from those
    /// classes goes through this window.
    /// </summary>
    private UserInput UserInput { get; }
    private MainThread MainThread { get; }
    /// <summary>
    /// Assigned only in the first guarded setup step; if that step throws, this stays null and each
    /// later step that reads it fails in turn and shows its own error.
    /// </summary>
    private Settings<AppSettings.Application> m_appSettings;
    private AppMenu m_appMenu;
    /// <summary>
    /// GLib source id of the one-second progress poll started by OnConversionStartEnd, reset to 0
    /// when the conversion ends.
    /// </summary>
    private uint m_progressTimer;
    private AppBoardTab m_appBoardTab;

    private UIManager UIManager;
    private VBox vbox1;
    private MenuBar menubar;
    private HBox hbox8;
    private Fixed fixed2;
    private Label lblAppTitle;
    private Label lblVersion;
    private HBox hbox1;
    private Gtk.Image imageDramedor;
    private Fixed fixed1;
    private Gtk.Image imageUSB;
    private VBox vbox5;
    private Label lblConfigFile;
    private Label lblConfigDataFilename;
    private Label lblWarning;
    private Label lblProgress;
    private HBox hbox13;
    private ProgressBar progressBar;
    private Button butProgressCancel;
    private ScrolledWindow scrolledwindow1;
    private Notebook notebook;
    /// <summary>
    /// Build creates a placeholder board tab and label; ShowDefaultDataTree destroys them and
    /// creates new ones, so references to the old instances go stale.
    /// </summary>
    private BoardTab boardTab;
    private Label label1;


    /// <summary>
    /// Replaced by a new LibBoardLink on every ShowDefaultDataTree call and disposed and cleared on
    /// quit; menu and monitoring handlers read it at call time, so they act on whichever link is
    /// current.
    /// </summary>
    public BoardLink Link { get; private set; }
    public UFE_PritaRel.Scripting.UFE_BaseSynchronization AppScriptingObject { get; private set; }
    public ILibSettings LibSettings => m_appSettings;

    /// <summary>
    /// Forwards to the current board tab, so the value belongs to whichever tab exists;
    /// ShowDefaultDataTree reads it before replacing the tab to carry the name over.
    /// </summary>
    public string DaqFilename { get { return boardTab.DaqFilename; } set { boardTab.DaqFilename = value; } }

    public Pixbuf DramedorLogo => imageDramedor.Pixbuf;

    public string ConfigFilename { get; set; } = string.Empty;
    /// <summary>
    /// The bool is the modal flag handed to DaqTools.startMonitoring.
    /// </summary>
    public Action<bool> AppMonitoring { get; }
    public AppAssemblyInfoId AppAssemblyInfo
    {
        get
        {
            AppAssemblyInfoId infoId;

            FileVersionInfo assemblyInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            infoId.Description = assemblyInfo.FileDescription;
            infoId.Comments = assemblyInfo.Comments;
            infoId.Company = assemblyInfo.CompanyName;
            infoId.Copyright = assemblyInfo.LegalCopyright;
            infoId.Version = $"{assemblyInfo.FileMajorPart}.{assemblyInfo.FileMinorPart}.{assemblyInfo.FileBuildPart}.{assemblyInfo.FilePrivatePart}";
            return infoId;
        }
    }
    /// <summary>
    /// The out value receives the revision number reported by Utils.GetLibAssemblyVersion; the
    /// constructor appends it to the version label.
    /// </summary>
    public string LibAssemblyVersion(out int x_latestSvnReleased) { x_latestSvnReleased = 0; return Utils.GetLibAssemblyVersion(out x_latestSvnReleased); }


    public MainWindow() : base(Gtk.WindowType.Toplevel)
    {
        {
            // Setup Debug tools for error handling
            // All marshalled actions are queued on the GTK main loop, so they run
            // asynchronously relative to the caller.
            MainThread = new MainThread(x_action => Gtk.Application.Invoke((a, d) => { x_action.Invoke(); }));
            // Every message box uses the default text properties of FlexibleMessageBox.
            UserInput = new UserInput((x_text, x_title, x_buttons) => FlexibleMessageBox.Show(x_text, x_title, x_buttons, FlexibleMessageBox.TextProperties.Default));
            // These assignments come before any setup step, so errors raised during setup can
            // already use the shared dialog and marshaller.
            FlexibleMessageBox.MainThreadHandle = MainThread;
            DaqTools.UserInput = UserInput;
            DaqTools.MainThread = MainThread;
            LibDaqTools.UserInput = UserInput;
            LibDaqTools.MainThread = MainThread;
            // An exception that reaches no handler on any thread is shown and then ends the
            // process with exit code 1.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                UserInput.ShowAlways(e.ExceptionObject as Exception, "An exception occurred");
                Environment.Exit(1);
            };
            // Exceptions escaping GLib callbacks are shown but the application keeps running
            // because ExitApplication is cleared first.
            GLib.ExceptionManager.UnhandledException += (args) =>
            {
                args.ExitApplication = false;
                UserInput.ShowAlways(args.ExceptionObject as Exception, "An exception occurred");
            };

            // Build later sets CenterOnParent, which replaces this value.
            WindowPosition = WindowPosition.CenterAlways;

            // Main setup for Bitmaps
            Build();
            // Has to follow Build, because Build creates the image widgets being filled here.
            Icon = BoardTab.LibIcon;
            imageUSB.Pixbuf = BoardTab.LibImageUsb;
            imageDramedor.Pixbuf = BoardTab.LibImageDramedor;

            // Runs one setup step; an exception hides the notebook and shows "An error occurred
            // while <msg>!", e.g. "An error occurred while reading the app settings!", and the
            // constructor goes on with the next step.
            Action<System.Action, string> sequence = (x_action, x_msg) =>
            {
                try
                {
                    x_action();
                }
                catch (Exception e)
                {
                    notebook.Hide();
                    UserInput.ShowAlways(e, string.Format("An error occurred while {0}!", x_msg));
                }
            };
            // Settings
            sequence(() =>
            {
                m_appSettings = new Settings<AppSettings.Application>(m_settingsFilename, m_settingsDefaultFilename);
                // Setup some static variables
                LibDaqTools.CsvSeparator = m_appSettings.AppSettings.Board.CsvSeparator;
                DaqTools.Colors = m_appSettings.AppSettings.DataProcessing.PlotColors.Colors;
                LibDaqTools.TimeOverflowPeriod = m_appSettings.AppSettings.Board.TimeOverflowPeriod;
            }, "reading the app settings");
            sequence(() =>
            {
                // Menus
                var l_appMenuAccelGroup = new AccelGroup();
                // The library menu receives this accelerator group for its keyboard shortcuts.
                AddAccelGroup(l_appMenuAccelGroup);

                // File and config menu
                var l_configFileExtension = m_appSettings.BoardLibSettings.Configuration.DefaultConfigExtXML ? ConfigFileExtension.XML : ConfigFileExtension.JSON;
                m_libMenu = new USBLibMenu(this, l_appMenuAccelGroup, l_configFileExtension);

                int l_svnRevision;
                LibAssemblyVersion(out l_svnRevision);
                lblVersion.Text = "Version: " + AppAssemblyInfo.Version + string.Format("({0})", l_svnRevision);

                // Subscribe to events coming from the menu
                m_libMenu.ConfigLoaded += (x_configFilename, x_dataTree) =>
                {
                    Link.DataTree.ValueChanged -= OnDataTreeValueChanged;
                    try
                    {
                        Link.DataTree.CopyFrom(x_dataTree);
                    }
                    finally
                    {
                        Link.DataTree.ValueChanged += OnDataTreeValueChanged;
                        UpdateFileName(x_configFilename, false);
                    }
                };
                // After a save the name is shown with the default unmodified flag.
                m_libMenu.ConfigSaved += (x_filename) => UpdateFileName(x_filename);

                // Setup CSV conversion timer as hidden
                butProgressCancel.Visible = false;
                // Cancel aborts work in both DaqTools classes, because a conversion may run in
                // either one.
                butProgressCancel.Clicked += (sender, e) =>
                {
                    LibDaqTools.Abort();
                    DaqTools.Abort();
                };

                // Add sub menus
                menubar.Add(m_libMenu.CreateFileMenu(true));
                menubar.Add(m_libMenu.CreateUtilMenu());

                // App menu
                m_appMenu = new AppMenu(this, m_appSettings.AppSettings);
                // Conversion start and end events drive the progress label, bar, cancel button and
                // poll timer.
                m_appMenu.OnConversionStartEnd += OnConversionStartEnd;
                menubar.Add(m_appMenu.CreateAppMenu());

                // Help menu
                menubar.Add(m_libMenu.CreateHelpMenu());
                menubar.ShowAll();
            }, "creating menus");

            // Main app monitoring function (to call from the GUI)
            AppMonitoring = (x_modal) =>
            {
                m_appMenu.ProcessWithChannelSelection((x_file, x_ch) =>
                    DaqTools.startMonitoring(x_file, x_ch, AmplitudeId.Amplitude, Link.Writer, x_modal));
            };

            // Configuration
            DescTreeRoot l_descTree = null;
            sequence(() =>
            {
                // The SkipSanityCheck setting is passed to the loader.
                l_descTree = JsonConverter.LoadConfigDescTree(m_descFilename, m_appSettings.BoardLibSettings.Configuration.SkipSanityCheck);
            }, "reading the config description file");

            // Build GUI
            sequence(() =>
            {
                ShowDefaultDataTree(l_descTree);
            }, "building GUI for config description");
        } // Main
    } // constructor

    /// <summary>
    /// Exit application.
    /// </summary>
    protected void OnDeleteEvent(object sender, DeleteEventArgs a)
    {
        System.Console.WriteLine("OnDeleteEvent");
        Debug.WriteLine("OnDeleteEvent");
        // When CheckQuit refuses, RetVal true tells GTK the delete is handled, so the window stays
        // open.
        if (!m_libMenu.CheckQuit())
        {
            a.RetVal = true;
        }
        else
        {
            // Errors during disposal are ignored so that quitting still goes ahead.
            try
            {
                (Link as IDisposable)?.Dispose();
                Link = null;
            }
            catch { }
            a.RetVal = false;
            // Quits the GTK main loop that Main is running.
            Application.Quit();
        }
    }

    private void UpdateFileName(string x_fileName, bool x_changed = false)
    {
        ConfigFilename = x_fileName;
        lblConfigDataFilename.Markup = GuiHelpers.SetFileNameMarkup(x_fileName, x_changed);
        // A changed flag of true gives the label "Config File (modified) : ".
        lblConfigFile.Text = x_changed ? "Config File (modified) : " : "Config File :";
    }

    /// <summary>
    /// Shows the default data tree.
    /// </summary>
    private void ShowDefaultDataTree(DescTreeRoot x_descTree)
    {
        // Read before the old board tab is destroyed, so the new tab is initialized with the same
        // DAQ file name further down.
        var l_daqFileName = DaqFilename;

        Link = null;
        boardTab = null;
        notebook.HideAll();

        // The children are copied to an array first, because destroying a page removes it from the
        // collection being walked.
        foreach (var l_child in notebook.Children.ToArray())
        {
            l_child.Destroy();
        }

        // Clears the shown name and the modified marker, since the new tree is not tied to any
        // file.
        UpdateFileName("");
        var dataTree = new DataTreeRoot(x_descTree);
        // Any value change in the new tree marks the configuration file as modified.
        dataTree.ValueChanged += OnDataTreeValueChanged;

        lblAppTitle.Markup = "<span font='14'><b>" + dataTree.Desc.ApplicationTitle + "</b></span>";
        Title = dataTree.Desc.ApplicationTitle;

        // Board tab settings
        boardTab = new BoardTab();
        // The warning label is visible only while the reported mismatch text is not empty.
        boardTab.OnMismatchFwVersionDetected += (x_warning) => lblWarning.Visible = !string.IsNullOrEmpty(x_warning);
        // Hack for DAQ blinking led
        boardTab.OnDaqBlink += (x_on) => imageUSB.Visible = x_on;
        boardTab.Events = Gdk.EventMask.ButtonPressMask;
        boardTab.Name = "boardTab1";

        lblWarning.Markup = "<span foreground=\"red\">Warning: XML config File is not directly compatible with FPGA firmware !</span>";

        // The auto board-id setting seeds the tab's flag, which the link reads later through
        // l_autoBoardId.
        boardTab.AutoBoardIdEnabled = m_appSettings.BoardLibSettings.BoardId.AutoBoardId;

        notebook.Add(boardTab);
        label1 = new Label();
        label1.Name = "label1";
        label1.LabelProp = Mono.Unix.Catalog.GetString("Board");
        notebook.SetTabLabel(boardTab, label1);

        // Link
        Action<string> l_protocolException = (x_msg) =>
        {
            // Queued without waiting: at exit the GTK loop is gone when the serial thread is aborted.
            MainThread.RunOnMainThread(() =>
                UserInput.Show(x_msg, "Error during Protocol communication (asynchronous cmd/ans)", MessageSeverity.Error)
            , true);
        };
        // The link calls this factory with a USB object to build its protocol from the board
        // settings and the error callback above.
        Func<UFE_PritaRel.USB.UFE_USB, UFE_PritaRel.Protocol.UFE_Protocol> l_protocolFactory = (x_usb) => new PritaRel.App.Protocol(x_usb, m_appSettings.BoardLibSettings, l_protocolException);
        // Returns false while no board tab exists.
        Func<bool> l_autoBoardId = () => boardTab?.AutoBoardIdEnabled ?? false;

        var l_link = new LibBoardLink(dataTree, m_appSettings.BoardLibSettings, l_protocolFactory, MainThread, UserInput, l_autoBoardId);
        Link = l_link;
        // Link events may come from other threads, so each GUI update is marshalled to the main
        // thread.
        Link.OnDaqEnded += () => MainThread.RunOnMainThread(() => imageUSB.Visible = false);
        // Enabling or disabling is applied to the board tab and both menus together.
        Link.OnGuiEnabled += (x_en) => MainThread.RunOnMainThread(() =>
        {
            boardTab.SetGuiEnable(x_en);
            m_libMenu.SetGuiEnable(x_en);
            m_appMenu.SetGuiEnable(x_en);
        }, true);
        l_link.OnFx3UpgradeDone += OnFx3UpgradeDone;
        l_link.OnFx3UpgradeStatus += OnFx3UpgradeStatus;

        // GUI
        var genOptions = PritaRel.GuiTools.GuiGenerator.GenerationOptions.None;
        // Generated pages use absolute channel indexes when the setting asks for them.
        if (m_appSettings.AppSettings.Board.AbsoluteChannelIndex)
        {
            genOptions |= PritaRel.GuiTools.GuiGenerator.GenerationOptions.AbsoluteIndexes;
        }
        foreach (var dataTreeArray in dataTree.GuiRoots)
        {
            // One page per GUI root; a null array in the callback fast-configures the board
            // without a subset, otherwise only that array is sent, and a null widget adds no page.
            var boardTabWidget = GuiGenerator.GenerateForConfig(dataTreeArray, (x_dataTreeArray) =>
            {
                if (x_dataTreeArray == null)
                    Link.BoardConfigure(ConfigureMode.Fast);
                else
                    Link.BoardConfigure(ConfigureMode.Fast, new[] { x_dataTreeArray });
            }, (x_usr) => Link.UpdateUserParameters(x_usr), genOptions);

            if (boardTabWidget != null)
            {
                notebook.Add(boardTabWidget);
                var l_boardTabLabel = new Label(dataTreeArray.Name);
                notebook.SetTabLabel(boardTabWidget, l_boardTabLabel);
            }
        }

        // The housekeeping page comes after all generated pages.
        HouseKeepingTab l_hktab = new HouseKeepingTab(l_link);
        notebook.Add(l_hktab.HKTab);
        Label l_hkTabLabel = new Label("HouseKeeping");
        notebook.SetTabLabel(l_hktab.HKTab, l_hkTabLabel);


        // board Initialization
        boardTab.Initialize(Link, LibSettings, l_daqFileName);
        AppBoardTab.CheckDaq l_checkDaq;
        // The readout reset flags and the monitoring queue setting are copied into the check
        // passed to AppBoardTab.
        l_checkDaq.m_resetCounters = m_appSettings.AppSettings.Readout.ResetCounters;
        l_checkDaq.m_resetFifo = m_appSettings.AppSettings.Readout.ResetFifo;
        l_checkDaq.m_resetSigStartReadout = m_appSettings.AppSettings.Readout.ResetSigStartReadout;
        l_checkDaq.m_monitoringQueue = m_appSettings.BoardLibSettings.Readout.MonitoringQueue;

        // The five actions are raw amplitude histogram, FIFO amplitude histogram, both-edge time
        // histogram, square amplitude plot and non-modal monitoring; each reads DaqFilename when
        // it is invoked.
        m_appBoardTab = new AppBoardTab(boardTab.VboxApplication,
            //Ampl Raw
            () => m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_ch, AmplitudeId.Amplitude, true, true), DaqFilename, true),
            //Ampl Fifo
            () => m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_ch, AmplitudeId.AmplitudeFifoDR, true, true), DaqFilename, true),
            //Timestamps
            () => m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotTimeHistogram(x_file, x_ch, EdgeType.Both), DaqFilename, true),
            //Square
            () => m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotAmplitude(x_file, x_ch, AmplitudeId.AmplitudeSquare, true, true), DaqFilename, true),
            // Monitoring
            () => AppMonitoring(false),
            l_checkDaq);
        AppScriptingObject = new AppScripting(m_appBoardTab, l_link);
        // Before each DAQ start the app tab pushes its options into the link; after start, active
        // monitoring is redirected to the link's Writer.
        Link.OnDaqBeforeStart +=() => m_appBoardTab.SetDaqOptions(Link);
        Link.OnDaqStarted += () => {
            if (DaqTools.MonitoringOn) DaqTools.Monitor.Writer = Link.Writer;
        };

        // Hack for DAQ blinking led
        imageUSB.Pixbuf = imageUSB.Pixbuf.ScaleSimple(80, 30, InterpType.Tiles);

        // Debug
        if (m_appSettings.AppSettings.Debug.TabVisible)
        {
            var debugTab = new DebugTab();
            var testDelayButton = new Button("FPGA Test Delay");
            testDelayButton.Clicked += (sender, e) => PritaRel.App.FpgaTools.TestDelay(Link);
            debugTab.AddWidget(testDelayButton);
            debugTab.Initialize(Link);

            debugTab.Events = Gdk.EventMask.ButtonPressMask;
            debugTab.Name = "debugTab1";
            notebook.Add(debugTab);
            var l_debugTabLabel = new Label();
            l_debugTabLabel.Name = "label1";
            l_debugTabLabel.LabelProp = Mono.Unix.Catalog.GetString("Debug");
            notebook.SetTabLabel(debugTab, l_debugTabLabel);
        }

        // Adds 3 pixels of horizontal padding to each tab label; each page added above gets a
        // Label as its tab label.
        foreach (var num in notebook.Children)
        {
            (notebook.GetTabLabel(num) as Label).SetPadding(3, 0);
        }
        // Shows all pages again after the earlier HideAll.
        notebook.ShowAll();
    }

    private void OnDataTreeValueChanged(DataTreeVar x_dataTreeVar, object x_previousValue)
    {
        // Marks the menu's file as changed, so CheckQuit can react to unsaved edits, and keeps the
        // current name with the modified label.
        m_libMenu.FileChanged = true;
        UpdateFileName(ConfigFilename, true);
    }

    private void OnFx3UpgradeDone(string x_message)
    {
        MainThread.RunOnMainThread(() =>
        {
            // The bar is filled before the message is shown, then the progress widgets are hidden
            // and the bar reset to 0 for the next run.
            progressBar.Fraction = 1;
            UserInput.Show(x_message, "FX3 upgrade", MessageSeverity.Information);
            lblProgress.Visible = false;
            progressBar.Visible = false;
            progressBar.Fraction = 0;
        }, true);
    }

    private void OnFx3UpgradeStatus(byte x_value, string x_message)
    {
        MainThread.RunOnMainThread(() =>
        {
            lblProgress.Visible = true;
            progressBar.Visible = true;
            lblProgress.Text = string.Format("EEPROM programming: {0}", x_message);
            // The status is a percentage, e.g. 45 gives a fraction of 0.45.
            progressBar.Fraction = x_value / 100.0;
        }, true);
    }

    private void OnConversionStartEnd(bool x_end, string x_message)
    {
        MainThread.RunOnMainThread(() =>
        {
            // At the end the label stays visible only if there is a final message; during a
            // conversion the label, bar and cancel button are shown.
            lblProgress.Visible = !x_end || x_message != "";
            progressBar.Visible = !x_end;
            butProgressCancel.Visible = !x_end;

            if (x_end)
            {
                // Stops the poll and clears the stored id, so no later tick updates the bar.
                GLib.Source.Remove(m_progressTimer);
                m_progressTimer = 0;
                progressBar.Fraction = 0;
                lblProgress.Text = x_message;
            }
            else
            {
                // Polls LibDaqTools.ProgressValue every 1000 ms; returning true keeps the timer
                // running until it is removed at the end.
                m_progressTimer = GLib.Timeout.Add(1000, () =>
                {
                    progressBar.Fraction = LibDaqTools.ProgressValue;
                    return true;
                });
                lblProgress.Text = "DAQ Conversion: " + x_message;
            }
        }, true);
    }

    protected virtual void Build()
    {
        // Creates the widget tree: a menubar, a title and version row, a row with the logo, USB
        // image and file and progress status, and a scrolled notebook holding a placeholder board
        // tab.
        Stetic.Gui.Initialize(this);
        // Window
        UIManager = new UIManager();
        var l_defaultActions = new ActionGroup("Default");
        UIManager.InsertActionGroup(l_defaultActions, 0);
        AddAccelGroup(UIManager.AccelGroup);
        Name = "MainWindow";
        Title = Mono.Unix.Catalog.GetString("MainWindow");
        WindowPosition = WindowPosition.CenterOnParent;
        AllowShrink = true;
        DefaultWidth = 1200;
        DefaultHeight = 850;

        // Main vertical box
        vbox1 = new VBox();
        vbox1.Name = "vbox1";
        vbox1.Spacing = 6;
        // The menubar comes from a UI definition with no items; the menus are added later by the
        // constructor.
        UIManager.AddUiFromString("<ui><menubar name='menubar'/></ui>");
        menubar = (MenuBar)UIManager.GetWidget("/menubar");
        menubar.Name = "menubar";
        vbox1.Add(menubar);
        var l_menubarChild = (Box.BoxChild)vbox1[menubar];
        l_menubarChild.Position = 0;
        l_menubarChild.Expand = false;
        l_menubarChild.Fill = false;

        // Title and version
        hbox8 = new HBox();
        hbox8.Name = "hbox8";
        hbox8.Spacing = 6;
        fixed2 = new Fixed();
        // The title sits in an 800-pixel fixed area at position (10, 8).
        fixed2.WidthRequest = 800;
        fixed2.Name = "fixed2";
        fixed2.HasWindow = false;
        lblAppTitle = new Label();
        lblAppTitle.Name = "lblAppTitle";
        lblAppTitle.Xalign = 0F;
        lblAppTitle.LabelProp = Mono.Unix.Catalog.GetString("AppTitle");
        fixed2.Add(lblAppTitle);
        var l_appTitleChild = (Fixed.FixedChild)fixed2[lblAppTitle];
        l_appTitleChild.X = 10;
        l_appTitleChild.Y = 8;
        hbox8.Add(fixed2);
        var l_fixed2Child = (Box.BoxChild)hbox8[fixed2];
        l_fixed2Child.Position = 0;
        l_fixed2Child.Expand = false;
        l_fixed2Child.Fill = false;
        lblVersion = new Label();
        lblVersion.Name = "lblVersion";
        lblVersion.Yalign = 1F;
        lblVersion.LabelProp = Mono.Unix.Catalog.GetString("Version");
        lblVersion.Justify = Justification.Right;
        hbox8.Add(lblVersion);
        var l_versionChild = (Box.BoxChild)hbox8[lblVersion];
        l_versionChild.Position = 1;
        l_versionChild.Expand = false;
        vbox1.Add(hbox8);
        var l_hbox8Child = (Box.BoxChild)vbox1[hbox8];
        l_hbox8Child.Position = 1;
        l_hbox8Child.Expand = false;
        l_hbox8Child.Fill = false;

        // Logo, USB image and status
        hbox1 = new HBox();
        hbox1.Name = "hbox1";
        hbox1.Spacing = 6;
        hbox1.BorderWidth = 2;
        imageDramedor = new Gtk.Image();
        imageDramedor.Name = "imageDramedor";
        hbox1.Add(imageDramedor);
        var l_imageDramedorChild = (Box.BoxChild)hbox1[imageDramedor];
        l_imageDramedorChild.Position = 0;
        l_imageDramedorChild.Expand = false;
        l_imageDramedorChild.Fill = false;
        fixed1 = new Fixed();
        // An 80×80 fixed area holds the USB image, so the layout stays put while the image blinks.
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
        var l_fixed1Child = (Box.BoxChild)hbox1[fixed1];
        l_fixed1Child.Position = 1;
        l_fixed1Child.Expand = false;
        l_fixed1Child.Fill = false;
        vbox5 = new VBox();
        vbox5.Name = "vbox5";
        vbox5.Spacing = 6;
        lblConfigFile = new Label();
        lblConfigFile.Name = "lblConfigFile";
        lblConfigFile.Xalign = 0F;
        lblConfigFile.LabelProp = Mono.Unix.Catalog.GetString("Config File :");
        vbox5.Add(lblConfigFile);
        var l_configFileChild = (Box.BoxChild)vbox5[lblConfigFile];
        l_configFileChild.Position = 0;
        l_configFileChild.Expand = false;
        l_configFileChild.Fill = false;
        lblConfigDataFilename = new Label();
        lblConfigDataFilename.Name = "lblConfigDataFilename";
        lblConfigDataFilename.Xalign = 0F;
        lblConfigDataFilename.LabelProp = Mono.Unix.Catalog.GetString("FileName...");
        vbox5.Add(lblConfigDataFilename);
        var l_configDataFilenameChild = (Box.BoxChild)vbox5[lblConfigDataFilename];
        l_configDataFilenameChild.Position = 1;
        l_configDataFilenameChild.Expand = false;
        l_configDataFilenameChild.Fill = false;
        lblWarning = new Label();
        lblWarning.Name = "lblWarning";
        lblWarning.Xalign = 0F;
        lblWarning.LabelProp = Mono.Unix.Catalog.GetString("FW version warning...");
        vbox5.Add(lblWarning);
        var l_warningChild = (Box.BoxChild)vbox5[lblWarning];
        l_warningChild.Position = 2;
        l_warningChild.Expand = false;
        l_warningChild.Fill = false;
        lblProgress = new Label();
        lblProgress.Name = "lblProgress";
        lblProgress.Xalign = 0F;
        lblProgress.LabelProp = Mono.Unix.Catalog.GetString("CSV conversion :");
        vbox5.Add(lblProgress);
        var l_progressLabelChild = (Box.BoxChild)vbox5[lblProgress];
        l_progressLabelChild.Position = 3;
        l_progressLabelChild.Expand = false;
        l_progressLabelChild.Fill = false;
        hbox13 = new HBox();
        hbox13.Name = "hbox13";
        hbox13.Spacing = 6;
        progressBar = new ProgressBar();
        progressBar.Name = "progressBar";
        hbox13.Add(progressBar);
        var l_progressBarChild = (Box.BoxChild)hbox13[progressBar];
        l_progressBarChild.Position = 0;
        butProgressCancel = new Button();
        butProgressCancel.CanFocus = true;
        butProgressCancel.Name = "butProgressCancel";
        butProgressCancel.UseUnderline = true;
        butProgressCancel.Label = Mono.Unix.Catalog.GetString("Cancel");
        hbox13.Add(butProgressCancel);
        var l_cancelChild = (Box.BoxChild)hbox13[butProgressCancel];
        l_cancelChild.Position = 1;
        l_cancelChild.Expand = false;
        l_cancelChild.Fill = false;
        vbox5.Add(hbox13);
        var l_hbox13Child = (Box.BoxChild)vbox5[hbox13];
        l_hbox13Child.Position = 4;
        l_hbox13Child.Expand = false;
        l_hbox13Child.Fill = false;
        hbox1.Add(vbox5);
        var l_vbox5Child = (Box.BoxChild)hbox1[vbox5];
        l_vbox5Child.Position = 2;
        l_vbox5Child.Expand = false;
        l_vbox5Child.Fill = false;
        vbox1.Add(hbox1);
        var l_hbox1Child = (Box.BoxChild)vbox1[hbox1];
        l_hbox1Child.Position = 2;
        l_hbox1Child.Expand = false;
        l_hbox1Child.Fill = false;

        // Notebook inside a scrolled window
        scrolledwindow1 = new ScrolledWindow();
        scrolledwindow1.CanFocus = true;
        scrolledwindow1.Name = "scrolledwindow1";
        scrolledwindow1.ShadowType = ShadowType.In;
        var l_viewport = new Viewport();
        l_viewport.ShadowType = ShadowType.None;
        notebook = new Notebook();
        notebook.CanFocus = true;
        notebook.Name = "notebook";
        notebook.CurrentPage = 0;
        notebook.BorderWidth = 2;
        // Placeholder board tab; ShowDefaultDataTree destroys it and creates the real one.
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
        l_viewport.Add(notebook);
        scrolledwindow1.Add(l_viewport);
        vbox1.Add(scrolledwindow1);
        var l_scrolledChild = (Box.BoxChild)vbox1[scrolledwindow1];
        l_scrolledChild.Position = 3;
        Add(vbox1);
        // Everything is shown first, then the status widgets that appear only on demand are
        // hidden; reversing this order would make ShowAll reveal them again.
        if (Child != null)
        {
            Child.ShowAll();
        }
        imageUSB.Hide();
        lblWarning.Hide();
        lblProgress.Hide();
        progressBar.Hide();
        Show();
        // Closing the window goes through OnDeleteEvent, which can stop the close.
        DeleteEvent += OnDeleteEvent;
    }
}
