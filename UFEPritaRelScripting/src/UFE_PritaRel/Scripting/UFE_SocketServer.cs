/*
 * Runs a single-client TCP server that reads CR-terminated text lines and either hands each to an
 * interpreter or, while a script runs, treats it as an ESC-letter control code or as an answer to
 * a script prompt. Start binds the listener, launches a background worker that drains the client
 * queue, and then loops accepting one client at a time, blocking on m_semStop until a disconnect,
 * an accept failure or Stop wakes it. Interpreter results, script messages and Console output all
 * go into m_stringsToClient, because Console is redirected to a UFE_ConsoleWriter built on this
 * server. The worker sends each queued string to the client and copies it to the GUI queue, and
 * each completed send posts the next receive. Script dialogs block the script thread on
 * m_semUserInputAck until readCallback stores the client's answer and sets the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using System.ComponentModel;
using PritaRel.Scripting;
using PritaRel.Config;
using PritaRel.Board;
using PritaRel.Tools;

namespace UFE_PritaRel.Scripting
{
    /// <summary>
    /// 
    /// SocketServer class is a TCPIP server used to execute scripts and interpreted commands from a remote client
    /// 
    /// </summary>
    public class UFE_SocketServer : UFE_GenericReflection, UFE_IConsoleWindow
    {
        /// <summary>
        /// These socket fields are static, so they are shared by every instance. Stop closes both
        /// sockets.
        /// </summary>
        private static Socket m_listener;
        private static Socket m_connectedSocket;
        /// <summary>
        /// This is an int so Interlocked.Exchange can flip it atomically. acceptCallback resets it
        /// to 0 for each new client.
        /// </summary>
        private static int m_clientClosed;   // 1 once a callback has closed the connected client's socket

        // Buffer size
        private const int BufferSize = 1024;
        /// <summary>
        /// Sent as an error reply when an ordinary line arrives while a script runs and no prompt
        /// is waiting for input.
        /// </summary>
        private const string m_errorScript = "A script is running. First abort the script by sending 'ESC+A, Enter' before sending another request !";
        private const string m_abortScript = "(Send 'ESC+A, Enter' to abort script)";
        /// <summary>
        /// These prompt texts go to the ScriptRunner through RunFromSocketMessages and are also
        /// appended by the dialog methods below.
        /// </summary>
        private const string m_continueAbortScript = "(Send 'ESC+C, Enter' to continue or 'ESC+A, Enter' to abort script)\r\n[SCR_REQ]:";
        private const string m_continueEscapeAbortScript = "(Send 'ESC+C, Enter' to continue(OK), 'ESC+E, Enter' to escape(cancel) or 'ESC+A, Enter' to abort script)\r\n[SCR_REQ]:";

        /// <summary>
        /// Start's accept loop waits on this event. It is reset before each BeginAccept and set on
        /// client disconnect, on an accept failure or by Stop.
        /// </summary>
        static ManualResetEvent m_semStop = new ManualResetEvent(false);
        /// <summary>
        /// Cleared by Start before listening and set by Stop. The socket callbacks return early and
        /// the dequeue loop ends once it is true.
        /// </summary>
        private static bool m_stop;

        /// <summary>
        /// Reply framing: interpret sends the output between "[MSG]:[" and "]", then
        /// "[RET]:[value]". Failures add "[ERR]:[message]" and return False.
        /// </summary>
        public const string m_ansMessage = "[MSG]:";
        public const string m_ansReturn = "[RET]:";
        public const string m_ansError = "[ERR]:";
        public const string m_ansScript = "[SCR_MSG]:";
        public const string m_ansScriptReturn = "[SCR_RET]:";
        public const string m_scriptUserReqPrompt = "\r\n[SCR_REQ]:";

        private const string m_stringContinue = "ESC+C, Enter";
        private const string m_stringEscape = "ESC+E, Enter";
        private const string m_stringAbort = "ESC+A, Enter";

        /// <summary>
        /// A control code is a received line of exactly two characters, ESC followed by one of
        /// these letters. The letter is compared after Char.ToUpper, so lowercase works too.
        /// </summary>
        private const char m_escChar = (char)27;    // ESC
        private const char m_abortChar = 'A';       // ESC + 'A' 
        private const char m_continueChar = 'C';    // ESC + 'C'
        private const char m_escapeChar = 'E';      // ESC + 'E'

        /// <summary>
        /// These flags are set by the dialog methods on the script thread and read and cleared by
        /// readCallback. m_requestUserInput means a free-text answer is awaited; m_requestUserOK
        /// means an ESC+C or ESC+E answer is awaited.
        /// </summary>
        private bool m_requestUserInput;
        private bool m_requestUserOK;
        /// <summary>
        /// Reset before each prompt and set by readCallback once the answer, or null for an abort,
        /// is stored.
        /// </summary>
        private ManualResetEvent m_semUserInputAck;
        /// <summary>
        /// After the wait, null means the client aborted. Otherwise it holds the raw line for
        /// RequestUserInput, or "C" or "E" for the OK dialogs.
        /// </summary>
        private string m_requestUserInputData;
        /// <summary>
        /// The constructor assigns both actions as lambdas over its local ScriptRunner.
        /// readCallback invokes them for ESC codes received outside a prompt.
        /// </summary>
        private Action m_abortReceived;
        private Action m_continueReceived;

        /// <summary>
        /// Start creates this interpreter, limited to members marked with the socket visibility
        /// attributes, and Stop sets it to null.
        /// </summary>
        private static Interpreter m_interpreter;

        public BoardScripting BoardLinkScripting { get; }
        public UFE_BaseSynchronization AppScriptingObj { get; }
        public Synchronization Sync { get; }
        /// <summary>
        /// m_stringsToGui comes from the caller and may be null, so every use goes through ?.
        /// operators. m_stringsToClient is the single outbound queue for the client.
        /// </summary>
        private ConcurrentQueue<string> m_stringsToGui;
        private ConcurrentQueue<string> m_stringsToClient;
        
        /// <summary>
        /// Captured at construction so Stop can restore Console.Out after Start redirected it.
        /// </summary>
        private System.IO.TextWriter m_originalConsoleOut;
        private BackgroundWorker m_dequeueWorker;
        /// <summary>
        /// Socket.Connected reflects the last I/O operation, not the live link, so readCallback
        /// also polls through IsSocketConnected.
        /// </summary>
        public bool ClientConnected => (m_connectedSocket != null) && m_connectedSocket.Connected;

        //Structure storing asynchonous state object
        private class StateObject
        {
            /// <summary>
            /// Each receive fills at most 1024 bytes. A longer line is accumulated in m_sb over
            /// several receives that share this object.
            /// </summary>
            public byte[] m_buffer = new byte[BufferSize];
            public StringBuilder m_sb = new StringBuilder();
            public Socket m_socket;     // the client's socket this receive is on
        }

        /// <summary>
        /// Script user input dialogs synchronization class
        /// <para>Link between script and GUI for message/common dialogs exchnages</para>
        /// <para>For low level app usage where no forms are running in main thread(it still runs but in another thread created for socket server)</para>
        /// </summary>
        public class ScriptDialogs : ScriptRunner.GenericScriptDialogs
        {
            /// <summary>
            /// Script dialogs class constructor
            /// </summary>
            /// <param name="x_showingDialog">Known dialog showing action</param>
            /// <param name="x_abortExecution">Known dialog abort execution action</param>
            /// <param name="x_requestUserInput">Known dialog for user custom action</param>
            /// <param name="x_showDialogOKAbort">Known dialog for user OKAbort action</param>
            /// <param name="x_showDialogOKCancelAbort">Known dialog for user showDialogOKCancelAbort actions</param>
            /// <param name="x_mainThread">Main thread</param>
            public ScriptDialogs(Action<bool> x_showingDialog,Action x_abortExecution,
                                   Func<string,Type,object> x_requestUserInput, Func<string, bool> x_showDialogOKAbort, Func<string, UserInputResponse> x_showDialogOKCancelAbort,
                                   MainThread x_mainThread)
                : base(x_showingDialog, x_abortExecution, x_requestUserInput, x_showDialogOKAbort, x_showDialogOKCancelAbort, x_mainThread) {}
        }

        /// <summary>
        /// Script synchronization class used for scripts running in socket server
        /// </summary>
        public class Synchronization : UFE_GenericSynchronization, UFE_IGenericSynchronization
        {
            private const int m_minWorkerCancelScan = 100; // minimum time in ms to check worker pending cancel from sync function

            /// <summary>
            /// This may be null: CheckPendingCancel then reports no cancellation.
            /// </summary>
            private BackgroundWorker m_worker;
            private Action m_abortExecution;
            private UFE_IScriptDialogs m_dialog;
            public ScriptRunner ScriptRunner;

            /// <summary>
            /// Script synchronization class constructor
            /// </summary>
            /// <param name="x_abortExecution">Known action for asynchronous execution scripts aborting</param>
            /// <param name="x_runner">Script runner</param>
            /// <param name="x_dialog">Script dialogs interface link</param>
            /// <param name="x_worker">Backgroundworker for asynchronous execution</param>
            /// <param name="x_mainThread">If scripts is updating feedbacks from main thread, dispatching is needed</param>
            /// <param name="x_userInput">User input to notify that script is running</param>
            public Synchronization(Action x_abortExecution,ScriptRunner x_runner, UFE_IScriptDialogs x_dialog, BackgroundWorker x_worker, MainThread x_mainThread, UserInput x_userInput) : base(x_mainThread,x_userInput)
            {
                // Only the abort action, runner and dialogs are required; a null worker is
                // accepted.
                if (x_abortExecution == null)
                {
                    throw new NullReferenceException("AbortExecution Action is null while constructing Script on Socket Synchronization class");
                }
                if (x_runner == null)
                {
                    throw new NullReferenceException("Script Runner is null while constructing Script on Socket Synchronization class");
                }
                if (x_dialog  == null)
                {
                    throw new NullReferenceException("Script Dialogs is null while constructing Script on Socket Synchronization class");
                }
                m_abortExecution = x_abortExecution;
                m_worker = x_worker;
                init(CheckPendingCancel);
                ScriptRunner = x_runner;
                m_dialog = x_dialog;
            }
            
            #region Visible_functions


            public void ClearScreen()
            {
            }

            /// <summary>
            /// The delay is split into 100 ms slices with a cancel check before each one. For
            /// example, 250 ms sleeps 100 and 100, after which 50 is left and is not above 100, so
            /// there is a final check and a 50 ms sleep. A value of 100 or less skips the loop
            /// entirely.
            /// </summary>
            public void Sleep(int x_milliSeconds,bool x_verbose=false)
            {
                if (x_verbose)
                {
                    Console.WriteLine(String.Format("Sleeping for {0} ms", x_milliSeconds));
                }

                int l_delay = x_milliSeconds;
                int l_readTime = m_minWorkerCancelScan;
                while (l_delay > l_readTime)
                {
                    CheckPendingCancel();
                    Thread.Sleep(l_readTime);
                    l_delay -= l_readTime;
                }
                CheckPendingCancel();
                Thread.Sleep(l_delay);

                if (x_verbose)
                {
                    Console.WriteLine("Execution resumed");
                }
            }

            //run script from external file
            [VisibleFromInterpreter]
            [VisibleFromSocket]
            public void RunScript(string x_scriptFileName)
            {
                // The script runs with this class's dialogs, so its prompts go to the socket
                // client. A second run is refused while one is active.
                if (ScriptRunner.IsBusy)
                {
                    throw new InvalidOperationException("The ScriptRunner is busy and interpreter can not be relaunched");
                }
                ScriptRunner.Run(x_scriptFileName, m_dialog, null);
            }
            /// <summary>
            /// Run script file with arguments
            /// </summary>
            /// <param name="x_scriptFileName">Script file name to run <b>Synchronous run</b></param>
            /// <param name="x_args">Arguments(value types as string</param>
            [VisibleFromInterpreter]
            [VisibleFromSocket]
            public void RunScriptArgs(string x_scriptFileName, string[] x_args)
            {
                if (ScriptRunner.IsBusy)
                {
                    throw new InvalidOperationException("The ScriptRunner is busy and interpreter can not be relaunched");
                }
                ScriptRunner.Run(x_scriptFileName, m_dialog,x_args);

            }
            
            #endregion

            #region Internal_functions

            /// <summary>
            /// Pause and Sleep in a specific state until a predicate becomes true or false
            /// </summary>
            /// <param name="x_predicate">Predicate</param>
            /// <param name="x_verbose">If true verbose the pause</param>
            public void SleepUntil(Func<bool> x_predicate, bool x_verbose = false)
            {
                // The predicate is tested before any sleep, so an already-true predicate returns
                // at once. Otherwise it is re-tested every 100 ms, with a cancel check after each
                // sleep.
                if (x_predicate == null)
                {
                    throw new NullReferenceException("The predicate function 'x_predicate' in SocketServer.SleepUntil is null");
                }
                if (x_verbose)
                {
                    Console.WriteLine("Execution suspended");
                }
                while (!x_predicate())
                {
                    Thread.Sleep(100);
                    CheckPendingCancel();
                }
                if (x_verbose)
                {
                    Console.WriteLine("Execution resumed");
                }
            }

            public void Pause(bool x_verbose = false)
            {
            }


            /// <summary>
            /// Checks if a worker cancel has been requested and aborts execution if true
            /// </summary>
            public bool CheckPendingCancel()
            {
                // A null worker makes the nullable result default to false. When a cancel is
                // pending, the abort action runs before true is returned.
                bool l_doCancel = (m_worker?.CancellationPending).GetValueOrDefault(false);
                if(l_doCancel)
                {
                    m_abortExecution();
                } 
                return l_doCancel;
            }
            #endregion
        }

        /// <summary>
        /// Constructor for SocketServer
        /// </summary>
        /// <param name="x_worker">Background worker used for scripts asynchronous launch</param>
        /// <param name="x_stringToGui">String queueingb into GUI</param>
        /// <param name="x_link">Board link</param>
        /// <param name="x_configLoader">Configuration</param>
        /// <param name="x_appScriptingObject">User application scripting object(optional)</param>
        /// <param name="x_logMessageSeverityLevel">Board link log verbose level (default,no logging)</param>
        public UFE_SocketServer(BackgroundWorker x_worker, ConcurrentQueue<string> x_stringToGui, BoardLink x_link,IConfigLoader x_configLoader, UFE_BaseSynchronization x_appScriptingObject = null, MessageSeverity x_logMessageSeverityLevel = MessageSeverity.LowLevel)
        {
            // Only x_worker is checked. x_link must also be non-null, since its MainThread and
            // UserInput are read below.
            if (x_worker == null)
            {
                throw new NullReferenceException("The worker 'x_worker' in UFE_SocketServer is null");
            }
            AppScriptingObj = x_appScriptingObject;
            // The runner gets a predicate that always returns false and the socket prompt texts,
            // so its own messages tell the client which ESC codes to send.
            ScriptRunner l_scriptRunner = new ScriptRunner(x_link, x_configLoader, () => false, x_appScriptingObject, new UFE_ScriptSynchronization.RunFromSocketMessages(m_abortScript, m_continueAbortScript, m_continueEscapeAbortScript), x_logMessageSeverityLevel: x_logMessageSeverityLevel);

            // Showing and abort actions come from the runner's ScriptSync. The three user prompts
            // are routed to this class's methods, which converse over the socket.
            UFE_IScriptDialogs l_scriptDialogs = new ScriptDialogs(
                                                                l_scriptRunner.ScriptSync.ShowingDialog,
                                                                l_scriptRunner.ScriptSync.AbortExecution,
                                                                RequestUserInput,ShowDialogOKAbort,ShowDialogOKCancelAbort,
                                                                x_link.MainThread);

            // Sync gets this class's static AbortExecution as its abort action, which
            // CheckPendingCancel calls on a pending cancel.
            Sync = new Synchronization(AbortExecution,l_scriptRunner, l_scriptDialogs, x_worker, x_link.MainThread,x_link.UserInput);
            m_stringsToGui = x_stringToGui;
            m_originalConsoleOut = Console.Out;
            m_stringsToClient = new ConcurrentQueue<string>();

            // This handler closes the "[SCR_MSG]:[" bracket that interpret opens when a script is
            // launched. It reports Completed, or Killed when the run ended with an error.
            l_scriptRunner.DoRunWorkerCompleted += (x_e) =>
            {
                if (x_e.Error == null)
                {
                    m_stringsToClient.Enqueue("]\r\n[SCR_RET]:[Completed]\r\n");
                }
                else
                {
                    m_stringsToClient.Enqueue("]\r\n[SCR_RET]:[Killed]\r\n");
                }
            };
            m_requestUserInput = false;
            m_requestUserOK = false;
            m_semUserInputAck = new ManualResetEvent(false);
            // Resume only applies when a script is busy and its ScriptSync reports a suspended
            // state. A null ScriptSync counts as not suspended.
            m_continueReceived = () =>
            {
                if (l_scriptRunner.IsBusy && (l_scriptRunner.ScriptSync?.SuspendFlag).GetValueOrDefault(false))
                {
                    l_scriptRunner.ScriptSync.ResumeExecution();
                }
            };
            m_abortReceived = () =>
            {
                if (l_scriptRunner.IsBusy)
                {
                    l_scriptRunner.Cancel();
                }
            };
            // Any link that is not a USBBoardLink is cast to EthBoardLink.
            if (x_link is USBBoardLink)
                BoardLinkScripting = new USBBoardScripting((USBBoardLink)x_link, x_configLoader,Sync);
            else
                BoardLinkScripting = new EthBoardScripting((EthBoardLink)x_link, x_configLoader, Sync);
        }

        /// <summary>
        /// This runs on the script thread. The event is reset before the prompt is queued so that
        /// an earlier Set cannot release this wait. readCallback stores the next plain line, for
        /// example "12" for an int request, which CastInput then converts. A null answer, caused by
        /// ESC+A, throws OperationCanceledException into the script.
        /// </summary>
        private object RequestUserInput(string x_message, Type x_varType)
        {
            m_semUserInputAck.Reset();
            AppendText("\r\n"+ x_message + " "+ m_abortScript+ m_scriptUserReqPrompt);
            m_requestUserInput = true;
            m_requestUserInputData = null;
            m_semUserInputAck.WaitOne();
            if(m_requestUserInputData == null)
            {
                throw new OperationCanceledException("Operation canceled by user");
            }
            return UserInput.CastInput(m_requestUserInputData, x_varType);
        }
        /// <summary>
        /// Any non-null answer returns true; readCallback stores "C" for ESC+C and "E" for ESC+E.
        /// Plain text sent meanwhile gets the script-running error reply while this wait continues.
        /// </summary>
        private bool ShowDialogOKAbort(string x_message)
        {
            m_semUserInputAck.Reset();
            AppendText("\r\n" + x_message +"\r\n"+m_continueAbortScript);
            m_requestUserOK = true;
            m_requestUserInputData = null;
            m_semUserInputAck.WaitOne();
            if (m_requestUserInputData == null)
            {
                throw new OperationCanceledException("Operation canceled by user");
            }
            return true; // only true response(ok)
        }
        /// <summary>
        /// Returns ok for "C" and cancel for "E". Any other answer re-sends the prompt and waits
        /// again, and ESC+A makes the answer null, which throws.
        /// </summary>
        private UserInputResponse ShowDialogOKCancelAbort(string x_message)
        {
            do
            {
                m_semUserInputAck.Reset();
                AppendText("\r\n" + x_message + "\r\n" + m_continueEscapeAbortScript);
                m_requestUserOK = true;
                m_requestUserInputData = null;
                m_semUserInputAck.WaitOne();
                if (m_requestUserInputData == null)
                {
                    throw new OperationCanceledException("Operation canceled by user");
                }
                if (m_requestUserInputData.ToUpper() == $"{m_continueChar}")
                {
                    return UserInputResponse.ok;
                }

            }while(!(m_requestUserInputData.ToUpper() == $"{m_escapeChar}"));
            return UserInputResponse.cancel;
        }
        /// <summary>
        /// Stops the server
        /// </summary>
        public void Stop()
        {
            // Stop expects Start to have run, since m_dequeueWorker is created there. It stops
            // board transfers and the script before tearing down the sockets.
            if (BoardLinkScripting.IsTransferingData)
            {
                BoardLinkScripting.AbortAcquisition();
            }
            if(Sync.ScriptRunner.IsBusy)
            {
                Sync.ScriptRunner.Cancel();
            }
            if (m_dequeueWorker.IsBusy)
            {
                m_dequeueWorker.CancelAsync();
            }
            // m_stop is set before the sockets close, so the callbacks that the closes trigger
            // return at their first check.
            m_stop = true;
            m_connectedSocket?.Close();
            m_listener?.Close();
            // Wakes Start's accept loop, which then sees m_stop and exits after posting its final
            // GUI message.
            m_semStop?.Set();
            m_interpreter = null;
            BoardLinkScripting.UserInput.AutoRespond = AutoRespondType.no;
            Console.SetOut(m_originalConsoleOut);
        }
        /// <summary>
        /// Polls every 10 ms, draining the whole queue on each pass. Strings are sent as UTF-8 in
        /// queue order.
        /// </summary>
        private void DoDequeueWorker(DoWorkEventArgs x_e)
        {
            while(!x_e.Cancel && !m_stop)
            {
                while (m_stringsToClient.TryDequeue(out string l_str))
                {
                    byte[] l_dataSend = Encoding.UTF8.GetBytes(l_str);
                    // Begin sending the data to the remote device.  
                    if (!m_stop && ClientConnected)
                    {
                        try
                        {
                            // The socket is passed as the async state so sendCallback can finish
                            // the send and post the next receive on it.
                            m_connectedSocket.BeginSend(l_dataSend, 0, l_dataSend.Length, 0, new AsyncCallback(sendCallback), m_connectedSocket);
                        }
                        // The client has gone since the check (readCallback closed its socket): its text is dropped.
                        catch (Exception l_e) when (l_e is SocketException || l_e is ObjectDisposedException) { }
                    }
                    // The GUI copy is queued whether or not the client send was attempted.
                    m_stringsToGui?.Enqueue(l_str);
                }
                Thread.Sleep(10);
                Thread.Yield();
            }
        }

        /// <summary>
        /// Starts the TCPIP server
        /// </summary>
        /// <param name="x_ipEP">Server end point</param>
        public void Start(IPEndPoint x_ipEP)
        {
            // Start blocks its caller until Stop runs, because the accept loop below only exits on
            // m_stop.
            if (BoardLinkScripting == null)
            {
                throw new NullReferenceException("The BoardLinkScripting 'BoardLinkScripting' in SocketServer.Start is null");
            }
            Console.SetOut(new UFE_ConsoleWriter(this));

            // While serving, board prompts are answered automatically. Stop sets this back to no.
            BoardLinkScripting.UserInput.AutoRespond = AutoRespondType.yes;
            BoardLinkScripting.UserInput.FlushPendingException();
            m_interpreter = new Interpreter(BoardLinkScripting.MainThread,Sync, BoardLinkScripting, AppScriptingObj, typeof(VisibleFromSocketAttribute), typeof(VisibleFromSocketNoInvokeAttribute), true);

            //Creation de la socket
            m_listener = new Socket(x_ipEP.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // Bind throws a SocketException if the endpoint cannot be bound, for example when the
            // port is in use.
            m_listener.Bind(x_ipEP);
     
            m_stop = false;
            // The backlog of 1 matches serving a single client at a time.
            m_listener.Listen(1);
            // A fresh worker is created on each Start. Its loop ends when m_stop becomes true.
            m_dequeueWorker = null;
            m_dequeueWorker = new BackgroundWorker();
            m_dequeueWorker.WorkerSupportsCancellation = true;
            m_dequeueWorker.DoWork += (sender,e)=>
            {
                DoDequeueWorker(e);
            };
            m_dequeueWorker.RunWorkerAsync();
            // Each pass posts one BeginAccept and then waits. When a disconnect or accept failure
            // sets m_semStop, the loop posts a new accept for the next client.
            while (!m_stop)
            {
                m_stringsToGui?.Enqueue("-------------------------------------------------------\r\nWaiting for a new single client connection...\r\n-------------------------------------------------------\r\n");
                m_semStop.Reset();
                m_listener.BeginAccept(new AsyncCallback(acceptCallback), null);

                // Wait until woken by client disconnection or server stopped
                m_semStop.WaitOne();
            }
            m_stringsToGui?.Enqueue("-------------------------------------------------------\r\nServer is stopped from user request\r\n-------------------------------------------------------\r\n\r\n");
        }

        /// <summary>
        /// After Stop closes the listener, this callback still fires and returns here without
        /// calling EndAccept.
        /// </summary>
        private void acceptCallback(IAsyncResult x_ar)
        {
            if (m_stop)
            {
                return;
            }
            try
            {
                m_connectedSocket = m_listener.EndAccept(x_ar);
                // A new client starts with its close flag cleared, so its first failed receive can
                // close it.
                m_clientClosed = 0;
                m_stringsToGui?.Enqueue("-------------------------------------------------------\r\nConnected to remote client\r\n-------------------------------------------------------\r\n\r\n");

                StateObject l_state = new StateObject { m_socket = m_connectedSocket };
                // This first receive waits for the client's first command. Later receives are
                // posted by sendCallback after each reply.
                m_connectedSocket.BeginReceive(l_state.m_buffer, 0, BufferSize, 0, new AsyncCallback(readCallback), l_state);
            }
            catch (Exception e)
            {
                m_stringsToGui?.Enqueue("Client connection acceptance canceled from exception (" + e.Message + ")\r\n");
                m_stringsToGui?.Enqueue("Force client disconnection...\r\n");
                // On failure, the client socket is closed and the accept loop is woken to post a
                // new accept.
                m_connectedSocket?.Close();
                m_semStop.Set();
            }
        }

        /// <summary>
        /// Each receive that completes lands here. A line ends at its first CR, and is then
        /// dispatched either to the interpreter or, while a script is busy, to the prompt and
        /// ESC-code handling.
        /// </summary>
        private void readCallback(IAsyncResult x_ar)
        {
            if (m_stop)
            {
                return;
            }
            try
            {
                StateObject l_state = (StateObject)x_ar.AsyncState;
                Socket l_socket = l_state.m_socket;
                // check if socket is closed
                if (l_socket != null)
                {

                    // Runs before EndReceive: a socket that polls readable with nothing available
                    // has been closed by the client.
                    if (!IsSocketConnected(l_socket))
                    {
                        // Each send's callback starts a receive: all those pending when the client goes land
                        // here. The first closes its socket, once, and wakes the server for the next client.
                        if (l_socket == m_connectedSocket && Interlocked.Exchange(ref m_clientClosed, 1) == 0)
                        {
                            try
                            {
                                if (l_socket.Connected)
                                    l_socket.Shutdown(SocketShutdown.Both);
                            }
                            // A client that reset the connection (closed with text unread) can't be shut: it is only closed.
                            catch (SocketException) { }
                            l_socket.Close();

                            m_stringsToGui?.Enqueue("-------------------------------------------------------\r\nDisconnected from remote client\r\n-------------------------------------------------------\r\n\r\n");
                            // Wake up server to continue the accept loop below
                            m_semStop.Set();
                        }
                        return;
                    }

                    // EndReceive throws if the socket was closed meanwhile; the exception filter
                    // at the end catches it.
                    int l_read = l_socket.EndReceive(x_ar);

                    if (l_read > 0)
                    {
                        // There  might be more data, so store the data received so far.  
                        l_state.m_sb.Append(Encoding.UTF8.GetString(l_state.m_buffer, 0, l_read));

                        // Check for end-of-file tag. If it is not there, read more data.  
                        if (l_state.m_sb.ToString().IndexOf("\r") > -1)
                        {
                            // All the data has been read, Process command.
                            string l_str = l_state.m_sb.ToString();
                            // Everything from the first CR onward is dropped. For example,
                            // "Help\r\nX" becomes "Help", so any bytes after the CR in the same
                            // receive are lost.
                            l_str = l_str.Remove(l_str.IndexOf("\r")); // remove \r and what follows it (\n)
                            m_stringsToGui?.Enqueue(l_str + "\r\n");

                            // While a script runs, a line is never interpreted. It is either a
                            // two-character ESC code, a prompt answer, or rejected with an error
                            // reply.
                            if (Sync.ScriptRunner.IsBusy)
                            {
                                //is is special action ?
                                if(l_str.Length == 2 && l_str[0] == m_escChar)
                                {
                                    if(Char.ToUpper(l_str[1]) == m_abortChar)
                                    {
                                        // An abort during a prompt only releases the waiting
                                        // dialog with null data, and the dialog then throws
                                        // OperationCanceledException. Outside a prompt, the abort
                                        // cancels the runner.
                                        if(m_requestUserInput || m_requestUserOK)
                                        {
                                            m_requestUserInput = false;
                                            m_requestUserOK = false;
                                            m_requestUserInputData = null;
                                            m_semUserInputAck.Set();
                                            return;
                                        }

                                        // None of the branches below posts a new receive. The next
                                        // one is started by sendCallback after some text is sent
                                        // to the client.
                                        m_abortReceived?.Invoke();
                                        return;
                                    }
                                    else if (Char.ToUpper(l_str[1]) == m_continueChar)
                                    {
                                        if(m_requestUserOK)
                                        {
                                            m_requestUserOK = false;
                                            m_requestUserInputData = m_continueChar.ToString();
                                            m_semUserInputAck.Set();
                                            return;
                                        }
                                        m_continueReceived?.Invoke();
                                        return;
                                    }
                                    else if(Char.ToUpper(l_str[1]) == m_escapeChar)
                                    {
                                        // Outside an OK/Cancel prompt, ESC+E acts like ESC+C and
                                        // resumes a suspended script.
                                        if (m_requestUserOK)
                                        {
                                            m_requestUserOK = false;
                                            m_requestUserInputData = m_escapeChar.ToString();
                                            m_semUserInputAck.Set();
                                            return;
                                        }
                                        m_continueReceived?.Invoke();
                                        return;
                                    }            
                                }
                                else if (m_requestUserInput)
                                {
                                    // The whole line, without its CR, becomes the answer to
                                    // RequestUserInput.
                                    m_requestUserInputData = l_str;
                                    m_requestUserInput = false;
                                    m_semUserInputAck.Set();
                                    return;
                                }
                                else
                                {
                                    // The line is rejected while the script keeps running.
                                    m_stringsToClient.Enqueue(m_ansError + "[" + m_errorScript + "]\r\n"+m_ansReturn+"[False]");
                                    return;
                                }
                            }
                            else
                            {
                                // The command runs synchronously on this callback thread. Its
                                // replies queue up, and the sends that follow post the next
                                // receive.
                                interpret(l_str);
                                return;
                            }
                        }
                        else
                        {
                            // If no CR has arrived yet, the receive is re-posted with the same
                            // state, so the text read so far stays in m_sb.
                            if (!m_stop)
                            {
                                // Not all data received. read more
                                l_socket.BeginReceive(l_state.m_buffer, 0, BufferSize, 0, new AsyncCallback(readCallback), l_state);
                            }
                        }
                    }
                    else
                    {
                        // A zero-byte read means the client shut its side, so the socket is shut
                        // down and closed here.
                        m_stringsToGui?.Enqueue("Server read 0 bytes from client\r\n");
                        m_stringsToGui?.Enqueue("Force client disconnection...\r\n");
                        l_socket.Shutdown(SocketShutdown.Both);
                        l_socket.Close();
                    }
                }
            }
            // The client's socket is already shut or closed: by the client, another of these callbacks, or Stop.
            catch (Exception l_e) when (l_e is SocketException || l_e is ObjectDisposedException) { }
        }

        /// <summary>
        /// Each completed send posts a new receive with a fresh StateObject. Several sends can
        /// therefore leave several receives pending, which is why readCallback closes the client
        /// only once.
        /// </summary>
        private void sendCallback(IAsyncResult x_ar)
        {
            Socket l_socket = (Socket)x_ar.AsyncState;
            try
            {
                l_socket.EndSend(x_ar);

                // wait on new readCallback
                StateObject l_state = new StateObject { m_socket = l_socket };
                l_socket.BeginReceive(l_state.m_buffer, 0, BufferSize, 0, new AsyncCallback(readCallback), l_state);
            }
            // The client is gone (its socket shut or closed): one of its pending receives closes it (see readCallback).
            catch (Exception l_e) when (l_e is SocketException || l_e is ObjectDisposedException) { }
        }

        /// <summary>
        /// Poll waits up to 1000 microseconds. Readable with 0 bytes available means the peer
        /// closed; a false Connected also counts as disconnected, as does any exception thrown by
        /// these calls.
        /// </summary>
        static bool IsSocketConnected(Socket x_socket)
        {
            try
            {
                return !((x_socket.Poll(1000, SelectMode.SelectRead) && (x_socket.Available == 0)) || !x_socket.Connected);
            }
            catch  
            {
                return false;
            }
        }
        
        /// <summary>
        /// interpret opens the "[MSG]:[" bracket first, so Console output produced during
        /// interpretation lands inside it. If the interpreter returns 5, the client receives
        /// "\r\n[MSG]:[", any output, then "]\r\n[RET]:[5]\r\n".
        /// </summary>
        private void interpret(string x_data)
        {
            try
            {
                m_stringsToClient.Enqueue("\r\n" + m_ansMessage + "[");
                if (Sync.ScriptRunner.IsBusy)
                {
                    // The exception goes to the catch below, which closes the open bracket and
                    // replies with an error and False.
                    throw new InvalidOperationException("The ScriptRunner is busy and interpreter can not be relaunched");
                }
                object l_retVal = m_interpreter.Interpret(x_data);
                System.Threading.Thread.Yield();
                m_stringsToClient.Enqueue("]\r\n" + m_ansReturn + string.Format("[{0}]\r\n", l_retVal));
                // A command that left a script running opens a "[SCR_MSG]:[" bracket for the
                // script's output; the runner's completion handler closes it.
                if (Sync.ScriptRunner.IsBusy)
                {
                    m_stringsToClient.Enqueue("\r\n" + m_ansScript + "[");
                }
            }
            catch (ThreadAbortException)
            {
                // ResetAbort cancels the abort so this thread can continue. Any running
                // acquisition is stopped before Aborted is reported.
                Thread.ResetAbort();
                if (BoardLinkScripting.IsTransferingData)
                {
                    m_stringsToClient.Enqueue("\r\nStopping acquisition...\r\n");
                    BoardLinkScripting.AbortAcquisition();
                }
                m_stringsToClient.Enqueue("]\r\n" + m_ansReturn + "[Aborted]\r\n");
            }
            catch (Exception ex)
            {
                // When there is an inner exception, its message is appended in parentheses after
                // the outer message.
                if (ex.InnerException != null)
                {
                    m_stringsToClient.Enqueue("]\r\n" + m_ansError + "[" + ex.Message + " (" + ex.InnerException.Message + ")]\r\n" + m_ansReturn + "[False]\r\n");
                }
                else
                {                  
                    m_stringsToClient.Enqueue("]\r\n" + m_ansError +"[" + ex.Message + "]\r\n" + m_ansReturn+"[False]\r\n");
                }
            }
        }

        /// <summary>
        /// Display a new character on console window
        /// </summary>
        /// <param name="x_char">New character</param>

        public void AppendText(char x_char)
        {
            // Each character is queued as its own string, so the dequeue worker sends one small
            // packet per character.
            m_stringsToClient.Enqueue(x_char.ToString());
        }
        /// <summary>
        /// Display a new string on console window
        /// </summary>
        /// <param name="x_str">New string to display on the console window</param>
        public void AppendText(string x_str)
        {
            m_stringsToClient.Enqueue(x_str);
        }
        /// <summary>
        /// Build interpreter help on requested classes
        /// </summary>
        /// <param name="x_appScriptingObject">User application scripting object</param>
        /// <param name="x_boardScriptingClass">Board scripting class</param>
        public static new string BuildHelp(UFE_BaseSynchronization x_appScriptingObject, Type x_boardScriptingClass)
        {
            // Help covers this server's Synchronization class and the members marked with the
            // socket visibility attributes.
            return BuildHelp(false, typeof(Synchronization), x_appScriptingObject, x_boardScriptingClass, typeof(VisibleFromSocketAttribute), typeof(VisibleFromSocketNoInvokeAttribute));
        }
        /// <summary>
        /// Sync calls this as its abort action from CheckPendingCancel. Its output goes through
        /// Console, which reaches the client queue while Start has Console redirected.
        /// </summary>
        public static void AbortExecution()
        {
            Console.WriteLine(m_separator);
            Console.WriteLine("\nAbort not implemented yet\n");
            Console.WriteLine(m_separator);
        }

       
    }
}
