using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BoardStandIn;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Scripting;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;
using Xunit;

namespace PritaRel.Tests
{
    /// <summary>The USB board link joined as PritaRel MainWindow does, on the board stand-in; a user who answers every message.</summary>
    public sealed class BoardFixture : IDisposable
    {
        public readonly StandInBoard Board = StandInBoard.Boards[0];
        /// <summary>
        /// Written from the UserInput callback and read through BoardTests.Messages, so access is
        /// under a lock on the list.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// An optional hook, called with the bare text of each message, so a test can act on a
        /// prompt as a user would.
        /// </summary>
        public Action<string> OnMessage;
        public readonly Settings<BaseAppSettings.Application> Settings;
        public readonly UserInput UserInput;
        public readonly MainThread MainThread = new MainThread(a => a());
        public readonly USBBoardLink Link;

        public BoardFixture()
        {
            // Settings, the configuration description and the boot programmer are all found
            // relative to the program folder.
            Environment.CurrentDirectory = Utils.ApplicationPath;
            // The first file does not exist, so the values come from the defaults file.
            Settings = new Settings<BaseAppSettings.Application>("absent-app-settings.json", "app-settings-defaults.json");
            // Records each prompt and answers Yes to yes/no questions and OK to anything else, so
            // no operation blocks waiting for a user.
            UserInput = new UserInput((x_text, x_title, x_buttons) =>
            {
                lock (Messages) Messages.Add(x_title + ": " + x_text);
                OnMessage?.Invoke(x_text);
                return x_buttons == UserInputChoices.YesNo ? UserInputResponse.Yes : UserInputResponse.OK;
            });
            // The link is made once here and shared by every test, so later tests depend on
            // earlier ones leaving the board answerable.
            Link = NewLink(new DataTreeRoot(JsonConverter.LoadConfigDescTree("config-desc.json", false)));
            Link.SelectUsbDevice(0, false);
        }

        /// <summary>
        /// The protocol factory sends its messages through the same UserInput under the title
        /// "Protocol", so they reach Messages as well. The last delegate gives the link the
        /// automatic board ID from the settings.
        /// </summary>
        public USBBoardLink NewLink(DataTreeRoot x_tree) => new USBBoardLink(x_tree, Settings.BoardLibSettings,
            x_usb => new App.Protocol(x_usb, Settings.BoardLibSettings, x_msg => UserInput.Show(x_msg, "Protocol")), MainThread, UserInput,
            () => Settings.BoardLibSettings.BoardId.AutoBoardId);

        public string Versions { get { var e = Board.Engine; return $"Versions (PID/Top/Lib/HW): {e.ProductId} / {e.TopVersion}.{e.TopBuild} / {e.LibraryVersion} / {e.HardwareVersion}"; } }

        public void Dispose() => Link.Dispose();
    }

    public class BoardTests : IClassFixture<BoardFixture>
    {
        private readonly BoardFixture m_f;
        private USBBoardLink Link => m_f.Link;
        /// <summary>
        /// Joins the messages logged so far with newlines, for Contains checks and as the reason
        /// text of a failed Assert.True.
        /// </summary>
        private string Messages { get { lock (m_f.Messages) return string.Join("\n", m_f.Messages); } }

        /// <summary>
        /// Resets the shared state each test depends on: auto-responding off, any pending exception
        /// from an earlier test flushed, and the message log emptied.
        /// </summary>
        public BoardTests(BoardFixture x_fixture)
        {
            m_f = x_fixture;
            m_f.UserInput.AutoRespond = AutoRespondType.Disabled;
            m_f.UserInput.FlushPendingException();
            lock (m_f.Messages) m_f.Messages.Clear();
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or x_ms passes. The result of the last poll
        /// decides the assertion, so a condition that becomes true on the final poll still passes.
        /// </summary>
        private static void WaitFor(Func<bool> x_done, int x_ms = 5000)
        {
            var l_watch = Stopwatch.StartNew();
            bool l_done;
            while (!(l_done = x_done()) && l_watch.ElapsedMilliseconds < x_ms) Thread.Sleep(20);
            Assert.True(l_done);
        }

        /// <summary>
        /// Files go in a fixed "pritarel-tests" folder under the temp path, created on demand and
        /// reused between runs.
        /// </summary>
        private static string TempFile(string x_name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pritarel-tests")).FullName, x_name);

        [Fact]
        public void ConnectReadsFirmwareVersion()
        {
            // An empty warning means the version was read without complaint.
            Assert.True(Link.HasDevice);
            Assert.Equal(m_f.Versions, Link.GetFirmwareVersion(out string l_warning));
            Assert.Equal("", l_warning);
        }

        [Fact]
        public void ConfigurationSentVerifiedAppliedAndReadBack()
        {
            // Two variables are set in the data tree: one in the FPGA block and one ASIC channel.
            Link.SetVariable("FPGA.GlobalControl.L1HoldHG_Delay", 77);
            Link.SetVariable("ASICs.ASIC1.Channel31.Threshold", 1000);

            // The message log is passed as the failure text, so any protocol error shows in the
            // test output.
            Assert.True(Link.BoardConfigure(), Messages);
            Assert.Equal(7, m_f.Board.Engine.AppliedDevices);
            // The tree is overwritten with other values before the read-back. Getting 77 and 1000
            // back afterwards shows the values came from the board and not from the tree.
            Link.SetVariable("FPGA.GlobalControl.L1HoldHG_Delay", 40);
            Link.SetVariable("ASICs.ASIC1.Channel31.Threshold", 250);
            Link.ReadActiveDevicesConfig();

            Assert.Equal((ushort)77, Link.GetUInt16Variable("FPGA.GlobalControl.L1HoldHG_Delay"));
            Assert.Equal((ushort)1000, Link.GetUInt16Variable("ASICs.ASIC1.Channel31.Threshold"));
        }

        [Fact]
        public void DirectParametersSetAndStatusRead()
        {
            Link.SetVariable("Board.DirectParam.ExtClkSel", true);
            Link.SetVariable("Board.DirectParam.HvOn", true);

            // Sends the two direct-parameter flags set above.
            Assert.True(Link.SetDirectParameters(), Messages);

            // Compares the direct-parameter word the engine received with the value expected for
            // these two flags.
            Assert.Equal(0x180, m_f.Board.Engine.DirectParameters);
            Assert.True(Link.GetBoolVariable("Board.StatusParam.ExtClkSelLocked")); // the board locks on the clock selected
        }

        [Fact]
        public void DaqStartAndStopWriteFile()
        {
            string l_file = TempFile("daq.bin");

            // Starts a readout that streams into the file in the background. Polling XferBytes
            // proves data arrived before the stop.
            Assert.True(Link.StartAsyncAcquisition(l_file), Messages);
            WaitFor(() => Link.XferBytes > 0);
            Link.StopAcquisition();
            // The transfer ends on its own thread, so the test waits for it before reading the
            // file.
            WaitFor(() => !Link.IsTransferingData);

            byte[] l_data = File.ReadAllBytes(l_file);
            Assert.Equal(0xF0010000u, BitConverter.ToUInt32(l_data, l_data.Length - 4)); // DAQ END of board 0

            // The board misses the stop request: the error is shown and the transfer still ends.
            Assert.True(Link.StartAsyncAcquisition(l_file), Messages);
            WaitFor(() => Link.XferBytes > 0);
            m_f.Board.Engine.BoardId = 5;
            try
            {
                Link.StopAcquisition();
                WaitFor(() => !Link.IsTransferingData, 10000);
            }
            finally { m_f.Board.Engine.BoardId = 0; }
            Assert.Contains("timeout or wrong board ID", Messages);
            // A second stop, now with the IDs matching again, reaches the board that was left
            // reading out, so later tests do not start on a running readout.
            Link.StopAcquisition();   // the board, still reading out, is stopped

            // A file that can't be created: the start fails and gives the GUI back.
            var l_gui = new List<GuiEnable>();
            Action<GuiEnable> l_onGui = l_gui.Add;
            Link.OnGuiEnabled += l_onGui;
            // The folder does not exist, so the file can't be opened. The start returns false, and
            // the last GUI state raised must be AllEnabled so the user can act again.
            Assert.False(Link.StartAsyncAcquisition(TempFile(Path.Combine("absent-folder", "daq.bin"))));
            Link.OnGuiEnabled -= l_onGui;
            Assert.Contains("Error accessing DAQ file", Messages);
            Assert.Equal(GuiEnable.AllEnabled, l_gui.Last());
        }

        [Fact]
        public void Fx3VersionLedAndDmaSize()
        {
            string l_dma = null;

            Assert.Equal(new VersionNumber(m_f.Board.Fx3Major, m_f.Board.Fx3Minor), Link.FX3FwVersion);
            Assert.True(Link.EnableLed(false));
            Assert.False(m_f.Board.LedOn);
            Assert.True(Link.EnableLed(true));
            Assert.True(m_f.Board.LedOn);
            Assert.True(Link.GetDmaSize(ref l_dma));
            Assert.Contains($"Dma buffer size = {m_f.Board.DmaInfo[0]} x PacketSize = {m_f.Board.DmaInfo[0] * StandInBoard.MaxPacketSize}", l_dma);
            Assert.Contains($"Dma buffers nb = {m_f.Board.DmaInfo[1]}", l_dma);
        }

        // A Cypress image: "CY" header, records (word count, load address, words), end record (0, entry), checksum.
        private static byte[] Image(params uint[] x_words)
        {
            // Layout: 4 header bytes, a word count, the load address, the words, an end record
            // with count 0 and the entry address, then the uint sum of the words. The sum wraps on
            // overflow. The size is 24 + 4n bytes, so Image(1, 2, 3, 4) is 40 bytes.
            var l_img = new List<byte> { (byte)'C', (byte)'Y', 0x1C, 0xB0 };
            l_img.AddRange(BitConverter.GetBytes(x_words.Length));
            l_img.AddRange(BitConverter.GetBytes(0x40000000));
            foreach (uint l_word in x_words) l_img.AddRange(BitConverter.GetBytes(l_word));
            l_img.AddRange(BitConverter.GetBytes(0));
            l_img.AddRange(BitConverter.GetBytes(0x40000000));
            l_img.AddRange(BitConverter.GetBytes(x_words.Aggregate(0u, (s, w) => s + w)));
            return l_img.ToArray();
        }

        [Fact]
        public void Fx3UpgradeOfImageFile()
        {
            // The boot programmer image the host loads into RAM, from 'util' beside the program.
            string l_programmer = Path.Combine(Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "util")).FullName, "CyBootProgrammer.img");
            // Keeps 18 of 40 bytes: the 12 bytes of header, count and address, then 6 bytes, which
            // is one and a half words of the first record.
            File.WriteAllBytes(l_programmer, Image(1, 2, 3, 4).Take(18).ToArray());   // cut inside its first record
            // 70 words, 304 bytes. Word i is i * 0x01010101, so each word repeats one byte: word 2
            // is 0x02020202.
            byte[] l_image = Image(Enumerable.Range(0, 70).Select(i => (uint)i * 0x01010101).ToArray());
            string l_file = TempFile("fx3.img");
            File.WriteAllBytes(l_file, l_image);
            string l_done = null;
            Action<string> l_onDone = x_msg => l_done = x_msg;
            Link.OnFx3UpgradeDone += l_onDone;
            m_f.OnMessage = x_text => { if (x_text.Contains("SDA switch to ON")) m_f.Board.SdaSwitch = true; };
            try
            {
                // SDA switch off at power-on: the chip boots its USB bootloader, which the user selects.
                m_f.Board.SdaSwitch = false;
                m_f.Board.PowerCycle();
                Link.SelectUsbDevice(0, false);
                Assert.Equal(StandInBoard.BootMode.Bootloader, m_f.Board.Mode);

                // The first attempt uses the truncated boot programmer and must end with the
                // corrupt-image message. The second, with a whole programmer, must succeed.
                Link.Fx3Upgrade(l_file);
                WaitFor(() => l_done != null, 10000);
                Assert.Contains("image file is truncated or corrupt", l_done);
                File.WriteAllBytes(l_programmer, Image(1, 2, 3, 4));
                l_done = null;

                Link.Fx3Upgrade(l_file);
                WaitFor(() => l_done != null, 10000);

                Assert.Contains("succeeded", l_done);
                Assert.DoesNotContain("Exception", Messages);
                // The EEPROM must hold the image exactly, followed by at least 128 untouched 0xFF
                // bytes.
                Assert.Equal(l_image.Concat(Enumerable.Repeat((byte)0xFF, 128)), m_f.Board.Eeprom.Take(l_image.Length + 128)); // nothing past the image
                // The user switches the board off and on: it boots the new image.
                m_f.Board.PowerCycle();
                Assert.True(Link.SelectUsbDevice(0, false), Messages);
                Assert.Equal(m_f.Versions, Link.GetFirmwareVersion(out _));
            }
            finally
            {
                Link.OnFx3UpgradeDone -= l_onDone;
                m_f.OnMessage = null;
                m_f.Board.SdaSwitch = true;
                // Restores a normal boot and a selected device if the test stopped partway, so the
                // shared link works for the tests after it.
                if (!Link.HasDevice) { m_f.Board.PowerCycle(); Link.SelectUsbDevice(0, false); }
            }
        }

        [Fact]
        public void ScriptCallsBoardLib()
        {
            string l_script = TempFile("script.cs");
            File.WriteAllText(l_script, "void ScriptMain() { Console.WriteLine(\"FW: \" + BoardLib.GetFirmwareVersion()); }");
            // The runner joins the shared link, a console interpreter, a callback that always
            // returns true, and application scripting with no window.
            var l_runner = new ScriptRunner(Link, new ConsoleInterpreter(), () => true, new App.AppScripting(null));
            var l_end = new ManualResetEvent(false);
            l_runner.DoRunWorkerCompleted += _ => l_end.Set();
            var l_out = new StringWriter();
            var l_console = Console.Out;
            // The script writes from the runner's own thread, so the capture writer is wrapped to
            // be thread-safe.
            Console.SetOut(TextWriter.Synchronized(l_out));
            try
            {
                l_runner.Run(l_script, new UFE_SocketServer.ScriptDialogs(l_runner.ScriptSync.ShowingDialog, l_runner.ScriptSync.AbortExecution,
                    (m, t) => null, m => true, m => UserInputResponse.OK, m_f.MainThread));
                // Completion is signalled by DoRunWorkerCompleted, with up to 30 s for compiling
                // and running.
                Assert.True(l_end.WaitOne(30000));
            }
            finally { Console.SetOut(l_console); Environment.CurrentDirectory = Utils.ApplicationPath; }

            Assert.Contains("FW: " + m_f.Versions, l_out.ToString());
            Assert.Contains("Script completed successfully", l_out.ToString());
        }

        [Fact]
        public void SocketServerAnswersCommand()
        {
            // Binding port 0 makes the OS pick a free port. The listener is stopped at once, so
            // the server can bind that port.
            var l_free = new TcpListener(IPAddress.Loopback, 0);
            l_free.Start();
            int l_port = ((IPEndPoint)l_free.LocalEndpoint).Port;
            l_free.Stop();
            var l_worker = new BackgroundWorker();
            var l_server = new UFE_SocketServer(l_worker, new ConcurrentQueue<string>(), Link, new ConsoleInterpreter(), new App.AppScripting(null));
            // Start blocks while serving, so it runs on the worker thread until Stop.
            l_worker.DoWork += (s, e) => l_server.Start(new IPEndPoint(IPAddress.Loopback, l_port));
            l_worker.RunWorkerAsync();
            try
            {
                TcpClient l_client = null;
                // Keeps retrying the connection until the server listens, within WaitFor's 5 s.
                WaitFor(() => { try { l_client = new TcpClient("127.0.0.1", l_port); return true; } catch (SocketException) { return false; } });
                using (l_client)
                {
                    var l_stream = l_client.GetStream();
                    // With a read timeout, a missing answer ends the test with an exception
                    // instead of hanging it.
                    l_stream.ReadTimeout = 5000;
                    byte[] l_cmd = Encoding.UTF8.GetBytes("BoardLib.GetFirmwareVersion()\r");
                    l_stream.Write(l_cmd, 0, l_cmd.Length);
                    var l_reader = new StreamReader(l_stream);
                    string l_line;
                    // A command ends with a carriage return. Lines before the "[RET]:" answer,
                    // such as echoes or logs, are skipped.
                    while (!(l_line = l_reader.ReadLine()).StartsWith("[RET]:")) { }
                    Assert.Equal("[RET]:[" + m_f.Versions + "]", l_line);
                }
            }
            finally
            {
                // Stopping the server lets Start return, and the wait for the worker keeps the
                // port from being held into the next test.
                l_server.Stop();
                WaitFor(() => !l_worker.IsBusy);
            }
        }

        /// <summary>The Console program: a command on device 0, then on a device index outside the list.</summary>
        [Fact]
        public void ConsoleInterpreterRunsCommand()
        {
            var l_out = new StringWriter();
            var l_console = Console.Out;
            Console.SetOut(l_out);
            try
            {
                ConsoleApp.MainClass.Main(new[] { "0", "BoardLib.GetFirmwareVersion()" });
                ConsoleApp.MainClass.Main(new[] { "9", "BoardLib.HasDevice" });
            }
            finally { Console.SetOut(l_console); }

            Assert.Contains("[RET]:[" + m_f.Versions + "]", l_out.ToString());
            // Carriage returns are dropped, so the check matches whichever line endings were
            // written.
            Assert.Contains("[ERR]:[Error Device Index: The device index #9 can not be selected from the USB list\nDevices connected on USB are:\n0: ", l_out.ToString().Replace("\r", ""));
        }

        [Fact]
        public void WrongCrcAnswerReported()
        {
            // Offsets the CRC in the engine's answer by 1, so the link's check fails and
            // configuration returns false.
            m_f.Board.Engine.CrcAnswerOffset = 1;
            try { Assert.False(Link.BoardConfigure()); }
            finally { m_f.Board.Engine.CrcAnswerOffset = 0; }

            Assert.Contains("Error during 'Send Configuration' protocol communication", Messages);
            Assert.Contains("differs from expected answer", Messages);
        }

        [Fact]
        public void StopWithoutReadoutOnlyEnablesGui()
        {
            var l_gui = new List<GuiEnable>();
            Action<GuiEnable> l_onGui = l_gui.Add;
            Link.OnGuiEnabled += l_onGui;
            Link.StopAcquisition();
            Link.OnGuiEnabled -= l_onGui;

            // With no readout running, stopping raises only one AllEnabled event and shows no
            // message.
            Assert.Equal(new[] { GuiEnable.AllEnabled }, l_gui.ToArray());
            Assert.Equal("", Messages);
        }

        [Fact]
        public void CommandToAbsentBoardIdReported()
        {
            Link.SetBoardId(5, false);
            try { Assert.Null(Link.GetFirmwareVersion(out _)); }
            finally { Link.SetBoardId(0, false); }

            Assert.Contains("timeout or wrong board ID", Messages);
            Assert.Equal(m_f.Versions, Link.GetFirmwareVersion(out _));
        }
    }
}
