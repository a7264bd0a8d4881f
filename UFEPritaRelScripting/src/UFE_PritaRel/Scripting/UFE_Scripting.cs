/*
 * Compiles a user C# script file in memory and runs it on the calling worker thread, with sleep,
 * pause, abort and console output support. RunScript wraps the script text as the body of a
 * randomly named class deriving from UFE_ScriptEnvironment, appends generated wrapper classes that
 * forward to the board link and application object, compiles, then finds ScriptMain or
 * ScriptMainArgs by reflection and invokes it. UFE_ScriptSynchronization and its nested
 * Synchronization share one SyncWrapper, so status and suspend flag written on the host side
 * (ResumeExecution, ShowingDialog, AbortExecution) are seen by the script's polling loops and the
 * reverse. Aborting works by aborting the recorded worker thread; RunScript catches the resulting
 * ThreadAbortException, resets it and runs its cleanup. UFE_ConsoleWriter forwards console text to
 * a script window.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Linq;
using System.ComponentModel;
using UFE_PritaRel.Config;
using PritaRel.Board;
using PritaRel.Tools;
using PritaRel.Scripting;

namespace UFE_PritaRel.Scripting
{
    /// <summary>
    /// Scripting Generic Environnement
    /// (gateway between scripts and the application environment)
    /// </summary>
    public class UFE_ScriptEnvironment
    {
        /// <summary>
        /// User Synchronization object
        /// </summary>
        public UFE_IGenericSynchronization Sync
        {
            get;
        }

        /// <summary>
        /// Contains dialogs methods wrapper
        /// </summary>
        public UFE_IScriptDialogs Dialog
        {
            get;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x_sync">Synchronization object</param>
        /// <param name="x_dialog">Dialog object</param>
        protected UFE_ScriptEnvironment(UFE_IGenericSynchronization x_sync, UFE_IScriptDialogs x_dialog)
        {
            // Both dependencies are required and a null raises NullReferenceException; the
            // constructor is protected, so instances come from derived classes such as the one
            // RunScript generates, which passes its s and d arguments through base(s, d).
            if (x_sync == null) throw new NullReferenceException("The UFE_IGenericSynchronization 'x_sync' in UFE_ScriptEnvironment is null");
            if (x_dialog == null) throw new NullReferenceException("The UFE_IScriptDialogs 'x_dialog' in UFE_ScriptEnvironment is null");

            Sync = x_sync;
            Dialog = x_dialog;
        }
    }

    /// <summary>
    /// Base class of Synchronization object (user or application)
    /// </summary>
    public class UFE_BaseSynchronization
    {
        /// <summary>
        /// Synchronization Object instance
        /// </summary>
        public UFE_IGenericSynchronization Sync
        {
            // Plain holder with settable references; BuildHelp takes an instance of it as the
            // application scripting object whose members are listed.
            get; set;
        }

        /// <summary>
        /// Board Library Scripting object instance
        /// </summary>
        public BoardScripting BoardLib
        {
            get; set;
        }
    }

    /// <summary>
    /// Exception caught by the Socket system to be thrown by Host script process
    /// </summary>
    public class DelayedException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x_ex">Encapsulated exception</param>
        public DelayedException(Exception x_ex) : base("An exception was caught by the user input system", x_ex)
        {
        }
    }

    /// <summary>
    /// Host-facing side of a script run: owns the shared state box and the script-facing
    /// Synchronization object, and provides RunScript, which drives compilation and execution.
    /// </summary>
    public class UFE_ScriptSynchronization : UFE_GenericReflection
    {
        /// <summary>
        /// Mutable state box handed to Synchronization, so the host-facing and script-facing
        /// objects read and write the same status and suspend flag.
        /// </summary>
        internal class SyncWrapper
        {
            internal ScriptStatus m_status;
            internal bool         m_suspendFlag = false;
        }

        /// <summary>
        /// Set by RunScript to the thread running the script; AbortExecution aborts this thread, so
        /// it must be assigned before any abort request can reach it.
        /// </summary>
        private Thread      m_workerThread;
        private SyncWrapper m_wrapper;

        /// <summary>
        /// Script-facing object passed to the compiled class as its Sync, created once per instance
        /// around the shared wrapper.
        /// </summary>
        public Synchronization Sync
        {
            get;
        }

        /// <summary>
        /// Get Script status
        /// </summary>
        public ScriptStatus Status
        {
            get
            {
                return m_wrapper.m_status;
            }
            private set
            {
                m_wrapper.m_status = value;
            }
        }

        /// <summary>
        /// Get Suspend flag value
        /// </summary>
        public bool SuspendFlag
        {
            get
            {
                return m_wrapper.m_suspendFlag;
            }
            private set
            {
                m_wrapper.m_suspendFlag = value;
            }
        }

        /// <summary>
        /// Nominal constructor
        /// </summary>
        /// <param name="x_worker">Backgound worker</param>
        /// <param name="x_mainThread">Main thread class instance</param>
        /// <param name="x_userInput">User Input class instance</param>
        /// <param name="x_runFromSocket">Socket Run Messages</param>
        /// <param name="x_clearScreen">Action to clear script screen</param>
        public UFE_ScriptSynchronization(BackgroundWorker x_worker, RunFromSocketMessages x_runFromSocket, MainThread x_mainThread, UserInput x_userInput, Action x_clearScreen)
        {
            if (x_worker == null) throw new NullReferenceException("The BackgroundWorker 'x_worker' in UFE_ScriptSynchronization is null");

            m_wrapper = new SyncWrapper();
            // AbortExecution is handed to Synchronization so that cancel checks made on the script
            // thread end the run through the same path as a host request.
            Sync      = new Synchronization(m_wrapper, x_worker, AbortExecution, x_runFromSocket, x_mainThread, x_userInput, x_clearScreen);
        }

        /// <summary>
        /// Resume a suspended execution
        /// </summary>
        public void ResumeExecution()
        {
            // Clearing the flag ends Pause's 100 ms polling loop on the script thread, which then
            // sets the status back to Running.
            SuspendFlag = false;
        }

        /// <summary>
        /// Abort a running/suspended execution
        /// </summary>
        public void AbortExecution()
        {
            // Once Aborted, further requests are ignored, so the message prints once and the
            // thread is aborted only on the first call.
            if (Status == ScriptStatus.Aborted) return;

            System.Diagnostics.Trace.WriteLine("Script:AbortReq");

            Status = ScriptStatus.Aborted;

            Console.WriteLine(m_separator);
            Console.WriteLine("\nScript execution aborted by user\n");
            Console.WriteLine(m_separator);

            // When this runs on the worker thread itself (through CheckPendingCancel or
            // RunScript), Thread.Abort raises ThreadAbortException at once, so code after the
            // calling line never runs; RunScript's ThreadAbortException handler then resets it.
            m_workerThread.Abort();
        }

        /// <summary>
        /// Indicates to the Synchronization environement that host application shows a dialog
        /// </summary>
        /// <param name="x_isShowing">true if a dialog is being shown, else false</param>
        public void ShowingDialog(bool x_isShowing)
        {
            // Only Running and Paused swap: a dialog shown while Sleeping or SleepUntil leaves the
            // status unchanged, and hiding a dialog leaves any state other than Paused alone.
            if (x_isShowing && (Status == ScriptStatus.Running))
            {
                Status = ScriptStatus.Paused;
            }
            else if (!x_isShowing && (Status == ScriptStatus.Paused))
            {
                Status = ScriptStatus.Running;
            }
        }

        /// <summary>
        /// Compile and run a script
        /// </summary>
        /// <param name="x_scriptFilename">Script file</param>
        /// <param name="x_launcher">Launcher object</param>
        /// <param name="x_scriptDialogs">Script dialogs object</param>
        /// <param name="x_worker">Background worker</param>
        /// <param name="x_getFullExceptionMessage">Get full message for exception (with stack trace)</param>
        /// <param name="x_runFromSocket">Indicates that the script runs from Socket</param>
        /// <param name="x_scriptMainArgs">Optional string arguments sent to the script</param>
        /// <param name="x_logMessageSeverityLevel">Message severity level to be logged at compile time (default is errors and warnings), else specified one</param>
        public static void RunScript(string x_scriptFilename, UFE_IScriptLauncher x_launcher, UFE_IScriptDialogs x_scriptDialogs, BackgroundWorker x_worker, bool x_getFullExceptionMessage = false, bool x_runFromSocket = false, string[] x_scriptMainArgs = null, MessageSeverity x_logMessageSeverityLevel = MessageSeverity.None)
        {
            // Arguments are checked before any status change, so an invalid call leaves the
            // current status untouched.
            if (x_launcher == null) throw new NullReferenceException("The UFE_IScriptLauncher 'x_launcher' in RunScript is null");
            if (x_scriptDialogs == null) throw new NullReferenceException("The UFE_IScriptDialogs 'x_scriptDialogs' in RunScript is null");
            if (x_worker == null) throw new NullReferenceException("The BackgroundWorker 'x_worker' in RunScript is null");
            if (string.IsNullOrWhiteSpace(x_scriptFilename)) throw new ArgumentException("The scriptFilename 'x_scriptFilename' syntax in RunScript is wrong");
            string scriptMethodName = string.Empty;

            // Set thread name
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "ScriptingThread";
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }

            var scriptSynchro = x_launcher.ScriptSync;
            var link          = x_launcher.BoardLinkScripting;
            // Recorded before anything else so that AbortExecution, whether triggered by the host
            // or by a cancel check, aborts this thread.
            scriptSynchro.m_workerThread = Thread.CurrentThread;
            Console.WriteLine(m_separator);
            Console.WriteLine("Running batch file: " + x_scriptFilename);
            // Each early return below resets the status to Idle itself, because the finally block
            // that normally does so is not yet entered.
            scriptSynchro.Status = ScriptStatus.Compiling;

            // Check file exists
            if (!File.Exists(x_scriptFilename))
            {
                scriptSynchro.Status = ScriptStatus.Idle;
                Console.WriteLine("'" + x_scriptFilename + "' file does not exist !");
                return;
            }

            // Read script file
            string readScript = null;
            try
            {
                readScript = File.ReadAllText(x_scriptFilename);
            }
            catch (Exception ex)
            {
                scriptSynchro.Status = ScriptStatus.Idle;
                Console.WriteLine("Error reading scripting file (file does not exists ?) !");
                Console.WriteLine(ex.Message);
                return;
            }

            // Check if file not null
            if (string.IsNullOrWhiteSpace(readScript))
            {
                scriptSynchro.Status = ScriptStatus.Idle;
                Console.WriteLine("Empty batch file!");
                return;
            }

            MethodInfo abortMethod        = null;
            UFE_ScriptEnvironment scriptInstance = null;
            // Saved before the try so the finally block can restore the user input settings this
            // run overrides.
            var logLevel                  = link.UserInput.LogMessageSeverityLevel;
            var autoRespond               = link.UserInput.AutoRespond;
            try
            {
                // Create compiler
                using (CSharpCodeProvider l_compiler = new CSharpCodeProvider())
                {
                    CompilerParameters paramLib = new CompilerParameters();
                    paramLib.TreatWarningsAsErrors         = false;
                    paramLib.WarningLevel                  = 0;
                    // The assembly is produced in memory and includes debug information; no output
                    // file is written.
                    paramLib.GenerateInMemory              = true;
                    paramLib.IncludeDebugInformation       = true;
                    paramLib.ReferencedAssemblies.Add("System.dll");
                    // CodeBase is a file URI; UriBuilder.Path plus unescaping turns it into a
                    // local path, so for example a %20 in the URI becomes a space.
                    UriBuilder uri = new UriBuilder(typeof(BoardLink).Assembly.CodeBase);
                    paramLib.ReferencedAssemblies.Add(Uri.UnescapeDataString(uri.Path));
                    // The executing assembly supplies UFE_ScriptEnvironment and the
                    // synchronization types the generated code names; the entry assembly and the
                    // board library assembly are referenced as well.
                    uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    paramLib.ReferencedAssemblies.Add(Uri.UnescapeDataString(uri.Path));
                    uri = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
                    paramLib.ReferencedAssemblies.Add(Uri.UnescapeDataString(uri.Path));
                    var type = x_launcher.AppScriptingObject?.GetType();
                    if (type != null)
                    {
                        uri = new UriBuilder(type.Assembly.CodeBase);
                        // Skipped when the application object's assembly is already in the list,
                        // which avoids adding the same reference twice.
                        if (!paramLib.ReferencedAssemblies.Contains(Uri.UnescapeDataString(uri.Path))) paramLib.ReferencedAssemblies.Add(Uri.UnescapeDataString(uri.Path));
                    }

                    // Build the source to compute
                    var l_random      = new Random();
                    // A 30-character name drawn letter by letter from the letter string gives each
                    // compiled run a fresh type name; error messages later mask it as
                    // GeneratedClass.
                    string className  = new string(Enumerable.Repeat("abcdefghijklmnopqrstuzwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 30).Select(s => s[l_random.Next(s.Length)]).ToArray());
                    string libObjName = "BoardLibWrapper";
                    string appObjName = "AppWrapper";
                    Dictionary<string, string> using_assemblies = new Dictionary<string, string>();

                    // Get C# name for various types
                    Func<Type, string> getTypeNameCSharp = (Type t) => { return GetTypeCSharpName(l_compiler, t); };

                    string genericSyncObjName = getTypeNameCSharp(typeof(UFE_IGenericSynchronization));
                    string linkObjName        = getTypeNameCSharp(link.GetType());
                    // When the helper returns null, the application wrapper's field and
                    // constructor parameter are typed object.
                    string appObjType         = getTypeNameCSharp(x_launcher.AppScriptingObject?.GetType()) ?? "object";
                    // BoardLibWrapper stores the link and sync object; members selected by the
                    // visibility attributes are appended as code forwarding through m_link.
                    StringBuilder libObjString = new StringBuilder("class " + libObjName + " { ");
                    libObjString.Append("readonly " + linkObjName + " m_link; ");
                    libObjString.Append("readonly " + genericSyncObjName + " m_sync; ");
                    libObjString.Append("public " + libObjName + "(" + linkObjName + " l, " + genericSyncObjName + " s) { m_link = l; m_sync = s; } ");
                    // Socket runs expose only members marked with the RunOnSocket attribute pair,
                    // local runs use the VisibleFromScript pair, and the same choice is made for
                    // the application object below.
                    if (x_runFromSocket) 
                    {
                        AddMethodsAndProperties(l_compiler, x_launcher.BoardLinkScripting, "m_link", libObjString, using_assemblies, typeof(VisibleFromScriptRunOnSocketAttribute), typeof(VisibleFromScriptRunOnSocketNoInvokeAttribute));
                    }
                    else
                    {
                        AddMethodsAndProperties(l_compiler, x_launcher.BoardLinkScripting, "m_link", libObjString, using_assemblies, typeof(VisibleFromScriptAttribute), typeof(VisibleFromScriptNoInvokeAttribute));
                    }

                    libObjString.Append("} ");

                    StringBuilder appObjString = new StringBuilder("class " + appObjName + " { ");
                    appObjString.Append("readonly " + appObjType + " m_appObj; ");
                    appObjString.Append("readonly " + genericSyncObjName + " m_sync; ");
                    appObjString.Append("public " + appObjName + "(" + appObjType + " o, " + genericSyncObjName + " s) { m_appObj = o; m_sync = s; } ");
                    // Without an application object, AppWrapper keeps only its fields and
                    // constructor, so App offers no members to the script.
                    if (x_launcher.AppScriptingObject != null)
                    {
                        if (x_runFromSocket)
                        {
                            AddMethodsAndProperties(l_compiler, x_launcher.AppScriptingObject, "m_appObj", appObjString, using_assemblies, typeof(VisibleFromScriptRunOnSocketAttribute), typeof(VisibleFromScriptRunOnSocketNoInvokeAttribute));
                        }
                        else
                        {
                            AddMethodsAndProperties(l_compiler, x_launcher.AppScriptingObject, "m_appObj", appObjString, using_assemblies, typeof(VisibleFromScriptAttribute), typeof(VisibleFromScriptNoInvokeAttribute));
                        }
                    }
                    appObjString.Append("} ");

                    // Add namespace stuff
                    string inject = "using System; using System.Collections.Generic; using System.Text; using System.IO; ";
                    // Entries with a value become using aliases (Key = Value); entries with an
                    // empty value are treated as an assembly location and added as a compiler
                    // reference instead.
                    foreach (var item in using_assemblies)
                    {
                        if (item.Value != "")
                        {
                            inject = inject + "using " + item.Key + " = " + item.Value + "; ";
                        }
                        else
                        {
                            uri = new UriBuilder(item.Key);
                            paramLib.ReferencedAssemblies.Add(Uri.UnescapeDataString(uri.Path));
                        }
                    }

                    // Build full script source text
                    string fullText = inject +
                                      " public class " + className + " : " + getTypeNameCSharp(typeof(UFE_ScriptEnvironment)) +
                                      " { public " + className + "(" + genericSyncObjName + " s, " + linkObjName + " l, " + appObjType + " o, " + getTypeNameCSharp(typeof(UFE_IScriptDialogs)) + " d) : base(s, d)" +
                                      " { MainForm = BoardLib = new " + libObjName + "(l, s); App = new " + appObjName + "(o, s); } readonly " + libObjName + " MainForm; readonly " + libObjName + " BoardLib; readonly " + appObjName + " App;\n" +
                                      readScript + "\n\n" + libObjString + appObjString + "}";

                    // Perform compilation
                    Console.WriteLine("Compiling...");
                    CompilerResults results = l_compiler.CompileAssemblyFromSource(paramLib, new string[] { fullText });
                    // Any entry in the error collection stops the run: nothing executes and the
                    // status returns to Idle.
                    if (results.Errors.Count > 0)
                    {
                        scriptSynchro.Status = ScriptStatus.Idle;
                        Console.WriteLine("Compilation error!");
                        foreach (var error in results.Errors)
                        {
                            // Hides the random class name: a qualified reference such as the class
                            // name followed by .ScriptMain shows as ScriptMain, and a bare mention
                            // shows as GeneratedClass.
                            string trimedError = ((CompilerError)error).ErrorText.Replace(className + ".", "").Replace(className, "GeneratedClass");
                            Console.WriteLine(string.Format("At ({0}, {1}): error {2} : {3}", ((CompilerError)error).Line - 1, ((CompilerError)error).Column, ((CompilerError)error).ErrorNumber, trimedError));
                        }
                    }
                    else
                    {
                        scriptSynchro.Status = ScriptStatus.Running;
                        Console.WriteLine("Compilation was successful, starting script...");
                        Console.WriteLine(m_separator);

                        // Check if abort requested yet
                        if (x_worker.CancellationPending) 
                        {
                            scriptSynchro.AbortExecution();
                        }

                        // Execute
                        Directory.SetCurrentDirectory(Path.GetDirectoryName(x_scriptFilename));

                        // force auto respond to yes to avoid hanging the app with dialogs
                        link.UserInput.AutoRespond = AutoRespondType.Yes;

                        // Change log level filter of UserInput
                        link.UserInput.LogMessageSeverityLevel  = x_logMessageSeverityLevel;

                        // Flush pending exception (which haven't been popup)
                        link.UserInput.FlushPendingException();

                        // The type is found by its random name, and the constructor arguments are
                        // passed in the generated order of sync, link, application object and
                        // dialogs.
                        var t = results.CompiledAssembly.GetType(className);
                        scriptInstance = Activator.CreateInstance(t, scriptSynchro.Sync, x_launcher.BoardLinkScripting, x_launcher.AppScriptingObject, x_scriptDialogs) as UFE_ScriptEnvironment;
                        MethodInfo info;
                        object[] parameters = null;
                        // Passing any argument array, even an empty one, selects ScriptMainArgs,
                        // while null selects ScriptMain; the lookups include non-public instance
                        // methods, so the script may declare its entry point private.
                        if (x_scriptMainArgs != null)
                        {
                            info = t.GetMethod("ScriptMainArgs", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        }
                        else
                        {
                            info = t.GetMethod("ScriptMain", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        }

                        // Optional cleanup hook; the finally block calls it only when the run ends
                        // in the Aborted state.
                        abortMethod = t.GetMethod("ScriptAbort", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                        // A missing entry point aborts the thread inside AbortExecution, so the
                        // Invoke below is never reached with a null method.
                        if (info == null)
                        {
                            if (x_scriptMainArgs == null)
                            {
                                Console.WriteLine("Couldn't find \'void ScriptMain()\' method");
                            }
                            else
                            {
                                Console.WriteLine("Couldn't find \'void ScriptMainArgs()\' method");
                            }
                            Console.WriteLine(m_separator);

                            scriptSynchro.AbortExecution();
                        }

                        if (x_scriptMainArgs != null)
                        {
                            try
                            {
                                // Converts the string arguments to the entry method's parameter
                                // types; a conversion failure aborts the run the same way.
                                parameters = Interpreter.CheckAndConvertMethodArgs(info, x_scriptMainArgs, false);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("\'ScriptMainArgs()\' method error while checking arguments: " + ex.Message);
                                Console.WriteLine(m_separator);

                                scriptSynchro.AbortExecution();
                            }
                        }

                        // Kept for exception reports so they can name the failing entry method.
                        scriptMethodName = t.Name + "." + info.Name;

                        // Runs the script synchronously on this thread; exceptions thrown by the
                        // script arrive wrapped in TargetInvocationException.
                        info.Invoke(scriptInstance, parameters);

                        // Set again after the script returns, in case a dialog toggle left the
                        // status at Paused.
                        scriptSynchro.Status = ScriptStatus.Running;

                        // Sleep untill not transfering data to avoid aborting naturally and wait for current acquisition end
                        scriptSynchro.Sync.SleepUntil(() => { return !x_launcher.BoardLinkScripting.IsTransferingData; });
                        // A short settle delay after the transfer wait, before the completion
                        // message.
                        Thread.Sleep(50);
                        Console.WriteLine();
                        Console.WriteLine(m_separator);
                        Console.WriteLine("Script completed successfully");
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Cancels the automatic re-raise, so the worker thread survives the abort and the
                // finally block completes normally.
                Thread.ResetAbort();
                System.Diagnostics.Trace.WriteLine("Script:AbortEx");
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine(m_separator);
                // Reports the script's own exception rather than the reflection wrapper around it.
                WriteException(ex.InnerException, x_scriptFilename, scriptMethodName, x_getFullExceptionMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine(m_separator);
                WriteException(ex, x_scriptFilename, scriptMethodName, x_getFullExceptionMessage);
            }
            finally
            {
                // Script has crashed ? So stop the acquisition too
                if (x_launcher?.BoardLinkScripting.IsTransferingData ?? false)
                {
                    // Runs on every exit path; after a successful run the transfer wait has
                    // already ended, so this mainly catches failures and aborts.
                    Console.WriteLine("DAQ not completed, stopping acquisition...");
                    x_launcher.BoardLinkScripting.AbortAcquisition();
                }

                // Abort script ?
                if ((scriptSynchro.Status == ScriptStatus.Aborted) && (abortMethod != null))
                {
                    // An exception inside the user's ScriptAbort is reported and swallowed so the
                    // remaining cleanup still runs.
                    try
                    {
                        Console.WriteLine("User ScriptAbort() function invoke");
                        abortMethod.Invoke(scriptInstance, null);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(m_separator);
                        WriteException(ex, x_scriptFilename, scriptMethodName, x_getFullExceptionMessage);
                    }
                }

                // Save Log file ?
                if (x_launcher?.ScriptSync != null)
                {
                    // LogFileName is set by the script through Sync; when it is empty no log file
                    // is written.
                    string logName = scriptSynchro.Sync.LogFileName;
                    if (!string.IsNullOrWhiteSpace(logName))
                    {
                        try
                        {
                            // The flushed log is split on LF and written as UTF-8 lines, replacing
                            // any existing file of that name.
                            File.WriteAllLines(logName, scriptSynchro.Sync.FlushLog().Split(new char[] { '\n' }), Encoding.UTF8);
                            Console.WriteLine("Log saved in: " + logName);
                        }
                        catch (Exception ex)
                        {
                            // A save failure is shown as a dialog rather than only printed to the
                            // console.
                            link.UserInput.ShowAlways("Failed to save log file!\n" + ex.Message, "Log error", UserInputChoices.Ok);
                        }
                    }
                }

                Console.WriteLine(m_separator);
                // Restores the settings captured before the run, undoing the forced Yes answers
                // and the replaced log level.
                link.UserInput.AutoRespond          = autoRespond;
                link.UserInput.LogMessageSeverityLevel = logLevel;

                System.Diagnostics.Trace.WriteLine("Script:Finally Idle");

                // Idle is set last, so the host sees the run as finished only after all cleanup is
                // done.
                scriptSynchro.Status = ScriptStatus.Idle;
            }
        }

        /// <summary>
        /// Build help string for multiple Board Scripting classes
        /// </summary>
        /// <param name="x_appScriptingObject">Application scripting object (or null if not defined)</param>
        /// <param name="x_boardScriptingClass">Board Scripting class definition</param>
        /// <param name="x_runFromSocket">Optional flag indicating help must be returned for a script run with server. If false (default) the help is returned for a script run peer to peer</param>
        /// <returns>The help string</returns>
        public static string BuildHelp(UFE_BaseSynchronization x_appScriptingObject, Type x_boardScriptingClass, bool x_runFromSocket = false)
        {
            if (x_runFromSocket)
            {
                // Both branches pass the Synchronization type so its visible members appear in the
                // help, with the attribute pair matching the run mode exactly as RunScript chooses
                // it.
                return BuildHelp(true, typeof(Synchronization), x_appScriptingObject, x_boardScriptingClass, typeof(VisibleFromScriptRunOnSocketAttribute), typeof(VisibleFromScriptRunOnSocketNoInvokeAttribute));
            }
            return BuildHelp(true, typeof(Synchronization), x_appScriptingObject, x_boardScriptingClass, typeof(VisibleFromScriptAttribute), typeof(VisibleFromScriptNoInvokeAttribute));
        }

        /// <summary>
        /// State of the script
        /// </summary>
        public enum ScriptStatus
        {
            /// <summary>
            /// Do nothing
            /// </summary>
            Idle = 0,
            /// <summary>
            /// Compiling
            /// </summary>
            Compiling = 1,
            /// <summary>
            /// Script running
            /// </summary>
            Running = 2,
            /// <summary>
            /// Script sleeping
            /// </summary>
            Sleeping = 3,
            /// <summary>
            /// Sleeping until a condition occurs
            /// </summary>
            SleepUntil = 4,
            /// <summary>
            /// Paused (wait for refresh and ask question, mouse over DAQ, etc...) 
            /// </summary>
            Paused = 5,
            /// <summary>
            /// Aborting (script requestion abortion or user request)
            /// </summary>
            Aborted = 6
        };

        /// <summary>
        /// Simple class to contains messages sent to server Host form in Run from Socket mode
        /// </summary>
        public class RunFromSocketMessages
        {
            /// <summary>
            /// Abort message
            /// </summary>
            public string Abort
            {
                get;
            }

            /// <summary>
            /// Continue from abort message
            /// </summary>
            public string ContinueAbort
            {
                get;
            }

            /// <summary>
            /// Continue from abort or escape message
            /// </summary>
            public string ContinueEscapeAbort
            {   
                get;
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="x_abort">Abort string</param>
            /// <param name="x_continueAbort">Continue from abort string</param>
            /// <param name="x_continueEscapeAbort">Continue from abort or escape string</param>
            public RunFromSocketMessages(string x_abort, string x_continueAbort, string x_continueEscapeAbort)
            {
                // In socket mode these texts are appended to console prompts in place of the
                // button hints: Abort in sleep prompts and ContinueAbort in the Pause prompt.
                Abort               = x_abort;
                ContinueAbort       = x_continueAbort;
                ContinueEscapeAbort = x_continueEscapeAbort;
            }
        }

        // ************************************************************************************************************************************************
        // ************************************************************************************************************************************************
        // ************************************************************************************************************************************************
        // ************************************************************************************************************************************************
        // ************************************************************************************************************************************************


        /// <summary>
        /// Synchronization functions for user scripts
        /// </summary>
        public class Synchronization : UFE_GenericSynchronization, UFE_IGenericSynchronization
        {
            /// <summary>
            /// Sleep timer
            /// </summary>
            public int SleepTimer
            {
                // Remaining milliseconds of the current Sleep, updated after each 100 ms slice and
                // set to zero when the sleep ends.
                get; private set;
            }

            /// <summary>
            /// Shared with the owning UFE_ScriptSynchronization; status written here is the status
            /// the host reads.
            /// </summary>
            private SyncWrapper           m_wrapper;
            private BackgroundWorker      m_worker;
            private Action                m_abortExecution;
            private Action                m_clearScreen;
            private RunFromSocketMessages m_runFromSocket;

            internal Synchronization(SyncWrapper x_wrapper, BackgroundWorker x_worker, Action x_abortExecution, RunFromSocketMessages x_runFromSocket, MainThread x_mainThread, UserInput x_userInput, Action x_clearScreen) : base(x_mainThread, x_userInput)
            {
                // The abort action is required because every cancel check that finds a pending
                // request ends in it.
                if (x_abortExecution == null) throw new NullReferenceException("AbortExecution Action is null while constructing Script Synchronization class");

                m_worker         = x_worker;
                m_abortExecution = x_abortExecution;
                m_wrapper        = x_wrapper;
                m_clearScreen    = x_clearScreen;

                // Passes CheckPendingCancel to the base class's init, giving the base class the
                // same cancellation check the wait methods below use.
                init(CheckPendingCancel);

                // Null means a local run; a non-null value switches prompts to the socket message
                // texts.
                m_runFromSocket = x_runFromSocket;
            }

            /// <summary>
            /// Clear the script window console's output
            /// </summary>
            [VisibleFromScript]
            [VisibleFromScriptRunOnSocket]
            public void ClearScreen()
            {
                // Does nothing when no clear action was supplied.
                m_clearScreen?.Invoke();
            }

            /// <summary>
            /// Sleep for a specified amount of milliseconds.
            /// </summary>
            /// <param name="x_milliSeconds">Amount of milliseconds to sleep</param>
            /// <param name="x_verbose">Write info content</param>
            [VisibleFromScript]
            [VisibleFromScriptRunOnSocket]
            public void Sleep(int x_milliSeconds, bool x_verbose = false)
            {
                // After an abort the call still sleeps, but at most 200 ms and without touching
                // status: Sleep(1000) waits 200 ms, Sleep(50) waits 50 ms.
                if (m_wrapper.m_status == ScriptStatus.Aborted)
                {
                    Thread.Sleep(x_milliSeconds > 200 ? 200 : x_milliSeconds);
                    return;
                }

                if (x_verbose)
                {
                    if (m_runFromSocket != null)
                    {
                        Console.WriteLine(string.Format("Sleeping for {0} ms... {1}", x_milliSeconds, m_runFromSocket.Abort));
                    }
                    else
                    {
                        Console.WriteLine(string.Format("Sleeping for {0} ms... (Press 'Request Abort' to abort script)", x_milliSeconds));
                    }
                }

                m_wrapper.m_status = ScriptStatus.Sleeping;
                SleepTimer = x_milliSeconds;

                // Sleeps in 100 ms slices with a cancel check before each, so an abort takes
                // effect within about 100 ms. Sleep(350) leaves 250, 150 and 50 after the slices,
                // then sleeps the final 50 ms; Sleep(100) skips the loop and sleeps 100 ms once.
                int sleep_value = x_milliSeconds;
                int stop        = 100;
                while (sleep_value > stop)
                {
                    CheckPendingCancel();
                    Thread.Sleep(stop);
                    sleep_value -= stop;
                    SleepTimer   = sleep_value;
                }

                // A cancel check also precedes the last partial slice; zero or negative values
                // skip the loop and reach Thread.Sleep directly.
                CheckPendingCancel();
                Thread.Sleep(sleep_value);
                SleepTimer = 0;

                // Status returns to Running whatever it was before the call.
                m_wrapper.m_status = ScriptStatus.Running;
                if (x_verbose) Console.WriteLine("Execution resumed");
            }

            /// <summary>
            /// Sleep until a predicate is filled
            /// </summary>
            /// <param name="x_predicate">Predicate</param>
            /// <param name="x_verbose">Write info content</param>
            [VisibleFromScript]
            [VisibleFromScriptRunOnSocket]
            public void SleepUntil(Func<bool> x_predicate, bool x_verbose = false)
            {
                // An aborted run returns at once, without evaluating the predicate.
                if (m_wrapper.m_status == ScriptStatus.Aborted) return;

                if (x_predicate == null) throw new NullReferenceException("The Function 'x_predicate' in UFE_ScriptSynchronization.SleepUntil is null");

                // Socket runs always announce the wait; local runs only when verbose.
                if (m_runFromSocket != null)
                {
                    Console.WriteLine("Execution suspended with SleepUntil()... " + m_runFromSocket.Abort);
                }
                else if (x_verbose)
                {
                    Console.WriteLine("Execution suspended with SleepUntil()... (Press 'Request Abort' to abort script)");
                }

                m_wrapper.m_status = ScriptStatus.SleepUntil;

                CheckPendingCancel();

                // The predicate is evaluated on the script thread every 100 ms with a cancel check
                // after each sleep, so a predicate that never becomes true ends only through
                // cancellation.
                while (!x_predicate())
                {
                    Thread.Sleep(100);
                    CheckPendingCancel();
                }

                m_wrapper.m_status = ScriptStatus.Running;
                if (x_verbose || m_runFromSocket != null) Console.WriteLine("Execution resumed");
            }

            /// <summary>
            /// Pause script until another thread resume execution with continue button on host application
            /// </summary>
            /// <param name="x_verbose">If true show info message</param>
            [VisibleFromScript]
            [VisibleFromScriptRunOnSocket]
            public void Pause(bool x_verbose = true)
            {
                // An aborted run returns at once instead of suspending.
                if (m_wrapper.m_status == ScriptStatus.Aborted) return;

                if (m_runFromSocket != null)
                {
                    Console.WriteLine("Execution suspended, waiting for user action... " + m_runFromSocket.ContinueAbort);
                }
                else if (x_verbose)
                {
                    Console.WriteLine("Execution suspended, waiting for user action... (Press 'Continue' to run or 'Request Abort' to abort script)");
                }
                m_wrapper.m_status      = ScriptStatus.Paused;
                // ResumeExecution from the host clears this flag; until then the loop below polls
                // it every 100 ms.
                m_wrapper.m_suspendFlag = true;

                int pause_period        = 100;
                while (m_wrapper.m_suspendFlag)
                {
                    CheckPendingCancel();
                    Thread.Sleep(pause_period);
                }
                // A last check catches a cancel that arrives together with the resume.
                CheckPendingCancel();

                m_wrapper.m_status = ScriptStatus.Running;
                if (x_verbose || m_runFromSocket != null) Console.WriteLine("Execution resumed");
            }

            /// <summary>
            /// Check if a cancel action is pending (from host application) and force abortion if true
            /// </summary>
            /// <returns>True if cancelation is pending, else false</returns>
            [VisibleFromScript]
            [VisibleFromScriptRunOnSocket]
            public bool CheckPendingCancel()
            {
                // Starts true, so an already aborted run reports a pending cancel without calling
                // the abort action again.
                bool isPendingCancel = true;
                if (m_wrapper.m_status != ScriptStatus.Aborted)
                {
                    // Assignment inside the condition: the result is CancellationPending, and a
                    // pending request calls the abort action, which does not return when called on
                    // the script thread.
                    if (isPendingCancel = m_worker.CancellationPending)
                    {
                        m_abortExecution();
                    }
                }
                return isPendingCancel;
            }
        }
    }

    // Console writer
    public class UFE_ConsoleWriter : TextWriter
    {
        // Main textbox attribute
        private UFE_IConsoleWindow m_scriptWindow;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x_scriptWindow">Script window object</param>
        public UFE_ConsoleWriter(UFE_IConsoleWindow x_scriptWindow)
        {
            // Text goes straight to the window; TextWriter routes its other Write and WriteLine
            // overloads through the two overrides below.
            m_scriptWindow = x_scriptWindow;
        }

        /// <summary>
        /// Add char value
        /// </summary>
        /// <param name="x_value">char value</param>
        public override void Write(char x_value)
        {
            m_scriptWindow.AppendText(x_value);
        }

        /// <summary>
        /// Add string value
        /// </summary>
        /// <param name="x_value">string value</param>
        public override void Write(string x_value)
        {
            m_scriptWindow.AppendText(x_value);
        }

        public override Encoding Encoding
        {
            get
            {
                // Only reported to callers; characters are passed to the window as they are, with
                // no encoding step here.
                return Encoding.ASCII;
            }
        }
    }
}
