/*
 * Drives widgets under a GTK display: the configuration editor generated from config-desc.json and
 * two plot windows that save a TIFF. Helpers walk the widget tree recursively and drain pending
 * events. The editor theory types into an entry, moves the focus away, and checks the value
 * reached the data tree, the neighbouring variable kept its value, a tree change shows back in the
 * box, and the page's configure button reports its array. The plot tests fill eight Gaussian
 * channels and save through the window. The saved file must be a TIFF with the red line of the
 * first plot inside the drawing area, and the windows' UserInput must have shown no message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gtk;
using PritaRel.Config;
using PritaRel.GuiTools;
using PritaRel.Tools;
using Xunit;

namespace PritaRel.Tests
{
    /// <summary>
    /// Jobs on widgets, under xvfb-run: the configuration editor the program generates from the
    /// shipped description, and the plot windows that draw a histogram and save it to a file.
    /// </summary>
    public class GuiTests
    {
        /// <summary>
        /// Filled by the plot windows' UserInput, so any message shown during a save fails
        /// AssertPlotSaved.
        /// </summary>
        private readonly List<string> m_messages = new List<string>();

        public GuiTests()
        {
            // Called in each test class instance, since xUnit builds one per test.
            Gui.Init();
            Environment.CurrentDirectory = Utils.ApplicationPath;
        }

        /// <summary>
        /// Flushes requests to the display, then runs GTK iterations until none are pending, so
        /// allocation, drawing and handlers have finished before the assertions.
        /// </summary>
        private static void RunEvents()
        {
            Gdk.Display.Default.Sync();
            while (Gtk.Application.EventsPending()) { Gtk.Application.RunIteration(); }
        }

        /// <summary>
        /// Depth-first and root first: the widget, then every descendant in child order. Widgets
        /// that are not containers add only themselves.
        /// </summary>
        private static IEnumerable<Widget> All(Widget x_widget)
        {
            var l_children = (x_widget as Container)?.Children ?? new Widget[0];
            return new[] { x_widget }.Concat(l_children.SelectMany(All));
        }

        /// <summary>The editor widget next to the label, in the row that carries it.</summary>
        private static T Beside<T>(Widget x_root, string x_label) where T : Widget
        {
            // Takes the first box anywhere below the root with a direct label child of exactly
            // that text. It then returns its one direct child of type T. Zero or more than one
            // such child throws.
            return All(x_root).OfType<Box>().First(b => b.Children.OfType<Label>().Any(l => l.Text == x_label)).Children.OfType<T>().Single();
        }

        private static DataTreeVar Var(DataTreeNode x_root, string x_path)
        {
            // Follows the dotted path one name at a time through each node's children, taking the
            // first match. A missing name throws, and the final cast fails if the path ends on a
            // node that is not a variable.
            return (DataTreeVar)x_path.Split('.').Aggregate(x_root, (l_node, l_name) => ((IEnumerable)l_node).Cast<DataTreeNode>().First(c => c.Name == l_name));
        }

        /// <summary>
        /// The second case types 9999 and expects 511 in both tree and box, so a value too large is
        /// limited. The third goes through a frame shared by all ASIC instances, with ASIC0's copy
        /// as the neighbour.
        /// </summary>
        [Theory]
        [InlineData("FPGA.GlobalControl.L1HoldHG_Delay", "FPGA.GlobalControl.L1HoldLG_Delay", null, "123", 123u)]
        [InlineData("FPGA.GlobalControl.L1HoldHG_Delay", "FPGA.GlobalControl.L1HoldLG_Delay", null, "9999", 511u)]
        [InlineData("ASICs.ASIC1.Global.ThresholdDac", "ASICs.ASIC0.Global.ThresholdDac", "ASIC #", "300", 300u)]
        public void GeneratedEditorWritesTypedValueToDataTree(string x_path, string x_otherPath, string x_selector, string x_typed, uint x_expected)
        {
            // As the main window does: one notebook page per GUI root.
            var l_tree = new DataTreeRoot(JsonConverter.LoadConfigDescTree("config-desc.json", false));
            // Collects every array that a page's configure callback reports.
            var l_configured = new List<DataTreeArray>();
            var l_notebook = new Notebook();
            foreach (DataTreeArray l_root in l_tree.GuiRoots)
            {
                // A root can produce no page, and then it gets no tab.
                Widget l_page = GuiGenerator.GenerateForConfig(l_root, l_configured.Add, null, GuiGenerator.GenerationOptions.None);
                if (l_page is object) { l_notebook.AppendPage(l_page, new Label(l_root.Name)); }
            }
            var l_window = new Gtk.Window("Config");
            l_window.Add(l_notebook);
            l_window.ShowAll();
            RunEvents();
            try
            {
                // Every GUI root must have given a page.
                Assert.Equal(l_tree.GuiRoots.Count, l_notebook.NPages);
                DataTreeVar l_var = Var(l_tree, x_path), l_other = Var(l_tree, x_otherPath);
                // Read before typing, so the check below shows the edit did not spill into the
                // neighbouring variable.
                uint l_otherBefore = l_other.ValueAsUInt32;
                // The shared frame is switched to the variable's instance in its selector.
                if (x_selector != null) { Beside<ComboBox>(l_notebook, x_selector).Active = ((DataTreeArray)l_var.Parent.Parent).InstanceIndex; }

                // The label text is the variable's name and unit as the generator formats it.
                Entry l_entry = Beside<Entry>(l_notebook, GuiGenerator.GetVarNameAndUnit(l_var));
                l_entry.Text = x_typed;
                // The value is taken when focus leaves the entry, so a focus-change event is sent
                // by hand instead of a keypress.
                l_entry.ProcessEvent(Gdk.EventHelper.New(Gdk.EventType.FocusChange)); // focus leaves the box

                Assert.Equal(x_expected, l_var.ValueAsUInt32);
                Assert.Equal(x_expected.ToString(), l_entry.Text);
                Assert.Equal(l_otherBefore, l_other.ValueAsUInt32);
                // A value set in the tree shows in the box, and the page's button configures the device.
                l_var.ValueAsUInt32 = 7;
                Assert.Equal("7", l_entry.Text);
                var l_page = l_notebook.Children.First(p => All(p).Contains(l_entry));
                // The button is looked up only inside the page that holds the entry. It must
                // report the array that owns the variable, exactly once.
                All(l_page).OfType<Button>().Single(b => b.Label == "Configure This").Click();
                Assert.Same(l_var.Parent.Parent, Assert.Single(l_configured));
            }
            finally { l_window.Destroy(); }
        }

        /// <summary>Shows the window, saves it through PlotToFile and checks the file holds the drawn plot.</summary>
        private void AssertPlotSaved(Gtk.Window x_window, Action<string> x_plotToFile)
        {
            // A fresh folder per call, so the .tiff found must be the one this save wrote.
            string l_dir = Path.Combine(Path.GetTempPath(), "gui-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(l_dir);
            try
            {
                RunEvents();
                x_plotToFile(Path.Combine(l_dir, "plot"));
                // The name is given without an extension, and exactly one .tiff must appear.
                string l_file = Directory.GetFiles(l_dir, "*.tiff").Single();
                byte[] l_head = File.ReadAllBytes(l_file).Take(4).ToArray();
                // The first four bytes of a TIFF are "II*\0" for little-endian and "MM\0*" for
                // big-endian.
                Assert.True(l_head.SequenceEqual(new byte[] { 0x49, 0x49, 0x2A, 0 }) || l_head.SequenceEqual(new byte[] { 0x4D, 0x4D, 0, 0x2A }), "TIFF header");
                Assert.True(new FileInfo(l_file).Length > 10000);
                // The plot-0 line colour (200, 20, 20) shows inside the drawing area.
                var l_area = All(x_window).OfType<DrawingArea>().Single().Allocation;
                var l_pix = new Gdk.Pixbuf(l_file);
                // Copies the raw pixels, Rowstride bytes per row, so each pixel is found at y *
                // Rowstride + x * NChannels.
                byte[] l_px = new byte[l_pix.Rowstride * l_pix.Height];
                Marshal.Copy(l_pix.Pixels, l_px, 0, l_px.Length);
                bool l_red = false;
                for (int y = l_area.Y; y < Math.Min(l_pix.Height, l_area.Bottom); y++)
                    for (int x = l_area.X; x < Math.Min(l_pix.Width, l_area.Right); x++)
                    {
                        int i = y * l_pix.Rowstride + x * l_pix.NChannels;
                        // Counts a pixel as the line colour when red is above 150 and green and
                        // blue are both below 90. This allows for blending around the drawn (200,
                        // 20, 20).
                        l_red |= l_px[i] > 150 && l_px[i + 1] < 90 && l_px[i + 2] < 90;
                    }
                Assert.True(l_red, "plot line drawn");
                Assert.Empty(m_messages);
            }
            finally
            {
                x_window.Destroy();
                Directory.Delete(l_dir, true);
            }
        }

        /// <summary>
        /// Both plot tests use the same channel selection.
        /// </summary>
        private AmplHistoPlot.ChannelsSelection Channels()
        {
            return new AmplHistoPlot.ChannelsSelection(new uint[] { 0, 1, 2, 3 }, new[] { true, true, false, false }, true, 8);
        }

        [Fact]
        public void HistogramWindowSavesDrawnHistogram()
        {
            var l_data = new AmplHistoPlot.HistogramData(8, 256, 6);
            for (int ch = 0; ch < 8; ch++)
                for (int i = 0; i < 256; i++)
                {
                    // A Gaussian of height 1000 and width 12 bins, centred at bin 60 + 20 * ch.
                    // Channel 0 peaks at bin 60, where bin 72 holds 1000 * e^-1, or 367 after
                    // truncation. Channel 7 peaks at bin 200.
                    l_data.Data[ch][i] = (ulong)(1000 * Math.Exp(-Math.Pow((i - 60 - 20 * ch) / 12.0, 2)));
                    l_data.NbBinEvents[ch] += l_data.Data[ch][i];
                }
            // FileName is set to a .daq name here, then replaced before the save.
            var l_plot = new AmplHistoPlot(Channels(), l_data) { FileName = "run.daq", PlotType = "CompareHG" };
            l_plot.autoscaleX();
            l_plot.autoscaleY();
            // The UserInput routes any message into m_messages instead of showing it.
            var l_window = new HistogramPlotWindow(l_plot, new UserInput((t, s) => m_messages.Add(t), true));
            // Through the ToFile button, for a data file named without an extension.
            AssertPlotSaved(l_window, x => { l_plot.FileName = x; All(l_window).OfType<Button>().Single(b => b.Label == "ToFile").Press(); });
        }

        [Fact]
        public void PlotWindowSavesDrawnPlot()
        {
            // The same Gaussian peaks as doubles, with no per-channel event counts.
            var l_data = new AmplPlot.PlotData(8, 256);
            for (int ch = 0; ch < 8; ch++)
                for (int i = 0; i < 256; i++) { l_data.Data[ch][i] = 1000 * Math.Exp(-Math.Pow((i - 60 - 20 * ch) / 12.0, 2)); }
            var l_plot = new AmplPlot(Channels(), l_data) { FileName = "run.daq", PlotType = "Amplitude" };
            l_plot.autoscaleY();
            var l_window = new PlotWindow(l_plot, new UserInput((t, s) => m_messages.Add(t), true));
            AssertPlotSaved(l_window, l_window.PlotToFile);
        }
    }
}
