/*
 * Declares the logging, timing, cancellation, screen and thread-marshalling calls that scripting
 * code relies on.
 */
using System;

namespace UFE_PritaRel.Scripting
{
    /// <summary>
    /// Script-side timing, cancellation and thread-marshalling operations.
    /// </summary>
    public interface UFE_IGenericSynchronization
    {
        string LogFileName { get; set; }

        void Sleep(int x_milliSeconds, bool x_verbose = false);
        void ClearScreen();
        void SleepUntil(Func<bool> x_predicate, bool x_verbose = false);
        void Pause(bool x_verbose = true);
        bool CheckPendingCancel();
        void ThreadCall(Action x_actionToInvoke, bool x_allowAsync = false);
        void GuiCall(Action x_functionToInvoke);
        /// <summary>
        /// The generic form hands back the delegate's result, such as the acquisition start flag.
        /// </summary>
        TResult GuiCall<TResult>(Func<TResult> x_functionToInvoke);
    }
}
