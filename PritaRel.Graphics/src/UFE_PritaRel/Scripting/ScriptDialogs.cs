/*
 * Runs script-requested dialogs on the main thread through the shared script synchronization
 * object, which flags when a message is showing, collects typed user input, and stops the script
 * when the user cancels.
 */
using System;
using UFE_PritaRel.Scripting;
using PritaRel.Tools;

namespace UFE_PritaRel.Scripting
{
    internal class ScriptDialogs : UFE_IScriptDialogs
    {
        private readonly UFE_ScriptSynchronization m_scriptSync;


        private delegate object InputCallback(string x_text, Type x_varType);

        private delegate void ShowDialogCallback(string x_text);


        /// <summary>
        /// The synchronization object is required, so a null argument fails here rather than at the
        /// first dialog.
        /// </summary>
        internal ScriptDialogs(UFE_ScriptSynchronization x_scriptSync)
        {
            if (x_scriptSync == null)
            {
                throw new ArgumentNullException(nameof(x_scriptSync));
            }

            m_scriptSync = x_scriptSync;
        }


        public void ShowDialog(string x_message)
        {
            Utils.RunOnMainThread(delegate
            {
                // The dialog flag is cleared after the prompt whether or not the script was
                // aborted.
                m_scriptSync.ShowingDialog(true);

                x_message += "\n\n(Press Cancel to abort script)";

                if (UserInput.ShowAlways(x_message, "Script message", UserInputChoices.OkCancel) == UserInputResponse.Cancel)
                {
                    m_scriptSync.AbortExecution();
                }

                m_scriptSync.ShowingDialog(false);
            }, false);
        }


        public T ShowInputDialog<T>(string x_message)
        {
            return (T) (Utils.RunOnMainThread<object>(delegate
            {
                object varValue = null;

                while (varValue == null)
                {
                    try
                    {
                        // Prompts again until a non-null value comes back; any exception other
                        // than cancellation is swallowed and the question is repeated.
                        varValue = ((InputCallback) m_scriptSync.RequestUserInput)(x_message, typeof(T));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling aborts the script and ends the loop with the default value.
                        m_scriptSync.AbortExecution();
                        varValue = default(T);
                        // The break is needed because default(T) is null for reference types,
                        // which would otherwise keep the loop going.
                        break;
                    }
#pragma warning disable RECS0022
                    catch
#pragma warning restore RECS0022
                    {
                    }
                }

                return varValue;
            }));
        }
    }
}
