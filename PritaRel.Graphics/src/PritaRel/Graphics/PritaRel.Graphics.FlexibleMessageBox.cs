/*
 * Builds the general message box. A read-only text view fills the content area inside a scrolled
 * window with an inset shadow. Below it, an end-aligned action area holds five buttons: Abort,
 * Cancel, No, Yes and OK, from left to right. AddActionWidget gives each button its own response
 * code, so the caller learns the answer from the value returned when the dialog runs. No event
 * handlers are wired here.
 */
namespace PritaRel.Graphics
{
	public partial class FlexibleMessageBox
	{
		/// <summary>
		/// Read-only text view in a scrolled window, with the five answer buttons; Show picks which
		/// buttons are visible. Abort answers Reject. The title comes from the constructor.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget PritaRel.Graphics.FlexibleMessageBox
			this.Name = "PritaRel.Graphics.FlexibleMessageBox";
			this.WindowPosition = global::Gtk.WindowPosition.CenterOnParent;
			// Internal child PritaRel.Graphics.FlexibleMessageBox.VBox
			global::Gtk.VBox w1 = this.VBox;
			w1.Name = "dialog1_VBox";
			w1.BorderWidth = ((uint)(2));
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.scrolledwindow1 = new global::Gtk.ScrolledWindow ();
			this.scrolledwindow1.CanFocus = true;
			this.scrolledwindow1.Name = "scrolledwindow1";
			this.scrolledwindow1.ShadowType = global::Gtk.ShadowType.In;
			// Container child scrolledwindow1.Gtk.Container+ContainerChild
			this.Text = new global::Gtk.TextView ();
			this.Text.CanFocus = true;
			this.Text.Name = "Text";
			// Not editable and with no caret, the view only displays its message. CanFocus stays
			// true, so it can still take keyboard focus.
			this.Text.Editable = false;
			this.Text.CursorVisible = false;
			// Word wrapping breaks long lines at word boundaries inside the view's width instead
			// of making the lines longer.
			this.Text.WrapMode = global::Gtk.WrapMode.Word;
			// Each wrapped line is centred on its own.
			this.Text.Justification = global::Gtk.Justification.Center;
			this.scrolledwindow1.Add (this.Text);
			w1.Add (this.scrolledwindow1);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(w1 [this.scrolledwindow1]));
			// Only Position is set, so the scrolled window keeps the box's default packing and
			// follows the dialog's size.
			w2.Position = 0;
			// Internal child PritaRel.Graphics.FlexibleMessageBox.ActionArea
			global::Gtk.HButtonBox w3 = this.ActionArea;
			w3.Name = "dialog1_ActionArea";
			w3.Spacing = 10;
			w3.BorderWidth = ((uint)(5));
			w3.LayoutStyle = global::Gtk.ButtonBoxStyle.End;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonAbort = new global::Gtk.Button ();
			this.buttonAbort.CanDefault = true;
			this.buttonAbort.CanFocus = true;
			this.buttonAbort.Name = "buttonAbort";
			this.buttonAbort.UseUnderline = true;
			// Abort has no stock item, so UseStock is not set and its label is a translatable
			// string. The other four buttons use stock labels.
			this.buttonAbort.Label = global::Mono.Unix.Catalog.GetString ("Abort");
			this.AddActionWidget (this.buttonAbort, global::Gtk.ResponseType.Reject);
			global::Gtk.ButtonBox.ButtonBoxChild w4 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w3 [this.buttonAbort]));
			// Abort gets no Position and stays first. Cancel, No, Yes and OK take positions 1 to
			// 4, which gives the left-to-right order.
			w4.Expand = false;
			w4.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new global::Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			this.AddActionWidget (this.buttonCancel, global::Gtk.ResponseType.Cancel);
			global::Gtk.ButtonBox.ButtonBoxChild w5 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w3 [this.buttonCancel]));
			w5.Position = 1;
			w5.Expand = false;
			w5.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonNo = new global::Gtk.Button ();
			this.buttonNo.CanDefault = true;
			this.buttonNo.CanFocus = true;
			this.buttonNo.Name = "buttonNo";
			this.buttonNo.UseStock = true;
			this.buttonNo.UseUnderline = true;
			this.buttonNo.Label = "gtk-no";
			this.AddActionWidget (this.buttonNo, global::Gtk.ResponseType.No);
			global::Gtk.ButtonBox.ButtonBoxChild w6 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w3 [this.buttonNo]));
			w6.Position = 2;
			w6.Expand = false;
			w6.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonYes = new global::Gtk.Button ();
			this.buttonYes.CanDefault = true;
			this.buttonYes.CanFocus = true;
			this.buttonYes.Name = "buttonYes";
			this.buttonYes.UseStock = true;
			this.buttonYes.UseUnderline = true;
			this.buttonYes.Label = "gtk-yes";
			this.AddActionWidget (this.buttonYes, global::Gtk.ResponseType.Yes);
			global::Gtk.ButtonBox.ButtonBoxChild w7 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w3 [this.buttonYes]));
			w7.Position = 3;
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
			global::Gtk.ButtonBox.ButtonBoxChild w8 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w3 [this.buttonOk]));
			w8.Position = 4;
			w8.Expand = false;
			w8.Fill = false;
			// ShowAll makes all five buttons visible. Any button that is hidden later has to be
			// hidden after Build has run, or this call would show it again.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Default size 400 by 150 pixels is only the starting size. The scrolled window
			// handles text longer than this size.
			this.DefaultWidth = 400;
			this.DefaultHeight = 150;
		}
	}
}
