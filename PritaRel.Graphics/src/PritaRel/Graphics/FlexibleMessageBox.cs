/*
 * Shows a modal GTK dialog with a message and a chosen set of buttons, and sizes the window from
 * the text. Show builds a new dialog inside a delegate handed to the shared MainThreadHandle. It
 * fills the text view, estimates rows and width so it can resize and move long messages, and sets
 * colours and justification from TextProperties. It then shows only the buttons for the requested
 * choice and runs the dialog. The GTK response is mapped onto UserInputResponse, and the dialog is
 * destroyed on every path.
 */
using Gdk;
using System;
using Gtk;
using PritaRel.Tools;

namespace PritaRel.Graphics
{
    /// <summary>
    /// Generic message box similar to System.Windows.Forms.MessageBox, but with the added functionality to correctly autosize depending on the contents.
    /// </summary>
    public partial class FlexibleMessageBox : Gtk.Dialog
    {
        #region Fields and Properties

        /// <summary>
        /// Every Show call uses this to move dialog work onto the GUI thread. Show calls it
        /// directly, so it must be assigned before the first message box is shown.
        /// </summary>
        public static MainThread MainThreadHandle;

        private Gtk.ScrolledWindow scrolledwindow1;
        /// <summary>
        /// Holds the message. Show writes its buffer and may change its justification and base
        /// colour.
        /// </summary>
        private Gtk.TextView Text;
        private Gtk.Button buttonYes;
        private Gtk.Button buttonNo;
        private Gtk.Button buttonOk;
        private Gtk.Button buttonCancel;
        private Gtk.Button buttonAbort;
        #endregion

        /// <summary>
        /// Create a new instance of <see cref="FlexibleMessageBox"/>
        /// </summary>
        public FlexibleMessageBox(string x_title = "", Gtk.Window x_parent = null) : base(x_title ?? "", x_parent ?? GuiTools.GuiHelpers.ActiveWindow, DialogFlags.Modal)
        {
            // Show reads Text and the button fields straight after construction, so they have to
            // be ready once this call returns.
            Build();
        }

        /// <summary> Shows a message box with the specified text. </summary>
        /// <returns>User's response.</returns>
        public static UserInputResponse Show(string x_text, string x_title = "", UserInputChoices x_buttons = UserInputChoices.OkOnly, TextProperties x_textProp = TextProperties.Default)
        {
            // Stays Ok unless the dialog code below has set another response by the time
            // RunOnMainThread returns; Show returns this value.
            UserInputResponse l_response = UserInputResponse.Ok;
            MainThreadHandle.RunOnMainThread(() =>
            {
                // A fresh dialog is created for each call, parented to the active window. The
                // using block disposes it after the finally has destroyed it.
                using (FlexibleMessageBox frm = new FlexibleMessageBox(x_title, GuiTools.GuiHelpers.ActiveWindow))
                {
                    try
                    {
                        // Text without any newline gets one prepended, which puts a blank line
                        // above a one-line message; multi-line text is shown unchanged.
                        frm.Text.Buffer.Text = x_text.Split('\n').Length != 1 ? x_text : ("\n" + x_text);

                        //Calculate the window size
                        //number of letters in longest line
                        int l_nbRows = 0;
                        int l_maxLineLength = 0;
                        // l_nbRows counts display rows and l_maxLineLength the widest row in characters,
                        // with rows wrapped at 150 characters. Example: lines of 40 and 320
                        // characters give 1 + 3 = 4 rows and a width of 150.
                        foreach (string line in x_text.Split('\n'))
                        {
                            if (line.Length > 150)
                            {
                                // A long line counts as one row per started 150 characters, so 151
                                // characters give 2 rows.
                                l_nbRows += (int)Math.Ceiling((double)line.Length / 150);
                                l_maxLineLength = 150;
                            }
                            else
                            {
                                l_maxLineLength = Math.Max(line.Length, l_maxLineLength);
                                l_nbRows += 1;
                            }
                        }
                        //calculate the estimated number of lines (due to wordbreak) and increase the forms height accordingly.
                        if (l_nbRows > 4)
                        {
                            // Only messages of more than 4 rows are resized; shorter ones keep the
                            // dialog's built-in size.
                            int oldLocationX, oldLocationY;
                            // Allows about 6 pixels per character plus 20. Because of the
                            // 150-character cap, the width is at most 920.
                            int newWidth = l_maxLineLength * 6 + 20;
                            // Uses 20 pixels per row and fixes the height at 800 from 40 rows on.
                            // For example, 10 rows with a longest line of 80 characters give a 500
                            // by 200 window.
                            int newHeight = l_nbRows < 40 ? 20 * l_nbRows : 800;
                            frm.Resize(newWidth, newHeight);
                            frm.GetPosition(out oldLocationX, out oldLocationY);
                            //Display the form just a little bit above the parent, so the parent's text is not covered.
                            frm.Move(oldLocationX - newWidth / 4, oldLocationY - newHeight / 2);
                        }

                        // Light grey, always used for the dialog background and used for the text
                        // area unless WhiteBackgroung is requested.
                        Gdk.Color col = new Gdk.Color(230, 230, 230);
                        // Flags are tested by masking, so TextProperties values can be combined,
                        // such as LeftJustified together with WhiteBackgroung.
                        if ((x_textProp & TextProperties.WhiteBackgroung) == 0)
                        {
                            frm.Text.ModifyBase(StateType.Normal, col);
                        }

                        if ((x_textProp & TextProperties.LeftJustified) != 0)
                        {
                            // Without LeftJustified the text view keeps the justification it
                            // already has.
                            frm.Text.Justification = Justification.Left;
                        }

                        frm.ModifyBg(StateType.Normal, col);

                        // Each choice shows exactly its own buttons and hides the others. Keyboard
                        // focus goes to Cancel or No where one is shown (Cancel if both are),
                        // otherwise to Ok.
                        switch (x_buttons)
                        {
                            case UserInputChoices.OkOnly:
                                frm.buttonCancel.Visible = false;
                                frm.buttonAbort.Visible = false;
                                frm.buttonYes.Visible = false;
                                frm.buttonNo.Visible = false;
                                frm.buttonOk.Visible = true;
                                frm.buttonOk.GrabFocus();
                                break;
                            case UserInputChoices.YesNo:
                                frm.buttonCancel.Visible = false;
                                frm.buttonAbort.Visible = false;
                                frm.buttonYes.Visible = true;
                                frm.buttonNo.Visible = true;
                                frm.buttonOk.Visible = false;
                                frm.buttonNo.GrabFocus();
                                break;
                            case UserInputChoices.OkCancel:
                                frm.buttonCancel.Visible = true;
                                frm.buttonAbort.Visible = false;
                                frm.buttonYes.Visible = false;
                                frm.buttonNo.Visible = false;
                                frm.buttonOk.Visible = true;
                                frm.buttonCancel.GrabFocus();
                                break;
                            case UserInputChoices.YesNoCancel:
                                frm.buttonCancel.Visible = true;
                                frm.buttonAbort.Visible = false;
                                frm.buttonYes.Visible = true;
                                frm.buttonNo.Visible = true;
                                frm.buttonOk.Visible = false;
                                frm.buttonCancel.GrabFocus();
                                break;
                            case UserInputChoices.OkAbort:
                                frm.buttonCancel.Visible = false;
                                frm.buttonAbort.Visible = true;
                                frm.buttonYes.Visible = false;
                                frm.buttonNo.Visible = false;
                                frm.buttonOk.Visible = true;
                                frm.buttonOk.GrabFocus();
                                break;
                            case UserInputChoices.YesNoAbort:
                                frm.buttonCancel.Visible = false;
                                frm.buttonAbort.Visible = true;
                                frm.buttonYes.Visible = true;
                                frm.buttonNo.Visible = true;
                                frm.buttonOk.Visible = false;
                                frm.buttonNo.GrabFocus();
                                break;
                            case UserInputChoices.OkCancelAbort:
                                frm.buttonCancel.Visible = true;
                                frm.buttonAbort.Visible = true;
                                frm.buttonYes.Visible = false;
                                frm.buttonNo.Visible = false;
                                frm.buttonOk.Visible = true;
                                frm.buttonCancel.GrabFocus();
                                break;
                            case UserInputChoices.YesNoCancelAbort:
                                frm.buttonCancel.Visible = true;
                                frm.buttonAbort.Visible = true;
                                frm.buttonYes.Visible = true;
                                frm.buttonNo.Visible = true;
                                frm.buttonOk.Visible = false;
                                frm.buttonCancel.GrabFocus();
                                break;
                            default:
                                // Thrown before the dialog runs, so nothing is shown; the finally
                                // below still destroys the dialog.
                                throw new ArgumentException($"Unsupported value for FlexibleMessageBox argument {nameof(x_buttons)}: {x_buttons}");
                        }

                        //===========ShowDialog===========
                        ResponseType result = (ResponseType)frm.Run();
                        // Closing the window gives DeleteEvent, which is reported as Cancel, and
                        // Reject is reported as Abort. Each return only leaves the delegate, so
                        // the finally still runs.
                        switch (result)
                        {
                            case ResponseType.No:
                                l_response = UserInputResponse.No;
                                return;
                            case ResponseType.Yes:
                                l_response = UserInputResponse.Yes;
                                return;
                            case ResponseType.Cancel:
                            case ResponseType.DeleteEvent:
                                l_response = UserInputResponse.Cancel;
                                return;
                            case ResponseType.Ok:
                                l_response = UserInputResponse.Ok;
                                return;
                            case ResponseType.Reject:
                                l_response = UserInputResponse.Abort;
                                return;
                            default:
                                // Any other response type throws instead of setting a response.
                                throw new ArgumentException($"Unsupported value for FlexibleMessageBox returned value: {result}");
                        }
                    }
                    finally
                    {
                        // Runs on every path, including the exceptions above, so no dialog window
                        // is left behind.
                        frm.Destroy();
                    }
                }
            });
            return l_response;
        }

        //==================================================================================================
        //Definition of text-dependent properties

        /// <summary>
        /// Additional text properties
        /// </summary>
        [Flags]
        public enum TextProperties
        {
            /// <summary> Default property set.</summary>
            Default = 0,
            /// <summary>Left justification of text. </summary>
            LeftJustified = 1 << 0,
            /// <summary> White background of text. </summary>
            WhiteBackgroung = 1 << 1
        }
    }
}
