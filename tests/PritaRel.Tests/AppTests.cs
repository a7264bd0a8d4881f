using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BoardStandIn;
using Newtonsoft.Json.Linq;
using PritaRel.App;
using PritaRel.Board;
using PritaRel.Graphics;
using PritaRel.Scripting;
using PritaRel.Tools;
using Xunit;
using static PritaRel.Tools.AmplHistoPlot;

namespace PritaRel.Tests
{
    /// <summary>The program's MainWindow on the board stand-in, its GTK loop on a thread of its own.</summary>
    public sealed class AppFixture : IDisposable
    {
        /// <summary>
        /// Thread that runs Gui.Init, builds the window and then stays inside the GTK main loop
        /// until Dispose quits it.
        /// </summary>
        readonly Thread m_gui;
        public MainWindow Window;
        public BoardLink Link => Window.Link;
        public LibMenu Menu;
        public AppScripting App => (AppScripting)Window.AppScriptingObject;
        /// <summary>
        /// Per-fixture temp folder with a fresh GUID name, so runs never share files; Dispose
        /// deletes it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Cached path of the DAQ file; null until Daq has run once.
        /// </summary>
        string m_daq;

        public AppFixture()
        {
            // The working directory is set to the program's folder before the window is built.
            Environment.CurrentDirectory = Utils.ApplicationPath;
            Directory.CreateDirectory(Dir);
            var l_ready = new ManualResetEventSlim();
            // The window is created on the GTK thread itself, and l_ready is set before
            // Application.Run, which does not return until Quit. The thread is a background
            // thread, so the test process can exit even if Quit never takes effect.
            m_gui = new Thread(() => { Gui.Init(); Window = new MainWindow(); l_ready.Set(); Gtk.Application.Run(); }) { IsBackground = true };
            m_gui.Start();
            // Fails the fixture if the window is not built within 60 s.
            Assert.True(l_ready.Wait(60000));
            // The menu object is private to MainWindow, so it is read by reflection from the field
            // m_libMenu; the tests then call its methods directly.
            Menu = (LibMenu)typeof(MainWindow).GetField("m_libMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
        }

        /// <summary>
        /// Runs x_func on the GTK thread and blocks the caller until it ends. An exception thrown
        /// there is caught, carried back and rethrown on the test thread, so assertions inside
        /// x_func fail the test as usual. Calling this from the GTK thread itself would block for
        /// 60 s, since the queued delegate cannot run while that thread waits.
        /// </summary>
        public T OnGui<T>(Func<T> x_func)
        {
            T l_ret = default(T);
            Exception l_exc = null;
            var l_done = new ManualResetEventSlim();
            Gtk.Application.Invoke(delegate { try { l_ret = x_func(); } catch (Exception e) { l_exc = e; } l_done.Set(); });
            Assert.True(l_done.Wait(60000));
            if (l_exc != null) throw l_exc;
            return l_ret;
        }

        /// <summary>
        /// Polls x_cond every 20 ms until it is true or x_ms have passed, and returns its last
        /// value, so a condition that turns true at the very end still counts.
        /// </summary>
        public static bool WaitFor(Func<bool> x_cond, int x_ms = 15000)
        {
            var l_end = DateTime.Now.AddMilliseconds(x_ms);
            bool l_ok;
            while (!(l_ok = x_cond()) && DateTime.Now < l_end) Thread.Sleep(20);
            return l_ok;
        }

        /// <summary>A DAQ file from a short run, as the Board tab makes it.</summary>
        public string Daq()
        {
            // Later calls reuse the file of the first run, so all tests share one acquisition.
            if (m_daq != null) return m_daq;
            string l_file = Path.Combine(Dir, "run.daq");
            // Configures the board before starting, with the mode the Board tab uses.
            Assert.True(OnGui(() => Link.BoardConfigure(ConfigureMode.SendVerifyApply)));
            Assert.True(OnGui(() => Link.StartAsyncAcquisition(l_file)));
            // Waits until more than 20000 bytes have come in, which DaqWritesFileAfterResets
            // checks on the file size.
            Assert.True(WaitFor(() => Link.XferBytes > 20000));
            OnGui(() => { Link.StopAcquisition(); return 0; });
            // Waits for the transfer to end after the stop, so the file is complete before anyone
            // reads it.
            Assert.True(WaitFor(() => !Link.IsTransferingData));
            return m_daq = l_file;
        }

        public void Dispose()
        {
            // Disposes the link, destroys the window and quits the loop, all on the GTK thread;
            // Quit lets Application.Run return, so the thread can end.
            OnGui(() => { (Link as IDisposable)?.Dispose(); Window.Destroy(); Gtk.Application.Quit(); return 0; });
            // Waits at most 10 s for the thread; a thread still running does not keep the process
            // alive because it is a background thread.
            m_gui.Join(10000);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>One program window for all the test classes of the App collection.</summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// All test classes of the "App" collection share one AppFixture and run one after another, so
    /// state left on the window or board carries over from test to test.
    /// </summary>
    [Collection("App")]
    public class AppTests
    {
        const uint NB_CHANNELS = 96;
        readonly AppFixture F;
        static ProtocolEngine Board => StandInBoard.Boards[0].Engine;
        readonly ScriptRunner m_runner;

        public AppTests(AppFixture x_fixture)
        {
            F = x_fixture;
            F.Link.UserInput.AutoRespond = AutoRespondType.Enabled;   // messages to the console, no modal box
            // Drops any error a previous test left queued, so checks on PendingException see only
            // this test's errors.
            F.Link.UserInput.FlushPendingException();
            // As in the script window, the runner hands its Sync and BoardLib to the App commands.
            m_runner = F.OnGui(() => new ScriptRunner(F.Link, F.Menu, null, F.Window.AppScriptingObject));
        }

        /// <summary>
        /// Depth-first search that returns x_w itself when it is a T, else the first T found among
        /// its children in order, or null.
        /// </summary>
        static T Find<T>(Gtk.Widget x_w) where T : Gtk.Widget =>
            x_w as T ?? (x_w as Gtk.Container)?.Children.Select(Find<T>).FirstOrDefault(c => c != null);
        /// <summary>
        /// Finds a direct child item of x_menu whose label text is x_label; First throws if there
        /// is none, which fails the test.
        /// </summary>
        static Gtk.MenuItem Item(Gtk.MenuShell x_menu, string x_label) =>
            x_menu.Children.OfType<Gtk.MenuItem>().First(i => (i.Child as Gtk.Label)?.Text == x_label);
        string P(string x_name) => Path.Combine(F.Dir, x_name);
        /// <summary>
        /// Writes the words as 4-byte values in the machine's byte order and returns the path
        /// inside the fixture folder.
        /// </summary>
        string Write(string x_name, IEnumerable<uint> x_words)
        {
            File.WriteAllBytes(P(x_name), x_words.SelectMany(BitConverter.GetBytes).ToArray());
            return P(x_name);
        }

        [Fact]
        public void StartShowsTabsAndEnabledMenus()
        {
            // The widgets are read on the GTK thread, and only plain values are returned to the
            // test thread.
            var l_state = F.OnGui(() =>
            {
                var l_book = Find<Gtk.Notebook>(F.Window);
                var l_bar = Find<Gtk.MenuBar>(F.Window);
                // Item1 is the tab labels joined with commas; Item2 and Item3 are whether the File
                // menu and the Util > FX3 submenu are sensitive.
                return Tuple.Create(string.Join(",", l_book.Children.Select(c => ((Gtk.Label)l_book.GetTabLabel(c)).Text)),
                    Item(l_bar, "File").Submenu.Sensitive, Item((Gtk.Menu)Item(l_bar, "Util").Submenu, "FX3").Submenu.Sensitive);
            });
            Assert.Equal("Board,FPGA,ASICs,Debug", l_state.Item1);
            Assert.True(l_state.Item2 && l_state.Item3, "File and FX3 menus enabled");
        }

        [Theory]
        [InlineData("cfg.json")]
        [InlineData("cfg.xml")]
        public void ConfigSavedNewAndOpenedAgain(string x_name)
        {
            // Each file name is tested as given, one JSON and one XML, so both save formats are
            // covered.
            string l_file = P(x_name);
            var l_hv = F.Link.Board.DirectParameters.GetVar("HvOn");
            // HvOn is set true, saved, and then NewConfig is expected to reset it to false, which
            // the next line checks.
            F.OnGui(() => { l_hv.Value = true; F.Menu.SaveConfigFile(l_file); F.Menu.NewConfig(); return 0; });
            Assert.Equal(false, l_hv.Value);
            // Opening the saved file must succeed and bring HvOn back to true.
            Assert.True(F.OnGui(() => F.Menu.OpenConfigFile(l_file)) && (bool)l_hv.Value);
            // A script's SaveConfigFile() without a name saves under the current name.
            F.OnGui(() => { l_hv.Value = false; return m_runner.BoardLinkScripting.SaveConfigFile(); });
            // Because the file was just opened, the unnamed script save wrote to l_file, so this
            // reopen gives the false value set before that save.
            F.OnGui(() => F.Menu.OpenConfigFile(l_file));
            Assert.Equal(false, l_hv.Value);
            // A save that fails is reported.
            Assert.False(F.OnGui(() => F.Menu.SaveConfigFile(P(Path.Combine("absent-folder", x_name)))));
        }

        /// <summary>Answers the next file or folder picker with x_path, as a user would.</summary>
        static void Pick(string x_path) => GLib.Timeout.Add(50, () =>
        {
            // Looks for a visible file chooser among all toplevel windows; until one shows up,
            // returning true keeps the 50 ms timer running.
            var l_fc = Gtk.Window.ListToplevels().OfType<Gtk.FileChooserDialog>().FirstOrDefault(d => d.Visible);
            if (l_fc == null) return true;
            // A picker in folder mode gets its current folder set, any other picker gets its
            // filename set. Returning true lets the next tick check that Filename now equals
            // x_path before answering.
            if (l_fc.Filename != x_path) { if (l_fc.Action == Gtk.FileChooserAction.SelectFolder) l_fc.SetCurrentFolder(x_path); else l_fc.SetFilename(x_path); return true; }
            // Accept answers the dialog as an OK click would, and returning false stops the timer.
            l_fc.Respond(Gtk.ResponseType.Accept);
            return false;
        });

        /// <summary>Util > Config > Export Configuration BitArray, then Import of one device's file with only that device selected.</summary>
        [Theory]
        [InlineData("FPGA", "FPGA.GlobalControl.L1HoldHG_Delay")]
        [InlineData("ASIC1", "ASICs.ASIC1.Channel31.Threshold")]
        public void DeviceBitArrayExportedThenImported(string x_device, string x_var)
        {
            // A separate export folder for each device case, made before the menu is used.
            string l_dir = Directory.CreateDirectory(P("bits-" + x_device)).FullName;
            F.OnGui(() =>
            {
                // The Util > Config submenu, found by its labels as a user would find it.
                var l_config = (Gtk.Menu)Item((Gtk.Menu)Item(Find<Gtk.MenuBar>(F.Window), "Util").Submenu, "Config").Submenu;
                // Every active config device except the one under test; they are removed before
                // the import and put back after it.
                var l_others = F.Link.ActiveConfigDevices.Where(d => d.Name != x_device).ToArray();
                F.Link.SetVariable(x_var, 77);
                // The picker answer is queued before the item is activated, so the timer is
                // already waiting when the export dialog opens.
                Pick(l_dir);
                Item(l_config, "Export Configuration BitArray").Activate();
                // Changes the variable after the export, so reading 77 at the end can only come
                // from the imported file.
                F.Link.SetVariable(x_var, 5);
                foreach (var d in l_others) F.Link.RemoveActiveConfigDevice(d);
                // The export writes one file per device, named
                // configuration-BitArray-<device>.txt; the import gets the file of the device
                // under test.
                Pick(Path.Combine(l_dir, "configuration-BitArray-" + x_device + ".txt"));
                Item(l_config, "Import Configuration BitArray").Activate();
                // The removed devices are added back, so later tests in the collection see the
                // full device list.
                foreach (var d in l_others) F.Link.AddActiveConfigDevice(d);
                return 0;
            });
            // The imported file restored the 77 written before the export.
            Assert.Equal((ushort)77, F.Link.GetUInt16Variable(x_var));
        }

        /// <summary>Quit: an error of the protocol's serial thread when the GTK loop no longer runs, as at exit; the program's handler must not wait for that loop.</summary>
        [Fact]
        public void ProtocolErrorHandlerReturnsWithoutGtkLoop()
        {
            // The protocol's private serial-thread error handler, read by reflection, so it can be
            // called as that thread would call it.
            var l_handler = (Action<string>)typeof(UFE_PritaRel.Protocol.UFE_Protocol).GetField("m_serialThreadExceptionHdl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(F.Link.Protocol);
            var l_loopStopped = new ManualResetEventSlim();
            // Holds the GTK loop inside this delegate for up to 10 s, so no other invoked work can
            // run there, as after the loop has stopped.
            Gtk.Application.Invoke(delegate { l_loopStopped.Wait(10000); });
            // The handler runs on a pool thread and must return within 3 s. The finally block
            // releases the loop either way, so later OnGui calls are not stuck.
            try { Assert.True(System.Threading.Tasks.Task.Run(() => l_handler("Thread was being aborted.")).Wait(3000)); }
            finally { l_loopStopped.Set(); }
            // Runs on the GTK thread after the loop is free again and drops the message the
            // handler queued, so it does not show up in later tests.
            F.OnGui(() => F.Link.UserInput.FlushPendingException());   // the message it queued
        }

        [Fact]
        public void BoardConfiguredInEachMode()
        {
            // Each mode is tried on all devices of the data tree. The mode's name is the assertion
            // message, so a failure shows which mode failed.
            foreach (var l_mode in new[] { ConfigureMode.Send, ConfigureMode.ValidWord, ConfigureMode.Apply, ConfigureMode.Verify, ConfigureMode.Read })
                Assert.True(F.OnGui(() => F.Link.BoardConfigure(l_mode, F.Link.DataTree.Devices.ToList(), true)), l_mode.ToString());
            // The engine records which devices were applied; the value checked is 0b111 after the
            // loop.
            Assert.Equal(0b111, Board.AppliedDevices);
            Assert.Equal(34, Board.Config(1).Length);   // ASIC: 528 bits in 34 arguments
            Assert.Null(F.Link.UserInput.PendingException);   // the completion notice is no error
            // A status read over the same link must still succeed after all the modes.
            Assert.True(F.OnGui(() => F.Link.ReadStatus()));
        }

        [Fact]
        public void DaqWritesFileAfterResets()
        {
            // Uses the shared run file; Daq builds it on first use.
            byte[] l_data = File.ReadAllBytes(F.Daq());
            // The file is larger than the 20000 bytes Daq waited for before stopping.
            Assert.True(l_data.Length > 20000);
            // The Board tab's reset options were written before the start.
            Assert.Equal(0x7F, Board.DirectParameters & 0x7F);
        }

        [Fact]
        public void DaqFileProcessedByAppCommands()
        {
            // The same shared run file is given to each App command; each one writes its output
            // next to it.
            string l_daq = F.Daq();
            F.App.DaqToCsv(l_daq);
            var l_csv = File.ReadAllLines(Path.ChangeExtension(l_daq, ".csv"));
            // The CSV's last line must start with the end-of-DAQ marker, which shows the whole
            // file was converted.
            Assert.StartsWith("Special / DAQ END;", l_csv.Last());

            F.App.GtrigAndSpillCheck(l_daq);
            // No error file means the check found nothing wrong in a real run.
            Assert.False(File.Exists(Path.ChangeExtension(l_daq, null) + "-GtrigSpillErr.txt"));

            // Run with the last argument true, then false; the two runs write the CompareHG and
            // CompareLG files that the loop below reads.
            F.App.DaqToAmplitudeHistogram(l_daq, 1, true);
            F.App.DaqToAmplitudeHistogram(l_daq, 1, false);
            foreach (var l_id in new[] { "CompareHG", "CompareLG" })
            {
                var l_histo = File.ReadAllLines(Path.ChangeExtension(l_daq, $".AmplHisto.{l_id}.CH1.csv"));
                // Each histogram file must have exactly 4097 lines, and its first line must not
                // hold "[NB=0]".
                Assert.Equal(4097, l_histo.Length);
                Assert.DoesNotContain("[NB=0]", l_histo[0]);
            }
            var l_time = new DaqProcess(NB_CHANNELS);
            // The error callback fails the test on any non-empty message. The channel selection is
            // { 2, 0, 0, 0 } with only the first entry enabled.
            l_time.startDaqToTimeHisto(l_daq, P("t.csv"), (m, e, t) => Assert.Equal("", m), DaqProcess.EdgeType.TimeDiff,
                new ChannelsSelection(new uint[] { 2, 0, 0, 0 }, new[] { true, false, false, false }, false, NB_CHANNELS));
            // More than 100 events must land in bin 2 of the time histogram.
            Assert.True(l_time.Histogram.NbBinEvents[2] > 100);
            // writeErrors returns null and reports no errors for this file.
            Assert.Null(l_time.writeErrors(out bool l_errors));
            Assert.False(l_errors);
        }

        [Fact]
        public void GtrigSpillCheckReportsGapAndFifoFull()
        {
            // One spill of 200 gtrig events, tag 100 missing, a FIFO FULL word after event 150.
            var l_words = new List<uint> { 0x00000001, 0x70000010 };
            // Event t gets tag t below 100 and t + 1 from 100 on, so tag 100 is never written and
            // tag 99 is followed by 101.
            for (uint t = 1; t <= 200; t++)
            {
                uint l_tag = t < 100 ? t : t + 1;
                // Three words per event: header with the tag, trailer 1 with the tag, trailer 2.
                l_words.AddRange(new[] { 0x10000000 | l_tag, 0x40000000 | l_tag, 0x50000000u });
                // The extra word comes right after the three words of event 150.
                if (t == 150) l_words.Add(0xF0000010);
            }
            // The closing words of the file, after the last event.
            l_words.AddRange(new[] { 0x60000001u, 0x60100000u, 0x70000020u, 0xF0010000u });
            F.App.GtrigAndSpillCheck(Write("gap.daq", l_words));

            // Only lines starting with "Error" are counted, so other report lines are ignored.
            var l_errors = File.ReadAllLines(P("gap-GtrigSpillErr.txt")).Where(l => l.StartsWith("Error")).ToArray();
            Assert.Equal(2, l_errors.Length);
            // Word positions count from 1: two leading words plus 3 × 99 words of events 1 to 99
            // is 299 words, so the header of event 100, holding tag 101, is word 300.
            Assert.EndsWith("read Tag[101] for previous Tag[99] at word 300", l_errors[0]);
            // 2 + 3 × 150 = 452 words come before the word added after event 150, so it is word
            // 453.
            Assert.Equal("Error 1:FIFO FULL detected at word read 453", l_errors[1]);
        }

        [Fact]
        public void TdmFileSplitIntoOneDaqPerSlot()
        {
            // One block for slot 0 and one for slot 2, each made of a start word, three event
            // words and an end word.
            var l_words = new List<uint>();
            foreach (uint l_slot in new uint[] { 0, 2 })
            {
                // l and h both start at the start word. For each following word, l adds the word
                // and h adds the new l, so h sums the successive values of l.
                uint l_start = 0xE0000000 | l_slot << 21 | 7, l = l_start, h = l_start;
                l_words.Add(l_start);
                foreach (uint w in new[] { 0x10000001 + l_slot, 0x40000001 + l_slot, 0x50000000u }) { l_words.Add(w); l += w; h += l; }
                // The end word holds the slot, bits of h in bits 11 and up, and the low 11 bits of
                // l; the tool must accept it for the block to be written out.
                l_words.Add(0xE4000000 | l_slot << 21 | (((h >> 22) & 0x3e0) | ((h >> 11) & 0x1f)) << 11 | (l & 0x7ff));
            }
            // The TDM file is split into one DAQ file per slot, named after the input with a
            // --Slot<n> suffix.
            F.App.TDMtoIndividualDaq(Write("tdm.daq", l_words));

            // Slot 0's file holds its 5 words of 4 bytes: 20 bytes.
            Assert.Equal(5 * 4, new FileInfo(P("tdm--Slot0.daq")).Length);
            // In slot 2's file, the word at byte 4 is the first event word, 0x10000001 + 2.
            Assert.Equal(0x10000003u, BitConverter.ToUInt32(File.ReadAllBytes(P("tdm--Slot2.daq")), 4));
        }

        /// <summary>The program itself (scripts need it as entry assembly), its socket server on by the settings.</summary>
        [Fact]
        public void SocketClientRunsCommandsAndScripts()
        {
            // P puts both paths in the fixture folder. The bin folder name holds a space, so paths
            // with spaces are exercised.
            string l_bin = P("app bin"), l_daq = P("script.daq"); // a folder with a space, as a user may install it
            Directory.CreateDirectory(l_bin);
            // Copies every file of the program's folder, so the started copy finds its assemblies
            // and settings.
            foreach (var l_f in Directory.GetFiles(Utils.ApplicationPath)) File.Copy(l_f, Path.Combine(l_bin, Path.GetFileName(l_f)), true);
            // Binding to port 0 lets the system pick a free port; the listener is stopped right
            // away and the number is given to the program.
            var l_free = new TcpListener(IPAddress.Loopback, 0);
            l_free.Start();
            int l_port = ((IPEndPoint)l_free.LocalEndpoint).Port;
            l_free.Stop();
            var l_settings = JObject.Parse(File.ReadAllText(Path.Combine(l_bin, "app-settings-defaults.json")));
            // Every SocketServer section of the default settings is replaced: the server is
            // started on that port on loopback.
            l_settings.SelectToken("$..SocketServer").Replace(JObject.Parse($"{{StartSocketServer: true, IPport: {l_port}, LocalIP: [127, 0, 0, 1]}}"));
            File.WriteAllText(Path.Combine(l_bin, "app-settings.json"), l_settings.ToString());
            // The script configures the board, records about 800 ms to l_daq and waits for the
            // transfer to end. Its printed "cfg True" line is checked in the client's answer.
            File.WriteAllText(P("run.cs"), "void ScriptMain() { Console.WriteLine(\"cfg \" + BoardLib.BoardConfigure());" +
                $" BoardLib.StartAcquisition(@\"{l_daq}\", true); Sync.Sleep(800); BoardLib.StopAcquisition(); BoardLib.WaitForEndOfTransfer(); }}");
            // Sleeps 30 s, longer than the client's 20 s read timeout, so the escape sent below
            // must end it early for [SCR_RET] to arrive in time.
            File.WriteAllText(P("sleep.cs"), "void ScriptMain() { Sync.Sleep(30000); Sync.CheckPendingCancel(); }");
            // Prints 3000 lines, so clients can leave while output is still being sent.
            File.WriteAllText(P("print.cs"), "void ScriptMain() { for (int i = 0; i < 3000; i++) Console.WriteLine(\"line \" + i); }");

            // Started with mono from the copied folder; output is redirected and read
            // asynchronously, so a full pipe cannot block the program.
            var l_program = Process.Start(new ProcessStartInfo("mono", "PritaRel.exe")
                { WorkingDirectory = l_bin, UseShellExecute = false, RedirectStandardOutput = true });
            l_program.BeginOutputReadLine();
            try
            {
                TcpClient l_client = null;
                NetworkStream l_stream = null;
                Action connect = () =>
                {
                    // Retries the connection for up to 60 s while the program starts; each try
                    // makes a new TcpClient.
                    Assert.True(AppFixture.WaitFor(() => { try { l_client = new TcpClient(); l_client.Connect(IPAddress.Loopback, l_port); return true; } catch { return false; } }, 60000));
                    l_stream = l_client.GetStream();
                    // Any answer that takes more than 20 s ends the test with an IOException.
                    l_stream.ReadTimeout = 20000;
                };
                connect();
                // Sends one command line and keeps reading until the text received so far contains
                // x_end; returns everything read.
                Func<string, string, string> ask = (x_cmd, x_end) =>
                {
                    var l_bytes = Encoding.UTF8.GetBytes(x_cmd + "\r\n");   // as a terminal sends a line
                    l_stream.Write(l_bytes, 0, l_bytes.Length);
                    var l_answer = new StringBuilder();
                    var l_buf = new byte[4096];
                    while (!l_answer.ToString().Contains(x_end)) l_answer.Append(Encoding.UTF8.GetString(l_buf, 0, l_stream.Read(l_buf, 0, l_buf.Length)));
                    return l_answer.ToString();
                };
                // Messages go to the client; nothing waits for a click in the GUI.
                Assert.Contains("[RET]:[True]", ask("BoardLib.BoardConfigure()", "[RET]"));
                // The script's own printed output comes back on the same connection before its
                // [SCR_RET] line.
                string l_run = ask($"Sync.RunScript(\"{P("run.cs")}\")", "[SCR_RET]");
                Assert.True(l_run.Contains("cfg True") && l_run.Contains("[SCR_RET]:[Completed]"), l_run);
                // Converts the file the script just recorded, so the acquisition must have ended
                // before this.
                ask($"App.DaqToCsv(\"{l_daq}\")", "[RET]");
                Assert.True(File.Exists(Path.ChangeExtension(l_daq, ".csv")));

                // Returns once the start notice is read, while the script is still sleeping.
                ask($"Sync.RunScript(\"{P("sleep.cs")}\")", "starting script");
                ask("\u001bA", "[SCR_RET]");   // well before the script's 30 s sleep ends

                // Clients that leave at once (a reset) during a script's long output, and one after its end: the next
                // client is answered at once, while the script still prints, and again until it has ended.
                for (int i = 0; i < 40; i++)
                {
                    ask($"Sync.RunScript(\"{P("print.cs")}\")", i % 10 == 9 ? "[SCR_RET]" : "line 5");
                    // A zero linger time makes Close reset the connection instead of closing it in
                    // order.
                    if (i % 10 != 9) l_client.LingerState = new LingerOption(true, 0);
                    l_client.Close();
                    connect();
                    // Repeats the query while the answer says a script is still running; the loop
                    // ends once the printing script has finished.
                    while (ask("BoardLib.GetFirmwareVersion()", "[RET]").Contains("A script is running")) { }
                }
                // After 40 reconnects the board must still configure, and the program must still
                // be running.
                Assert.Contains("[RET]:[True]", ask("BoardLib.BoardConfigure()", "[RET]"));
                Assert.False(l_program.HasExited);
            }
            finally
            {
                // The program is always killed, so a failing test leaves no process holding the
                // port.
                l_program.Kill();
                l_program.WaitForExit(5000);
            }
        }

        [Fact]
        public void Fx3VersionDmaSizeAndLed()
        {
            // The window's link is a USB link here, which has the FX3 calls.
            var l_usb = (USBBoardLink)F.Link;
            Assert.Equal("4.1", l_usb.FX3FwVersion.ToString());
            string l_dma = null;
            // GetDmaSize fills l_dma by ref; its text must name 4 DMA buffers.
            Assert.True(F.OnGui(() => l_usb.GetDmaSize(ref l_dma)) && l_dma.Contains("Dma buffers nb = 4"));
            F.OnGui(() => l_usb.EnableLed(false));
            Assert.False(StandInBoard.Boards[0].LedOn);
            F.OnGui(() => l_usb.EnableLed(true));
            Assert.True(StandInBoard.Boards[0].LedOn);
        }

        [Fact]
        public void DebugRegisterSetAndGet()
        {
            // Writes 1234 to debug register 5; the next call reads the same register back on the
            // GTK thread.
            F.OnGui(() => { F.Link.Protocol.userSetCmdDbg(5, 1234, 0); return 0; });
            Assert.Equal((ushort)1234, F.OnGui(() => F.Link.Protocol.userGetDbg(5, 0)));
        }

        [Fact]
        public void HelpDescribesScriptCommands()
        {
            // The help is built from the App scripting object and the USB scripting type; a
            // DaqToCsv description must be in it.
            string l_help = UFE_PritaRel.Scripting.UFE_ScriptSynchronization.BuildHelp(F.Window.AppScriptingObject, typeof(USBBoardScripting), false);
            Assert.Contains("Convert a DAQ to a CSV file", l_help);
        }
    }
}
