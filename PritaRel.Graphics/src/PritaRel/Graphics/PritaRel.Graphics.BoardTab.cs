/*
 * Builds the whole widget tree of the board tab and keeps references to the widgets that
 * BoardTab.cs reads and changes. Build runs from the constructor before Initialize, creating the
 * widgets top-down and setting each child's packing after adding it. Several widgets are left as
 * empty containers or placeholders: frame6, the status, direct and readout boxes and the devices
 * table. GenerateGUI fills these from the link's data tree. Labels and widths set here are
 * defaults that Initialize and GenerateGUI may overwrite for Ethernet links or event units.
 */
namespace PritaRel.Graphics
{
	public partial class BoardTab
	{
		private global::Gtk.HBox hbox1;
		private global::Gtk.VBox vbox1;
		private global::Gtk.HBox hbox9;
		/// <summary>
		/// Its text is rewritten on Ethernet links to show the connected local and remote
		/// addresses.
		/// </summary>
		private global::Gtk.Label lblDeviceConn;
		/// <summary>
		/// On Ethernet its label doubles as connection state, "Connect" or "Disconnect".
		/// </summary>
		private global::Gtk.Button btnReconnect;
		/// <summary>
		/// Text combo whose model OnRefreshDeviceList clears and refills from GetDevicesList.
		/// </summary>
		private global::Gtk.ComboBox cbbDevices;
		private global::Gtk.HBox hbox10;
		private global::Gtk.Button btnGetFwVer;
		/// <summary>
		/// Shows the version string from DisplayFirmwareVersion; "?" until one arrives.
		/// </summary>
		private global::Gtk.Label lblFwVer;
		private global::Gtk.HBox hbox2;
		private global::Gtk.Frame frame2;
		private global::Gtk.Alignment GtkAlignment;
		/// <summary>
		/// Holds the Get button first; GenerateGUI packs the read-only status widgets after it.
		/// </summary>
		private global::Gtk.VBox vboxStatus;
		private global::Gtk.Button btnGetStatus;
		private global::Gtk.Label lblStatus;
		private global::Gtk.Frame frame3;
		private global::Gtk.Alignment GtkAlignment1;
		/// <summary>
		/// Holds the Set button first, followed by the direct parameter widgets added in
		/// GenerateGUI.
		/// </summary>
		private global::Gtk.VBox vboxDirectParams;
		private global::Gtk.Button btnSetDirectParams;
		private global::Gtk.Label lblDirectParams;
		private global::Gtk.VBox vbox6;
		private global::Gtk.HBox hbox3;
		private global::Gtk.Label lblBoardId;
		/// <summary>
		/// Typed digits are filtered and parsed into a board ID in Initialize; the link's
		/// OnBoardIdModified writes the value back here.
		/// </summary>
		private global::Gtk.Entry fldBoardId;
		/// <summary>
		/// Read and written through the AutoBoardIdEnabled property.
		/// </summary>
		private global::Gtk.CheckButton chkAutoBoardIdEnabled;
		private global::Gtk.Button btnGetAllDevicesBoardId;
		private global::Gtk.Frame frame4;
		private global::Gtk.Alignment GtkAlignment2;
		private global::Gtk.HBox hbox4;
		private global::Gtk.VBox vbox7;
		/// <summary>
		/// Labelled "Start" but runs BoardConfigure with the mode chosen by the radio group.
		/// </summary>
		private global::Gtk.Button btnSend;
		private global::Gtk.Button btnVerify;
		private global::Gtk.Button btnRead;
		private global::Gtk.VBox vbox8;
		/// <summary>
		/// One group of four radio buttons; the active one picks the ConfigureMode in the Send
		/// handler.
		/// </summary>
		private global::Gtk.RadioButton rdbSendVerifyApply;
		private global::Gtk.RadioButton rdbSend;
		private global::Gtk.RadioButton rdbValidWord;
		private global::Gtk.RadioButton rdbApply;
		private global::Gtk.VBox vboxDevices;
		private global::Gtk.Label labelDevices;
		/// <summary>
		/// Resized by GenerateGUI to fit one check button per device.
		/// </summary>
		private global::Gtk.Table tableDevices;
		private global::Gtk.Label lblConfig;
		private global::Gtk.Frame frame5;
		private global::Gtk.Alignment GtkAlignment3;
		private global::Gtk.VBox vbox9;
		private global::Gtk.VBox vbox3;
		private global::Gtk.HBox hbox5;
		private global::Gtk.Button btnDAQFile;
		private global::Gtk.VBox vbox2;
		private global::Gtk.HBox hbox11;
		private global::Gtk.Label lblDAQFile;
		/// <summary>
		/// The label text itself is the stored DAQ file path.
		/// </summary>
		private global::Gtk.Label lblDAQFilename;
		private global::Gtk.CheckButton chkDAQFileAutoInc;
		private global::Gtk.HBox hbox6;
		private global::Gtk.VBox vbox4;
		private global::Gtk.HBox hbox7;
		private global::Gtk.VBox vbox10;
		private global::Gtk.Button btnStartDaq;
		private global::Gtk.Button btnStopDaq;
		private global::Gtk.VBox vbox11;
		/// <summary>
		/// Read by StartDaq into DaqOptions flags; GenerateGUI changes sensitivity from settings.
		/// </summary>
		private global::Gtk.CheckButton chkRAMCheck;
		private global::Gtk.CheckButton chkTimeoutErr;
		private global::Gtk.CheckButton chkUDPReadout;
		private global::Gtk.CheckButton chkMonitoringQueue;
		/// <summary>
		/// Four rows of label and value: transferred total, rate, elapsed time and error count.
		/// </summary>
		private global::Gtk.Table table2;
		/// <summary>
		/// Written by the 100 ms timer and at acquisition end; shows "-" when there is no readout
		/// thread.
		/// </summary>
		private global::Gtk.Entry fldErrorsNb;
		private global::Gtk.Entry fldTransfNb;
		private global::Gtk.Entry fldTransfRate;
		private global::Gtk.Entry fldTransfTime;
		private global::Gtk.Label lblErrorsNb;
		/// <summary>
		/// Unit text is replaced by events wording when event display is active.
		/// </summary>
		private global::Gtk.Label lblTransfNb;
		private global::Gtk.Label lblTransfRate;
		private global::Gtk.Label lblTransfTime;
		private global::Gtk.Frame frame7;
		private global::Gtk.Alignment GtkAlignment5;
		/// <summary>
		/// Receives the readout start parameter widgets in GenerateGUI.
		/// </summary>
		private global::Gtk.VBox vboxReadoutParams;
		private global::Gtk.Label lblReadout;
		/// <summary>
		/// GenerateGUI appends the bytes per event to this heading when event display is active.
		/// </summary>
		private global::Gtk.Label lblDAQ;
		/// <summary>
		/// Left empty here; GenerateGUI adds one alignment holding the link settings table.
		/// </summary>
		private global::Gtk.Frame frame6;
		/// <summary>
		/// Heading switched to Ethernet Parameters for non-USB links.
		/// </summary>
		private global::Gtk.Label lblUSBParams;
		private global::Gtk.Frame frame8;
		private global::Gtk.Alignment GtkAlignment6;
		private global::Gtk.HBox hboxApplication;
		/// <summary>
		/// Exposed through VboxApplication so callers can pack their own widgets into the
		/// Application frame.
		/// </summary>
		private global::Gtk.VBox vboxApplication;
		private global::Gtk.Label lblApplication;

		/// <summary>
		/// The top hbox1 has three columns: vbox1 with device, firmware, status and direct
		/// parameters; vbox6 with board ID, configuration, DAQ and link settings; and the
		/// Application frame. Most children get Expand and Fill false so they keep their natural
		/// size. Those where only Position is set keep Box.Add's defaults and take spare space.
		/// </summary>
		protected virtual void Build()
		{
			// Stetic setup runs before any widget is created.
			global::Stetic.Gui.Initialize(this);
			// Widget PritaRel.Graphics.BoardTab
			global::Stetic.BinContainer.Attach(this);
			this.Name = "PritaRel.Graphics.BoardTab";
			// Container child PritaRel.Graphics.BoardTab
			this.hbox1 = new global::Gtk.HBox();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			this.hbox1.BorderWidth = ((uint)(5));
			// Container child hbox1
			this.vbox1 = new global::Gtk.VBox();
			this.vbox1.Name = "vbox1";
			this.vbox1.Spacing = 6;
			// Container child vbox1
			this.hbox9 = new global::Gtk.HBox();
			this.hbox9.Name = "hbox9";
			this.hbox9.Spacing = 6;
			// Container child hbox9
			this.lblDeviceConn = new global::Gtk.Label();
			this.lblDeviceConn.Name = "lblDeviceConn";
			// Text passes through the Mono.Unix.Catalog lookup, so the shown string may be a
			// translation; Initialize later sets plain English strings on some of these widgets.
			this.lblDeviceConn.LabelProp = global::Mono.Unix.Catalog.GetString("Device Connected:");
			this.hbox9.Add(this.lblDeviceConn);
			// After Add, the packing of the child is reached through the box indexer as a
			// BoxChild; Position orders it, and Expand and Fill false keep it at natural size.
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.hbox9[this.lblDeviceConn]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child hbox9
			this.btnReconnect = new global::Gtk.Button();
			this.btnReconnect.CanFocus = true;
			this.btnReconnect.Name = "btnReconnect";
			this.btnReconnect.UseUnderline = true;
			// Initialize replaces this with "Connect" on Ethernet links, and the click handler
			// there compares against that exact text.
			this.btnReconnect.Label = global::Mono.Unix.Catalog.GetString("Reconnect");
			this.hbox9.Add(this.btnReconnect);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox9[this.btnReconnect]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			this.vbox1.Add(this.hbox9);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox1[this.hbox9]));
			w3.Position = 0;
			w3.Expand = false;
			w3.Fill = false;
			// Container child vbox1
			this.cbbDevices = global::Gtk.ComboBox.NewText();
			this.cbbDevices.Name = "cbbDevices";
			this.vbox1.Add(this.cbbDevices);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox1[this.cbbDevices]));
			w4.Position = 1;
			w4.Expand = false;
			w4.Fill = false;
			// Container child vbox1
			this.hbox10 = new global::Gtk.HBox();
			this.hbox10.Name = "hbox10";
			this.hbox10.Spacing = 6;
			// Container child hbox10
			this.btnGetFwVer = new global::Gtk.Button();
			this.btnGetFwVer.CanFocus = true;
			this.btnGetFwVer.Name = "btnGetFwVer";
			this.btnGetFwVer.UseUnderline = true;
			this.btnGetFwVer.Label = global::Mono.Unix.Catalog.GetString("Get Firmware Version");
			this.hbox10.Add(this.btnGetFwVer);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox10[this.btnGetFwVer]));
			w5.Position = 0;
			w5.Expand = false;
			w5.Fill = false;
			// Container child hbox10
			this.lblFwVer = new global::Gtk.Label();
			this.lblFwVer.Name = "lblFwVer";
			// Placeholder until the first firmware version is displayed.
			this.lblFwVer.LabelProp = global::Mono.Unix.Catalog.GetString("?");
			this.hbox10.Add(this.lblFwVer);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.hbox10[this.lblFwVer]));
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;
			this.vbox1.Add(this.hbox10);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.vbox1[this.hbox10]));
			w7.Position = 2;
			w7.Expand = false;
			w7.Fill = false;
			// Container child vbox1
			this.hbox2 = new global::Gtk.HBox();
			this.hbox2.Name = "hbox2";
			// Homogeneous gives the Status and Direct Parameters frames equal width.
			this.hbox2.Homogeneous = true;
			this.hbox2.Spacing = 6;
			// Container child hbox2
			this.frame2 = new global::Gtk.Frame();
			this.frame2.Name = "frame2";
			// Container child frame2
			this.GtkAlignment = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment.Name = "GtkAlignment";
			// Indents the frame content under the bold heading, a pattern repeated for each frame
			// here.
			this.GtkAlignment.LeftPadding = ((uint)(12));
			// Container child GtkAlignment
			this.vboxStatus = new global::Gtk.VBox();
			this.vboxStatus.Name = "vboxStatus";
			this.vboxStatus.Spacing = 6;
			this.vboxStatus.BorderWidth = ((uint)(5));
			// Container child vboxStatus
			this.btnGetStatus = new global::Gtk.Button();
			// Action buttons share an 80-pixel width request so they line up in a column.
			this.btnGetStatus.WidthRequest = 80;
			this.btnGetStatus.CanFocus = true;
			this.btnGetStatus.Name = "btnGetStatus";
			this.btnGetStatus.UseUnderline = true;
			// GenerateGUI packs status widgets below this button.
			this.btnGetStatus.Label = global::Mono.Unix.Catalog.GetString("Get");
			this.vboxStatus.Add(this.btnGetStatus);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.vboxStatus[this.btnGetStatus]));
			w8.Position = 0;
			w8.Expand = false;
			w8.Fill = false;
			this.GtkAlignment.Add(this.vboxStatus);
			this.frame2.Add(this.GtkAlignment);
			this.lblStatus = new global::Gtk.Label();
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Status</b>");
			// UseMarkup lets the <b> tags render as bold instead of showing as text.
			this.lblStatus.UseMarkup = true;
			// A label widget is used instead of a plain title so the heading can carry markup.
			this.frame2.LabelWidget = this.lblStatus;
			this.hbox2.Add(this.frame2);
			// Only Position is set, so Box.Add's Expand and Fill defaults let both frames stretch.
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.hbox2[this.frame2]));
			w11.Position = 0;
			// Container child hbox2
			this.frame3 = new global::Gtk.Frame();
			this.frame3.Name = "frame3";
			// Container child frame3
			this.GtkAlignment1 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment1.Name = "GtkAlignment1";
			this.GtkAlignment1.LeftPadding = ((uint)(12));
			// Container child GtkAlignment1
			this.vboxDirectParams = new global::Gtk.VBox();
			this.vboxDirectParams.Name = "vboxDirectParams";
			this.vboxDirectParams.Spacing = 6;
			this.vboxDirectParams.BorderWidth = ((uint)(5));
			// Container child vboxDirectParams
			this.btnSetDirectParams = new global::Gtk.Button();
			this.btnSetDirectParams.WidthRequest = 80;
			this.btnSetDirectParams.CanFocus = true;
			this.btnSetDirectParams.Name = "btnSetDirectParams";
			this.btnSetDirectParams.UseUnderline = true;
			this.btnSetDirectParams.Label = global::Mono.Unix.Catalog.GetString("Set");
			this.vboxDirectParams.Add(this.btnSetDirectParams);
			global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.vboxDirectParams[this.btnSetDirectParams]));
			w12.Position = 0;
			w12.Expand = false;
			w12.Fill = false;
			this.GtkAlignment1.Add(this.vboxDirectParams);
			this.frame3.Add(this.GtkAlignment1);
			this.lblDirectParams = new global::Gtk.Label();
			this.lblDirectParams.Name = "lblDirectParams";
			this.lblDirectParams.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Direct Parameters</b>");
			this.lblDirectParams.UseMarkup = true;
			this.frame3.LabelWidget = this.lblDirectParams;
			this.hbox2.Add(this.frame3);
			global::Gtk.Box.BoxChild w15 = ((global::Gtk.Box.BoxChild)(this.hbox2[this.frame3]));
			w15.Position = 1;
			this.vbox1.Add(this.hbox2);
			global::Gtk.Box.BoxChild w16 = ((global::Gtk.Box.BoxChild)(this.vbox1[this.hbox2]));
			// Left expanding, so the Status/Direct row takes the spare height of vbox1.
			w16.Position = 3;
			this.hbox1.Add(this.vbox1);
			global::Gtk.Box.BoxChild w17 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.vbox1]));
			w17.Position = 0;
			w17.Expand = false;
			w17.Fill = false;
			// Container child hbox1
			this.vbox6 = new global::Gtk.VBox();
			this.vbox6.Name = "vbox6";
			this.vbox6.Spacing = 6;
			// Container child vbox6
			this.hbox3 = new global::Gtk.HBox();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;
			// Container child hbox3
			this.lblBoardId = new global::Gtk.Label();
			this.lblBoardId.Name = "lblBoardId";
			this.lblBoardId.LabelProp = global::Mono.Unix.Catalog.GetString("Board ID:");
			this.hbox3.Add(this.lblBoardId);
			global::Gtk.Box.BoxChild w18 = ((global::Gtk.Box.BoxChild)(this.hbox3[this.lblBoardId]));
			w18.Position = 0;
			w18.Expand = false;
			w18.Fill = false;
			// Container child hbox3
			this.fldBoardId = new global::Gtk.Entry();
			this.fldBoardId.CanFocus = true;
			this.fldBoardId.Name = "fldBoardId";
			// Initial board ID text. The TextInserted handler is attached later in Initialize, so
			// this value is not sent to the link.
			this.fldBoardId.Text = global::Mono.Unix.Catalog.GetString("0");
			this.fldBoardId.IsEditable = true;
			// A width hint of two characters; the entry still accepts longer text.
			this.fldBoardId.WidthChars = 2;
			this.fldBoardId.InvisibleChar = '●';
			this.hbox3.Add(this.fldBoardId);
			global::Gtk.Box.BoxChild w19 = ((global::Gtk.Box.BoxChild)(this.hbox3[this.fldBoardId]));
			w19.Position = 1;
			// Container child hbox3
			this.chkAutoBoardIdEnabled = new global::Gtk.CheckButton();
			this.chkAutoBoardIdEnabled.CanFocus = true;
			this.chkAutoBoardIdEnabled.Name = "chkAutoBoardIdEnabled";
			this.chkAutoBoardIdEnabled.Label = global::Mono.Unix.Catalog.GetString("Auto Board Id");
			// Checked at start, so AutoBoardIdEnabled reports true until a caller or the user
			// changes it.
			this.chkAutoBoardIdEnabled.Active = true;
			this.chkAutoBoardIdEnabled.DrawIndicator = true;
			this.chkAutoBoardIdEnabled.UseUnderline = true;
			this.hbox3.Add(this.chkAutoBoardIdEnabled);
			global::Gtk.Box.BoxChild w20 = ((global::Gtk.Box.BoxChild)(this.hbox3[this.chkAutoBoardIdEnabled]));
			w20.Position = 2;
			// Container child hbox3
			this.btnGetAllDevicesBoardId = new global::Gtk.Button();
			this.btnGetAllDevicesBoardId.CanFocus = true;
			this.btnGetAllDevicesBoardId.Name = "btnGetAllDevicesBoardId";
			this.btnGetAllDevicesBoardId.UseUnderline = true;
			// On Ethernet links Initialize makes this button insensitive.
			this.btnGetAllDevicesBoardId.Label = global::Mono.Unix.Catalog.GetString("Get All Dev. Board ID");
			this.hbox3.Add(this.btnGetAllDevicesBoardId);
			global::Gtk.Box.BoxChild w21 = ((global::Gtk.Box.BoxChild)(this.hbox3[this.btnGetAllDevicesBoardId]));
			w21.Position = 3;
			w21.Expand = false;
			w21.Fill = false;
			this.vbox6.Add(this.hbox3);
			global::Gtk.Box.BoxChild w22 = ((global::Gtk.Box.BoxChild)(this.vbox6[this.hbox3]));
			w22.Position = 0;
			w22.Expand = false;
			w22.Fill = false;
			// Container child vbox6
			this.frame4 = new global::Gtk.Frame();
			this.frame4.Name = "frame4";
			// Container child frame4
			this.GtkAlignment2 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment2.Name = "GtkAlignment2";
			this.GtkAlignment2.LeftPadding = ((uint)(12));
			// Container child GtkAlignment2
			this.hbox4 = new global::Gtk.HBox();
			this.hbox4.Name = "hbox4";
			this.hbox4.Spacing = 6;
			this.hbox4.BorderWidth = ((uint)(5));
			// Container child hbox4
			this.vbox7 = new global::Gtk.VBox();
			this.vbox7.Name = "vbox7";
			this.vbox7.Spacing = 6;
			// Container child vbox7
			this.btnSend = new global::Gtk.Button();
			this.btnSend.WidthRequest = 80;
			this.btnSend.CanFocus = true;
			this.btnSend.Name = "btnSend";
			this.btnSend.UseUnderline = true;
			// Starts the configuration action, not the acquisition, which has its own Start button
			// below.
			this.btnSend.Label = global::Mono.Unix.Catalog.GetString("Start");
			this.vbox7.Add(this.btnSend);
			global::Gtk.Box.BoxChild w23 = ((global::Gtk.Box.BoxChild)(this.vbox7[this.btnSend]));
			w23.Position = 0;
			w23.Expand = false;
			w23.Fill = false;
			// Container child vbox7
			this.btnVerify = new global::Gtk.Button();
			this.btnVerify.WidthRequest = 80;
			this.btnVerify.CanFocus = true;
			this.btnVerify.Name = "btnVerify";
			this.btnVerify.UseUnderline = true;
			this.btnVerify.Label = global::Mono.Unix.Catalog.GetString("Verify");
			this.vbox7.Add(this.btnVerify);
			global::Gtk.Box.BoxChild w24 = ((global::Gtk.Box.BoxChild)(this.vbox7[this.btnVerify]));
			w24.Position = 1;
			w24.Expand = false;
			w24.Fill = false;
			// Container child vbox7
			this.btnRead = new global::Gtk.Button();
			this.btnRead.WidthRequest = 80;
			this.btnRead.CanFocus = true;
			this.btnRead.Name = "btnRead";
			this.btnRead.UseUnderline = true;
			this.btnRead.Label = global::Mono.Unix.Catalog.GetString("Read");
			this.vbox7.Add(this.btnRead);
			global::Gtk.Box.BoxChild w25 = ((global::Gtk.Box.BoxChild)(this.vbox7[this.btnRead]));
			w25.Position = 2;
			w25.Expand = false;
			w25.Fill = false;
			this.hbox4.Add(this.vbox7);
			global::Gtk.Box.BoxChild w26 = ((global::Gtk.Box.BoxChild)(this.hbox4[this.vbox7]));
			w26.Position = 0;
			w26.Expand = false;
			w26.Fill = false;
			// Container child hbox4
			this.vbox8 = new global::Gtk.VBox();
			this.vbox8.Name = "vbox8";
			this.vbox8.Spacing = 6;
			// Container child vbox8
			this.rdbSendVerifyApply = new global::Gtk.RadioButton(global::Mono.Unix.Catalog.GetString("Send, Verify & Apply"));
			this.rdbSendVerifyApply.CanFocus = true;
			this.rdbSendVerifyApply.Name = "rdbSendVerifyApply";
			this.rdbSendVerifyApply.DrawIndicator = true;
			this.rdbSendVerifyApply.UseUnderline = true;
			// An SList over IntPtr.Zero is an empty list, so this button starts a new group.
			this.rdbSendVerifyApply.Group = new global::GLib.SList(global::System.IntPtr.Zero);
			this.vbox8.Add(this.rdbSendVerifyApply);
			global::Gtk.Box.BoxChild w27 = ((global::Gtk.Box.BoxChild)(this.vbox8[this.rdbSendVerifyApply]));
			w27.Position = 0;
			w27.Expand = false;
			w27.Fill = false;
			// Container child vbox8
			this.rdbSend = new global::Gtk.RadioButton(global::Mono.Unix.Catalog.GetString("Send Only"));
			this.rdbSend.CanFocus = true;
			this.rdbSend.Name = "rdbSend";
			this.rdbSend.DrawIndicator = true;
			this.rdbSend.UseUnderline = true;
			// Joining the first button's group makes the four buttons mutually exclusive.
			this.rdbSend.Group = this.rdbSendVerifyApply.Group;
			this.vbox8.Add(this.rdbSend);
			global::Gtk.Box.BoxChild w28 = ((global::Gtk.Box.BoxChild)(this.vbox8[this.rdbSend]));
			w28.Position = 1;
			w28.Expand = false;
			w28.Fill = false;
			// Container child vbox8
			this.rdbValidWord = new global::Gtk.RadioButton(global::Mono.Unix.Catalog.GetString("Valid World Only"));
			this.rdbValidWord.CanFocus = true;
			this.rdbValidWord.Name = "rdbValidWord";
			this.rdbValidWord.DrawIndicator = true;
			this.rdbValidWord.UseUnderline = true;
			this.rdbValidWord.Group = this.rdbSendVerifyApply.Group;
			this.vbox8.Add(this.rdbValidWord);
			global::Gtk.Box.BoxChild w29 = ((global::Gtk.Box.BoxChild)(this.vbox8[this.rdbValidWord]));
			w29.Position = 2;
			w29.Expand = false;
			w29.Fill = false;
			// Container child vbox8
			this.rdbApply = new global::Gtk.RadioButton(global::Mono.Unix.Catalog.GetString("Apply Only"));
			this.rdbApply.CanFocus = true;
			this.rdbApply.Name = "rdbApply";
			this.rdbApply.DrawIndicator = true;
			this.rdbApply.UseUnderline = true;
			this.rdbApply.Group = this.rdbSendVerifyApply.Group;
			this.vbox8.Add(this.rdbApply);
			global::Gtk.Box.BoxChild w30 = ((global::Gtk.Box.BoxChild)(this.vbox8[this.rdbApply]));
			w30.Position = 3;
			w30.Expand = false;
			w30.Fill = false;
			this.hbox4.Add(this.vbox8);
			global::Gtk.Box.BoxChild w31 = ((global::Gtk.Box.BoxChild)(this.hbox4[this.vbox8]));
			w31.Position = 1;
			w31.Expand = false;
			w31.Fill = false;
			// Container child hbox4
			this.vboxDevices = new global::Gtk.VBox();
			this.vboxDevices.Name = "vboxDevices";
			this.vboxDevices.Spacing = 6;
			// Container child vboxDevices
			this.labelDevices = new global::Gtk.Label();
			this.labelDevices.Name = "labelDevices";
			this.labelDevices.LabelProp = global::Mono.Unix.Catalog.GetString("Devices:");
			this.vboxDevices.Add(this.labelDevices);
			global::Gtk.Box.BoxChild w32 = ((global::Gtk.Box.BoxChild)(this.vboxDevices[this.labelDevices]));
			w32.Position = 0;
			w32.Expand = false;
			w32.Fill = false;
			// Container child vboxDevices
			this.tableDevices = new global::Gtk.Table(((uint)(4)), ((uint)(1)), false);
			this.tableDevices.Name = "tableDevices";
			this.tableDevices.RowSpacing = ((uint)(6));
			this.tableDevices.ColumnSpacing = ((uint)(6));
			this.vboxDevices.Add(this.tableDevices);
			global::Gtk.Box.BoxChild w33 = ((global::Gtk.Box.BoxChild)(this.vboxDevices[this.tableDevices]));
			w33.Position = 1;
			// Fill is left at its default, so the devices table fills the height it is given.
			w33.Expand = false;
			this.hbox4.Add(this.vboxDevices);
			global::Gtk.Box.BoxChild w34 = ((global::Gtk.Box.BoxChild)(this.hbox4[this.vboxDevices]));
			w34.Position = 2;
			w34.Expand = false;
			w34.Fill = false;
			this.GtkAlignment2.Add(this.hbox4);
			this.frame4.Add(this.GtkAlignment2);
			this.lblConfig = new global::Gtk.Label();
			this.lblConfig.Name = "lblConfig";
			this.lblConfig.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Configuration</b>");
			this.lblConfig.UseMarkup = true;
			this.frame4.LabelWidget = this.lblConfig;
			this.vbox6.Add(this.frame4);
			global::Gtk.Box.BoxChild w37 = ((global::Gtk.Box.BoxChild)(this.vbox6[this.frame4]));
			w37.Position = 1;
			w37.Expand = false;
			w37.Fill = false;
			// Container child vbox6
			this.frame5 = new global::Gtk.Frame();
			this.frame5.Name = "frame5";
			// Container child frame5
			this.GtkAlignment3 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment3.Name = "GtkAlignment3";
			this.GtkAlignment3.LeftPadding = ((uint)(12));
			// Container child GtkAlignment3
			this.vbox9 = new global::Gtk.VBox();
			this.vbox9.Name = "vbox9";
			this.vbox9.Spacing = 6;
			this.vbox9.BorderWidth = ((uint)(5));
			// Container child vbox9
			this.vbox3 = new global::Gtk.VBox();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			// Container child vbox3
			this.hbox5 = new global::Gtk.HBox();
			this.hbox5.Name = "hbox5";
			this.hbox5.Spacing = 6;
			// Container child hbox5
			this.btnDAQFile = new global::Gtk.Button();
			this.btnDAQFile.WidthRequest = 80;
			this.btnDAQFile.CanFocus = true;
			this.btnDAQFile.Name = "btnDAQFile";
			this.btnDAQFile.UseUnderline = true;
			// Opens the save dialog in Initialize; the chosen path replaces the filename label
			// text.
			this.btnDAQFile.Label = global::Mono.Unix.Catalog.GetString("Select File");
			this.hbox5.Add(this.btnDAQFile);
			global::Gtk.Box.BoxChild w38 = ((global::Gtk.Box.BoxChild)(this.hbox5[this.btnDAQFile]));
			w38.Position = 0;
			w38.Expand = false;
			w38.Fill = false;
			// Container child hbox5
			this.vbox2 = new global::Gtk.VBox();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 1;
			// Container child vbox2
			this.hbox11 = new global::Gtk.HBox();
			this.hbox11.Name = "hbox11";
			this.hbox11.Spacing = 6;
			// Container child hbox11
			this.lblDAQFile = new global::Gtk.Label();
			this.lblDAQFile.Name = "lblDAQFile";
			this.lblDAQFile.LabelProp = global::Mono.Unix.Catalog.GetString("DAQ File:");
			this.hbox11.Add(this.lblDAQFile);
			global::Gtk.Box.BoxChild w39 = ((global::Gtk.Box.BoxChild)(this.hbox11[this.lblDAQFile]));
			w39.Position = 0;
			w39.Expand = false;
			w39.Fill = false;
			// Container child hbox11
			this.lblDAQFilename = new global::Gtk.Label();
			this.lblDAQFilename.Name = "lblDAQFilename";
			// Placeholder replaced with an empty string by the constructor and by GenerateGUI.
			this.lblDAQFilename.LabelProp = global::Mono.Unix.Catalog.GetString("?");
			this.hbox11.Add(this.lblDAQFilename);
			global::Gtk.Box.BoxChild w40 = ((global::Gtk.Box.BoxChild)(this.hbox11[this.lblDAQFilename]));
			w40.Position = 1;
			w40.Expand = false;
			w40.Fill = false;
			this.vbox2.Add(this.hbox11);
			global::Gtk.Box.BoxChild w41 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.hbox11]));
			w41.Position = 0;
			w41.Expand = false;
			w41.Fill = false;
			// Container child vbox2
			this.chkDAQFileAutoInc = new global::Gtk.CheckButton();
			// Built insensitive; no code here changes it.
			this.chkDAQFileAutoInc.Sensitive = false;
			this.chkDAQFileAutoInc.CanFocus = true;
			this.chkDAQFileAutoInc.Name = "chkDAQFileAutoInc";
			this.chkDAQFileAutoInc.Label = global::Mono.Unix.Catalog.GetString("DAQ File Auto-Increment");
			this.chkDAQFileAutoInc.DrawIndicator = true;
			this.chkDAQFileAutoInc.UseUnderline = true;
			this.vbox2.Add(this.chkDAQFileAutoInc);
			global::Gtk.Box.BoxChild w42 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.chkDAQFileAutoInc]));
			w42.Position = 1;
			w42.Expand = false;
			w42.Fill = false;
			this.hbox5.Add(this.vbox2);
			global::Gtk.Box.BoxChild w43 = ((global::Gtk.Box.BoxChild)(this.hbox5[this.vbox2]));
			w43.Position = 1;
			w43.Expand = false;
			w43.Fill = false;
			this.vbox3.Add(this.hbox5);
			global::Gtk.Box.BoxChild w44 = ((global::Gtk.Box.BoxChild)(this.vbox3[this.hbox5]));
			w44.Position = 0;
			w44.Expand = false;
			w44.Fill = false;
			// Container child vbox3
			this.hbox6 = new global::Gtk.HBox();
			this.hbox6.Name = "hbox6";
			this.hbox6.Spacing = 6;
			// Container child hbox6
			this.vbox4 = new global::Gtk.VBox();
			this.vbox4.Name = "vbox4";
			this.vbox4.Spacing = 6;
			// Container child vbox4
			this.hbox7 = new global::Gtk.HBox();
			this.hbox7.Name = "hbox7";
			this.hbox7.Spacing = 6;
			// Container child hbox7
			this.vbox10 = new global::Gtk.VBox();
			this.vbox10.Name = "vbox10";
			this.vbox10.Spacing = 6;
			// Container child vbox10
			this.btnStartDaq = new global::Gtk.Button();
			this.btnStartDaq.WidthRequest = 80;
			this.btnStartDaq.CanFocus = true;
			this.btnStartDaq.Name = "btnStartDaq";
			this.btnStartDaq.UseUnderline = true;
			// The DAQ Start button; its handler runs StartDaq, which may prompt for a file first.
			this.btnStartDaq.Label = global::Mono.Unix.Catalog.GetString("Start");
			this.vbox10.Add(this.btnStartDaq);
			global::Gtk.Box.BoxChild w45 = ((global::Gtk.Box.BoxChild)(this.vbox10[this.btnStartDaq]));
			w45.Position = 0;
			w45.Expand = false;
			w45.Fill = false;
			// Container child vbox10
			this.btnStopDaq = new global::Gtk.Button();
			this.btnStopDaq.WidthRequest = 80;
			this.btnStopDaq.CanFocus = true;
			this.btnStopDaq.Name = "btnStopDaq";
			this.btnStopDaq.UseUnderline = true;
			this.btnStopDaq.Label = global::Mono.Unix.Catalog.GetString("Stop");
			this.vbox10.Add(this.btnStopDaq);
			global::Gtk.Box.BoxChild w46 = ((global::Gtk.Box.BoxChild)(this.vbox10[this.btnStopDaq]));
			w46.Position = 1;
			w46.Expand = false;
			w46.Fill = false;
			this.hbox7.Add(this.vbox10);
			global::Gtk.Box.BoxChild w47 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.vbox10]));
			w47.Position = 0;
			w47.Expand = false;
			w47.Fill = false;
			// Container child hbox7
			this.vbox11 = new global::Gtk.VBox();
			this.vbox11.Name = "vbox11";
			// Tight one-pixel spacing keeps the four option checks compact beside the Start and
			// Stop buttons.
			this.vbox11.Spacing = 1;
			// Container child vbox11
			this.chkRAMCheck = new global::Gtk.CheckButton();
			this.chkRAMCheck.CanFocus = true;
			this.chkRAMCheck.Name = "chkRAMCheck";
			this.chkRAMCheck.Label = global::Mono.Unix.Catalog.GetString("RAM Check Only");
			this.chkRAMCheck.DrawIndicator = true;
			this.chkRAMCheck.UseUnderline = true;
			this.vbox11.Add(this.chkRAMCheck);
			global::Gtk.Box.BoxChild w48 = ((global::Gtk.Box.BoxChild)(this.vbox11[this.chkRAMCheck]));
			w48.Position = 0;
			w48.Expand = false;
			w48.Fill = false;
			// Container child vbox11
			this.chkTimeoutErr = new global::Gtk.CheckButton();
			this.chkTimeoutErr.CanFocus = true;
			this.chkTimeoutErr.Name = "chkTimeoutErr";
			this.chkTimeoutErr.Label = global::Mono.Unix.Catalog.GetString("Timeout Errors Check");
			this.chkTimeoutErr.DrawIndicator = true;
			this.chkTimeoutErr.UseUnderline = true;
			this.vbox11.Add(this.chkTimeoutErr);
			global::Gtk.Box.BoxChild w49 = ((global::Gtk.Box.BoxChild)(this.vbox11[this.chkTimeoutErr]));
			w49.Position = 1;
			w49.Expand = false;
			w49.Fill = false;
			// Container child vbox11
			this.chkUDPReadout = new global::Gtk.CheckButton();
			// Tooltip markup is shown on hover; GenerateGUI later rewrites this button's label
			// with the UDP address and port.
			this.chkUDPReadout.TooltipMarkup = "Enable the monitoring queue during the USB readoing thread";
			this.chkUDPReadout.CanFocus = true;
			this.chkUDPReadout.Name = "chkUDPReadout";
			this.chkUDPReadout.Label = global::Mono.Unix.Catalog.GetString("UDP Readout");
			this.chkUDPReadout.DrawIndicator = true;
			this.chkUDPReadout.UseUnderline = true;
			this.vbox11.Add(this.chkUDPReadout);
			global::Gtk.Box.BoxChild w50 = ((global::Gtk.Box.BoxChild)(this.vbox11[this.chkUDPReadout]));
			// Packed from the end of vbox11, apart from the two checks packed from the start;
			// Position orders it only among the end-packed children.
			w50.PackType = ((global::Gtk.PackType)(global::Gtk.PackType.End));
			w50.Position = 2;
			w50.Expand = false;
			w50.Fill = false;
			// Container child vbox11
			this.chkMonitoringQueue = new global::Gtk.CheckButton();
			this.chkMonitoringQueue.TooltipMarkup = "Enable the monitoring queue during the USB readoing thread";
			this.chkMonitoringQueue.CanFocus = true;
			this.chkMonitoringQueue.Name = "chkMonitoringQueue";
			this.chkMonitoringQueue.Label = global::Mono.Unix.Catalog.GetString("Monitoring Queue");
			this.chkMonitoringQueue.DrawIndicator = true;
			this.chkMonitoringQueue.UseUnderline = true;
			this.vbox11.Add(this.chkMonitoringQueue);
			global::Gtk.Box.BoxChild w51 = ((global::Gtk.Box.BoxChild)(this.vbox11[this.chkMonitoringQueue]));
			// Also end-packed, so these two options sit at the bottom of the column.
			w51.PackType = ((global::Gtk.PackType)(global::Gtk.PackType.End));
			w51.Position = 3;
			w51.Expand = false;
			w51.Fill = false;
			this.hbox7.Add(this.vbox11);
			global::Gtk.Box.BoxChild w52 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.vbox11]));
			// Only Position is set, so the options column expands beside the buttons.
			w52.Position = 1;
			this.vbox4.Add(this.hbox7);
			global::Gtk.Box.BoxChild w53 = ((global::Gtk.Box.BoxChild)(this.vbox4[this.hbox7]));
			w53.Position = 0;
			w53.Expand = false;
			w53.Fill = false;
			// Container child vbox4
			this.table2 = new global::Gtk.Table(((uint)(4)), ((uint)(2)), false);
			this.table2.Name = "table2";
			this.table2.RowSpacing = ((uint)(6));
			this.table2.ColumnSpacing = ((uint)(6));
			// Container child table2
			this.fldErrorsNb = new global::Gtk.Entry();
			this.fldErrorsNb.CanFocus = true;
			this.fldErrorsNb.Name = "fldErrorsNb";
			// Read-only display fields; only code writes to them, on each timer tick and at
			// acquisition end.
			this.fldErrorsNb.IsEditable = false;
			// A 22-character width hint leaves room for strings such as "avg: A / max: M".
			this.fldErrorsNb.WidthChars = 22;
			this.fldErrorsNb.InvisibleChar = '●';
			this.table2.Add(this.fldErrorsNb);
			global::Gtk.Table.TableChild w54 = ((global::Gtk.Table.TableChild)(this.table2[this.fldErrorsNb]));
			// Top 3 and bottom 4 place the error count in the last row, next to its caption.
			w54.TopAttach = ((uint)(3));
			w54.BottomAttach = ((uint)(4));
			w54.LeftAttach = ((uint)(1));
			w54.RightAttach = ((uint)(2));
			// Shrink on the x axis lets the value column narrow instead of filling; only the time
			// field uses Fill.
			w54.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Shrink));
			w54.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table2
			this.fldTransfNb = new global::Gtk.Entry();
			this.fldTransfNb.CanFocus = true;
			this.fldTransfNb.Name = "fldTransfNb";
			this.fldTransfNb.IsEditable = false;
			this.fldTransfNb.WidthChars = 22;
			this.fldTransfNb.InvisibleChar = '●';
			this.table2.Add(this.fldTransfNb);
			global::Gtk.Table.TableChild w55 = ((global::Gtk.Table.TableChild)(this.table2[this.fldTransfNb]));
			// No top or bottom attach is set, so this field keeps the default first row.
			w55.LeftAttach = ((uint)(1));
			w55.RightAttach = ((uint)(2));
			w55.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Shrink));
			w55.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table2
			this.fldTransfRate = new global::Gtk.Entry();
			this.fldTransfRate.CanFocus = true;
			this.fldTransfRate.Name = "fldTransfRate";
			this.fldTransfRate.IsEditable = false;
			this.fldTransfRate.WidthChars = 22;
			this.fldTransfRate.InvisibleChar = '●';
			this.table2.Add(this.fldTransfRate);
			global::Gtk.Table.TableChild w56 = ((global::Gtk.Table.TableChild)(this.table2[this.fldTransfRate]));
			w56.TopAttach = ((uint)(1));
			w56.BottomAttach = ((uint)(2));
			w56.LeftAttach = ((uint)(1));
			w56.RightAttach = ((uint)(2));
			w56.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Shrink));
			w56.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table2
			this.fldTransfTime = new global::Gtk.Entry();
			this.fldTransfTime.CanFocus = true;
			this.fldTransfTime.Name = "fldTransfTime";
			this.fldTransfTime.IsEditable = false;
			this.fldTransfTime.WidthChars = 22;
			this.fldTransfTime.InvisibleChar = '●';
			this.table2.Add(this.fldTransfTime);
			global::Gtk.Table.TableChild w57 = ((global::Gtk.Table.TableChild)(this.table2[this.fldTransfTime]));
			w57.TopAttach = ((uint)(2));
			w57.BottomAttach = ((uint)(3));
			w57.LeftAttach = ((uint)(1));
			w57.RightAttach = ((uint)(2));
			// Unlike the other value fields, the time field fills its cell horizontally.
			w57.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w57.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table2
			this.lblErrorsNb = new global::Gtk.Label();
			this.lblErrorsNb.Name = "lblErrorsNb";
			// Xalign 1 pushes each caption to the right edge of its cell, next to its value.
			this.lblErrorsNb.Xalign = 1F;
			this.lblErrorsNb.LabelProp = global::Mono.Unix.Catalog.GetString("Error Count:");
			this.lblErrorsNb.Justify = ((global::Gtk.Justification)(global::Gtk.Justification.Right));
			this.table2.Add(this.lblErrorsNb);
			global::Gtk.Table.TableChild w58 = ((global::Gtk.Table.TableChild)(this.table2[this.lblErrorsNb]));
			w58.TopAttach = ((uint)(3));
			w58.BottomAttach = ((uint)(4));
			w58.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w58.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table2
			this.lblTransfNb = new global::Gtk.Label();
			this.lblTransfNb.Name = "lblTransfNb";
			this.lblTransfNb.Xalign = 1F;
			// The KBytes wording is the default; GenerateGUI switches it to events when event
			// display is on.
			this.lblTransfNb.LabelProp = global::Mono.Unix.Catalog.GetString("Total Transfered (KBytes):");
			this.lblTransfNb.Justify = ((global::Gtk.Justification)(global::Gtk.Justification.Right));
			this.table2.Add(this.lblTransfNb);
			global::Gtk.Table.TableChild w59 = ((global::Gtk.Table.TableChild)(this.table2[this.lblTransfNb]));
			w59.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w59.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table2
			this.lblTransfRate = new global::Gtk.Label();
			this.lblTransfRate.Name = "lblTransfRate";
			this.lblTransfRate.Xalign = 1F;
			this.lblTransfRate.LabelProp = global::Mono.Unix.Catalog.GetString("Transfer Rate (KBytes/s):");
			this.lblTransfRate.Justify = ((global::Gtk.Justification)(global::Gtk.Justification.Right));
			this.table2.Add(this.lblTransfRate);
			global::Gtk.Table.TableChild w60 = ((global::Gtk.Table.TableChild)(this.table2[this.lblTransfRate]));
			w60.TopAttach = ((uint)(1));
			w60.BottomAttach = ((uint)(2));
			w60.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w60.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table2
			this.lblTransfTime = new global::Gtk.Label();
			this.lblTransfTime.Name = "lblTransfTime";
			this.lblTransfTime.Xalign = 1F;
			// Matches the hh:mm:ss format SetupLink uses for ElapsedTime.
			this.lblTransfTime.LabelProp = global::Mono.Unix.Catalog.GetString("DAQ Time (h:m:s):");
			this.lblTransfTime.Justify = ((global::Gtk.Justification)(global::Gtk.Justification.Right));
			this.table2.Add(this.lblTransfTime);
			global::Gtk.Table.TableChild w61 = ((global::Gtk.Table.TableChild)(this.table2[this.lblTransfTime]));
			w61.TopAttach = ((uint)(2));
			w61.BottomAttach = ((uint)(3));
			w61.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w61.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			this.vbox4.Add(this.table2);
			global::Gtk.Box.BoxChild w62 = ((global::Gtk.Box.BoxChild)(this.vbox4[this.table2]));
			w62.Position = 1;
			w62.Expand = false;
			w62.Fill = false;
			this.hbox6.Add(this.vbox4);
			global::Gtk.Box.BoxChild w63 = ((global::Gtk.Box.BoxChild)(this.hbox6[this.vbox4]));
			w63.Position = 0;
			w63.Expand = false;
			w63.Fill = false;
			// Container child hbox6
			this.frame7 = new global::Gtk.Frame();
			this.frame7.Name = "frame7";
			// Container child frame7
			this.GtkAlignment5 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment5.Name = "GtkAlignment5";
			this.GtkAlignment5.LeftPadding = ((uint)(12));
			// Container child GtkAlignment5
			this.vboxReadoutParams = new global::Gtk.VBox();
			this.vboxReadoutParams.Name = "vboxReadoutParams";
			this.vboxReadoutParams.Spacing = 6;
			this.vboxReadoutParams.BorderWidth = ((uint)(5));
			this.GtkAlignment5.Add(this.vboxReadoutParams);
			this.frame7.Add(this.GtkAlignment5);
			this.lblReadout = new global::Gtk.Label();
			this.lblReadout.Name = "lblReadout";
			this.lblReadout.LabelProp = global::Mono.Unix.Catalog.GetString("Readout Start Parameters");
			// Markup is enabled even though this heading carries no tags, so it renders as plain
			// text.
			this.lblReadout.UseMarkup = true;
			this.frame7.LabelWidget = this.lblReadout;
			this.hbox6.Add(this.frame7);
			global::Gtk.Box.BoxChild w66 = ((global::Gtk.Box.BoxChild)(this.hbox6[this.frame7]));
			w66.Position = 1;
			w66.Expand = false;
			w66.Fill = false;
			this.vbox3.Add(this.hbox6);
			global::Gtk.Box.BoxChild w67 = ((global::Gtk.Box.BoxChild)(this.vbox3[this.hbox6]));
			w67.Position = 1;
			w67.Expand = false;
			w67.Fill = false;
			this.vbox9.Add(this.vbox3);
			global::Gtk.Box.BoxChild w68 = ((global::Gtk.Box.BoxChild)(this.vbox9[this.vbox3]));
			w68.Position = 0;
			w68.Expand = false;
			w68.Fill = false;
			this.GtkAlignment3.Add(this.vbox9);
			this.frame5.Add(this.GtkAlignment3);
			this.lblDAQ = new global::Gtk.Label();
			this.lblDAQ.Name = "lblDAQ";
			// GenerateGUI may replace this with a heading that includes the bytes per event.
			this.lblDAQ.LabelProp = global::Mono.Unix.Catalog.GetString("<b>DAQ</b>");
			this.lblDAQ.UseMarkup = true;
			this.frame5.LabelWidget = this.lblDAQ;
			this.vbox6.Add(this.frame5);
			global::Gtk.Box.BoxChild w71 = ((global::Gtk.Box.BoxChild)(this.vbox6[this.frame5]));
			w71.Position = 2;
			w71.Expand = false;
			w71.Fill = false;
			// Container child vbox6
			this.frame6 = new global::Gtk.Frame();
			this.frame6.Name = "frame6";
			this.lblUSBParams = new global::Gtk.Label();
			this.lblUSBParams.Name = "lblUSBParams";
			// Default USB heading; Initialize rewrites it for Ethernet links.
			this.lblUSBParams.LabelProp = global::Mono.Unix.Catalog.GetString("<b>USB Parameters</b>");
			this.lblUSBParams.UseMarkup = true;
			this.frame6.LabelWidget = this.lblUSBParams;
			this.vbox6.Add(this.frame6);
			global::Gtk.Box.BoxChild w72 = ((global::Gtk.Box.BoxChild)(this.vbox6[this.frame6]));
			// Only Position is set, so the link settings frame takes the spare height of vbox6.
			w72.Position = 3;
			this.hbox1.Add(this.vbox6);
			global::Gtk.Box.BoxChild w73 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.vbox6]));
			w73.Position = 1;
			w73.Expand = false;
			w73.Fill = false;
			// Container child hbox1
			this.frame8 = new global::Gtk.Frame();
			this.frame8.Name = "frame8";
			// Container child frame8
			this.GtkAlignment6 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment6.Name = "GtkAlignment6";
			this.GtkAlignment6.LeftPadding = ((uint)(12));
			// Container child GtkAlignment6
			this.hboxApplication = new global::Gtk.HBox();
			this.hboxApplication.Name = "hboxApplication";
			this.hboxApplication.Spacing = 6;
			this.hboxApplication.BorderWidth = ((uint)(5));
			// Container child hboxApplication
			this.vboxApplication = new global::Gtk.VBox();
			this.vboxApplication.Name = "vboxApplication";
			this.vboxApplication.Spacing = 6;
			this.vboxApplication.BorderWidth = ((uint)(5));
			// The inner box is the one exposed by VboxApplication; the outer box gives it padding
			// inside the frame.
			this.hboxApplication.Add(this.vboxApplication);
			global::Gtk.Box.BoxChild w74 = ((global::Gtk.Box.BoxChild)(this.hboxApplication[this.vboxApplication]));
			w74.Position = 0;
			this.GtkAlignment6.Add(this.hboxApplication);
			this.frame8.Add(this.GtkAlignment6);
			this.lblApplication = new global::Gtk.Label();
			this.lblApplication.Name = "lblApplication";
			// Heading of the third column, which holds widgets packed by callers through
			// VboxApplication.
			this.lblApplication.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Application</b>");
			this.lblApplication.UseMarkup = true;
			this.frame8.LabelWidget = this.lblApplication;
			this.hbox1.Add(this.frame8);
			global::Gtk.Box.BoxChild w77 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.frame8]));
			w77.Position = 2;
			w77.Expand = false;
			w77.Fill = false;
			// hbox1 becomes the single child of this Bin.
			this.Add(this.hbox1);
			if ((this.Child != null))
			{
				// Makes the whole child tree visible at once, so nothing built above needs its own
				// Show call.
				this.Child.ShowAll();
			}
			// The tab itself stays hidden, with its children already shown, until its container
			// shows it.
			this.Hide();
		}
	}
}
