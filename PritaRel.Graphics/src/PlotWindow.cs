/*
 * Shows one histogram-style plot in a GTK window, drawing up to NB_PLOTS channels of an AmplPlot's
 * data as colored line traces over a labeled grid. The constructor builds the toolbar and channel
 * grid. SetupGui then wires each button to the AmplPlot and fills the channel widgets,
 * UpdateGuiScale copies the plot's range into the entries, and OnPlot validates them before the
 * first draw. Handlers change the AmplPlot and call QueueDraw, which triggers OnExpose and a full
 * redraw by plot2D. On bad input the range entries are reset from the plot and an error is shown
 * through the UserInput object.
 */
using System;
using Gtk;
using Gdk;
using System.Collections.Generic;
using PritaRel.Tools;

/// <summary>
/// Manages the Plotting of a single histogram, each channel added corresponds to an added plot
/// </summary>
public class PlotWindow : Gtk.Window
{

	/// <summary>
	/// Receives the "User Input error" messages raised when entry validation throws in the step
	/// handlers and in OnPlot.
	/// </summary>
	PritaRel.Tools.UserInput m_userInput;

	/// <summary>
	/// Shared by every window: when no colors are passed, the constructor stores this same array
	/// rather than a copy, so element writes made through Colors reach it.
	/// </summary>
	static public Gdk.Color[] m_defaultColors = new Gdk.Color[] { new Gdk.Color(200, 20, 20), new Gdk.Color(80, 80, 200), new Gdk.Color(0, 200, 0), new Gdk.Color(200, 0, 200) };
	Gdk.Color[] m_plotColors;

	/// <summary>
	/// Default width of the window
	/// </summary>
	const int n_defaultWidth = 800;
	/// <summary>
	/// Default height of the window
	/// </summary>
	const int n_defaultHeight = 600;
	/// <summary>
	/// Width of margin of the plot
	/// </summary>
	const int m_xMargin = 60;
	/// <summary>
	/// Height of margin of the plot
	/// </summary>
	const int m_yMargin = 30;
	/// <summary>
	/// Size of the font of the text
	/// </summary>
	const int m_textSize = 13;
	/// <summary>
	/// The space of the plot to the borders of the window
	/// </summary>
	const int m_lineExtra = 5;

	// Graphical Elements
	Gtk.DrawingArea m_darea;
	Gtk.Entry entryXmin;
	Gtk.Entry entryXmax;
	Gtk.Button defScaleXBtn;
	Gtk.Button autoScaleXBtn;
	Gtk.Entry entryYmin;
	Gtk.Entry entryYmax;
	Gtk.CheckButton logYChk;
	Gtk.Button autoScaleYBtn;
	Gtk.Button screenShotBtn;
	Gtk.Button prevBtn;
	Gtk.Button nextBtn;
	Gtk.Button plotBtn;
	Gtk.Button plotToFileBtn;
	Gtk.Button clearBtn;
	/// <summary>
	/// Parallel to channelsChk: index i holds the channel number entry and enable box of plot #i,
	/// in the order built by the constructor's grid loop.
	/// </summary>
	Gtk.Entry[] channelsEntries;
	Gtk.CheckButton[] channelsChk;
	Gtk.Label filenameLbl;
	Gtk.Label WarningLbl;

	public Gdk.Color[] Colors
	{
		get
		{
            return m_plotColors;
		}
        set
        {
            // Only the length is checked; a wrong-length array throws and leaves the previous
            // colors in place.
            if(value.Length != AmplPlot.NB_PLOTS)
            {
                throw new ArgumentException("The color array must be equal to "+ AmplPlot.NB_PLOTS);
            }
			m_plotColors = value;
        }
	}

	public AmplPlot Plot { get; }
	// The Graphical Window
    
	public PlotWindow(AmplPlot x_plot, PritaRel.Tools.UserInput x_userInput, Gtk.Window x_parent = null, string x_warningMessage = "", PritaRel.Tools.AmplHistoPlot.Color[] x_colors = null, System.Action x_onClose = null, bool x_modal = false) : base ("Plot")
	{
		Plot = x_plot;
		m_userInput = x_userInput;

		this.Modal = x_modal;

		// The default path goes through the Colors setter and its length check, while the custom
		// path assigns the field directly and reads exactly the first four entries of x_colors.
		if(x_colors == null)
    	{
            Colors = m_defaultColors;
    	}
    	else
		{
			m_plotColors = new Gdk.Color[]
			{
				new Gdk.Color(x_colors[0].Red, x_colors[0].Green, x_colors[0].Blue),
				new Gdk.Color(x_colors[1].Red, x_colors[1].Green, x_colors[1].Blue),
				new Gdk.Color(x_colors[2].Red, x_colors[2].Green, x_colors[2].Blue),
				new Gdk.Color(x_colors[3].Red, x_colors[3].Green, x_colors[3].Blue)
			};
		}
		// setup the window
		SetDefaultSize (n_defaultWidth, n_defaultHeight);
		BorderWidth = 5;

		// Subscribed before the Destroy handler below, so the caller's callback runs while the
		// window still exists.
		if (x_onClose != null) 
		{
			this.DeleteEvent += delegate (object o, DeleteEventArgs args) 
			{
				x_onClose.Invoke();
			};
		}

		this.DeleteEvent += delegate(object o, DeleteEventArgs args) {
			Destroy ();
		};

		VBox mainBox = new VBox ();

		HBox histoSetupBox = new HBox (false, 6);
		mainBox.PackStart (histoSetupBox, false, false, 0);

		VBox xScaleBox = new VBox (false, 1);
		histoSetupBox.PackStart (xScaleBox, false, false, 0);
		entryXmin = HistogramPlotWindow.AddInputField (xScaleBox, "Xmin:", 6, null, () => OnPlot (true));
		entryXmax = HistogramPlotWindow.AddInputField (xScaleBox, "Xmax:", 6, null, () => OnPlot (true));

		VBox xBtnBox = new VBox (false, 1);
		histoSetupBox.PackStart (xBtnBox, false, false, 0);
		defScaleXBtn = HistogramPlotWindow.AddButton (xBtnBox, "Default Scale X");
		autoScaleXBtn = HistogramPlotWindow.AddButton (xBtnBox, "Auto Scale X");

		HistogramPlotWindow.AddSpacing (histoSetupBox, 20);

		VBox yScaleBox = new VBox (false, 1);
		histoSetupBox.PackStart (yScaleBox, false, false, 0);
		entryYmin = HistogramPlotWindow.AddInputField (yScaleBox, "Ymin:", 6, null, () => OnPlot (true));
		entryYmax = HistogramPlotWindow.AddInputField (yScaleBox, "Ymax:", 6, null, () => OnPlot (true));

		VBox yBtnBox = new VBox (false, 1);
		histoSetupBox.PackStart (yBtnBox, false, false, 0);
		logYChk = HistogramPlotWindow.AddCheckBox (yBtnBox, "Log");
		autoScaleYBtn = HistogramPlotWindow.AddButton (yBtnBox, "Auto Scale Y");

		HistogramPlotWindow.AddSpacing (histoSetupBox, 20);

		VBox customBtnBox = new VBox (false, 1);
		histoSetupBox.PackStart (customBtnBox, false, false, 0);
		screenShotBtn = HistogramPlotWindow.AddButton (customBtnBox, "Screenshot");
		plotToFileBtn = HistogramPlotWindow.AddButton (customBtnBox, "ToFile");

		HistogramPlotWindow.AddSpacing (histoSetupBox, 20);

		histoSetupBox.Add (new Label ("Channels:"));
		Gtk.Table channelsWidget = new Gtk.Table (2, 2, true);
		histoSetupBox.PackStart (channelsWidget, false, false, 5);

		var entriesList = new List<Gtk.Entry> ();
		var checkList = new List<Gtk.CheckButton> ();
		// x is the table column and y the row, so nbCh = y + 2*x puts plot #0 top-left, #1
		// bottom-left, #2 top-right and #3 bottom-right, while the lists still fill in plot-number
		// order.
		for(uint x = 0; x < 2; x++)
		{
			for(uint y = 0; y < 2; y++)
			{
				uint nbCh = y+2*x;
				Gtk.Frame frame = new Gtk.Frame ();

				Gtk.HBox box = new Gtk.HBox (false, 2);
				box.BorderWidth = 1;
				HistogramPlotWindow.AddSpacing (box, 5);

				Gtk.Entry entry = HistogramPlotWindow.AddInputField (box, "Plot #" + nbCh, 4, new Gdk.Color?(Colors[nbCh]), 
				                                      () => OnPlot (true));
				Gtk.CheckButton chk = new Gtk.CheckButton ();
				box.PackStart (chk, false, false, 1);

				frame.Add (box);
				channelsWidget.Attach (frame, x, x + 1, y, y + 1);

				entriesList.Add (entry);
				checkList.Add (chk);
			}
		}
		channelsEntries = entriesList.ToArray ();
		channelsChk = checkList.ToArray ();


		HistogramPlotWindow.AddSpacing (histoSetupBox, 20);

		VBox nextPrevBox = new VBox (false, 1);
		histoSetupBox.PackStart (nextPrevBox, false, false, 0);
		prevBtn = HistogramPlotWindow.AddButton (nextPrevBox, "<<");
		nextBtn = HistogramPlotWindow.AddButton (nextPrevBox, ">>");

		HistogramPlotWindow.AddSpacing (histoSetupBox, 20);

		VBox plotBtnBox = new VBox (false, 1);
		histoSetupBox.PackStart (plotBtnBox, false, false, 0);
		plotBtn = HistogramPlotWindow.AddButton (plotBtnBox, "Plot graph");
		// The clear button exists only for monitored plots; SetupGui tests the same flag before
		// wiring it, since clearBtn stays null otherwise.
		if (Plot.IsMonitored) 
		{
			clearBtn = HistogramPlotWindow.AddButton (histoSetupBox, "Clear graph");
		}


		HBox statusBox = new HBox (false, 6);
		mainBox.PackStart (statusBox, false, false, 0);

		statusBox.PackStart (new Label ("File:"), false, false, 0);

		filenameLbl = new Label (x_plot.FileName + " (" + x_plot.PlotType + ")");
		statusBox.PackStart (filenameLbl, false, false, 0);

		if (x_warningMessage != "") 
		{
			HBox warningBox = new HBox (false, 6);
			mainBox.PackStart (warningBox, false, false, 0);
			warningBox.PackStart (new Label ("Warning:"), false, false, 0);
			WarningLbl = new Label (x_warningMessage);
			WarningLbl.Markup = "<span foreground=\"red\">" + x_warningMessage + "</span>";
			warningBox.PackStart (WarningLbl, false, false, 0);
		}

		m_darea = new Gtk.DrawingArea ();
		m_darea.ExposeEvent += OnExpose;
		mainBox.Add (m_darea);

		Add (mainBox);
		// Order matters here: SetupGui fills the channel entries and UpdateGuiScale fills the
		// range entries before OnPlot reads and validates them for the first draw.
		SetupGui ();
		UpdateGuiScale ();
		OnPlot (true);
		ShowAll ();
	}

	/// <summary>
	/// Updates the Gui buttons of the channels
	/// </summary>
	private void PrepGuiPlotChannels()
	{
		// In multi-channel mode a slot whose channel is below NbChannels shows its number and
		// enable state; other slots are blanked and unchecked but stay editable.
		for(uint x = 0; x < channelsChk.Length ; x++)
		{
			if(Plot.ChannelsSelected.MultiChannel && x < Plot.ChannelsSelected.Channels.Length && Plot.ChannelsSelected.Channels[x] < Plot.Data.NbChannels)
			{
				channelsChk[x].Active = Plot.ChannelsSelected.ChannelsEn[x];
				channelsEntries[x].Text = Plot.ChannelsSelected.Channels[x].ToString ();
				channelsChk [x].Sensitive = true;
				channelsEntries [x].Sensitive = true;
			} 
			else
			{
				channelsEntries[x].Text = "";
				channelsChk[x].Active = false;
				// In single-channel mode every slot is greyed out; slot 0 is then refilled below
				// with the one channel and checked, though it stays insensitive.
				if(!Plot.ChannelsSelected.MultiChannel)
				{
					channelsChk [x].Sensitive = false;
					channelsEntries [x].Sensitive = false;
				}
			}
		}
		if(!Plot.ChannelsSelected.MultiChannel)
		{
			channelsEntries[0].Text = Plot.ChannelsSelected.Channels[0].ToString();
			channelsChk[0].Active = true;
		}
		// Both step buttons are enabled only in multi-channel mode.
		prevBtn.Sensitive = Plot.ChannelsSelected.MultiChannel;
		nextBtn.Sensitive = Plot.ChannelsSelected.MultiChannel;
		
	}

	/// <summary>
	/// Adds the Gui buttons callbacks
	/// </summary>
	private void SetupGui()
	{
		defScaleXBtn.Pressed += delegate
		{
			Plot.setDefaultXscale();
			UpdateGuiScale();
			m_darea.QueueDraw();
		};

		autoScaleXBtn.Pressed += delegate
		{
			Plot.autoscaleX();
			UpdateGuiScale();
			m_darea.QueueDraw();
		};

		plotBtn.Pressed += delegate
		{
			OnPlot(true);
		};

		if(Plot.IsMonitored)
		{
			clearBtn.Pressed += delegate
			{
				OnClearHisto();
			};
		}
		// The checkbox states and entry texts are copied into the plot and validated first, so
		// stepping starts from what the user has typed.
		nextBtn.Pressed += delegate
		{
			try
			{
				string[] textEntries = new string[AmplPlot.NB_PLOTS];
				for(byte i = 0; i < AmplPlot.NB_PLOTS ; i++)
				{
					Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
					textEntries[i] = channelsEntries[i].Text;
				}
				Plot.checkTextEntries(entryXmin.Text, entryXmax.Text, entryYmin.Text, entryYmax.Text, textEntries);
				for(byte i = 0; i < AmplPlot.NB_PLOTS ; i++)
				{
					// A plot moves up by NB_PLOTS only when its channel is below NbChannels - 4:
					// with 16 channels, channel 11 moves to 11 + NB_PLOTS, while channel 12 or
					// higher keeps its value.
					if(Plot.ChannelsSelected.Channels[i] < Plot.Data.NbChannels - 4)
					{
						Plot.ChannelsSelected.Channels[i] += AmplPlot.NB_PLOTS;
						channelsEntries[i].Text = Plot.ChannelsSelected.Channels[i].ToString();
					}
				}
				m_darea.QueueDraw();
			}
			catch(Exception ex)
			{
				// After a failed validation the range entries are rewritten from the plot's
				// current values before the message is shown, so they again match what is drawn.
				UpdateGuiScale();
				m_userInput.Show(ex.Message, "User Input error", MessageSeverity.Error);
			}
		};
		prevBtn.Pressed += delegate
		{
			try
			{
				string[] textEntries = new string[AmplPlot.NB_PLOTS];
				for(byte i = 0; i < AmplPlot.NB_PLOTS ; i++)
				{
					Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
					textEntries[i] = channelsEntries[i].Text;
				}
				Plot.checkTextEntries(entryXmin.Text, entryXmax.Text, entryYmin.Text, entryYmax.Text, textEntries);
				for(byte i = 0; i < AmplPlot.NB_PLOTS ; i++)
				{
					// A plot moves down by NB_PLOTS only if its channel is at least NB_PLOTS, so a
					// channel equal to NB_PLOTS goes to 0 and a smaller one keeps its value.
					if(Plot.ChannelsSelected.Channels[i] >= AmplPlot.NB_PLOTS)
					{
						Plot.ChannelsSelected.Channels[i] -= AmplPlot.NB_PLOTS;
						channelsEntries[i].Text = Plot.ChannelsSelected.Channels[i].ToString();
					}
				}
				m_darea.QueueDraw();
			}
			catch(Exception ex)
			{
				UpdateGuiScale();
				m_userInput.Show(ex.Message, "User Input error", MessageSeverity.Error);
			}
		};
		// UpdateGuiScale sets logYChk.Active to the value just stored, so the Toggled signal does
		// not fire again in a loop.
		logYChk.Toggled += delegate
		{
			Plot.Ylog = logYChk.Active;
			UpdateGuiScale();
			m_darea.QueueDraw();
		};
		autoScaleYBtn.Pressed += delegate
		{
			// The enable flags are copied first so autoscaleY works from the boxes as they are
			// checked now, not as they were at the last plot.
			for(byte i = 0; i < AmplPlot.NB_PLOTS ; i++)
			{
				Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
			}
			Plot.autoscaleY();
			UpdateGuiScale();
			m_darea.QueueDraw();
		};
		screenShotBtn.Pressed += delegate
		{
			// Copies the window area from its top-left corner, at the size GetSize reports, to the
			// clipboard as an image, toolbar included.
			Gtk.Clipboard clipboard = GetClipboard(Gdk.Selection.Clipboard);
			int w,h;
			this.GetSize(out w, out h);
			clipboard.Image = Pixbuf.FromDrawable(this.GdkWindow, this.Colormap, 0, 0, 0, 0, w, h);
		};
		plotToFileBtn.Pressed += delegate
		{
			// Builds the file stem from the data file name without its last extension: "run1.dat"
			// with enabled plots on channels 3 and 7 and PlotType P gives "run1_CH3-CH7-P"; a name
			// without a dot is kept whole.
			int extensionIndex = Plot.FileName.LastIndexOf(".");
			string fileName = (extensionIndex >= 0 ? Plot.FileName.Substring(0, extensionIndex) : Plot.FileName)+"_";
			for(byte i = 0; i < AmplPlot.NB_PLOTS ; i++)
			{
				if(Plot.ChannelsSelected.ChannelsEn[i])
				{
					fileName += "CH"+ Plot.ChannelsSelected.Channels[i] + "-";
				}

			}
			fileName += Plot.PlotType;
			PlotToFile(fileName);

		};
		PrepGuiPlotChannels();
	}
	public void PlotToFile(string x_file)
	{
		int w,h;
		this.GetSize(out w, out h);
		// Captures the window the same way as the screenshot button and writes it as TIFF,
		// appending ".tiff" to the given name.
		var bmp = Pixbuf.FromDrawable(this.GdkWindow, this.Colormap, 0, 0, 0, 0, w, h);
		bmp.Save (x_file + ".tiff", "tiff");
	}
	
	/// <summary>
	/// Clears the channels of the histogram
	/// </summary>
	private void OnClearHisto()
	{
		Plot.Data.clearData();
	}
	
	/// <summary>
	/// Updates the channels, X-scale, Y-scale with new parameters (Reads from the GUI buttons)
	/// </summary>
	/// <param name="x_checkEntries">Check entries of x and Y scale (Might contain invalid inputs)</param>
	public void OnPlot(bool x_checkEntries = true)
	{
		try
		{
			string[] textEntries = new string[AmplPlot.NB_PLOTS];
			for(byte i = 0; i < AmplPlot.NB_PLOTS ; i++)
			{
				// Enable flags are always copied, so even with x_checkEntries false a redraw
				// follows the checkboxes; only the parsing of the text entries is skipped.
				Plot.ChannelsSelected.ChannelsEn[i] = channelsChk[i].Active;
				textEntries[i] = channelsEntries[i].Text;
			}
			if(x_checkEntries)
			{
				Plot.checkTextEntries(entryXmin.Text, entryXmax.Text, entryYmin.Text, entryYmax.Text, textEntries);
			}
			m_darea.QueueDraw();
		}
		catch(Exception ex)
		{
			UpdateGuiScale();
			m_userInput.Show(ex.Message, "User Input error", MessageSeverity.Error);
		}
	}
	
	/// <summary>
	/// Updates the X-scale and Y-scale, with the values from the plot
	/// </summary>
	public void UpdateGuiScale()
	{
		// Handlers call this after changing the range and after a failed validation, which
		// discards any invalid text left in the entries.
		entryXmin.Text = Plot.Xmin.ToString();
		entryXmax.Text = Plot.Xmax.ToString();
		entryYmin.Text = Plot.Ymin.ToString();
		entryYmax.Text = Plot.Ymax.ToString();
		logYChk.Active = Plot.Ylog;
	}
	/// <summary>
	/// Callback used when window is exposed and when QueueDraw() is called (updates plot)
	/// </summary>
	/// <param name="sender">Sender.</param>
	/// <param name="args">Arguments.</param>
	private void OnExpose (object sender, Gtk.ExposeEventArgs args)
	{
		// Each expose and each QueueDraw redraws everything from the plot's current state; nothing
		// is cached between draws.
		plot2D ((Gtk.DrawingArea)sender);
	}
	/// <summary>
	/// Create a 2D plot with x_area
	/// </summary>
	/// <param name="x_area">X area.</param>
	private void plot2D (Gtk.DrawingArea x_area)
	{
		using (Cairo.Context g = Gdk.CairoHelper.Create (x_area.GdkWindow)) 
		{
			try
			{
				//Screen sizes
				int screenWidth = m_darea.Allocation.Width-120;
				int screenHeight = m_darea.Allocation.Height-m_xMargin;
				//Maximum values
				double localYmin = Plot.Ymin;
				double localYmax = Plot.Ymax;

				// In log mode the vertical range is counted in decades: a Ymin of 0 becomes 1
				// before the log, and Ymin 50 with Ymax 2000 becomes 1 to 4, spanning 10 to 10000.
				if(Plot.Ylog)
				{
					localYmin = (localYmin == 0)?1:localYmin;
					localYmin = Math.Floor(Math.Log10(localYmin));
					localYmax = Math.Ceiling(Math.Log10(localYmax));
				}

				//Scaling factors
				double scalingX = screenWidth/(double)(Plot.Xmax-Plot.Xmin);
				double scalingY = screenHeight/(localYmax-localYmin);

				//Configure font size	
				g.SetFontSize(m_textSize);

				// Below 130x26 pixels no traces or grid are drawn, only a red warning near the
				// top.
				if(screenWidth < 2* 65 || screenHeight < 2 * m_textSize)
				{
					//Area too small, not plotting
					g.SetSourceRGB(1,0,0);
					g.MoveTo((m_darea.Allocation.Width-65)/2, m_textSize);
					g.ShowText("Drawing area is too small!");
					return;
				}
				//Plot channels selected
				for(byte i = 0; i < AmplPlot.NB_PLOTS; i++)
				{
					string tabLabel = "Plot #" + i;
					string chName = Plot.Data.Name[Plot.ChannelsSelected.Channels[i]];
					if(!string.IsNullOrEmpty(chName))
					{
						tabLabel += "\n"+chName;
					}
					((Gtk.Label)channelsEntries[i].Data["Dramedor.Label"]).Text = tabLabel;

					if(Plot.ChannelsSelected.ChannelsEn[i])
					{
						//Convert to cairo
						double red = Colors[i].Red / 65536.0;
						double green = Colors[i].Green / 65536.0;
						double blue = Colors[i].Blue / 65536.0;
						g.SetSourceRGB(red, green, blue);
						g.LineWidth = 1;
						
						// One point per bin from Xmin up to, not including, Xmax; in Cairo the
						// first LineTo on an empty path acts as a MoveTo, so each trace starts at
						// its first bin.
						for(int j = Plot.Xmin; j < Plot.Xmax; j++)
						{
							double yValue = Plot.Data.Data[Plot.ChannelsSelected.Channels[i]][j];
							// Values below Ymin are clamped to the bottom edge; in log mode zero
							// or negative values become 1 and so plot at log 0.
							yValue = Math.Max(Plot.Ymin, yValue);
							if(Plot.Ylog)
							{
								yValue = Math.Log10((yValue <= 0)?1:yValue);
							}

							// Cairo's y axis grows downward, so the value is subtracted from the
							// bottom edge at m_yMargin + screenHeight, and localYmax lands at
							// m_yMargin.
							g.LineTo(m_xMargin + (j-Plot.Xmin)*scalingX, m_yMargin + screenHeight-(yValue-localYmin)*scalingY);
						}
						g.Stroke();
					}
				}

				//We set the font color to black for the rest of the drawing
				g.SetSourceRGB(0, 0, 0);

				// Linear mode draws about five horizontal lines: Ymin 0 and Ymax 1000 give a step
				// of 200 and lines at 0 through 1000. An empty range falls back to step 1, and log
				// mode uses one line per decade.
				double scaleY = (Plot.Ymax - Plot.Ymin)/5.0;
				scaleY = (scaleY > 0)?scaleY:1;
				scaleY = (Plot.Ylog)?1:scaleY;
				for(double i = (ulong)Math.Ceiling(localYmin); i <= Math.Floor(localYmax); i += scaleY)
				{
					double yPosition = screenHeight-(i-localYmin)*scalingY + m_yMargin;
					g.MoveTo(55, yPosition);
					g.LineTo(m_xMargin+screenWidth+m_lineExtra, yPosition);

					g.MoveTo(5, yPosition+6);
					double yScaleText = (Plot.Ylog)?Math.Pow(10, i):i;
					g.ShowText(yScaleText.ToString());
				}

				// Integer division: Xmin 0 and Xmax 1024 give a step of 204, so lines at 0, 204,
				// up to 1020; a range under 5 bins uses step 1.
				int scaleX = (Plot.Xmax - Plot.Xmin)/5;
				scaleX = (scaleX > 0)?scaleX:1;
				//Draw X-scale
				for(int i = Plot.Xmin; i <= Plot.Xmax; i += scaleX)
				{
					double xPosition = (i-Plot.Xmin)*scalingX+m_xMargin;
					g.MoveTo(xPosition, 25);
					g.LineTo(xPosition, m_yMargin+screenHeight+m_lineExtra);

					g.MoveTo(xPosition - m_textSize, m_yMargin + screenHeight + m_textSize + 6);
					g.ShowText(i.ToString());
				}
				// The grid lines of both axes are stroked together here in black; each label was
				// drawn as it was reached.
				g.Stroke();
			}
			finally
			{
				g.GetTarget().Dispose();
			}
		}
	}
}
