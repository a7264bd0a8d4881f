extern alias BabyMindFrontEnd;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BabyMindFrontEnd::BabyMind.Lib;
using BabyMindFrontEnd::BabyMindFrontEnd.App;
using Gtk;
using DaqProcess = PritaRel.App.DaqProcess;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;
using Xunit;
using static PritaRel.Tools.AmplHistoPlot;

namespace PritaRel.Tests
{
    /// <summary>
    /// Jobs that BabyMindFrontEnd adds, joined as its MainWindow joins them: house keeping tab
    /// over a LibBoardLink to the stand-in, reset options before a DAQ start, amplitude plot data
    /// (Plot HKB), continuous Gtrig/spill check (App menu).
    /// </summary>
    public class BabyMindTests : IDisposable
    {
        /// <summary>
        /// Texts of every message the code shows, in order; cleared in each test constructor.
        /// </summary>
        static readonly List<string> s_messages = new List<string>();
        /// <summary>
        /// Records each message text and answers OK, so no dialog waits for a user.
        /// </summary>
        static readonly UserInput s_userInput = new UserInput((x_text, x_title, x_buttons) => { s_messages.Add(x_text); return UserInputResponse.OK; });
        /// <summary>
        /// Built on the first test only and then reused, since xUnit makes a new instance for each
        /// test.
        /// </summary>
        static LibBoardLink s_link;
        /// <summary>
        /// Per-test temp folder with a fresh GUID name, deleted in Dispose.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "babymind-" + Guid.NewGuid().ToString("N"));

        public BabyMindTests()
        {
            Gui.Init();
            Environment.CurrentDirectory = Utils.ApplicationPath;
            Directory.CreateDirectory(m_dir);
            s_messages.Clear();
            // Read again for each test: the user get list it fills is static.
            var l_tree = new DataTreeRoot(JsonConverter.LoadConfigDescTree("config-desc.json", false));
            if (s_link == null)
            {
                var l_settings = new BoardLibSettings();
                // The protocol factory discards its messages, and MainThread runs each action at
                // once on the calling thread, so GUI work in these tests is synchronous.
                s_link = new LibBoardLink(l_tree, l_settings, x_usb => new PritaRel.App.Protocol(x_usb, l_settings, x_msg => { }),
                    new MainThread(x_action => x_action()), s_userInput, () => true);
            }
            // Selects the first USB device before each test, so a test that changed the board
            // starts from board 0 again.
            Assert.True(s_link.SelectUsbDevice(0));
        }

        public void Dispose() { Directory.Delete(m_dir, true); }

        static IEnumerable<Widget> All(Widget x_widget)
        {
            // A widget that is not a container counts as having no children.
            var l_children = (x_widget as Container)?.Children ?? new Widget[0];
            // Lists the widget itself, then all its descendants depth first.
            return new[] { x_widget }.Concat(l_children.SelectMany(All));
        }

        /// <summary>
        /// Writes the words in the machine's byte order to run.daq in the test folder, overwriting
        /// it on each call.
        /// </summary>
        string Daq(IEnumerable<uint> x_words)
        {
            string l_file = Path.Combine(m_dir, "run.daq");
            File.WriteAllBytes(l_file, x_words.SelectMany(BitConverter.GetBytes).ToArray());
            return l_file;
        }

        /// <summary>Refresh of the house keeping tab: start/stop entries, multi-board box, Refresh button.</summary>
        static Label[][] Refresh(HouseKeepingTab x_tab, string x_start, string x_stop, bool x_multi)
        {
            // The first two entries of the tab are taken as start and stop, in widget order.
            var l_entries = All(x_tab.HKTab).OfType<Entry>().ToArray();
            l_entries[0].Text = x_start;
            l_entries[1].Text = x_stop;
            // Single fails the test if the tab has no check button or more than one.
            All(x_tab.HKTab).OfType<CheckButton>().Single().Active = x_multi;
            // Clicking runs the refresh before Click returns, since the link runs GUI work on the
            // calling thread.
            All(x_tab.HKTab).OfType<Button>().Single(b => b.Label == "Refresh").Click();
            // Value columns: the board columns after the channel name column, title first.
            var l_columns = ((Box)x_tab.HKTab.Children[1]).Children.Skip(1);
            // Returns one array per value column, holding that column's labels after its title.
            return l_columns.Select(c => ((Box)c).Children.Skip(1).Cast<Label>().ToArray()).ToArray();
        }

        [Fact]
        public void HouseKeepingRefreshShowsTheValuesTheBoardHolds()
        {
            // Index of the HouseKeeping device in the static user get list, which the constructor
            // reloaded.
            ushort l_hk = DeviceIndexList.UserGetList.Devices.First(u => u.Name == "HouseKeeping").Index;
            // Writes 0xBEEF to HouseKeeping index + 2 on the board, the value the refresh should
            // show.
            s_link.Protocol.userSetCmd((ushort)(l_hk + 2), 0xBEEF, 0);

            // Start and stop 0 without the multi-board box: a refresh of board 0 only.
            var l_values = Refresh(new HouseKeepingTab(s_link), "0", "0", false);

            Assert.Empty(s_messages);
            // 0xBEEF in decimal is 48879, shown in the third row of the first value column.
            Assert.Equal("48879", l_values[0][2].Text);
            // The second column's third row shows "?" and is greyed out.
            Assert.Equal("?", l_values[1][2].Text);
            Assert.False(l_values[1][2].Sensitive);
            // The same value read by the link in hex form.
            Assert.Equal("0xBEEF", s_link.GetHouseKeepingStrValue(LibBoardLink.HouseKeepingChannel.HK2, true));
        }

        [Theory]
        [InlineData("x", "0", false, "Format of 'Board ID start' is not an integer")]
        [InlineData("0", "300", true, "Format of 'Board ID stop' is out of range")]
        [InlineData("2", "1", true, "Board ID start > Board ID stop")]
        [InlineData("0", "6", true, "greater than MCR capability (6 max.)")]
        // Only board 0 is on the bus: board 1 does not answer.
        [InlineData("0", "1", true, "timeout or wrong board ID")]
        [InlineData("6", "9", true, "timeout or wrong board ID")]   // across a multiple of 8: board 6 is asked first
        public void HouseKeepingRefreshReportsBadEntriesAndKeepsTheBoard(string x_start, string x_stop, bool x_multi, string x_message)
        {
            // Each case must show exactly one message containing the expected text.
            Refresh(new HouseKeepingTab(s_link), x_start, x_stop, x_multi);

            Assert.Contains(x_message, Assert.Single(s_messages));
            // Even after an error, the link is back on board 0.
            Assert.Equal(0, s_link.Protocol.Board);
        }

        [Theory]
        [InlineData(true, false, false, 0x000F)]
        [InlineData(false, true, false, 0x0030)]
        [InlineData(false, false, true, 0x0040)]
        [InlineData(false, false, false, 0x0200)]   // nothing ticked: nothing sent
        public void ResetOptionsAreSentBeforeDaqStart(bool x_fifo, bool x_counters, bool x_sigStart, int x_sent)
        {
            var l_engine = BoardStandIn.StandInBoard.Boards[0].Engine;
            // Preset to 0x0200, so the nothing-ticked case shows that this value was left as it
            // was.
            s_link.Protocol.setDirectParam(0x0200);
            var l_checkDaq = new AppBoardTab.CheckDaq { m_resetFifo = x_fifo, m_resetCounters = x_counters, m_resetSigStartReadout = x_sigStart };
            // Only the CheckDaq options matter for SetDaqOptions; the other arguments are null.
            var l_tab = new AppBoardTab(new VBox(), null, null, null, null, null, l_checkDaq);

            l_tab.SetDaqOptions(s_link);

            // The engine's direct parameters hold exactly the bits for the ticked options.
            Assert.Equal(x_sent, l_engine.DirectParameters);
            // The tree's L0FifoReset is false after the call.
            Assert.False((bool)s_link.Board.DirectParameters.GetVar("L0FifoReset").Value);
        }

        [Theory]
        [InlineData(6u, null)]
        [InlineData(2u, "No AmplitudeSquare amplitude found in the file")]
        public void AmplitudePlotDataHoldsTheAmplitudesInReadOrder(uint x_code, string x_error)
        {
            // Hit amplitude words (ID 3): channel 27-21, amplitude code 15-12, value 11-0.
            uint[] l_values = { 0x123, 0x456, 0x789 };
            // Each value gives two words: one with channel bits 0x00400000 >> 21 = 2 and amplitude
            // code x_code holding v, and one with channel 0 and code 3 holding v + 1.
            var l_words = l_values.SelectMany(v => new[] { 0x30400000u | x_code << 12 | v, 0x30000000u | 3u << 12 | v + 1 });
            string l_error = null;
            // As the Board tab's Plot HKB does it.
            var l_process = new DaqProcess(PritaRel.App.DaqTools.NB_CHANNELS, ";", 4000, true) { DataHistoOnly = true };

            // The error callback keeps the last message; channels 2 to 5 are selected, all
            // enabled.
            l_process.startDaqToAmplitude(Daq(l_words), Path.Combine(m_dir, "run.csv"), (x_err, x_sev, x_title) => l_error = x_err,
                DaqProcess.AmplitudeId.AmplitudeSquare, new ChannelsSelection(new uint[] { 2, 3, 4, 5 }, new[] { true, true, true, true }, true, 96));

            // Code 6 gives no message, which the test sees as an empty string; code 2 gives the
            // not-found message.
            Assert.Equal(x_error ?? "", l_error);
            // With code 6, slot 2 of the plot data holds 0x123, 0x456 and 0x789 in file order, up
            // to its index; with code 2 it is empty.
            Assert.Equal(x_error == null ? l_values.Select(v => (double)v) : new double[0], l_process.PlotData.Data[2].Take((int)l_process.PlotData.Index[2]));
            // Index[0] stays 0.
            Assert.Equal(0u, l_process.PlotData.Index[0]);
        }

        [Theory]
        [InlineData(true, "1 error(s) found when checking GTRIG/SPILL coherency")]
        [InlineData(false, "Processing completed without errors")]
        public void ContinuousGtrigCheckReportsATagGap(bool x_continuous, string x_message)
        {
            // Gtrig header, trailer 1 and trailer 2 per event; tags 10-69 then 80-139.
            var l_tags = Enumerable.Range(10, 60).Concat(Enumerable.Range(80, 60)).Select(t => (uint)t);
            // Three words per event: header and trailer 1 with the tag, then trailer 2. Tag 69 is
            // followed by 80, the one gap.
            string l_file = Daq(l_tags.SelectMany(t => new[] { 0x10000000u | t, 0x40000000u | t, 0x50000000u }));
            // The static UserInput of DaqTools records the final message in s_messages.
            PritaRel.App.DaqTools.UserInput = s_userInput;

            // As App > Data Processing > (Continuous)GtrigSpillCheck does it, here synchronous.
            PritaRel.App.DaqTools.GtrigAndSpillCheck(l_file, true, true, x_continuous, false, true, 0);

            // The run shows exactly one final message: one error found in continuous mode, none in
            // the other mode.
            Assert.Contains(x_message, Assert.Single(s_messages));
            // The error file is written only in continuous mode, next to run.daq.
            Assert.Equal(x_continuous, File.Exists(Path.Combine(m_dir, "run-GtrigSpillErr.txt")));
        }
    }
}
