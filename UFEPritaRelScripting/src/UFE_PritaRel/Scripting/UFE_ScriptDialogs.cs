using System;
using System.Windows;
using PritaRel.GuiTools;
using PritaRel.Tools;

namespace UFE_PritaRel.Scripting
{
    /// <summary>
    /// A class containing various "dialog windows" with additional functionality
    /// to pause the execution of the running script.
    /// </summary>
    internal class UFE_ScriptDialogs : UFE_IScriptDialogs
    {

        private readonly UFE_ScriptSynchronization m_scriptSync;

        internal UFE_ScriptDialogs(UFE_ScriptSynchronization x_scriptSync)
        {
            if (x_scriptSync == null)
            {
                throw new ArgumentNullException("x_scriptSync");
            }
            m_scriptSync = x_scriptSync;
        }

        /// <summary>
        /// Display a message to the user
        /// </summary>
        public void ShowDialog(String x_message)
        {
            GuiHelpers.RunOnGuiThread(new Action(() =>
                {
                    // The synchronization object is told a dialog is open for as long as the
                    // message box is shown, and closed again afterwards.
                    m_scriptSync.ShowingDialog(true);
                    // The hint is added only to the displayed text; the caller's string is
                    // unchanged.
                    x_message += "\n\n(Press Cancel to abort script)";
                    if (UserInput.ShowAlways(x_message, "Script message",
                        UserInputChoices.OkCancel) == UserInputResponse.Cancel)
                    {
                        m_scriptSync.AbortExecution();
                    }
                    m_scriptSync.ShowingDialog(false);
                }), false);
        }


        private delegate void ShowDialogCallback(String x_text);


        /// <summary>
        /// Ask the user a text input (can be for a string or a double) and return it
        /// </summary>
        public T ShowInputDialog<T>(String x_message)
        {
            // The loop runs on the GUI thread and the result comes back as object, then is cast to
            // the type the caller asked for.
            return (T)GuiHelpers.RunOnGuiThread<object>(
                new Func<object>(() =>
                {
                    object retVal = null;
                    while (retVal == null)
                    {
                        try
                        {
                            // RequestUserInput is retried until it returns a non-null value; any
                            // exception other than cancellation is treated as invalid input and
                            // the operator is asked again.
                            retVal = m_scriptSync.RequestUserInput(x_message, typeof(T));
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancelling the prompt aborts the script, and the loop exits with
                            // null, so the cast to T then fails for value types such as double.
                            m_scriptSync.AbortExecution();
                            break;
                        }
                        catch
                        {
                            /* wrong input, retry (do nothing) */
                        }
                    }
                    return retVal;
                }));
        }


        private delegate object InputCallback(String x_text, Type x_varType);
    }
}
