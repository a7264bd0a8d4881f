using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EthBoardStandIn;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Graphics;
using PritaRel.Scripting;
using PritaRel.Tools;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.Scripting;
using Xunit;

namespace PritaRel.Tests
{
    /// <summary>
    /// Jobs of the board on Ethernet, through EthBoardLink as a caller creates it, against the
    /// Ethernet board stand-in (stubs/EthBoardStandIn) on 127.0.0.1 (BoardIPs of the settings).
    /// </summary>
    public class EthTests : IDisposable
    {
        /// <summary>
        /// The adding side locks this list, since messages can come from threads other than the
        /// test's.
        /// </summary>
        private readonly List<string> m_messages = new List<string>();
        private readonly Settings<object> m_settings;
        private readonly DataTreeRoot m_tree;
        private readonly EthBoardLink m_link;
        private EthStandInBoard m_board;

        public EthTests()
        {
            Environment.CurrentDirectory = Utils.ApplicationPath;
            m_settings = new Settings<object>("app-settings.json", "app-settings-defaults.json");
            var l_userInput = new UserInput((x_text, x_title, x_buttons) =>
            {
                lock (m_messages) { m_messages.Add(x_title + ": " + x_text); }
                // Yes/No questions get Yes and all others get OK, so no call ever waits for a
                // person.
                return x_buttons == UserInputChoices.YesNo ? UserInputResponse.Yes : UserInputResponse.OK;
            });
            m_tree = new DataTreeRoot(JsonConverter.LoadConfigDescTree("config-desc.json", false, true));
            var l_lib = m_settings.BoardLibSettings;
            // The factory builds a protocol for each Ethernet connection and sends the protocol's
            // messages to UserInput under the title "Protocol", so they also end up in m_messages.
            m_link = new EthBoardLink(m_tree, l_lib, x_eth => new UFE_EthProtocol(x_eth, 0, l_lib.Configuration.BlockSend1Send2SleepMs,
                l_lib.BoardId.BroadcastEn, null, null, x_msg => l_userInput.Show(x_msg, "Protocol")), new MainThread(x_action => x_action()), l_userInput);
        }

        public void Dispose()
        {
            m_link.Dispose();
            // The board is null when a test never started it, for example the board-off case of
            // ConnectRefused.
            m_board?.Dispose();
        }

        private void Connect()
        {
            m_board = new EthStandInBoard(IPAddress.Loopback);
            Assert.Equal("127.0.0.2", m_link.SelectAndConnectEthDevice(0));
        }

        private static void WaitFor(Func<bool> x_done)
        {
            // Polls up to 500 times at 10 ms, about 5 seconds in all. The final Assert checks the
            // condition once more, so a condition that becomes true on the last poll still passes.
            for (int i = 0; i < 500 && !x_done(); i++) { Thread.Sleep(10); }
            Assert.True(x_done());
        }

        [Fact]
        public void ConnectsReadsVersionsAndDisconnects()
        {
            // The device list comes from the settings' BoardIPs and can be read before any board
            // answers.
            Assert.Equal(new[] { "0: IP=[127.0.0.1], FEB0" }, m_link.GetDevicesList());
            Connect();

            Assert.True(m_link.HasDevice);
            // 0x20 is 32, the value the script test later expects in its output.
            Assert.Equal(0x20, m_link.GetNiosVersion());
            Assert.Equal("Versions (PID/Top/Lib/HW): 1 / 2.1 / 12 / 1", m_link.GetFirmwareVersion(out string l_warning));
            Assert.Equal("", l_warning);
            Assert.True(m_link.ReadStatus());
            m_link.SendTestingToFPGA(0x1234);
            WaitFor(() => m_board.TestingWord == 0x1234);
            Assert.Empty(m_messages);

            m_link.DisconnectEthDevice();
            Assert.False(m_link.HasDevice);
        }

        [Theory]
        [InlineData(false, 0, "Board is not responding on UDP Configuration port")]
        [InlineData(true, 1, "can not be selected from the ETH list")]
        public void ConnectRefused(bool x_boardOn, byte x_index, string x_message)
        {
            // In the false case no board is started, so index 0 gets no answer. In the true case
            // the board runs, but index 1 is past the single-entry list.
            if (x_boardOn) { m_board = new EthStandInBoard(IPAddress.Loopback); }

            Assert.Equal("None", m_link.SelectAndConnectEthDevice(x_index));
            Assert.False(m_link.HasDevice);
            Assert.Contains(m_messages, m => m.Contains(x_message));
        }

        [Fact]
        public void SendsAndVerifiesConfiguration()
        {
            Connect();
            DataTreeArray l_fpga = m_tree.Devices.First(d => d.Name == "FPGA");

            // Only the FPGA device is configured, so bit 0 of AppliedDevices must be set and the
            // message reports 1 device.
            Assert.True(m_link.BoardConfigure(ConfigureMode.SendVerifyApply, new[] { l_fpga }, true));
            Assert.NotNull(m_board.Engine.Config(0));
            Assert.Equal(1, m_board.Engine.AppliedDevices & 1);
            Assert.Contains("Send, Verify and Apply Configuration: Board configuration completed on 1 device(s)", m_messages);
        }

        [Fact]
        public void DaqRunToFile()
        {
            Connect();
            string l_file = Path.Combine(Path.GetTempPath(), "eth-daq-" + Guid.NewGuid() + ".daq");
            try
            {
                Assert.True(m_link.StartAsyncAcquisition(l_file));
                // The wait for more than 2048 transferred bytes makes sure the file holds real
                // readout data before the stop.
                WaitFor(() => m_link.ReadoutSyncThread.XferBytes > 2048);
                m_link.StopAcquisition();
                WaitFor(() => !m_link.IsTransferingData);

                byte[] l_data = File.ReadAllBytes(l_file);
                Assert.True(l_data.Length > 2048);
                Assert.Equal(0u, BitConverter.ToUInt32(l_data, 0) >> 28);    // spill header first
                Assert.False(m_board.Engine.Daq.Running);
            }
            finally { File.Delete(l_file); }
        }

        [Fact]
        public void DaqPcElsewhereOnlyStartsAndStopsReadout()
        {
            // The settings change is made before connecting, and the selected address then carries
            // both the board and the DAQ PC addresses.
            m_settings.BoardLibSettings.Configuration.BoardOnEthernet.BoardIPs[0].DaqPC_IP = new byte[] { 127, 0, 0, 3 };
            m_board = new EthStandInBoard(IPAddress.Loopback);
            Assert.Equal("127.0.0.2:127.0.0.3", m_link.SelectAndConnectEthDevice(0));

            Assert.True(m_link.StartAsyncAcquisition(null));
            WaitFor(() => m_board.Engine.Daq.Running);
            // With the readout going to another PC, the link transfers no data itself and only
            // starts and stops the board's acquisition.
            Assert.False(m_link.IsTransferingData);
            m_link.StopAcquisition();
            // This is checked without waiting, so StopAcquisition must have stopped the board's
            // acquisition by the time it returns.
            Assert.False(m_board.Engine.Daq.Running);
        }

        [Fact]
        public void UtilMenuShowsNiosVersion()
        {
            Connect();
            // Builds the Util menu and walks two levels down, NIOS and then Version, using the
            // Item helper.
            Gtk.MenuItem l_version = Item(Item(new EthLibMenu(new GuiApp(m_link, m_settings), new Gtk.AccelGroup()).CreateUtilMenu(), "NIOS"), "Version");

            l_version.Activate();
            Assert.Contains("Nios version: Nios µC version: 0x20", m_messages);
        }

        private static Gtk.MenuItem Item(Gtk.MenuItem x_parent, string x_label)
        {
            // Menu items are matched by widget Name "mnu_" + label. First throws when the item is
            // absent, which fails the test.
            return ((Gtk.Menu)x_parent.Submenu).Children.OfType<Gtk.MenuItem>().First(i => i.Name == "mnu_" + x_label);
        }

        [Fact]
        public void ScriptRunsEthCommands()
        {
            m_board = new EthStandInBoard(IPAddress.Loopback);
            string l_dir = Path.Combine(Path.GetTempPath(), "eth-script-" + Guid.NewGuid());
            Directory.CreateDirectory(l_dir);
            string l_script = Path.Combine(l_dir, "eth.cs");
            // The script connects, sends testing word 7, acquires to "run" for 200 ms, then writes
            // the IP, the Nios version and the device list to out.txt. Its relative paths are
            // expected to end up in l_dir, which is why the current directory is saved and
            // restored.
            File.WriteAllText(l_script, "void ScriptMain() { string l_ip = BoardLib.SelectEthDevice(0); BoardLib.SendTestingToFPGA(7);"
                + " BoardLib.StartAcquisition(\"run\", true); Sync.Sleep(200); BoardLib.StopAcquisition();"
                + " File.WriteAllText(\"out.txt\", l_ip + \";\" + BoardLib.GetNiosVersion + \";\" + BoardLib.GetEthDevices()); }");
            string l_cwd = Environment.CurrentDirectory;
            try
            {
                var l_runner = new ScriptRunner(m_link, new EthLibMenu(new GuiApp(m_link, m_settings), new Gtk.AccelGroup()), null, new UFE_BaseSynchronization());
                bool l_done = false;
                l_runner.DoRunWorkerCompleted += _ => l_done = true;
                l_runner.Run(l_script, new Dialogs());
                WaitFor(() => l_done);

                // The middle field is 32, the decimal form of the 0x20 that
                // ConnectsReadsVersionsAndDisconnects expects.
                Assert.Equal("127.0.0.2;32;0: IP=[127.0.0.1], FEB0", File.ReadAllText(Path.Combine(l_dir, "out.txt")));
                WaitFor(() => m_board.TestingWord == 7);
                // The acquisition named "run" must have produced a non-empty run.daq next to the
                // script.
                Assert.True(new FileInfo(Path.Combine(l_dir, "run.daq")).Length > 0);
            }
            finally
            {
                Environment.CurrentDirectory = l_cwd;
                Directory.Delete(l_dir, true);
            }
        }

        /// <summary>
        /// Script dialogs that never block: messages are dropped, OK/Cancel questions get true, and
        /// input requests get the type's default.
        /// </summary>
        private class Dialogs : UFE_IScriptDialogs
        {
            public void ShowDialog(string x_message) { }
            public bool ShowOkCancelDialog(string x_message) => true;
            public T ShowInputDialog<T>(string x_message) => default(T);
        }

        /// <summary>The application window as the menus see it.</summary>
        private class GuiApp : IGuiApplication
        {
            /// <summary>
            /// Gui.Init starts GTK only once per run, which must happen before EthLibMenu creates
            /// its menu widgets.
            /// </summary>
            public GuiApp(BoardLink x_link, ILibSettings x_settings) { Gui.Init(); Link = x_link; LibSettings = x_settings; }
            public BoardLink Link { get; }
            public UFE_BaseSynchronization AppScriptingObject => null;
            public ILibSettings LibSettings { get; }
            public string ConfigFilename => "";
            public string DaqFilename => "";
            public Gdk.Pixbuf DramedorLogo => null;
            public AppAssemblyInfoId AppAssemblyInfo => default(AppAssemblyInfoId);
            public Action<bool> AppMonitoring => null;
            public string LibAssemblyVersion(out int x_latestSvnReleased) { x_latestSvnReleased = 0; return ""; }
        }
    }
}
