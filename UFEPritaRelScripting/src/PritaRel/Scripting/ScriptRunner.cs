/*
 * Runs script files on a BackgroundWorker and wires together the objects a script uses. The
 * constructor builds the script synchronization from the board link's main thread and user input,
 * then a board scripting object for a USB or Ethernet link, then points the application scripting
 * object at both. Run passes file, dialogs and arguments to the worker, which hands them to
 * UFE_ScriptSynchronization.RunScript with this runner as launcher. Completion, whether normal,
 * cancelled or forced by Kill, reaches listeners through DoRunWorkerCompleted. The nested
 * GenericScriptDialogs shows a script's dialogs on the main thread through callbacks supplied by a
 * subclass.
 */
using System;
using System.ComponentModel;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;

namespace PritaRel.Scripting
{
    public class ScriptRunner : UFE_IScriptLauncher
    {
        public UFE_ScriptSynchronization ScriptSync { get; }
        public BoardScripting BoardLinkScripting { get; }
        public UFE_BaseSynchronization AppScriptingObject { get; }

        /// <summary>
        /// False when no run is in progress, or after Kill has dropped the worker.
        /// </summary>
        public bool IsBusy => m_worker?.IsBusy ?? false;

        /// <summary>
        /// Raised from the worker's RunWorkerCompleted and directly by Kill; the event args carry
        /// the error and the cancellation state.
        /// </summary>
        public event Action<RunWorkerCompletedEventArgs> DoRunWorkerCompleted;


        /// <summary>
        /// Bundles what Run passes through RunWorkerAsync, which accepts a single argument object.
        /// </summary>
        struct WorkerArguments
        {
            public string m_filename;
            public UFE_IScriptDialogs m_dialog;
            public string[] m_args;

            public WorkerArguments(string x_filename, UFE_IScriptDialogs x_dialog, string[] x_args)
            {
                m_dialog = x_dialog;
                m_filename = x_filename;
                m_args = x_args;
            }
        };

        /// <summary>
        /// Queried at the start of each run to decide whether RunScript gets full exception
        /// messages; a null function counts as false.
        /// </summary>
        Func<bool> m_getFullExceptionMessage;
        BackgroundWorker m_worker;


        /// <summary>
        /// BackgroundWorker throws InvalidOperationException if a run is already in progress, so
        /// check IsBusy first.
        /// </summary>
        public void Run(string x_filename, UFE_IScriptDialogs x_dialog, string[] x_args = null)
        {
            m_worker.RunWorkerAsync(new WorkerArguments(x_filename, x_dialog, x_args));
        }

        /// <summary>
        /// Only sets CancellationPending on the worker; the run ends when the code running in
        /// DoWork notices it.
        /// </summary>
        public void Cancel()
        {
            m_worker.CancelAsync();
        }

        /// <summary>
        /// Drops the worker reference and immediately reports completion with an error and the
        /// cancelled flag set.
        /// </summary>
        public void Kill()
        {
            m_worker = null;
            var e = new RunWorkerCompletedEventArgs(null, new Exception("Background worker of Script Runner has been killed"), true);
            DoRunWorkerCompleted?.Invoke(e);
        }


        /// <summary>
        /// x_link must be non-null. A non-null x_runFromSocketMsg switches runs into socket mode,
        /// in which the x_args given to Run are forwarded to the script.
        /// </summary>
        public ScriptRunner(BoardLink x_link, IConfigLoader x_configLoader, Func<bool> x_getFullExceptionMessage = null,
            UFE_BaseSynchronization x_appScriptingObject = null, UFE_ScriptSynchronization.RunFromSocketMessages x_runFromSocketMsg = null,
            MessageSeverity x_logMessageSeverityLevel = 0, Action x_clearScreen = null)
        {
            if (null == x_link) throw new ArgumentException("x_link");

            m_getFullExceptionMessage = x_getFullExceptionMessage;

            m_worker = new BackgroundWorker();
            m_worker.WorkerSupportsCancellation = true;
            m_worker.DoWork += (sender, e) =>
            {
                // Evaluated on the worker thread for each run, so a changed setting takes effect
                // on the next run.
                var exceptionMsgActivate = m_getFullExceptionMessage?.Invoke() ?? false;
                bool runFromSocket = x_runFromSocketMsg != null;
                var argument = (WorkerArguments)e.Argument;
                // Arguments reach the script only in socket mode; otherwise RunScript gets null.
                string[] args = runFromSocket ? argument.m_args : null;
                UFE_ScriptSynchronization.RunScript(argument.m_filename, this, argument.m_dialog, sender as BackgroundWorker,
                                                    exceptionMsgActivate, runFromSocket, args, x_logMessageSeverityLevel);
            };
            m_worker.RunWorkerCompleted += (_, e) =>
            {
                DoRunWorkerCompleted?.Invoke(e);
            };

            // ScriptSync is created first because its Sync object is handed to the board scripting
            // object and to the application scripting object below.
            ScriptSync = new UFE_ScriptSynchronization(m_worker, x_runFromSocketMsg, x_link.MainThread, x_link.UserInput, x_clearScreen);
            // Any link that is not a USBBoardLink is cast to EthBoardLink, so any other link type
            // throws InvalidCastException here.
            if(x_link is USBBoardLink)
            {
                BoardLinkScripting = new USBBoardScripting((USBBoardLink)x_link, x_configLoader, ScriptSync.Sync);
            }
            else
            {
                BoardLinkScripting = new EthBoardScripting((EthBoardLink)x_link, x_configLoader, ScriptSync.Sync);
            }
            
            AppScriptingObject = x_appScriptingObject;
            AppScriptingObject.Sync = ScriptSync.Sync;
            AppScriptingObject.BoardLib = BoardLinkScripting;
        }


        /// <summary>
        /// Base for front-end dialogs; each public method runs its callback on the main thread.
        /// ShowDialog and ShowOkCancelDialog wrap the callback in m_showingDialog(true) and
        /// m_showingDialog(false).
        /// </summary>
        public class GenericScriptDialogs : UFE_IScriptDialogs
        {
            MainThread m_mainThread;
            protected UserInput m_userInput;

            Action<bool> m_showingDialog;
            /// <summary>
            /// Invoked when the user chooses Abort or cancels an input request.
            /// </summary>
            Action m_abortExecution;
            Func<string, Type, object> m_requestUserInput;
            Func<string, bool> m_showDialogOKAbort;
            Func<string, UserInputResponse> m_showDialogOKCancelAbort;


            protected GenericScriptDialogs(
                Action<bool> x_showingDialog, Action x_abortExecution,
                Func<string, Type, object> x_requestUserInput,
                Func<string, bool> x_showDialogOKAbort,
                Func<string, UserInputResponse> x_showDialogOKCancelAbort,
                MainThread x_mainThread)
            {
                if (x_showingDialog == null) throw new NullReferenceException("The Action 'x_showingDialog' in ScriptRunner.GenericScriptDialogs is null");
                if (x_abortExecution == null) throw new NullReferenceException("The Action 'x_abortExecution' in ScriptRunner.GenericScriptDialogs is null");
                if (x_requestUserInput == null) throw new NullReferenceException("The Function 'x_requestUserInput' in ScriptRunner.GenericScriptDialogs is null");
                if (x_showDialogOKAbort == null) throw new NullReferenceException("The Function 'x_showDialogOKAbort' in ScriptRunner.GenericScriptDialogs is null");
                if (x_showDialogOKCancelAbort == null) throw new NullReferenceException("The Function 'x_showDialogOKCancelAbort' in ScriptRunner.GenericScriptDialogs is null");
                if (x_mainThread == null) throw new NullReferenceException("The MainThread 'x_mainThread' in ScriptRunner.GenericScriptDialogs is null");

                m_mainThread = x_mainThread;

                m_showingDialog = x_showingDialog;
                m_abortExecution = x_abortExecution;
                m_requestUserInput = x_requestUserInput;
                m_showDialogOKAbort = x_showDialogOKAbort;
                m_showDialogOKCancelAbort = x_showDialogOKCancelAbort;
            }

            public void ShowDialog(string x_message)
            {
                m_mainThread.RunOnMainThread(() =>
                    {
                        m_showingDialog(true);
                        // A false result from the OK/Abort callback is treated as Abort.
                        if (!m_showDialogOKAbort(x_message))
                        {
                            m_abortExecution();
                        }
                        m_showingDialog(false);
                    }, false);
            }

            public bool ShowOkCancelDialog(string x_message)
            {
                // Starting at Abort means the method returns false unless the callback produced
                // OK. Cancel also returns false but, unlike Abort, does not abort the script.
                UserInputResponse l_result = UserInputResponse.Abort;

                m_mainThread.RunOnMainThread(() =>
                {
                    m_showingDialog(true);
                    l_result = m_showDialogOKCancelAbort(x_message);
                    if (l_result == UserInputResponse.Abort)
                    {
                        m_abortExecution();
                    }
                    m_showingDialog(false);
                }, false);

                return l_result == UserInputResponse.OK;
            }

            public T ShowInputDialog<T>(string x_message)
            {
                // The returned object is cast directly to T, so m_requestUserInput must return an
                // instance of T, not merely a value convertible to it.
                return (T)m_mainThread.RunOnMainThread(() =>
                    {
                        object l_result = null;
                        // Asks again until a non-null value is given. Conversion errors are
                        // swallowed, and only cancellation aborts the script and leaves the
                        // default value.
                        while (null == l_result)
                        {
                            try
                            {
                                l_result = m_requestUserInput(x_message, typeof(T));
                            }
                            catch (OperationCanceledException)
                            {
                                m_abortExecution();
                                l_result = default(T);
                                break;
                            }
                            catch
                            {
                            }
                        }
                        return l_result;
                    });
            }
        }
    }
}
