/*
 * Builds the debug tab's widget tree in code: an outer vertical box holds a "Lib Tools" frame with
 * three rows (User Get, User Set, User Set Cmd), each a button, labels, entries and a Hexa check
 * button, and an "Application" frame whose empty vertical box receives rows added later by AddLine
 * and AddWidget. Build creates each widget and packs it with its position and expand and fill
 * settings. It then shows the children and hides the tab itself. Last, it connects the buttons and
 * check buttons to the handlers in the other half of the partial class.
 */
namespace PritaRel.Graphics
{
	public partial class DebugTab
	{
		/// <summary>
		/// Outermost box and the tab's only child; it stacks frameLib above frameApp with 6 pixels
		/// between them and a 5-pixel border.
		/// </summary>
		private global::Gtk.VBox vbox2;
		private global::Gtk.Frame frameLib;
		private global::Gtk.Alignment GtkAlignment;
		private global::Gtk.VBox vbox3;
		private global::Gtk.HBox hbox2;
		private global::Gtk.Button buttonUserGet;
		private global::Gtk.Label labelGetAddress;
		private global::Gtk.Entry entryGetAddress;
		private global::Gtk.Label labelGetResultStatic;
		/// <summary>
		/// Shows "-" until OnUserGet writes the address and the value read back into it.
		/// </summary>
		private global::Gtk.Label labelGetResult;
		private global::Gtk.Alignment alignment1;
		/// <summary>
		/// Read by OnUserGet to choose hexadecimal or decimal parsing of entryGetAddress; toggling
		/// it relabels labelGetAddress.
		/// </summary>
		private global::Gtk.CheckButton chkUserGetHexa;
		private global::Gtk.HBox hbox3;
		private global::Gtk.Button buttonUserSet;
		private global::Gtk.Label labelSharp;
		/// <summary>
		/// Left empty by Build; the DebugTab constructor then appends "0" to "7" and selects the
		/// first, and OnUserSet converts the active text to a byte index.
		/// </summary>
		private global::Gtk.ComboBox comboboxUserSetIndexes;
		private global::Gtk.Label labelSetValue;
		private global::Gtk.Entry entrySetValue;
		private global::Gtk.Alignment alignment2;
		private global::Gtk.CheckButton chkUserSetHexa;
		private global::Gtk.HBox hbox4;
		private global::Gtk.Button buttonUserSetCmd;
		private global::Gtk.Label labelSetCmdAddress;
		private global::Gtk.Entry entrySetCmdAddress;
		private global::Gtk.Label labelSetCmdValue;
		private global::Gtk.Entry entrySetCmdValue;
		private global::Gtk.Alignment alignment3;
		private global::Gtk.CheckButton chkUserSetCmdHexa;
		private global::Gtk.Label GtkLabel3;
		private global::Gtk.Frame frameApp;
		private global::Gtk.Alignment GtkAlignment1;
		/// <summary>
		/// Starts empty; AddLine packs each new horizontal row here, and AddWidget fills the latest
		/// row.
		/// </summary>
		private global::Gtk.VBox vboxApp;
		private global::Gtk.Label GtkLabel4;

		/// <summary>
		/// The DebugTab constructor calls this first, so every field below is set before the
		/// constructor fills comboboxUserSetIndexes; touching that combo before Build would hit a
		/// null field.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget PritaRel.Graphics.DebugTab
			global::Stetic.BinContainer.Attach (this);
			this.Name = "PritaRel.Graphics.DebugTab";
			// Container child PritaRel.Graphics.DebugTab.Gtk.Container+ContainerChild
			this.vbox2 = new global::Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			this.vbox2.BorderWidth = ((uint)(5));
			// Container child vbox2.Gtk.Box+BoxChild
			this.frameLib = new global::Gtk.Frame ();
			this.frameLib.Name = "frameLib";
			// Container child frameLib.Gtk.Container+ContainerChild
			this.GtkAlignment = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment.Name = "GtkAlignment";
			this.GtkAlignment.LeftPadding = ((uint)(12));
			// Container child GtkAlignment.Gtk.Container+ContainerChild
			this.vbox3 = new global::Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			this.vbox3.BorderWidth = ((uint)(5));
			// Container child vbox3.Gtk.Box+BoxChild
			this.hbox2 = new global::Gtk.HBox ();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;
			// Container child hbox2.Gtk.Box+BoxChild
			this.buttonUserGet = new global::Gtk.Button ();
			this.buttonUserGet.CanFocus = true;
			this.buttonUserGet.Name = "buttonUserGet";
			this.buttonUserGet.UseUnderline = true;
			// Catalog.GetString looks the text up in the message catalog so a translation can
			// replace it; with none found the text is used as given.
			this.buttonUserGet.Label = global::Mono.Unix.Catalog.GetString ("User Get");
			this.hbox2.Add (this.buttonUserGet);
			// Position 0 puts the button leftmost, and Expand and Fill off keep it at its natural
			// width when the row grows.
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.buttonUserGet]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.labelGetAddress = new global::Gtk.Label ();
			this.labelGetAddress.Name = "labelGetAddress";
			// "Address:" matches the unchecked text that OnUserGetHexa sets, and the Hexa box
			// starts unchecked, so label and decimal parsing agree until it is toggled.
			this.labelGetAddress.LabelProp = global::Mono.Unix.Catalog.GetString ("Address:");
			this.hbox2.Add (this.labelGetAddress);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.labelGetAddress]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.entryGetAddress = new global::Gtk.Entry ();
			this.entryGetAddress.CanFocus = true;
			this.entryGetAddress.Name = "entryGetAddress";
			// Starts at "0" so an untouched entry parses to address 0 in either hex or decimal
			// mode.
			this.entryGetAddress.Text = global::Mono.Unix.Catalog.GetString ("0");
			this.entryGetAddress.IsEditable = true;
			// Five characters of requested width fit the largest ushort, 65535 in decimal or FFFF
			// in hex; this sizes the entry but does not cap the input length.
			this.entryGetAddress.WidthChars = 5;
			this.entryGetAddress.InvisibleChar = '●';
			this.hbox2.Add (this.entryGetAddress);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.entryGetAddress]));
			w3.Position = 2;
			w3.Expand = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.labelGetResultStatic = new global::Gtk.Label ();
			this.labelGetResultStatic.Name = "labelGetResultStatic";
			this.labelGetResultStatic.LabelProp = global::Mono.Unix.Catalog.GetString ("Result:");
			this.hbox2.Add (this.labelGetResultStatic);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.labelGetResultStatic]));
			w4.Position = 3;
			w4.Expand = false;
			w4.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.labelGetResult = new global::Gtk.Label ();
			this.labelGetResult.Name = "labelGetResult";
			this.labelGetResult.LabelProp = global::Mono.Unix.Catalog.GetString ("-");
			this.hbox2.Add (this.labelGetResult);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.labelGetResult]));
			w5.Position = 4;
			w5.Expand = false;
			w5.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.alignment1 = new global::Gtk.Alignment (0.5F, 0.5F, 1F, 1F);
			this.alignment1.Name = "alignment1";
			// Container child alignment1.Gtk.Container+ContainerChild
			this.chkUserGetHexa = new global::Gtk.CheckButton ();
			this.chkUserGetHexa.CanFocus = true;
			this.chkUserGetHexa.Name = "chkUserGetHexa";
			this.chkUserGetHexa.Label = global::Mono.Unix.Catalog.GetString ("Hexa");
			this.chkUserGetHexa.DrawIndicator = true;
			this.chkUserGetHexa.UseUnderline = true;
			this.alignment1.Add (this.chkUserGetHexa);
			this.hbox2.Add (this.alignment1);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.alignment1]));
			w7.Position = 5;
			this.vbox3.Add (this.hbox2);
			// Row 0 of vbox3 with Expand and Fill off, so the three rows keep their natural height
			// at the top of the frame.
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.hbox2]));
			w8.Position = 0;
			w8.Expand = false;
			w8.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.hbox3 = new global::Gtk.HBox ();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;
			// Container child hbox3.Gtk.Box+BoxChild
			this.buttonUserSet = new global::Gtk.Button ();
			this.buttonUserSet.CanFocus = true;
			this.buttonUserSet.Name = "buttonUserSet";
			this.buttonUserSet.UseUnderline = true;
			this.buttonUserSet.Label = global::Mono.Unix.Catalog.GetString ("User Set");
			this.hbox3.Add (this.buttonUserSet);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.buttonUserSet]));
			w9.Position = 0;
			w9.Expand = false;
			w9.Fill = false;
			// Container child hbox3.Gtk.Box+BoxChild
			this.labelSharp = new global::Gtk.Label ();
			this.labelSharp.Name = "labelSharp";
			// "#" labels the index combo that follows it.
			this.labelSharp.LabelProp = global::Mono.Unix.Catalog.GetString ("#");
			this.hbox3.Add (this.labelSharp);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.labelSharp]));
			w10.Position = 1;
			w10.Expand = false;
			w10.Fill = false;
			// Container child hbox3.Gtk.Box+BoxChild
			this.comboboxUserSetIndexes = global::Gtk.ComboBox.NewText ();
			this.comboboxUserSetIndexes.Name = "comboboxUserSetIndexes";
			this.hbox3.Add (this.comboboxUserSetIndexes);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.comboboxUserSetIndexes]));
			w11.Position = 2;
			w11.Expand = false;
			w11.Fill = false;
			// Container child hbox3.Gtk.Box+BoxChild
			this.labelSetValue = new global::Gtk.Label ();
			this.labelSetValue.Name = "labelSetValue";
			// Relabeled to "Value: 0x" by OnUserSetHexa while chkUserSetHexa is checked.
			this.labelSetValue.LabelProp = global::Mono.Unix.Catalog.GetString ("Value:");
			this.hbox3.Add (this.labelSetValue);
			global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.labelSetValue]));
			w12.Position = 3;
			w12.Expand = false;
			w12.Fill = false;
			// Container child hbox3.Gtk.Box+BoxChild
			this.entrySetValue = new global::Gtk.Entry ();
			this.entrySetValue.CanFocus = true;
			this.entrySetValue.Name = "entrySetValue";
			// Default "0" is the value OnUserSet sends if the entry is left unedited.
			this.entrySetValue.Text = global::Mono.Unix.Catalog.GetString ("0");
			this.entrySetValue.IsEditable = true;
			this.entrySetValue.WidthChars = 5;
			this.entrySetValue.InvisibleChar = '●';
			this.hbox3.Add (this.entrySetValue);
			global::Gtk.Box.BoxChild w13 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.entrySetValue]));
			w13.Position = 4;
			w13.Expand = false;
			// Container child hbox3.Gtk.Box+BoxChild
			this.alignment2 = new global::Gtk.Alignment (0.5F, 0.5F, 1F, 1F);
			this.alignment2.Name = "alignment2";
			// Container child alignment2.Gtk.Container+ContainerChild
			this.chkUserSetHexa = new global::Gtk.CheckButton ();
			this.chkUserSetHexa.CanFocus = true;
			this.chkUserSetHexa.Name = "chkUserSetHexa";
			this.chkUserSetHexa.Label = global::Mono.Unix.Catalog.GetString ("Hexa");
			this.chkUserSetHexa.DrawIndicator = true;
			this.chkUserSetHexa.UseUnderline = true;
			this.alignment2.Add (this.chkUserSetHexa);
			this.hbox3.Add (this.alignment2);
			global::Gtk.Box.BoxChild w15 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.alignment2]));
			w15.Position = 5;
			this.vbox3.Add (this.hbox3);
			global::Gtk.Box.BoxChild w16 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.hbox3]));
			w16.Position = 1;
			w16.Expand = false;
			w16.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.hbox4 = new global::Gtk.HBox ();
			this.hbox4.Name = "hbox4";
			this.hbox4.Spacing = 6;
			// Container child hbox4.Gtk.Box+BoxChild
			this.buttonUserSetCmd = new global::Gtk.Button ();
			this.buttonUserSetCmd.CanFocus = true;
			this.buttonUserSetCmd.Name = "buttonUserSetCmd";
			this.buttonUserSetCmd.UseUnderline = true;
			this.buttonUserSetCmd.Label = global::Mono.Unix.Catalog.GetString ("User Set Cmd");
			this.hbox4.Add (this.buttonUserSetCmd);
			global::Gtk.Box.BoxChild w17 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.buttonUserSetCmd]));
			w17.Position = 0;
			w17.Expand = false;
			w17.Fill = false;
			// Container child hbox4.Gtk.Box+BoxChild
			this.labelSetCmdAddress = new global::Gtk.Label ();
			this.labelSetCmdAddress.Name = "labelSetCmdAddress";
			// OnUserSetCmdHexa relabels this and labelSetCmdValue together, since one check box
			// governs both entries.
			this.labelSetCmdAddress.LabelProp = global::Mono.Unix.Catalog.GetString ("Address:");
			this.hbox4.Add (this.labelSetCmdAddress);
			global::Gtk.Box.BoxChild w18 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.labelSetCmdAddress]));
			w18.Position = 1;
			w18.Expand = false;
			w18.Fill = false;
			// Container child hbox4.Gtk.Box+BoxChild
			this.entrySetCmdAddress = new global::Gtk.Entry ();
			this.entrySetCmdAddress.CanFocus = true;
			this.entrySetCmdAddress.Name = "entrySetCmdAddress";
			this.entrySetCmdAddress.Text = global::Mono.Unix.Catalog.GetString ("0");
			this.entrySetCmdAddress.IsEditable = true;
			this.entrySetCmdAddress.WidthChars = 5;
			this.entrySetCmdAddress.InvisibleChar = '●';
			this.hbox4.Add (this.entrySetCmdAddress);
			global::Gtk.Box.BoxChild w19 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.entrySetCmdAddress]));
			w19.Position = 2;
			w19.Expand = false;
			// Container child hbox4.Gtk.Box+BoxChild
			this.labelSetCmdValue = new global::Gtk.Label ();
			this.labelSetCmdValue.Name = "labelSetCmdValue";
			this.labelSetCmdValue.LabelProp = global::Mono.Unix.Catalog.GetString ("Value:");
			this.hbox4.Add (this.labelSetCmdValue);
			global::Gtk.Box.BoxChild w20 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.labelSetCmdValue]));
			w20.Position = 3;
			w20.Expand = false;
			w20.Fill = false;
			// Container child hbox4.Gtk.Box+BoxChild
			this.entrySetCmdValue = new global::Gtk.Entry ();
			this.entrySetCmdValue.CanFocus = true;
			this.entrySetCmdValue.Name = "entrySetCmdValue";
			this.entrySetCmdValue.Text = global::Mono.Unix.Catalog.GetString ("0");
			this.entrySetCmdValue.IsEditable = true;
			this.entrySetCmdValue.WidthChars = 5;
			this.entrySetCmdValue.InvisibleChar = '●';
			this.hbox4.Add (this.entrySetCmdValue);
			global::Gtk.Box.BoxChild w21 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.entrySetCmdValue]));
			w21.Position = 4;
			w21.Expand = false;
			// Container child hbox4.Gtk.Box+BoxChild
			this.alignment3 = new global::Gtk.Alignment (0.5F, 0.5F, 1F, 1F);
			this.alignment3.Name = "alignment3";
			// Container child alignment3.Gtk.Container+ContainerChild
			this.chkUserSetCmdHexa = new global::Gtk.CheckButton ();
			this.chkUserSetCmdHexa.CanFocus = true;
			this.chkUserSetCmdHexa.Name = "chkUserSetCmdHexa";
			this.chkUserSetCmdHexa.Label = global::Mono.Unix.Catalog.GetString ("Hexa");
			this.chkUserSetCmdHexa.DrawIndicator = true;
			this.chkUserSetCmdHexa.UseUnderline = true;
			this.alignment3.Add (this.chkUserSetCmdHexa);
			this.hbox4.Add (this.alignment3);
			global::Gtk.Box.BoxChild w23 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.alignment3]));
			w23.Position = 5;
			this.vbox3.Add (this.hbox4);
			global::Gtk.Box.BoxChild w24 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.hbox4]));
			w24.Position = 2;
			w24.Expand = false;
			w24.Fill = false;
			this.GtkAlignment.Add (this.vbox3);
			// vbox3 sits inside GtkAlignment, which sits inside frameLib; the frame's title comes
			// from GtkLabel3 below.
			this.frameLib.Add (this.GtkAlignment);
			this.GtkLabel3 = new global::Gtk.Label ();
			this.GtkLabel3.Name = "GtkLabel3";
			this.GtkLabel3.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Lib Tools</b>");
			// UseMarkup makes the <b> tags render as bold rather than appear as literal text.
			this.GtkLabel3.UseMarkup = true;
			this.frameLib.LabelWidget = this.GtkLabel3;
			this.vbox2.Add (this.frameLib);
			global::Gtk.Box.BoxChild w27 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.frameLib]));
			w27.Position = 0;
			// frameLib keeps its natural height, while frameApp below is packed with only a
			// Position and so receives the spare vertical space.
			w27.Expand = false;
			w27.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.frameApp = new global::Gtk.Frame ();
			this.frameApp.Name = "frameApp";
			// Container child frameApp.Gtk.Container+ContainerChild
			this.GtkAlignment1 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment1.Name = "GtkAlignment1";
			this.GtkAlignment1.LeftPadding = ((uint)(12));
			// Container child GtkAlignment1.Gtk.Container+ContainerChild
			this.vboxApp = new global::Gtk.VBox ();
			this.vboxApp.Name = "vboxApp";
			// Spacing 6 separates the rows that AddLine adds.
			this.vboxApp.Spacing = 6;
			this.vboxApp.BorderWidth = ((uint)(5));
			this.GtkAlignment1.Add (this.vboxApp);
			this.frameApp.Add (this.GtkAlignment1);
			this.GtkLabel4 = new global::Gtk.Label ();
			this.GtkLabel4.Name = "GtkLabel4";
			this.GtkLabel4.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Application</b>");
			this.GtkLabel4.UseMarkup = true;
			this.frameApp.LabelWidget = this.GtkLabel4;
			this.vbox2.Add (this.frameApp);
			global::Gtk.Box.BoxChild w30 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.frameApp]));
			w30.Position = 1;
			// A Bin holds a single child, so vbox2 is the one widget the tab contains directly.
			this.Add (this.vbox2);
			if ((this.Child != null)) {
				// ShowAll makes every widget built so far visible; widgets packed later through
				// AddLine or AddWidget are not covered by this call.
				this.Child.ShowAll ();
			}
			// Hides the tab itself while its children stay marked visible, so the whole tree
			// appears once the tab is shown.
			this.Hide ();
			// Handlers are connected only after every widget exists; each Clicked handler reads
			// the entries and Hexa box of its own row, and each Toggled handler only updates
			// labels.
			this.buttonUserGet.Clicked += new global::System.EventHandler (this.OnUserGet);
			this.chkUserGetHexa.Toggled += new global::System.EventHandler (this.OnUserGetHexa);
			this.buttonUserSet.Clicked += new global::System.EventHandler (this.OnUserSet);
			this.chkUserSetHexa.Toggled += new global::System.EventHandler (this.OnUserSetHexa);
			this.buttonUserSetCmd.Clicked += new global::System.EventHandler (this.OnUserSetCmd);
			this.chkUserSetCmdHexa.Toggled += new global::System.EventHandler (this.OnUserSetCmdHexa);
		}
	}
}
