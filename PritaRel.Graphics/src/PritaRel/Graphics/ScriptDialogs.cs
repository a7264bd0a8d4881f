/*
 * Adapts the generic script dialogs to this GUI. Script messages go through UserInput with fixed
 * button sets, and an abort hint is appended to dialog texts.
 */
using System;
using PritaRel.Scripting;
using PritaRel.Tools;

namespace PritaRel.Graphics
{
    internal class ScriptDialogs : ScriptRunner.GenericScriptDialogs
    {
        #region Constructor
        public ScriptDialogs(Action<bool> x_showingDialog, Action x_abortExecution, Func<string, Type, object> x_requestUserInput, MainThread x_mainThread, UserInput x_userInput) : base
        (x_showingDialog,
            x_abortExecution,
            x_requestUserInput,
            x_msg => x_userInput.ShowAlways(x_msg, "Script Message", UserInputChoices.OkAbort) == UserInputResponse.Ok,
            x_msg => x_userInput.ShowAlways(x_msg, "Script Message", UserInputChoices.OkCancelAbort),
            x_mainThread
        )
        { }
        #endregion

        #region Base class methods override
        /// <summary>
        /// These methods hide the base methods rather than override them, so the hint is added only
        /// when they are called through a ScriptDialogs reference.
        /// </summary>
        public new void ShowOkCancelDialog(string x_message)
        {
            x_message += "\n\n(Press 'Request Abort' to abort script)";
            base.ShowOkCancelDialog(x_message);
        }

        public new void ShowDialog(string x_message)
        {
            x_message += "\n\n(Press 'Request Abort' to abort script)";
            base.ShowDialog(x_message);
        }
        #endregion
    }
}
