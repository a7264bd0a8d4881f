/*
 * Builds a GTK window that draws the histogram held by an AmplHistoPlot in one of two modes:
 * selected channels as coloured line plots, or every channel as a colour map. The constructor lays
 * out the controls and calls SetupGui to connect their handlers and fill the channel rows. It then
 * calls UpdateGuiScale to copy the plot's axis limits into the entries, and OnPlot to pass the
 * entry texts to Plot and queue a redraw. Handlers copy checkbox states into Plot.ChannelsSelected
 * before they ask Plot for scales, and finish with QueueDraw. OnExpose then picks plot2D or
 * plot3Dcolor, and both draw with Cairo from the Plot fields alone.
 */
using System;
using System.Collections.Generic;
using Gdk;
using Gtk;
using PritaRel.Tools;

/// <summary>
/// Plot window for up to AmplHistoPlot.NB_PLOTS channels as line plots, or every channel of
/// the histogram as a colour map.
/// </summary>
public class HistogramPlotWindow : Gtk.Window
{
    /// <summary>
    /// Line colours for the channel rows, indexed by row. plot2D reads them for the lines, and the
    /// constructor reads them for the colour swatches.
    /// </summary>
    public Gdk.Color[] Colors
    {
        set
        {
            // Because the constructor assigns the four-entry default array through this setter,
            // construction with no custom colours succeeds only when NB_PLOTS is 4.
            if (value.Length != AmplHistoPlot.NB_PLOTS)
                throw new System.ArgumentException("The color array must be equal to " + AmplHistoPlot.NB_PLOTS);

            m_plotColors = value;
        }

        get { return m_plotColors; }
    }

    const int n_defaultWidth = 800;
    const int n_defaultHeight = 600;
    /// <summary>
    /// Left and right margin of the plot in pixels. The height calculations also subtract it, which
    /// leaves m_yMargin above and below the plot.
    /// </summary>
    const int m_xMargin = 60;
    const int m_yMargin = 30;

    public static Gdk.Color[] m_defaultColors = new Gdk.Color[]
    {
        new Gdk.Color(200, 20, 20),
        new Gdk.Color(80, 80, 200),
        new Gdk.Color(0, 200, 0),
        new Gdk.Color(200, 0, 200)
    };

    Gdk.Color[] m_plotColors;

    const int m_textSize = 13;
    /// <summary>
    /// Grid lines run this many pixels past each edge of the plot area.
    /// </summary>
    const int m_lineExtra = 5;

    DrawingArea m_darea;
    Entry entryXmin;
    Entry entryXmax;
    Button defScaleXBtn;
    Button autoScaleXBtn;

    Entry entryYmin;
    Entry entryYmax;
    CheckButton logYChk;
    CheckButton plot3Dchk;
    Button autoScaleYBtn;
    Button screenShotBtn;

    Button prevBtn, nextBtn, plotBtn, plotToFileBtn, clearBtn;

    /// <summary>
    /// Channel rows in table order, where index k holds "Plot #k". Handlers index these arrays in
    /// step with ChannelsSelected.Channels and ChannelsEn.
    /// </summary>
    Entry[] channelsEntryNb;
    CheckButton[] channelsChk;
    Label filenameLbl;
    Label nbBinsLbl;
    Label WarningLbl;

    UserInput m_userInput;

    public AmplHistoPlot Plot
    {
        get;
    }

    /// <summary>
    /// Lays out the control strip, the file, warning and bin-count lines, and the drawing area
    /// below them. Order matters at the end: SetupGui fills the channel entries that OnPlot reads.
    /// </summary>
    public HistogramPlotWindow(AmplHistoPlot x_plot, UserInput x_userInput, Gtk.Window x_parent = null, string x_warningMessage = "", AmplHistoPlot.Color[] x_colors = null, System.Action x_onClose = null,
        bool x_modal = false) : base("Histogram Plot")
    {
        Plot = x_plot;
        m_userInput = x_userInput;
        Modal = x_modal;

        // Setup colors
        if (x_colors == null)
            Colors = m_defaultColors;
        else
        {
            // Custom colours are converted straight into the field, not through the Colors setter,
            // so x_colors needs at least NB_PLOTS entries.
            m_plotColors = new Gdk.Color[AmplHistoPlot.NB_PLOTS];
            for (int i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
                m_plotColors[i] = new Gdk.Color(x_colors[i].Red, x_colors[i].Green, x_colors[i].Blue);
        }

        // Create window
        SetDefaultSize(n_defaultWidth, n_defaultHeight);
        BorderWidth = 5;

        if (x_onClose != null)
            DeleteEvent += (object o, DeleteEventArgs args) => { x_onClose(); };
        // Handlers run in the order they were connected, so x_onClose runs before the window is
        // destroyed.
        DeleteEvent += (object o, DeleteEventArgs args) => { this.Destroy(); };

        // Setup layout
        VBox vBox = new VBox();
        HBox hboxOptions = new HBox(false, 6);
        vBox.PackStart(hboxOptions, false, false, 0);

        VBox vboxAscX = new VBox(false, 1);
        hboxOptions.PackStart(vboxAscX, false, false, 0);
        entryXmin = AddInputField(vboxAscX, "Xmin:", 6, default(Gdk.Color?), () => { OnPlot(true); });
        entryXmax = AddInputField(vboxAscX, "Xmax:", 6, default(Gdk.Color?), () => { OnPlot(true); });

        VBox vboxAutoScaleX = new VBox(false, 1);
        hboxOptions.PackStart(vboxAutoScaleX, false, false, 0);
        defScaleXBtn = AddButton(vboxAutoScaleX, "Default Scale X");
        autoScaleXBtn = AddButton(vboxAutoScaleX, "Auto Scale X");

        AddSpacing(hboxOptions);

        VBox vboxAscY = new VBox(false, 1);
        hboxOptions.PackStart(vboxAscY, false, false, 0);
        entryYmin = AddInputField(vboxAscY, "Ymin:", 6, default(Gdk.Color?), () => { OnPlot(); });
        entryYmax = AddInputField(vboxAscY, "Ymax:", 6, default(Gdk.Color?), () => { OnPlot(); });

        VBox vboxAutoScaleY = new VBox(false, 1);
        hboxOptions.PackStart(vboxAutoScaleY, false, false, 0);
        logYChk = AddCheckBox(vboxAutoScaleY, "Log");
        autoScaleYBtn = AddButton(vboxAutoScaleY, "Auto Scale Y");

        AddSpacing(hboxOptions);

        VBox vboxScreenShot = new VBox(false, 1);
        hboxOptions.PackStart(vboxScreenShot, false, false, 0);
        screenShotBtn = AddButton(vboxScreenShot, "Screenshot");
        plotToFileBtn = AddButton(vboxScreenShot, "ToFile");

        AddSpacing(hboxOptions);

        hboxOptions.Add(new Label("Channels:"));
        Table tableChannel = new Table(2, 2, true);
        hboxOptions.PackStart(tableChannel, false, false, 5);

        List<Entry> channelsEntryList = new List<Entry>();
        List<CheckButton> channelsChkList = new List<CheckButton>();

        // The outer loop picks the table column and the inner loop the row, so channels are
        // numbered down each column. Plot #0 is top-left, #1 below it, #2 top-right and #3
        // bottom-right.
        for (uint j = 0; j < 2; j++)
        {
            for (uint i = 0; i < 2; i++)
            {
                uint channelNb = i + 2 * j;

                // Put colored frame around plot settings
                Frame frame = new Frame();
                HBox hboxChannel = new HBox(false, 2);
                hboxChannel.BorderWidth = 1;

                AddSpacing(hboxChannel, 5);
                // Each row shows a swatch in the colour Colors[channelNb], so a row and its line
                // in plot2D share a colour.
                Entry entryNb = AddInputField(hboxChannel, "Plot #" + channelNb, 4, Colors[(int)(channelNb)], () => { OnPlot(); });

                CheckButton channelChk = new CheckButton();
                hboxChannel.PackStart(channelChk, false, false, 1);

                frame.Add(hboxChannel);
                tableChannel.Attach(frame, j, j + 1, i, i + 1);

                channelsEntryList.Add(entryNb);
                channelsChkList.Add(channelChk);
            }
        }
        channelsEntryNb = channelsEntryList.ToArray();
        channelsChk = channelsChkList.ToArray();

        AddSpacing(hboxOptions);
        VBox vboxChangeChannels = new VBox(false, 1);
        hboxOptions.PackStart(vboxChangeChannels, false, false, 0);
        prevBtn = AddButton(vboxChangeChannels, "<<");
        nextBtn = AddButton(vboxChangeChannels, ">>");

        AddSpacing(hboxOptions);

        VBox vbox2Da3Dbutton = new VBox(false, 1);
        hboxOptions.PackStart(vbox2Da3Dbutton, false, false, 0);
        plotBtn = AddButton(vbox2Da3Dbutton, "Plot graph");
        plot3Dchk = AddCheckBox(vbox2Da3Dbutton, "3Dcolor");

        // clearBtn exists only for monitored plots, and SetupGui tests the same flag before it
        // connects a handler to the button.
        if (Plot.IsMonitored)
            clearBtn = AddButton(hboxOptions, "Clear graph");


        HBox hboxFilename = new HBox(false, 6);
        vBox.PackStart(hboxFilename, false, false, 0);
        hboxFilename.PackStart(new Label("File:"), false, false, 0);
        filenameLbl = new Label(x_plot.FileName + " (" + x_plot.PlotType + ")");
        hboxFilename.PackStart(filenameLbl, false, false, 0);

        if (x_warningMessage != "")
        {
            HBox hboxWarning = new HBox(false, 6);
            vBox.PackStart(hboxWarning, false, false, 0);
            hboxWarning.PackStart(new Label("Warning:"), false, false, 0);
            WarningLbl = new Label(x_warningMessage);

            // The Markup assignment replaces the plain text, so the message is shown in red.
            WarningLbl.Markup = "<span foreground=\"red\">" + x_warningMessage + "</span>";
            hboxWarning.PackStart(WarningLbl, false, false, 0);
        }

        HBox hboxNbBins = new HBox(false, 6);
        vBox.PackStart(hboxNbBins, false, false, 0);
        hboxNbBins.PackStart(new Label("Total Bins:"), false, false, 0);
        nbBinsLbl = new Label();
        hboxNbBins.PackStart(nbBinsLbl, false, false, 0);


        // Each expose event of this area redraws the whole plot through OnExpose, and the handlers
        // call QueueDraw to trigger one.
        m_darea = new DrawingArea();
        m_darea.ExposeEvent += OnExpose;
        vBox.Add(m_darea);

        Add(vBox);

        // UpdateGuiScale runs after SetupGui, so setting logYChk.Active here already passes
        // through its Toggled handler.
        SetupGui();
        UpdateGuiScale();
        OnPlot();

        ShowAll();

    }

    /// <summary>
    /// Copies Plot.ChannelsSelected into the channel rows. In multi-channel mode a row is filled
    /// and enabled only when it has a channel below Histogram.NbChannels; other rows are cleared
    /// but stay editable.
    /// </summary>
    private void PrepGuiPlotChannels()
    {
        for (uint i = 0; i < channelsChk.Length; i++)
        {
            if (Plot.ChannelsSelected.MultiChannel && i < Plot.ChannelsSelected.Channels.Length && Plot.ChannelsSelected.Channels[i] < Plot.Histogram.NbChannels)
            {
                channelsChk[i].Active = Plot.ChannelsSelected.ChannelsEn[i];
                channelsEntryNb[i].Text = Plot.ChannelsSelected.Channels[i].ToString();
                channelsChk[i].Sensitive = true;
                channelsEntryNb[i].Sensitive = true;
            }
            else
            {
                channelsEntryNb[i].Text = "";
                channelsChk[i].Active = false;
                // In single-channel mode every row is greyed out, along with the prev and next
                // buttons below.
                if (!Plot.ChannelsSelected.MultiChannel)
                {
                    channelsChk[i].Sensitive = false;
                    channelsEntryNb[i].Sensitive = false;
                }
            }
        }

        // Row 0 still shows Channels[0] and is checked, so the line plot draws that channel even
        // though the row is greyed out.
        if (!Plot.ChannelsSelected.MultiChannel)
        {
            channelsEntryNb[0].Text = Plot.ChannelsSelected.Channels[0].ToString();
            channelsChk[0].Active = true;
        }

        prevBtn.Sensitive = Plot.ChannelsSelected.MultiChannel;
        nextBtn.Sensitive = Plot.ChannelsSelected.MultiChannel;
    }

    /// <summary>
    /// Builds a label, an optional colour swatch and an entry, and packs them in a row. x_onEnter
    /// runs when Enter is pressed in the entry.
    /// </summary>
    public static Entry AddInputField(Box x_box, string x_label, int x_widthChars = 6, Gdk.Color? x_color = null, System.Action x_onEnter = null)
    {
        Box boxToAddTo = x_box;

        // A VBox would stack the parts, so a new HBox row is added to it first. An HBox receives
        // the parts directly.
        if (x_box is VBox)
        {
            HBox newBox = new HBox(false, 2);
            x_box.Add(newBox);
            boxToAddTo = newBox;
        }

        Label label = new Label(x_label);
        label.Justify = Justification.Right;
        label.Xalign = 1.0f;
        boxToAddTo.PackStart(label, false, false, 0);

        // The swatch is an EventBox with a blank label, because ModifyBg needs a widget with its
        // own window and a plain Label has none.
        if (x_color != null)
        {
            Label labelColored = new Label("    ");
            EventBox ev = new EventBox();
            ev.ModifyBg(Gtk.StateType.Normal, (Gdk.Color)x_color);
            ev.Add(labelColored);
            boxToAddTo.PackStart(ev, false, false, 1);
        }

        Entry entry = new Entry();
        entry.WidthChars = x_widthChars;
        // The label is attached to the entry under this key, so code holding only the entry can
        // reach its label.
        entry.Data["Dramedor.Label"] = label;

        boxToAddTo.PackStart(entry, false, false, 1);
        if (x_onEnter != null)
        {
            entry.Activated += (object sender, EventArgs e) => { x_onEnter(); };
        }

        return entry;
    }

    public static Button AddButton(Box x_box, string x_label)
    {
        Button button = new Button(x_label);
        x_box.Add(button);
        return button;
    }

    public static CheckButton AddCheckBox(Box x_box, string x_label)
    {
        CheckButton box = new CheckButton(x_label);
        x_box.Add(box);
        return box;
    }

    /// <summary>
    /// An Alignment with zero scale draws nothing and only requests x_width pixels of width.
    /// </summary>
    public static void AddSpacing(Box x_box, int x_width = 20)
    {
        // Adds empty space between GUI elements
        Alignment al = new Alignment(0.0f, 0.0f, 0.0f, 0.0f);
        al.WidthRequest = x_width;
        x_box.Add(al);
    }



    /// <summary>
    /// Connects every control to Plot and ends by filling the channel rows. Scale buttons change
    /// Plot first, then copy its limits back into the entries with UpdateGuiScale before redrawing.
    /// </summary>
    void SetupGui()
    {
        // Setup Callbacks
        defScaleXBtn.Pressed += (object sender, EventArgs e) =>
        {
            Plot.setDefaultXscale();
            UpdateGuiScale();
            m_darea.QueueDraw();
        };

        autoScaleXBtn.Pressed += (object sender, EventArgs e) =>
        {
            Plot.autoscaleX();
            UpdateGuiScale();
            m_darea.QueueDraw();
        };

        plotBtn.Pressed += (object sender, EventArgs e) => { OnPlot(); };

        // The test matches the constructor, which leaves clearBtn null for plots that are not
        // monitored.
        if (Plot.IsMonitored)
            clearBtn.Pressed += (object sender, EventArgs e) => { OnClearHisto(); };

        // Passes the current entries to Plot first, then moves each channel up by NB_PLOTS. For
        // example, with NB_PLOTS 4 and 16 channels, channels 0–3 become 4–7. A channel at 12 or
        // above stays, because it is not below 16 − 4.
        nextBtn.Pressed += (object sender, EventArgs e) =>
        {
            try
            {
                string[] entryChannels = new string[AmplHistoPlot.NB_PLOTS];

                for (byte i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
                {
                    Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
                    entryChannels[i] = channelsEntryNb[i].Text;
                }

                nbBinsLbl.Text = Plot.checkTextEntries(entryXmin.Text, entryXmax.Text, entryYmin.Text, entryYmax.Text, entryChannels);

                for (byte i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
                {
                    // Each channel is tested on its own, so when the channels reach the end
                    // unevenly they can end up in different blocks.
                    if (Plot.ChannelsSelected.Channels[i] < Plot.Histogram.NbChannels - AmplHistoPlot.NB_PLOTS)
                    {
                        Plot.ChannelsSelected.Channels[i] += AmplHistoPlot.NB_PLOTS;
                        channelsEntryNb[i].Text = Plot.ChannelsSelected.Channels[i].ToString();
                    }
                }

                m_darea.QueueDraw();
            }
            catch (Exception exc)
            {
                UpdateGuiScale();
                m_userInput.Show(exc.Message, "User Input error", MessageSeverity.WARNING);
            }
        };

        // Mirror of the next button: a channel of NB_PLOTS or more moves down by NB_PLOTS. With
        // NB_PLOTS 4, channels 5 and 2 become 1 and 2, because 2 cannot move.
        prevBtn.Pressed += (object sender, EventArgs e) =>
        {
            try
            {
                string[] entryChannels = new string[AmplHistoPlot.NB_PLOTS];

                for (byte i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
                {
                    Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
                    entryChannels[i] = channelsEntryNb[i].Text;
                }

                nbBinsLbl.Text = Plot.checkTextEntries(entryXmin.Text, entryXmax.Text, entryYmin.Text, entryYmax.Text, entryChannels);

                for (byte i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
                {
                    if (Plot.ChannelsSelected.Channels[i] >= AmplHistoPlot.NB_PLOTS)
                    {
                        Plot.ChannelsSelected.Channels[i] -= AmplHistoPlot.NB_PLOTS;
                        channelsEntryNb[i].Text = Plot.ChannelsSelected.Channels[i].ToString();
                    }
                }

                m_darea.QueueDraw();
            }
            catch (Exception exc)
            {
                UpdateGuiScale();
                m_userInput.Show(exc.Message, "User Input error", MessageSeverity.WARNING);
            }
        };


        // Plot.Ylog is set before UpdateGuiScale, because UpdateGuiScale writes Plot.Ylog back
        // into this checkbox.
        logYChk.Toggled += (object sender, EventArgs e) =>
        {
            Plot.Ylog = logYChk.Active;
            UpdateGuiScale();
            m_darea.QueueDraw();
        };

        // The colour map draws every channel, so the channel rows are greyed out while it is
        // active and enabled again when it is turned off.
        plot3Dchk.Toggled += (object sender, EventArgs e) =>
        {
            foreach (Entry box in channelsEntryNb)
                box.Sensitive = !plot3Dchk.Active;

            foreach (CheckButton box in channelsChk)
                box.Sensitive = !plot3Dchk.Active;

            UpdateGuiScale();
            m_darea.QueueDraw();
        };

        // The checkbox states are copied into ChannelsEn before autoscaleY, so Plot sees the
        // channels enabled on screen.
        autoScaleYBtn.Pressed += (object sender, EventArgs e) =>
        {
            for (byte i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
            {
                Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
            }
            Plot.autoscaleY();
            UpdateGuiScale();
            m_darea.QueueDraw();
        };

        // Copies the whole window, controls included, to the clipboard as an image. The capture
        // starts at the window origin and uses the window's current size.
        screenShotBtn.Pressed += (object sender, EventArgs e) =>
        {
            Clipboard clipB = GetClipboard(Gdk.Selection.Clipboard);
            int width;
            int height;

            GetSize(out width, out height);
            clipB.Image = Gdk.Pixbuf.FromDrawable(this.GdkWindow, this.Colormap, 0, 0, 0, 0, width, height);
        };

        plotToFileBtn.Pressed += (object sender, EventArgs e) =>
        {
            // The extension is taken off at the last dot; a name without a dot is kept whole.
            // For example, "run.dat" with channels 0 and 2 enabled gives "run_CH0-CH2-" followed
            // by PlotType, and PlotToFile adds ".tiff".
            int extensionIndex = Plot.FileName.LastIndexOf(".");
            string fileName = (extensionIndex >= 0 ? Plot.FileName.Substring(0, extensionIndex) : Plot.FileName) + "_";
            for (byte i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
                if (Plot.ChannelsSelected.ChannelsEn[i])
                    fileName += "CH" + Plot.ChannelsSelected.Channels[i] + "-";
            fileName += Plot.PlotType;
            PlotToFile(fileName);
        };

        PrepGuiPlotChannels();
    }

    /// <summary>
    /// Saves the same full-window capture as the screenshot, and adds ".tiff" to x_file as the file
    /// name.
    /// </summary>
    public void PlotToFile(string x_file)
    {
        int width, height;

        GetSize(out width, out height);
        Pixbuf pix = Gdk.Pixbuf.FromDrawable(GdkWindow, Colormap, 0, 0, 0, 0, width, height);
        pix.Save(x_file + ".tiff", "tiff");
    }

    /// <summary>
    /// Clears the histogram data in Plot.
    /// </summary>
    void OnClearHisto()
    {
        Plot.Histogram.clearData();
    }

    /// <summary>
    /// Copies the checkbox states and channel texts into Plot. With x_checkEntries true all entry
    /// texts go to checkTextEntries; with false the entries are not passed and only getBins fills
    /// the bin label. Any exception ends in a warning dialog instead of a redraw.
    /// </summary>
    public void OnPlot(bool x_checkEntries = true)
    {
        try
        {
            string[] entryChannels = new string[AmplHistoPlot.NB_PLOTS];

            for (byte i = 0; i < AmplHistoPlot.NB_PLOTS; i++)
            {
                Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
                entryChannels[i] = channelsEntryNb[i].Text;
            }

            if (x_checkEntries)
                nbBinsLbl.Text = Plot.checkTextEntries(entryXmin.Text, entryXmax.Text, entryYmin.Text, entryYmax.Text, entryChannels);
            else
                nbBinsLbl.Text = Plot.getBins();

            m_darea.QueueDraw();
        }
        catch (Exception exc)
        {
            // The entries are restored from the Plot limits before the warning is shown.
            UpdateGuiScale();
            m_userInput.Show(exc.Message, "User Input error", MessageSeverity.WARNING);
        }
    }

    /// <summary>
    /// Copies the Plot limits and log flag into the controls. The handlers call it after any change
    /// made inside Plot.
    /// </summary>
    public void UpdateGuiScale()
    {
        entryXmin.Text = Plot.Xmin.ToString();
        entryXmax.Text = Plot.Xmax.ToString();
        entryYmin.Text = Plot.Ymin.ToString();
        entryYmax.Text = Plot.Ymax.ToString();
        // When this changes the checkbox, its Toggled handler runs, sets Plot.Ylog to the same
        // value and calls this method again. The second call leaves the value unchanged, so the
        // chain stops there.
        logYChk.Active = Plot.Ylog;
    }

    // Redraw the screen from scratch
    void OnExpose(object sender, ExposeEventArgs args)
    {
        // The 3Dcolor checkbox alone decides the mode.
        if (plot3Dchk.Active)
            plot3Dcolor((DrawingArea)sender);
        else
            plot2D((DrawingArea)sender);
    }

    /// <summary>
    /// Draws each enabled channel as a polyline over the bins from Xmin up to, but not including,
    /// Xmax. The Y grid and X grid are drawn on top of the lines.
    /// </summary>
    void plot2D(DrawingArea x_area)
    {
        using (Cairo.Context ctx = Gdk.CairoHelper.Create(x_area.GdkWindow))
        {
            try
            {
                // Compute scales
                int plotWidth = m_darea.Allocation.Width - 120;
                // The area loses 120 px in width, 60 px on each side, and 60 px in height. That
                // leaves m_yMargin of 30 px above and below the plot.
                int plotHeight = m_darea.Allocation.Height - m_xMargin;

                double yminScale = Plot.Ymin;
                double ymaxScale = Plot.Ymax;

                if (Plot.Ylog)
                {
                    // In log mode the Y axis is widened to whole decades. For example, Ymin 3 and
                    // Ymax 450 give a range of 0 to 3 (1 to 1000). A zero Ymin is replaced by 1.
                    yminScale = Math.Floor(Math.Log10((yminScale == 0) ? 1 : yminScale));
                    ymaxScale = Math.Ceiling(Math.Log10(ymaxScale));
                }
                // Pixels per bin. For example, an 800 px wide area gives a plotWidth of 680, and
                // Xmin 0 with Xmax 340 gives 2 px per bin.
                double xscale = plotWidth / (double)(Plot.Xmax - Plot.Xmin);
                double yscale = plotHeight / (ymaxScale - yminScale);

                ctx.SetFontSize(m_textSize);

                // Below 130 px of plot width, which is an area narrower than 250 px, or a plot
                // shorter than two text heights, only a red notice is drawn.
                if (plotWidth < 130 || plotHeight < 2 * m_textSize)
                {
                    ctx.SetSourceRGB(1, 0, 0);
                    ctx.MoveTo((m_darea.Allocation.Width - 65) / 2, m_textSize);
                    ctx.ShowText("Drawing area is too small!");
                    return;
                }
                else
                {
                    // Draw Bins
                    for (byte j = 0; j < AmplHistoPlot.NB_PLOTS; j++)
                    {
                        if (Plot.ChannelsSelected.ChannelsEn[j])
                        {
                            // The Gdk.Color fields are 16-bit, so dividing by 65536 maps them into
                            // Cairo's 0 to 1 range.
                            double R = Colors[j].Red / 65536.0;
                            double G = Colors[j].Green / 65536.0;
                            double B = Colors[j].Blue / 65536.0;

                            ctx.SetSourceRGB(R, G, B);
                            ctx.LineWidth = 1;

                            // Cairo treats the first LineTo with no current point as a MoveTo, so
                            // each channel's line starts at its first bin. The Stroke after the
                            // loop ends the path, so the channels stay separate.
                            for (int i = Plot.Xmin; i < Plot.Xmax; i++)
                            {
                                double val = Plot.Histogram.Data[Plot.ChannelsSelected.Channels[j]][i];
                                // Values below Ymin are drawn at the axis bottom; in log mode zero
                                // counts are drawn as 1.
                                val = Math.Max(Plot.Ymin, val);

                                if (Plot.Ylog)
                                    val = Math.Log10((val <= 0) ? 1 : val);
                                ctx.LineTo(m_xMargin + (i - Plot.Xmin) * xscale, m_yMargin + plotHeight - (val - yminScale) * yscale);
                            }
                            ctx.Stroke();
                        }
                    }

                    // Draw Y-Scale
                    ctx.SetSourceRGB(0, 0, 0);

                    // In linear mode the grid has about five steps, for example Ymin 0 and Ymax
                    // 1000 give lines at 0, 200 and so on up to 1000. In log mode the step is one
                    // decade, and a span under five uses a step of 1.
                    ulong yStepsLog = (Plot.Ymax - Plot.Ymin) / 5;
                    yStepsLog = yStepsLog > 0 ? yStepsLog : 1;
                    yStepsLog = Plot.Ylog ? 1 : yStepsLog;
                    // In log mode i counts decades and the label is 10 to the power i, so a scaled
                    // range of 0 to 3 is labelled 1, 10, 100 and 1000.
                    for (ulong i = (ulong)Math.Ceiling(yminScale); i <= Math.Floor(ymaxScale); i += yStepsLog)
                    {
                        // m_yMargin is added, so the grid lines match the bin coordinates.
                        double lineHeight = plotHeight - (i - yminScale) * yscale + m_yMargin;
                        ctx.MoveTo(m_xMargin - m_lineExtra, lineHeight);
                        ctx.LineTo(m_xMargin + plotWidth + m_lineExtra, lineHeight);
                        ctx.MoveTo(5, lineHeight + 6);

                        double val = i;
                        if (Plot.Ylog)
                            val = Math.Pow(10, i);
                        ctx.ShowText(val.ToString());
                    }

                    // Draw X-Scale
                    int xStep = (Plot.Xmax - Plot.Xmin) / 5;
                    // The X grid uses about five steps too. A span under five bins gets one line
                    // per bin, and the last line falls on Xmax only when the step divides the
                    // span.
                    xStep = xStep > 0 ? xStep : 1;
                    for (int i = Plot.Xmin; i <= Plot.Xmax; i += xStep)
                    {
                        double lineWidth = (i - Plot.Xmin) * xscale + m_xMargin;
                        ctx.MoveTo(lineWidth, m_yMargin - m_lineExtra);
                        ctx.LineTo(lineWidth, m_yMargin + plotHeight + m_lineExtra);
                        ctx.MoveTo(lineWidth - m_textSize, m_yMargin + plotHeight + m_textSize + 6);
                        ctx.ShowText(i.ToString());
                    }

                    // This single Stroke draws every grid line moved to above. The label text is
                    // drawn straight away by ShowText.
                    ctx.Stroke();
                }
            }
            finally
            {
                // The finally block also runs on the early return for a small area.
                ctx.GetTarget().Dispose();
            }
        }
    }

    /// <summary>
    /// Sets the Cairo source to a blue, green and red ramp for values from 0 to 1. For example, 0
    /// gives blue (0,0,1), 0.25 gives (0,0.5,0.5), 0.5 gives green and 1 gives red.
    /// </summary>
    static void InterpolateColor(Cairo.Context x_ctx, double x_percent)
    {
        double R, G, B;

        // Percentages go from 0 to 1
        if (x_percent > 1)
        {
            R = 1;
            G = 1;
            B = 1;
        }
        // At 0.5 and above, green fades as red grows. Below 0.5, blue fades as green grows.
        if (x_percent >= 0.5)
        {
            R = 2 * (x_percent - 0.5);
            G = 2 * (1 - x_percent);
            B = 0;
        }
        else
        {
            R = 0;
            G = 2 * x_percent;
            B = 2 * (0.5 - x_percent);
        }

        x_ctx.SetSourceRGB(R, G, B);
    }

    /// <summary>
    /// Draws every channel as a row of coloured cells, one cell per bin from Xmin up to Xmax. The Y
    /// axis counts channels, and the colour shows the bin value against Ymax.
    /// </summary>
    void plot3Dcolor(DrawingArea x_area)
    {
        using (Cairo.Context ctx = Gdk.CairoHelper.Create(x_area.GdkWindow))
        {
            try
            {
                // Compute scales
                int plotWidth = m_darea.Allocation.Width - 120;
                int plotHeight = m_darea.Allocation.Height - m_xMargin;

                uint yminScale = 0;
                // In this mode the vertical range covers channel numbers from 0 to NbChannels, not
                // the count limits.
                uint ymaxScale = Plot.Histogram.NbChannels;

                double xscale = plotWidth / (double)(Plot.Xmax - Plot.Xmin);
                // Row height in pixels. For example, a plotHeight of 480 with 16 channels gives
                // rows of 30 px.
                double yscale = plotHeight / (double)(ymaxScale - yminScale);

                ctx.SetFontSize(m_textSize);

                if (plotWidth < 130 || plotHeight < 2 * m_textSize)
                {
                    ctx.SetSourceRGB(1, 0, 0);
                    ctx.MoveTo((m_darea.Allocation.Width - 65) / 2, m_textSize);
                    ctx.ShowText("Drawing area is too small!");
                    return;
                }
                else
                {
                    // Draw Bins

                    double ymaxScaleDraw = (Plot.Ylog == true) ? Math.Log10(Plot.Ymax) : Plot.Ymax;
                    // In log mode values are raised to at least 1 before Log10, so empty bins give
                    // 0 instead of a negative infinity.
                    double minBin = (Plot.Ylog == true) ? 1 : 0;

                    for (ushort i = 0; i < Plot.Histogram.NbChannels; i++)
                    {
                        for (int j = Plot.Xmin; j < Plot.Xmax; j++)
                        {
                            // Ymin is subtracted before scaling. With Ymin 0 and Ymax 100 in
                            // linear mode, a count of 50 becomes 0.5, which is green. In log mode
                            // with Ymax 1000, a count of 10 gives 1/3, and counts above Ymax are
                            // capped at 1.
                            double val = (double)Plot.Histogram.Data[i][j] - Plot.Ymin;
                            val = Math.Max(val, minBin);
                            if (Plot.Ylog)
                                val = Math.Log10(val);

                            // Percentages go from 0 to 1
                            val = Math.Min(val / ymaxScaleDraw, 1);

                            InterpolateColor(ctx, val);
                            // Channel i fills the band whose bottom edge lies i rows above the
                            // plot bottom, so channel 0 is the lowest row. With 30 px rows and
                            // m_yMargin 30, it spans y from 480 to 510.
                            ctx.Rectangle(m_xMargin + (j - Plot.Xmin) * xscale, m_yMargin + plotHeight - (i - yminScale + 1) * yscale, xscale, yscale);
                            ctx.Fill();
                        }
                    }

                    // Draw Y-Scale
                    ctx.LineWidth = 1;
                    ctx.SetSourceRGB(0, 0, 0);

                    // About four channel gridlines. For example, 16 channels give labels 0, 4, 8,
                    // 12 and 16, and fewer than four channels give a step of 1.
                    uint yStep = (ymaxScale - yminScale) / 4;
                    yStep = yStep > 0 ? yStep : 1;
                    for (uint i = yminScale; i <= ymaxScale; i += yStep)
                    {
                        double lineHeight = plotHeight - (i - yminScale) * yscale + m_yMargin;
                        ctx.MoveTo(m_xMargin - m_lineExtra, lineHeight);
                        ctx.LineTo(m_xMargin + plotWidth + m_lineExtra, lineHeight);
                        ctx.MoveTo(5, lineHeight + 6);

                        double val = i;
                        ctx.ShowText(val.ToString());
                    }

                    // Draw X-Scale
                    int xStep = (Plot.Xmax - Plot.Xmin) / 5;
                    // Same X grid as in plot2D, so both modes show the same bin labels for the
                    // same limits.
                    xStep = xStep > 0 ? xStep : 1;
                    for (int i = Plot.Xmin; i <= Plot.Xmax; i += xStep)
                    {
                        double lineWidth = (i - Plot.Xmin) * xscale + m_xMargin;
                        ctx.MoveTo(lineWidth, m_yMargin - m_lineExtra);
                        ctx.LineTo(lineWidth, m_yMargin + plotHeight + m_lineExtra);
                        ctx.MoveTo(lineWidth - m_textSize, m_yMargin + plotHeight + m_textSize + 6);
                        ctx.ShowText(i.ToString());
                    }

                    ctx.Stroke();
                }
            }
            finally
            {
                // As in plot2D, this also runs when the too-small notice returns early.
                ctx.GetTarget().Dispose();
            }
        }
    }

}
