/*
 * Builds the application controls of a board tab inside a caller-supplied VBox: three plot
 * buttons, three reset check boxes and, optionally, an HG monitoring button. Each button just
 * invokes the matching Action passed to the constructor. The check boxes start from a CheckDaq
 * value and can later be changed through the write-only Enable properties. Before an acquisition
 * starts, SetDaqOptions reads the check boxes and, if any is ticked, raises the matching reset
 * flags in the board's direct parameters and pushes them to the board in one call.
 */
using System;
using System.Threading;
using Gtk;
using Action = System.Action;

using PritaRel.Board;
using PritaRel.Config;
using PritaRel.GuiTools;


namespace PritaRel.App
{
    public class AppBoardTab
    {
        #region public

        /// <summary>
        /// Initial states for the constructor: the first three fields seed the reset check boxes,
        /// and m_monitoringQueue decides whether the HG monitoring button is created at all.
        /// </summary>
        public struct CheckDaq
        {
            public bool m_resetFifo;
            public bool m_resetCounters;
            public bool m_resetSigStartReadout;
            public bool m_monitoringQueue;
        }

        /// <summary>
        /// Write-only: the setter changes the check box state, which SetDaqOptions reads later;
        /// there is no getter.
        /// </summary>
        public bool EnableResetFifos
        {
            set { chkResetFifo.Active = value; }
        }

        public bool EnableResetCounters
        {
            set { chkResetCounters.Active = value; }
        }

        public bool EnableResetSigStartReadout
        {
            set { chkResetSigStartReadout.Active = value; }
        }


        #endregion

        #region private

        Button btnAppPlotHG;
        Button btnAppPlotLG;
        Button btnAppPlotTDiff;
        CheckButton chkResetFifo;
        CheckButton chkResetCounters;
        CheckButton chkResetSigStartReadout;
        /// <summary>
        /// Stays null unless CheckDaq.m_monitoringQueue was true when the tab was built.
        /// </summary>
        Button btnHGMonitoring;
        #endregion

        #region Constructor - Destructor

        /////////////////
        // Constructor //
        /////////////////

        public AppBoardTab(VBox x_box, Action x_hg, Action x_lg, Action x_tdiff, Action x_HGMmonitoring, CheckDaq x_checkDaq)
        {
            #region Plot histos
          
            // Widgets are packed in creation order without expand or fill, so the tab shows them
            // top to bottom in this order.
            btnAppPlotHG = new Button("PlotHG");
            btnAppPlotHG.CanFocus = true;
            btnAppPlotHG.UseUnderline = true;
            x_box.PackStart(btnAppPlotHG, false, false, 0);
            // The lambda calls the captured Action at click time, so a null Action only fails when
            // the button is clicked.
            btnAppPlotHG.Clicked += (sender, e) => { x_hg(); };

            btnAppPlotLG = new Button("Plot LG");
            btnAppPlotLG.CanFocus = true;
            btnAppPlotLG.UseUnderline = true;
            x_box.PackStart(btnAppPlotLG, false, false, 0);
            btnAppPlotLG.Clicked += (sender, e) => { x_lg(); };

            btnAppPlotTDiff = new Button("Plot TDiff");
            btnAppPlotTDiff.CanFocus = true;
            btnAppPlotTDiff.UseUnderline = true;
            x_box.PackStart(btnAppPlotTDiff, false, false, 0);
            btnAppPlotTDiff.Clicked += (sender, e) => { x_tdiff(); };

            #endregion

            #region Options

            chkResetFifo = new CheckButton("Reset Fifos before Start");
            x_box.PackStart(chkResetFifo, false, false, 0);
            chkResetFifo.Active = x_checkDaq.m_resetFifo;

            chkResetCounters = new CheckButton("Reset Counters before Start");
            x_box.PackStart(chkResetCounters, false, false, 0);
            chkResetCounters.Active = x_checkDaq.m_resetCounters;

            chkResetSigStartReadout = new CheckButton("Reset 'Readout Signal Start' before Start");
            x_box.PackStart(chkResetSigStartReadout, false, false, 0);
            chkResetSigStartReadout.Active = x_checkDaq.m_resetSigStartReadout;
            
            if (x_checkDaq.m_monitoringQueue)
            {
                btnHGMonitoring = new Button("HG Monitoring Plot");
                btnHGMonitoring.CanFocus = true;
                btnHGMonitoring.UseUnderline = true;
                x_box.PackStart(btnHGMonitoring, false, false, 0);
                btnHGMonitoring.Clicked += (sender, e) => { x_HGMmonitoring(); };
            }
            
            #endregion
        }

        #endregion

        #region API

        /////////////
        // Methods //
        /////////////

        public void SetDaqOptions(BoardLink x_link)
        {
            // Nothing is written or sent when no box is ticked. Flags are only ever set to true
            // here; flags of unticked boxes keep whatever value the board parameters already hold.
            if (chkResetFifo.Active || chkResetCounters.Active || chkResetSigStartReadout.Active)
            {
                if (chkResetFifo.Active)
                {
                    x_link.Board.DirectParameters.GetVar("L0FifoReset").Value = true;
                    x_link.Board.DirectParameters.GetVar("L1FifoReset").Value = true;
                    x_link.Board.DirectParameters.GetVar("L2FifoReset").Value = true;
                    x_link.Board.DirectParameters.GetVar("FifoDataClear").Value = true;
                }

                if (chkResetCounters.Active)
                {
                    x_link.Board.DirectParameters.GetVar("SpillCntReset").Value = true;
                    x_link.Board.DirectParameters.GetVar("TriggerCntReset").Value = true;
                }
                if (chkResetSigStartReadout.Active)
                {
                    x_link.Board.DirectParameters.GetVar("ReadoutSigStartReset").Value = true;
                }

                // All selected flags go out together in a single SetDirectParameters call, after
                // which the calling thread blocks for 20 ms before returning.
                x_link.SetDirectParameters();
                Thread.Sleep(20);
            }
        }

        #endregion



    }
}
