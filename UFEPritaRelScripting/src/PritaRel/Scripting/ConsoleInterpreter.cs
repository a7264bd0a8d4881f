/*
 * Runs one command-line request against a USB board. It reads optional flags, builds a data tree
 * from a JSON hardware description, selects a USB device and board ID, then builds a script
 * runner, console dialogs, a synchronization object, a board scripting object and an interpreter,
 * in that order, and interprets the joined command words. Output is framed with tags such as
 * [MSG], [RET], [ERR] and [SCR_MSG]. A CTRL+C handler and the console dialog callbacks share the
 * m_sync and m_link fields, which are both assigned inside Run. Config-loader calls are forwarded
 * to the link.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using PritaRel.Config;
using PritaRel.Board;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;
using static UFE_PritaRel.Scripting.UFE_SocketServer;

namespace PritaRel.Scripting
{
    public class ConsoleInterpreter : IConfigLoader
    {
        const string m_descFilename = "config-desc.json";
        /// <summary>
        /// Compared against upper-cased input, so 'c' and 'e' are accepted too.
        /// </summary>
        const char m_continueChar = 'C';
        const char m_escapeChar = 'E';

        static readonly string m_errorScript = "A script is running. First abort the script by sending 'CTRL+C' before sending another request !";
        static readonly string m_abortScript = "(Send 'CTRL+C' to abort script)";
        /// <summary>
        /// m_scriptUserReqPrompt comes from the static import of UFE_SocketServer and is appended
        /// so every prompt ends with it.
        /// </summary>
        static readonly string m_continueAbortScript = $"(Send '{m_continueChar}' to continue or 'CTRL+C' to abort script){m_scriptUserReqPrompt}";
        static readonly string m_continueEscapeAbortScript = $"(Send '{m_continueChar}' to continue(OK), '{m_escapeChar}' to escape(cancel) or 'CTRL+C' to abort script){m_scriptUserReqPrompt}";
        public static readonly string m_ansError = "[ERR]:";

        UFE_PritaRel.Scripting.UFE_SocketServer.Synchronization m_sync;
        USBBoardLink m_link;

        /// <summary>
        /// Expected arguments are an optional "/d", an optional "/bid:#", the device index, then
        /// the command words. Example: "/d /bid:0 3 BoardLib.HasDevice" sets l_display, sets
        /// l_firstIndex to 2, reads device 3 from x_args[2], reads board ID 0 from x_args[1] and
        /// uses the command "BoardLib.HasDevice".
        /// </summary>
        public void Run(string[] x_args, Func<DataTreeRoot, USBBoardLink> x_libBoardLinkCreator, UFE_BaseSynchronization x_appScriptingObject = null)
        {
            int l_firstIndex = 0;
            bool l_setBoardId = false;
            bool l_display = false;
            string l_CMD = "";
            byte l_devIndex;
            byte l_boardId;

            // cmd line arg "/d"
            if (x_args.Length > 1 && x_args[0] == "/d")
            {
                l_display = true;
                // l_firstIndex counts the flags consumed so far, so later indexes shift past them.
                l_firstIndex++;
            }

            // cmd line arg "/bid:#" - set the board ID
            if (x_args.Length > l_firstIndex + 1 && x_args[l_firstIndex].Contains("/bid:"))
            {
                // The flag is matched with Contains, but its value is later read by dropping the
                // first five characters, so it only parses when the argument starts with "/bid:".
                l_setBoardId = true;
                l_firstIndex++;
            }

            // minimum cmd line args "busnum CMD"
            if (x_args.Length < l_firstIndex + 2)
            {
                // At least a device index and one command word must remain after the flags.
                Console.WriteLine("[ERR]:[Tow few arguments, run with /? for help]");
                return;
            }

            // append cmd line CMD words together
            for (int i = l_firstIndex + 1; i < x_args.Length; i++)
            {
                // Words are joined with no separator, so "BoardLib.Foo( 1, 2 )" split by the shell
                // becomes "BoardLib.Foo(1,2)".
                l_CMD += x_args[i];
            }

            Console.CancelKeyPress +=
                // CTRL+C to break a script
                delegate (object sender, ConsoleCancelEventArgs e)
                {
                    // Setting Cancel keeps the process running instead of letting CTRL+C terminate
                    // it.
                    e.Cancel = true;
                    if (m_sync.ScriptRunner.IsBusy)
                    {
                        // A busy runner whose status is Idle is killed; in any other status Cancel
                        // is called instead.
                        if (m_sync.ScriptRunner.ScriptSync.Status == UFE_ScriptSynchronization.ScriptStatus.Idle)
                            m_sync.ScriptRunner.Kill();
                        else
                            m_sync.ScriptRunner.Cancel();
                    }
                    else if (m_link.IsTransferingData)
                    {
                        Console.WriteLine("Stop Current Acquisition (Y/N)?");
                        // Only a single 'Y' or 'y' character stops the acquisition.
                        if (Char.ToUpper((char)Console.Read()) == 'Y')
                            m_link.StopAcquisition();
                    }
                };


            // create data tree root for noise runner
            DescTreeRoot l_descRoot = JsonConverter.LoadConfigDescTree(m_descFilename, false);
            if (l_display)
                Console.WriteLine("Hardware description loaded");

            DataTreeRoot l_dataTree = new DataTreeRoot(l_descRoot);
            if (l_display)
                Console.WriteLine("Data tree created");

            m_link = x_libBoardLinkCreator(l_dataTree);
            m_link.UserInput.AutoRespond = AutoRespondType.None;
            // Runs before any device query, so the PendingException checked at the end of
            // interpret relates to this run.
            m_link.UserInput.FlushPendingException();
            // Runs before GetBoardId below, which returns -1 for an index without an entry.
            m_link.GetAllDevicesBoardId();


            // display available devices
            if (l_display)
            {
                Console.Write("Auto Get Board ID:");
                string l_usbDevices = m_link.GetUsbDevices();
                if (l_usbDevices == "")
                    Console.Write(" No Devices are connected on USB\n");
                else
                    Console.Write(" Devices connected on USB are:\n" + l_usbDevices + "\n");
            }

            // use the selected USB device
            l_devIndex = 0;
            try
            {
                // Convert.ToByte throws on non-numeric text or values outside 0..255, and these
                // errors, like any from SelectUsbDevice, are reported by the catch below.
                l_devIndex = Convert.ToByte(x_args[l_firstIndex]);
                m_link.SelectUsbDevice(l_devIndex, true);
            }
            catch (Exception e)
            {
                // The "[ERR]:[" bracket opened here is closed by whichever line follows; in
                // display mode the device list was already printed, so only "]" is written.
                Console.WriteLine("[ERR]:[Error Device Index: " + e.Message);
                if (!l_display)
                {
                    string l_usbDevices = m_link.GetUsbDevices();
                    if (l_usbDevices == "")
                        Console.WriteLine("No Devices are connected on USB]");
                    else
                        Console.WriteLine("Devices connected on USB are:\n" + l_usbDevices + "]");
                }
                else
                    Console.WriteLine("]");
                return;
            }

            // get/set the Board ID
            l_boardId = 0;
            if (l_setBoardId)
            {
                try
                {
                    // For example "/bid:12" becomes "12" and then 12; "/bid:300" overflows and is
                    // reported as an error.
                    l_boardId = Convert.ToByte(x_args[l_firstIndex - 1].Remove(0, 5));
                }
                catch (Exception e)
                {
                    Console.WriteLine("[ERR]:[Error Board Id: " + e.Message + "]");
                    return;
                }
            }
            else
            {
                int bid = m_link.GetBoardId(l_devIndex);
                if (bid == -1)
                {
                    Console.WriteLine($"[ERR]:[Board Id is not found in the Devices Index directory for Index #{l_devIndex}]");
                    return;
                }
                // Any value other than -1 is narrowed to a byte here.
                l_boardId = (byte)bid;
            }
            // The ID is applied whether it was forced by "/bid:" or looked up automatically.
            m_link.SetBoardId(l_boardId, true);
            if (l_display)
                Console.WriteLine($"Board Link loaded and connected on Device Index #{l_devIndex} with Board ID #{l_boardId}");


            // load the scripting environment
            ScriptRunner l_scriptRunner = new ScriptRunner(m_link, this, () => false, x_appScriptingObject,
                new UFE_ScriptSynchronization.RunFromSocketMessages(m_abortScript, m_continueAbortScript, m_continueEscapeAbortScript));
            // Script prompts are routed to this class's console callbacks, so they are answered on
            // standard input.
            UFE_IScriptDialogs l_dialogs = new ScriptDialogs(l_scriptRunner.ScriptSync.ShowingDialog, l_scriptRunner.ScriptSync.AbortExecution, RequestUserInput, ShowDialogOKAbort, ShowDialogOKCancelAbort, m_link.MainThread);
            // This assignment is what the CTRL+C handler and interpret read through m_sync.
            m_sync = new UFE_PritaRel.Scripting.UFE_SocketServer.Synchronization(UFE_PritaRel.Scripting.UFE_SocketServer.AbortExecution, l_scriptRunner, l_dialogs, null, m_link.MainThread, m_link.UserInput);



            USBBoardScripting l_boardScripting = new USBBoardScripting(m_link, this, m_sync);
            if (l_display)
                Console.WriteLine("Scripting environment created");

            // Only members tagged with VisibleFromInterpreterAttribute are exposed, the same
            // attribute Help uses when it lists command-line functions.
            Interpreter l_interpreter = new Interpreter(m_link.MainThread, m_sync, l_boardScripting, x_appScriptingObject, typeof(VisibleFromInterpreterAttribute), null);
            if (l_display)
                Console.WriteLine("Interpreter created");

            if (l_display)
                Console.WriteLine("Interpreting '" + l_CMD + "'");

            interpret(l_CMD, l_interpreter, l_boardScripting);
        }

        /// <summary>
        /// "[MSG]:[" is written first so anything printed while interpreting lands inside the
        /// brackets. If the command left a script running, the method waits in a [SCR_MSG] section
        /// until the script ends. An aborted thread prints [RET]:[Aborted], and any other exception
        /// prints [RET]:[False].
        /// </summary>
        void interpret(string x_data, Interpreter x_interpreter, BoardScripting x_boardScripting)
        {
            try
            {
                Console.Write("\n[MSG]:[");
                // Refuses to start while an earlier script is still running.
                if (m_sync.ScriptRunner.IsBusy)
                    throw new InvalidOperationException("The script runner is busy and interpreter can not be relaunched");
                object l_value = x_interpreter.Interpret(x_data);
                // Yield lets another ready thread run before the result is printed.
                System.Threading.Thread.Yield();
                Console.Write("]\n[RET]:" + $"[{l_value}]\n");

                if (m_sync.ScriptRunner.IsBusy)
                {
                    Console.Write("\n[SCR_MSG]:[");
                    Thread.Sleep(100);
                    // Polls every 50 ms and stops once the runner is no longer busy or its status
                    // has become Idle.
                    while (m_sync.ScriptRunner.IsBusy && (m_sync.ScriptRunner.ScriptSync.Status != UFE_ScriptSynchronization.ScriptStatus.Idle))
                    {
                        Thread.Sleep(50);
                        if (Console.KeyAvailable)
                        {
                            // ReadKey(true) does not echo the key, and keys other than the
                            // continue key are discarded.
                            char l_char = Char.ToUpper(Console.ReadKey(true).KeyChar);
                            if (l_char == m_continueChar)
                            {
                                // Resumes only a suspended script; a null ScriptSync counts as not
                                // suspended.
                                if (m_sync.ScriptRunner.IsBusy && (m_sync.ScriptRunner.ScriptSync?.SuspendFlag ?? false))
                                    m_sync.ScriptRunner.ScriptSync.ResumeExecution();
                            }
                        }
                    }
                    Console.Write("]\n[SCR_RET]:[Completed]\n");
                }
            }
            catch (ThreadAbortException)
            {
                // ResetAbort cancels the pending abort so this handler can stop the acquisition
                // and print the result.
                Thread.ResetAbort();
                if (x_boardScripting.IsTransferingData)
                {
                    Console.WriteLine("Stopping acquisition...\n");
                    x_boardScripting.AbortAcquisition();
                }
                Console.Write("]\n[RET]:[Aborted]");
            }
            catch (Exception e)
            {
                // Only the outermost and innermost messages are shown. For example "Invoke failed"
                // wrapping "Timeout" prints "]\n[ERR]:[Invoke failed: Timeout]\n[RET]:[False]\n".
                String l_ret = "]\n[ERR]:[" + e.Message;
                Exception innerex = e;
                while (innerex.InnerException != null)
                {
                    innerex = innerex.InnerException;
                }
                if (innerex != e)
                {
                    l_ret = l_ret + ": " + innerex.Message;
                }
                l_ret = l_ret + "]\n[RET]:[False]\n";
                Console.Write(l_ret);
            }
            // Checked after every outcome, including success.
            if (m_link.UserInput.PendingException != null)
            {
                Console.Write("[ERR]:[" + m_link.UserInput.PendingException.Message + "]");
            }
        }

        /// <summary>
        /// x_script selects between the script function list and the command-line list, which also
        /// prints usage.
        /// </summary>
        public static void Help(bool x_script, Type x_boardScriptingClass, UFE_BaseSynchronization x_appScriptingObject = null)
        {
            if (x_script)
            {
                Console.WriteLine("\nList of functions usable for the script file run from the command line:");
                Console.WriteLine(UFE_ScriptSynchronization.BuildHelp(x_appScriptingObject, x_boardScriptingClass, true));
                Console.WriteLine("\nWarning : These are functions usable only in a script");
            }
            else
            {
                Console.WriteLine("\nList of functions usable for the command line:");
                Console.WriteLine(UFE_GenericReflection.BuildHelp(false, typeof(UFE_PritaRel.Scripting.UFE_SocketServer.Synchronization), x_appScriptingObject, x_boardScriptingClass, typeof(VisibleFromInterpreterAttribute), null));
                Console.WriteLine("\nType '[/d] [/bid:#bid] #busNum CMD'\n  #busNum = USB bus number\n  CMD = command from the list above");
                Console.WriteLine("  [/bid:#bid] = force the board id to #bid, else use auto board ID");
                Console.WriteLine("  [/d] = display messages while constructing and decoding the CMD");
                Console.WriteLine("usage = Console /d /bid:0 3 BoardLib.HasDevice");
                Console.WriteLine("        Console 0 BoardLib.GetUsbDevices()");
            }
        }

        /// <summary>
        /// A null line from ReadLine means standard input has ended and is turned into
        /// OperationCanceledException. Any other answer is converted to x_varType by
        /// UserInput.CastInput.
        /// </summary>
        object RequestUserInput(string x_message, Type x_varType)
        {
            Console.WriteLine(x_message + "  " + m_abortScript + m_scriptUserReqPrompt);
            string l_answer = Console.ReadLine();
            if (l_answer == null)
                throw new OperationCanceledException();
            return UserInput.CastInput(l_answer, x_varType);
        }

        /// <summary>
        /// Re-prompts until a line equal to "C" in either case returns true; the line is not
        /// trimmed, so " c" re-prompts. End of input returns false.
        /// </summary>
        bool ShowDialogOKAbort(string x_message)
        {
            do
            {
                Console.WriteLine(x_message + "\n" + m_continueAbortScript);
                string l_answer = Console.ReadLine();
                if (l_answer == null)
                    return false;
                if (l_answer.ToUpper() == m_continueChar.ToString())
                    return true;
            } while (true);
        }

        /// <summary>
        /// "C" returns OK and "E" returns Cancel, in either case. End of input returns Abort, and
        /// any other line re-prompts.
        /// </summary>
        UserInputResponse ShowDialogOKCancelAbort(string x_message)
        {
            do
            {
                Console.WriteLine(x_message + "\n" + m_continueEscapeAbortScript);
                string l_answer = Console.ReadLine();
                if (l_answer == null)
                    return UserInputResponse.Abort;
                if (l_answer.ToUpper() == m_continueChar.ToString())
                    return UserInputResponse.OK;
                if (l_answer.ToUpper() == m_escapeChar.ToString())
                    return UserInputResponse.Cancel;
            } while (true);
        }


        /// <summary>
        /// These config members use m_link, so they work only after Run has created the link.
        /// </summary>
        public void NewConfig()
        {
            m_link.NewConfig();
        }

        /// <summary>
        /// The link's message is printed whenever it is non-null, on success or failure. Exceptions
        /// are printed and false is returned.
        /// </summary>
        public bool OpenConfigFile(string x_filename)
        {
            bool l_return = false;
            try
            {
                string l_retMsg;
                l_return = m_link.OpenConfigFile(x_filename, out l_retMsg);
                if (l_retMsg != null)
                    Console.WriteLine(l_retMsg);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return l_return;
        }

        /// <summary>
        /// A null filename is passed unchanged to the link.
        /// </summary>
        public bool SaveConfigFile(string x_filename = null)
        {
            bool l_return = false;
            try
            {
                l_return = m_link.SaveConfigFile(x_filename);
            }
            catch (Exception e)
            { Console.WriteLine(e.Message); }
            return l_return;
        }
    }
}
