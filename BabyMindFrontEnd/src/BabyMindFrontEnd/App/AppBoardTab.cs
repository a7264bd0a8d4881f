/*
 * Builds the application tab of the board view: a column of plot buttons that call back into the
 * caller, three check boxes that pick which resets run before acquisition starts, and an optional
 * monitoring button. The check boxes are the shared state. The constructor seeds them from a
 * CheckDaq value, and the write-only Enable properties change them later; AppScripting uses these
 * properties. SetDaqOptions reads the boxes to decide which board parameters to raise and write.
 */
using System;
using PritaRel.Config;
using PritaRel.Board;
using Gtk;
using Action = System.Action;
using System.Threading;


namespace BabyMindFrontEnd.App
{
    public class AppBoardTab
    {
        /// <summary>
        /// Initial options for the constructor: the three reset fields seed the check boxes, and
        /// m_monitoringQueue decides whether the monitoring button is created at all.
        /// </summary>
        public struct CheckDaq
        {
            public bool m_resetFifo;
            public bool m_resetCounters;
            public bool m_resetSigStartReadout;
            public bool m_monitoringQueue;
        }

        private Button btnAppPlotHG;
        private Button btnAppPlotLG;
        private Button btnAppPlotTDiff;
        private Button btnAppPlotHKB;

        private CheckButton chkResetFifo;
        private CheckButton chkResetCounters;
        private CheckButton chkResetSigStartReadout;

        // construct visible button
        private Button btnHGMonitoring;

        /// <summary>
        /// Setters only: each changes its check box as if the user had clicked it, and the change
        /// takes effect at the next SetDaqOptions call.
        /// </summary>
        public bool EnableResetFifos
        {
            set
            {
                this.chkResetFifo.Active = value;
            }
        }

        public bool EnableResetCounters
        {
            set
            {
                this.chkResetCounters.Active = value;
            }
        }

        public bool EnableResetSigStartReadout
        {
            set
            {
                this.chkResetSigStartReadout.Active = value;
            }
        }

        /// <summary>
        /// Widgets are packed into x_box in creation order without expand or fill, so the visible
        /// order is the code order. The delegates are not checked for null here; a null one fails
        /// only when its button is clicked.
        /// </summary>
        public AppBoardTab(VBox x_box, Action x_hg, Action x_lg, Action x_tdiff, Action x_hkb, Action x_HGMmonitoring, CheckDaq x_checkDaq)
        {
            this.btnAppPlotHG = new Button("PlotHG");
            this.btnAppPlotHG.CanFocus = true;
            this.btnAppPlotHG.UseUnderline = true;
            x_box.PackStart(this.btnAppPlotHG, false, false, 0);

            this.btnAppPlotHG.Clicked += (sender, e) => { x_hg(); };

            this.btnAppPlotLG = new Button("Plot LG");
            this.btnAppPlotLG.CanFocus = true;
            this.btnAppPlotLG.UseUnderline = true;
            x_box.PackStart(this.btnAppPlotLG, false, false, 0);

            this.btnAppPlotLG.Clicked += (sender, e) => { x_lg(); };

            this.btnAppPlotTDiff = new Button("Plot TDiff");
            this.btnAppPlotTDiff.CanFocus = true;
            this.btnAppPlotTDiff.UseUnderline = true;
            x_box.PackStart(this.btnAppPlotTDiff, false, false, 0);

            this.btnAppPlotTDiff.Clicked += (sender, e) => { x_tdiff(); };

            this.btnAppPlotHKB = new Button("Plot HKB");
            this.btnAppPlotHKB.CanFocus = true;
            this.btnAppPlotHKB.UseUnderline = true;
            x_box.PackStart(this.btnAppPlotHKB, false, false, 0);

            this.btnAppPlotHKB.Clicked += (sender, e) => { x_hkb(); };

            this.chkResetFifo = new CheckButton("Reset Fifos before Start");
            x_box.PackStart(this.chkResetFifo, false, false, 0);
            this.chkResetFifo.Active = x_checkDaq.m_resetFifo;

            this.chkResetCounters = new CheckButton("Reset Counters before Start");
            x_box.PackStart(this.chkResetCounters, false, false, 0);
            this.chkResetCounters.Active = x_checkDaq.m_resetCounters;

            this.chkResetSigStartReadout = new CheckButton("Reset 'Readout Signal Start' before Start");
            x_box.PackStart(this.chkResetSigStartReadout, false, false, 0);
            this.chkResetSigStartReadout.Active = x_checkDaq.m_resetSigStartReadout;

            // When monitoring is off, btnHGMonitoring stays null and x_HGMmonitoring is never
            // used.
            if (x_checkDaq.m_monitoringQueue)
            {
                this.btnHGMonitoring = new Button("HG Monitoring Plot");
                this.btnHGMonitoring.CanFocus = true;
                this.btnHGMonitoring.UseUnderline = true;
                x_box.PackStart(this.btnHGMonitoring, false, false, 0);

                this.btnHGMonitoring.Clicked += (sender, e) => { x_HGMmonitoring(); };
            }
            
        }

        /// <summary>
        /// Raises the reset flags for each checked option in the board's direct parameters, then
        /// writes all of them to the board in one SetDirectParameters call. Flags are only ever set
        /// to true here, never cleared.
        /// </summary>
        public void SetDaqOptions(BoardLink x_link)
        {

            // With nothing checked, the method returns without touching the board and without the
            // 20 ms wait.
            if(!this.chkResetFifo.Active && !this.chkResetCounters.Active && !this.chkResetSigStartReadout.Active)
                return;

            if (this.chkResetFifo.Active)
            {
                x_link.Board.DirectParameters.GetVar("L0FifoReset").Value = true;
                x_link.Board.DirectParameters.GetVar("L1FifoReset").Value = true;
                x_link.Board.DirectParameters.GetVar("L2FifoReset").Value = true;
                x_link.Board.DirectParameters.GetVar("FifoDataClear").Value = true;
            }
            if (this.chkResetCounters.Active)
            {
                x_link.Board.DirectParameters.GetVar("SpillCntReset").Value = true;
                x_link.Board.DirectParameters.GetVar("TriggerCntReset").Value = true;
            }
            if (this.chkResetSigStartReadout.Active)
            {
                x_link.Board.DirectParameters.GetVar("ReadoutSigStartReset").Value = true;
            }

            x_link.SetDirectParameters();
            // Blocks the calling thread for 20 ms after the write before returning.
            Thread.Sleep(20);

        }
    }
}
