using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BoardStandIn;
using PritaRel.App;
using PritaRel.Board;
using PritaRel.Tools;
using Xunit;
using static PritaRel.Tools.AmplHistoPlot;

namespace PritaRel.Tests
{
    /// <summary>The program's tools (config export, monitoring, conversion cancel, FPGA delay test) on the App fixture's window.</summary>
    [Collection("App")]
    public class AppToolsTests
    {
        readonly AppFixture F;
        static ProtocolEngine Board => StandInBoard.Boards[0].Engine;

        public AppToolsTests(AppFixture x_fixture)
        {
            F = x_fixture;
            // xUnit builds a new instance for each test method, so this reset runs before every
            // test, whatever an earlier test left in UserInput.
            F.Link.UserInput.AutoRespond = AutoRespondType.Enabled;
            F.Link.UserInput.FlushPendingException();
        }

        /// <summary>
        /// Directory.CreateDirectory also succeeds when the folder already exists, and returns its
        /// full path either way.
        /// </summary>
        string NewDir(string x_name) => Directory.CreateDirectory(Path.Combine(F.Dir, x_name)).FullName;

        /// <summary>Config tools > Export to binary (the folder the picker gives).</summary>
        [Fact]
        public void ConfigExportedToBinaryFiles()
        {
            string l_dir = NewDir("bin-export");
            Assert.True(F.OnGui(() => F.Link.ExportConfigToBin(l_dir)));
            var l_files = Directory.GetFiles(l_dir).Select(Path.GetFileName).ToArray();
            // The export must write exactly one file for each active config device, and every name
            // must end in .cfg.
            Assert.Equal(F.Link.ActiveConfigDevices.Length, l_files.Length);
            Assert.All(l_files, f => Assert.EndsWith(".cfg", f));
            Assert.Null(F.Link.UserInput.PendingException);   // the completion notice is no error
        }

        /// <summary>The Board tab's Monitoring (as MainWindow's AppMonitoring starts it) during a DAQ with MonitoringQueue.</summary>
        [Fact]
        public void DaqWithMonitoringQueueFeedsHgMonitoring()
        {
            // Only the first entry of each of the two arrays is set; the others are zero or false.
            var l_channels = new ChannelsSelection(new uint[] { 1, 0, 0, 0 }, new[] { true, false, false, false }, false, DaqTools.NB_CHANNELS);
            F.OnGui(() => { DaqTools.startMonitoring("Monitoring", l_channels, DaqProcess.AmplitudeId.CompareHG, F.Link.Writer); return 0; });
            Assert.True(AppFixture.WaitFor(() => DaqTools.Monitor != null));
            // The private m_histogram field is read by reflection so the test can watch its bins
            // fill without looking at the plot window.
            var l_histo = (HistogramData)typeof(DaqMonitoring).GetField("m_histogram", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(DaqTools.Monitor);
            try
            {
                // The board is configured before the acquisition starts, and MonitoringQueue is
                // the option that should route events to the running monitor.
                Assert.True(F.OnGui(() => F.Link.BoardConfigure(ConfigureMode.SendVerifyApply)));
                Assert.True(F.OnGui(() => F.Link.StartAsyncAcquisition(Path.Combine(F.Dir, "mon.daq"), DaqOptions.MonitoringQueue)));
                Assert.True(AppFixture.WaitFor(() => l_histo.NbBinEvents.Any(n => n > 0)), "monitoring histogram filled");
            }
            finally
            {
                // Stopping in finally keeps a failed assert from leaving an acquisition running
                // for the next test.
                F.OnGui(() => { F.Link.StopAcquisition(); return 0; });
                Assert.True(AppFixture.WaitFor(() => !F.Link.IsTransferingData));
                // Closing the plot window ends the monitoring.
                F.OnGui(() =>
                {
                    var l_win = Gtk.Window.ListToplevels().OfType<HistogramPlotWindow>().Last();
                    // Sends the window a Delete event, as a close by the window manager would, to
                    // the last HistogramPlotWindow listed.
                    return l_win.ProcessEvent(Gdk.EventHelper.New(Gdk.EventType.Delete));
                });
                Assert.False(DaqTools.MonitoringOn);
            }
        }

        /// <summary>The progress bar's Cancel (DaqTools.Abort) during a DAQ to CSV conversion of a larger file.</summary>
        [Fact]
        public void ConversionCancelledEndsEarly()
        {
            const int NB_WORDS = 2000000;
            string l_daq = Path.Combine(F.Dir, "big.daq");
            // Each word is 0x10000000 OR'd with the low 16 bits of its index, because & binds
            // tighter than |. For example, i = 70000 gives 70000 & 0xFFFF = 4464, so the word is
            // 0x10001170. The 2,000,000 words make an 8,000,000-byte file.
            File.WriteAllBytes(l_daq, Enumerable.Range(0, NB_WORDS).SelectMany(i => BitConverter.GetBytes(0x10000000 | (uint)i & 0xFFFF)).ToArray());
            string l_end = null;
            Action<string> l_onEnd = m => l_end = m;
            DaqTools.ConversionFinished += l_onEnd;
            try
            {
                DaqTools.DaqToCsv(l_daq, true, true);
                // Waiting for a nonzero progress value makes sure Abort reaches a conversion that
                // is already running.
                Assert.True(AppFixture.WaitFor(() => DaqTools.ProgressValue > 0));
                DaqTools.Abort();
                Assert.True(AppFixture.WaitFor(() => l_end != null));
            }
            finally { DaqTools.ConversionFinished -= l_onEnd; }
            // A cancelled conversion reports its end with an empty message.
            Assert.Equal("", l_end);
            // Fewer CSV lines than input words shows the conversion stopped before reaching the
            // end of the file.
            Assert.True(File.ReadLines(Path.ChangeExtension(l_daq, ".csv")).Count() < NB_WORDS, "ended before the file's end");
            DaqTools.Abort(); // with no conversion running (BabyMindFrontEnd's Cancel calls it for its own) it does nothing
        }

        /// <summary>Debug tab > FPGA Test Delay: OK once (delay 20 = LG start below HG 40), then Cancel.</summary>
        [Fact]
        public void FpgaTestDelaySendsHoldDelays()
        {
            var l_input = F.Link.UserInput;
            var l_handler = typeof(UserInput).GetField("m_requestUserInput", BindingFlags.NonPublic | BindingFlags.Instance);
            var l_gui = l_handler.GetValue(l_input);
            var l_answers = new[] { UserInputResponse.Ok, UserInputResponse.Cancel };
            int l_asked = 0;
            // The lambda answers Ok on the first request and Cancel on every later one, because
            // Math.Min caps the index at 1, and l_asked counts the calls. Two calls means
            // TestDelay asked again after Ok and stopped at Cancel.
            l_handler.SetValue(l_input, (UserInput.RequestUserInputHandler)((t, x, b) => l_answers[Math.Min(l_asked++, 1)]));
            try
            {
                // The original handler and auto-respond are both put back in finally, so a failure
                // inside TestDelay cannot leave the shared UserInput changed.
                l_input.AutoRespond = AutoRespondType.Disabled;
                F.OnGui(() => { FpgaTools.TestDelay(F.Link); return 0; });
            }
            finally
            {
                l_input.AutoRespond = AutoRespondType.Enabled;
                l_handler.SetValue(l_input, l_gui);
            }
            Assert.Equal(2, l_asked);
            // BitConverter turns each configuration word into bytes, and BitArray numbers the bits
            // LSB-first within each byte. The field lambda then sums 9 consecutive bits starting
            // at x_at. For 20 (binary 10100), bits x_at+2 and x_at+4 are set, so field(14) reads
            // bits 16 and 18.
            var l_bits = new BitArray(Board.Config(0).SelectMany(BitConverter.GetBytes).ToArray());
            Func<int, int> field = x_at => Enumerable.Range(0, 9).Sum(i => l_bits[x_at + i] ? 1 << i : 0);
            Assert.Equal(20, field(14));   // L1HoldHG_Delay
            Assert.Equal(20, field(23));   // L1HoldLG_Delay
        }
    }
}
