/*
 * Shows a modal prompt over the active window and converts the typed text into a value of a
 * requested type. RequestUserInput creates the dialog, runs it, and reads the converted entry text
 * through GetInput only on an Ok response. Any other response becomes an
 * OperationCanceledException. The dialog is destroyed on every path, and pressing Enter in the
 * entry answers Ok.
 */
using System;
using Gtk;
using PritaRel.GuiTools;
using PritaRel.Tools;

namespace PritaRel.Graphics
{
    public partial class ScriptInputDialog : Dialog
    {

        #region Private member variables

        /// <summary>
        /// Target type passed to UserInput.CastInput, fixed for the dialog's lifetime.
        /// </summary>
        private Type m_varType;

        #endregion

        #region Widgets

        private VBox vbox3;
        private Label labelMessage;
        private Entry textBox;
        private Button buttonOk;
        private Button buttonCancel;

        #endregion

        #region Constructor & Dispose

        public ScriptInputDialog(string x_message, Type x_varType)
        {
            this.TransientFor = GuiHelpers.ActiveWindow;
            this.WindowPosition = WindowPosition.CenterOnParent;
            this.Modal = true;
            this.Build();
            m_varType = x_varType;
            // A null message shows as an empty label.
            labelMessage.Text = x_message ?? String.Empty;
        }

        #endregion

        #region Methods

        public object GetInput()
        {
            return UserInput.CastInput(textBox.Text, m_varType);

        }

        public static object RequestUserInput(string x_message, Type x_varType)
        {
            object result = null;

            using (var dialog = new ScriptInputDialog(x_message, x_varType))
            {
                try
                {
                    // Closing or cancelling reaches the caller as an exception, not as a returned
                    // value.
                    if(dialog.Run()!=(int)Gtk.ResponseType.Ok)
                        throw new OperationCanceledException("Operation aborted by user");

                    result = dialog.GetInput();
                }
                finally
                {
                    // Sits in finally so the window goes away even when the conversion in GetInput
                    // throws.
                    dialog.Destroy();
                }
            }

            return result;
        }

        #endregion

        #region Callbacks

        protected void OnTextBoxActivated (object sender, EventArgs e)
        {
            this.Respond(Gtk.ResponseType.Ok);
        }

        #endregion
    }
}
