/*
 * Builds the script input dialog. A vertical box holds a wrapping message label above a
 * single-line entry, and the action area below holds Cancel and OK, which are tied to the Cancel
 * and Ok response codes. The title "Script input" is set here and goes through Catalog.GetString.
 * WindowPosition is not set, so the dialog keeps the default placement. The entry's Activated
 * event is wired last, to OnTextBoxActivated, once every widget exists.
 */
namespace PritaRel.Graphics
{
	public partial class ScriptInputDialog
	{
		/// <summary>
		/// Message label over a text box, with Cancel and OK.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget PritaRel.Graphics.ScriptInputDialog
			this.Name = "PritaRel.Graphics.ScriptInputDialog";
			this.Title = global::Mono.Unix.Catalog.GetString ("Script input");
			// Internal child PritaRel.Graphics.ScriptInputDialog.VBox
			global::Gtk.VBox w1 = this.VBox;
			w1.Name = "dialog1_VBox";
			w1.BorderWidth = ((uint)(2));
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.vbox3 = new global::Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			this.vbox3.BorderWidth = ((uint)(5));
			// Container child vbox3.Gtk.Box+BoxChild
			this.labelMessage = new global::Gtk.Label ();
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Xalign = 0F;
			this.labelMessage.LabelProp = global::Mono.Unix.Catalog.GetString ("Message");
			// Wrap lets a long message break across lines instead of widening the dialog past its
			// 360-pixel default width.
			this.labelMessage.Wrap = true;
			this.vbox3.Add (this.labelMessage);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.labelMessage]));
			w2.Position = 0;
			w2.Expand = false;
			// Expand and Fill are false, so the label and the entry keep their natural heights.
			// Positions 0 and 1 put the label above the entry.
			w2.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.textBox = new global::Gtk.Entry ();
			this.textBox.CanFocus = true;
			this.textBox.Name = "textBox";
			// The entry starts empty, because no Text is set.
			this.textBox.IsEditable = true;
			this.textBox.InvisibleChar = '●';
			this.vbox3.Add (this.textBox);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.textBox]));
			w3.Position = 1;
			w3.Expand = false;
			w3.Fill = false;
			w1.Add (this.vbox3);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(w1 [this.vbox3]));
			w4.Position = 0;
			// Internal child PritaRel.Graphics.ScriptInputDialog.ActionArea
			global::Gtk.HButtonBox w5 = this.ActionArea;
			w5.Name = "dialog1_ActionArea";
			w5.Spacing = 10;
			w5.BorderWidth = ((uint)(5));
			w5.LayoutStyle = global::Gtk.ButtonBoxStyle.End;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new global::Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			this.AddActionWidget (this.buttonCancel, global::Gtk.ResponseType.Cancel);
			// Cancel gets no Position and stays first. OK gets 1 and sits at the right end.
			global::Gtk.ButtonBox.ButtonBoxChild w6 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w5 [this.buttonCancel]));
			w6.Expand = false;
			w6.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonOk = new global::Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			this.AddActionWidget (this.buttonOk, global::Gtk.ResponseType.Ok);
			global::Gtk.ButtonBox.ButtonBoxChild w7 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w5 [this.buttonOk]));
			w7.Position = 1;
			w7.Expand = false;
			w7.Fill = false;
			// ShowAll shows the box, the label, the entry and both buttons, but not the window
			// itself.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.DefaultWidth = 360;
			this.DefaultHeight = 120;
			// Activated fires when Enter is pressed in the entry.
			this.textBox.Activated += new global::System.EventHandler (this.OnTextBoxActivated);
		}
	}
}
