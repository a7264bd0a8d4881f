/*
 * Builds the channel selection dialog in one pass. A vertical box holds, from top to bottom, a
 * prompt label, a channel entry that starts with "0" and a multi-channel check box, and it sits in
 * the dialog's content area above an end-aligned action area with Cancel and OK. AddActionWidget
 * ties the two buttons to the Cancel and Ok response codes, so running the dialog returns one of
 * them. The entry's handlers from the partial class are attached only at the very end, after every
 * widget exists, so Build must run before any of these fields is used.
 */
namespace PritaRel.Graphics
{
	public partial class ChannelSelectDialog
	{
		/// <summary>
		/// Channel entry, multi-channel check box, Cancel and OK. The title comes from the
		/// constructor.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget PritaRel.Graphics.ChannelSelectDialog
			this.Name = "PritaRel.Graphics.ChannelSelectDialog";
			this.WindowPosition = global::Gtk.WindowPosition.CenterOnParent;
			// Internal child PritaRel.Graphics.ChannelSelectDialog.VBox
			global::Gtk.VBox w1 = this.VBox;
			w1.Name = "dialog1_VBox";
			w1.BorderWidth = ((uint)(2));
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.vbox2 = new global::Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			this.vbox2.BorderWidth = ((uint)(5));
			// Container child vbox2.Gtk.Box+BoxChild
			this.label1 = new global::Gtk.Label ();
			this.label1.Name = "label1";
			this.label1.Xalign = 0F;
			this.label1.LabelProp = global::Mono.Unix.Catalog.GetString ("Channel(s), up to 4 separated by spaces:");
			this.vbox2.Add (this.label1);
			// Expand and Fill are false, so the label keeps its natural height. Positions 0, 1 and
			// 2 give the order label, entry, check box from top to bottom.
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.label1]));
			w2.Position = 0;
			w2.Expand = false;
			w2.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.entryChannel = new global::Gtk.Entry ();
			this.entryChannel.CanFocus = true;
			this.entryChannel.Name = "entryChannel";
			// The entry opens with channel "0". The text goes through Catalog.GetString like the
			// other visible strings.
			this.entryChannel.Text = global::Mono.Unix.Catalog.GetString ("0");
			this.entryChannel.IsEditable = true;
			// InvisibleChar only shows if the entry's Visibility is turned off, and it is not
			// turned off here.
			this.entryChannel.InvisibleChar = '●';
			this.vbox2.Add (this.entryChannel);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.entryChannel]));
			w3.Position = 1;
			w3.Expand = false;
			w3.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.checkbuttonMultiChannel = new global::Gtk.CheckButton ();
			this.checkbuttonMultiChannel.CanFocus = true;
			this.checkbuttonMultiChannel.Name = "checkbuttonMultiChannel";
			this.checkbuttonMultiChannel.Label = global::Mono.Unix.Catalog.GetString ("Multi channel");
			this.checkbuttonMultiChannel.DrawIndicator = true;
			this.checkbuttonMultiChannel.UseUnderline = true;
			this.vbox2.Add (this.checkbuttonMultiChannel);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.checkbuttonMultiChannel]));
			w4.Position = 2;
			w4.Expand = false;
			w4.Fill = false;
			w1.Add (this.vbox2);
			// Only Position is set, so vbox2 keeps the box's default packing inside the content
			// area.
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(w1 [this.vbox2]));
			w5.Position = 0;
			// Internal child PritaRel.Graphics.ChannelSelectDialog.ActionArea
			global::Gtk.HButtonBox w6 = this.ActionArea;
			w6.Name = "dialog1_ActionArea";
			w6.Spacing = 10;
			w6.BorderWidth = ((uint)(5));
			w6.LayoutStyle = global::Gtk.ButtonBoxStyle.End;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new global::Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// The button is added to the action area, and a click ends the dialog with
			// ResponseType.Cancel.
			this.AddActionWidget (this.buttonCancel, global::Gtk.ResponseType.Cancel);
			// Cancel gets no Position and stays first. OK gets 1, so with the End layout both sit
			// at the right with OK last.
			global::Gtk.ButtonBox.ButtonBoxChild w7 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w6 [this.buttonCancel]));
			w7.Expand = false;
			w7.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonOk = new global::Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			this.AddActionWidget (this.buttonOk, global::Gtk.ResponseType.Ok);
			global::Gtk.ButtonBox.ButtonBoxChild w8 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w6 [this.buttonOk]));
			w8.Position = 1;
			w8.Expand = false;
			w8.Fill = false;
			// ShowAll shows every widget built above. The dialog window itself is not shown here.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Default size 320 by 140 pixels is only the starting size.
			this.DefaultWidth = 320;
			this.DefaultHeight = 140;
			// Attached after the entry's text is set at creation, so OnChannelTextInserted does
			// not receive that initial "0".
			this.entryChannel.TextInserted += new global::Gtk.TextInsertedHandler (this.OnChannelTextInserted);
			this.entryChannel.Activated += new global::System.EventHandler (this.OnChannelActivated);
		}
	}
}
