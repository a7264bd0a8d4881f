/*
 * Builds the GTK house keeping tab: board ID start and stop entries, a multi-board checkbox, a
 * Refresh button and a grid of labels with seven channels per board for up to six boards. Refresh
 * validates the entries with checkEntries, then refresh switches the link's shared protocol board
 * column by column and reads each channel into its label. Any exception from either step is shown
 * to the user in an error dialog. Selecting a USB device sets both entries to that device's board
 * ID on the main thread, without refreshing the values.
 */
using System;
using Gtk;
using PritaRel.Tools;
using BabyMind.Lib;
using PritaRel.Board;

namespace BabyMindFrontEnd.App
{
    /// <summary>
    /// Class representing the House Keeping tab (see Application window)
    /// </summary>
    public class HouseKeepingTab
    {
        /// <summary>
        /// Number of board columns, and also the widest allowed multi-board span: stop - start must
        /// be below 6, so 10 to 15 passes and 10 to 16 is rejected.
        /// </summary>
        private const byte NB_MAX_BOARDS = 6;

        /// <summary>
        /// House keeping tab
        /// </summary>
        public VBox HKTab { get; }

        /// <summary>
        /// Board link
        /// </summary>
        private LibBoardLink m_link;

        /// <summary>
        /// Board controllers
        /// </summary>
        private Label[][] m_lblValues;

        private Entry m_entryBidStart;
        private Entry m_entryBidStop;
        private Button m_refreshButton;
        private CheckButton m_multiBoard;

        /// <summary>
        /// Writes the given IDs into the start and stop entries; it neither changes the multi-board
        /// checkbox nor refreshes the labels.
        /// </summary>
        public void setBoardIds(byte x_start, byte x_stop)
        {
            this.m_entryBidStart.Text = x_start.ToString();
            if (x_start <= x_stop && (x_stop - x_start < HouseKeepingTab.NB_MAX_BOARDS))
                this.m_entryBidStop.Text = x_stop.ToString();
            else
                this.m_entryBidStop.Text = x_stop.ToString();
        }

        /// <summary>
        /// Check entries
        /// </summary>
        /// <exception cref="FormatException"></exception>
        /// <exception cref="OverflowException"></exception>
        private byte[] checkEntries(bool x_multi)
        {
            // Index 0 holds the start ID and index 1 the stop ID; in single-board mode index 1
            // stays 0 and refresh uses the start as the stop.
            byte[] l_startStop = new byte[2];
            // Names the entry being parsed, so the rethrown message points at the field that
            // failed; it is switched just before the stop entry is parsed.
            String l_error = "Board ID start";
            try
            {
                // Convert.ToByte throws FormatException for text such as "abc" and
                // OverflowException for values outside 0 to 255, such as "300".
                l_startStop[0] = Convert.ToByte(this.m_entryBidStart.Text);
                if (x_multi)
                {
                    l_error = "Board ID stop";
                    l_startStop[1] = Convert.ToByte(this.m_entryBidStop.Text);
                }
            }
            catch (Exception x)
            {
                // The rethrown message carries the field name; the Refresh handler shows it in the
                // error dialog.
                if (x is FormatException)
                    throw new FormatException("Error : Format of '" + l_error + "' is not an integer");
                if (x is OverflowException)
                    throw new OverflowException("Error : Format of '" + l_error + "' is out of range");
            }
            if (x_multi)
            {
                // For example, start 5 with stop 3 is rejected here.
                if (l_startStop[0] > l_startStop[1])
                    throw new OverflowException("Error : Board ID start > Board ID stop");
                // The board count is stop - start + 1, so this limits it to 6 boards.
                if (l_startStop[1] - l_startStop[0] >= HouseKeepingTab.NB_MAX_BOARDS)
                    throw new OverflowException(String.Format("Error : Number of boards to be refreshed are greater than MCR capability ({0} max.)", HouseKeepingTab.NB_MAX_BOARDS));
            }
            return l_startStop;
        }

        /// <summary>
        /// Toggle Multi board GUI
        /// </summary>
        /// <param name="x_multi"></param>
        private void setMultiboardGUI(bool x_multi)
        {
            // The stop entry is editable only in multi-board mode; the checkbox state itself is
            // read again on each Refresh click.
            this.m_entryBidStop.Sensitive = x_multi;
        }

        /// <summary>
        /// Refresh the house keeping board values
        /// </summary>
        private void refresh(byte[] x_startStop, bool x_multi)
        {
            // In single-board mode stop equals start, so only column 0 is filled and the other
            // columns show "?".
            byte l_stop = (x_multi ? x_startStop[1] : x_startStop[0]);
            // Returning here leaves all labels with their previous text.
            if (!this.m_link.HasDevice) return;    // No device connected
            // The shared protocol's board is changed per column and put back at the end so other
            // users of the link keep their board, also when a value read throws.
            byte l_oldBoard = m_link.Protocol.Board;
            try {
            for (byte l_brdIndex = 0; l_brdIndex < HouseKeepingTab.NB_MAX_BOARDS; l_brdIndex++)
            {
                bool l_inRange = false;
                // Column N shows board start + N, so start 10 and stop 12 fill columns 0 to 2;
                // columns outside that range show "?" and are greyed.
                if (l_brdIndex <= l_stop - x_startStop[0])
                {
                    m_link.Protocol.Board = (byte)(x_startStop[0] + l_brdIndex);
                    l_inRange = true;
                }
                // returns channels
                for (byte l_dataIndex = 0;
                    l_dataIndex < 7; l_dataIndex++)
                {
                    // Row index 0 to 6 is cast to the channel enum and read from the board
                    // selected above for this column; columns outside the range get "?" and
                    // trigger no read.
                    this.m_lblValues[l_brdIndex][l_dataIndex].Text = (l_inRange) ? this.m_link.GetHouseKeepingStrValue((LibBoardLink.HouseKeepingChannel)l_dataIndex, false) : "?";
                    this.m_lblValues[l_brdIndex][l_dataIndex].Sensitive = l_inRange;
                }
            }
            } finally { this.m_link.Protocol.Board = l_oldBoard; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HouseKeepingTab(LibBoardLink x_link)
        {
            // Check
            if (x_link == null)
                throw new NullReferenceException("LibBoardLink is null in HouseKeepingTab");
            m_link = x_link;
            // The bool argument is ignored; the work is queued to the main thread so the entry
            // widgets are changed there.
            this.m_link.OnUsbDeviceSelect += (byte x_dev, bool _) => { m_link.MainThread.RunOnMainThread(() =>
            {
                // A negative result means no board ID is known for the device, and the entries are
                // left unchanged.
                int l_brdId = this.m_link.GetBoardId(x_dev);
                if (l_brdId >= 0) setBoardIds((byte)l_brdId, (byte)l_brdId);
            }); };

            // Intialize the tab
            HKTab = new VBox();
            HBox l_mainBox = new HBox();
            this.HKTab.PackStart(l_mainBox, false, false, 0);

            // vbox with board id start
            VBox l_boxStart = new VBox();
            l_mainBox.PackStart(l_boxStart, false, false, 5);
            m_entryBidStart = HistogramPlotWindow.AddInputField(l_boxStart, "Board ID Start:", 6, null);

            // vbox with board id stop
            VBox l_boxStop = new VBox();
            l_mainBox.PackStart(l_boxStop, false, false, 5);
            this.m_entryBidStop = HistogramPlotWindow.AddInputField(l_boxStop, "Board ID Stop:", 6, null);
            // Starts disabled to match the unchecked multi-board checkbox.
            this.m_entryBidStop.Sensitive = false;

            // vbox with multi board checkbox
            VBox l_boxMulti = new VBox();
            l_mainBox.PackStart(l_boxMulti, false, false, 5);
            this.m_multiBoard = HistogramPlotWindow.AddCheckBox(l_boxMulti, "Multi-board");
            this.m_multiBoard.Clicked += (object sender, EventArgs e) =>
            {
                this.setMultiboardGUI(this.m_multiBoard.Active);
            };

            // vbox with refresh button
            VBox l_boxRefresh = new VBox();
            l_mainBox.PackStart(l_boxRefresh, false, false, 5);
            this.m_refreshButton = HistogramPlotWindow.AddButton(l_boxRefresh, "Refresh");
            // Validation and read errors are caught here and shown as a dialog, so they do not
            // leave the click handler.
            this.m_refreshButton.Clicked += (object sender, EventArgs e) =>
            {
                // Manage inputs
                try
                {
                    byte[] l_startStop = this.checkEntries(this.m_multiBoard.Active);
                    this.refresh(l_startStop, this.m_multiBoard.Active);
                }
                catch (Exception x)
                {
                    m_link.UserInput.Show(x.Message,
                                  "User Input error",
                                  MessageSeverity.ERROR);
                }
            };

            // Line with values ...
            HBox l_valuesBox = new HBox();
            this.HKTab.PackStart(l_valuesBox, false, false, 5);

            // Channel column
            VBox l_columnBox = new VBox();
            l_valuesBox.PackStart(l_columnBox, false, false, 5);

            // indexes ...
            Label l_text = new Label();
            l_text.Markup = "<b>Channel</b>";
            l_text.Xalign = 0;
            l_columnBox.PackStart(l_text, false, false, 5);
            // channel names
            for (int l_hkIndex = 0;
                l_hkIndex < 7; l_hkIndex++)
            {
                // Row order matches the channel index used in refresh, so row i of every board
                // column shows channel i.
                l_text = new Label(LibBoardLink.HkbChannelName[l_hkIndex]);
                l_text.Xalign = 0;
                l_columnBox.PackStart(l_text, false, false, 5);
            }

            m_lblValues = new Label[NB_MAX_BOARDS][];
            for (byte l_boardIndex = 0;
               l_boardIndex < NB_MAX_BOARDS; l_boardIndex++)
            {
                // Next Column box
                VBox l_columnBoxVal = new VBox();
                l_valuesBox.PackStart(l_columnBoxVal, false, false, 5);
                // column title
                l_text = new Label();
                // Titles show the column index 0 to 5, not a board ID; column N holds board start
                // + N after a refresh.
                l_text.Markup = string.Format("<b>Board {0}</b>", l_boardIndex);
                l_columnBoxVal.PackStart(l_text, false, false, 5);

                // each board has 7 values
                m_lblValues[l_boardIndex] = new Label[7];
                for (int l_hkIndex = 0;
                    l_hkIndex < 7; l_hkIndex++)
                {
                    m_lblValues[l_boardIndex][l_hkIndex] = new Label("?");
                    l_columnBoxVal.PackStart(m_lblValues[l_boardIndex][l_hkIndex], false, false, 5);

                    // Columns after the first start greyed, matching the initial single-board view
                    // where only column 0 is used.
                    if (l_boardIndex > 0) m_lblValues[l_boardIndex][l_hkIndex].Sensitive = false;
                }
            }

            // initialize to board 0
            setBoardIds(0, 0);
        }
    }
}
