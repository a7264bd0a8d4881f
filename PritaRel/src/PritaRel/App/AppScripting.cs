using System;
using System.Linq;
using System.IO;
using System.Collections.Concurrent;
using PritaRel.Board;
using PritaRel.Scripting;
using UFE_PritaRel.Scripting;
using PritaRel.Config;
using PritaRel.Tools;
using PritaRel.Graphics;
using Gtk;

namespace PritaRel.App
{
    /// <summary>
    /// Script and socket commands for DAQ file conversion and multi-board crate control. Every
    /// board access goes through Sync.GuiCall, and most steps are followed by a Sync.Sleep pause
    /// before the next board or step.
    /// </summary>
    public class AppScripting : UFE_BaseSynchronization
    {   
        // MCBLAST backplane std support 6 boards max.
        private const byte _NB_BOARD_MCR = 6;
        //
        private AppBoardTab m_appBoardTab;
        //*********************************************************************************************************
        /// <summary>
        /// Build a scripting class with the relevant parameters. Can be called from the main code or from a script using Init(),
        /// depending on the argument. When called from a script, the argument is null as the script tab as no pointer to the Board
        /// tab
        /// </summary>
        public AppScripting(AppBoardTab x_appBoardTab)
        {
            // May be null when built from a script. The ResetXxxBeforeStart commands then throw,
            // while the other commands do not use this field.
            m_appBoardTab = x_appBoardTab;
        }
        //*********************************************************************************************************
        /// <summary>
        /// Convert a DAQ to a CSV file
        /// </summary>
        /// <param name="x_filename">Name of the CSV file created</param>
        /// <param name="x_nbWordToRead">Number of UFE words to read. O = all.</param>
        /// <param name="x_startingWordToRead">Number of start UFE words to read. O = At begining of event data</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        public void DaqToCsv(string x_filename, UInt64 x_nbWordToRead = 0, UInt64 x_startingWordToRead = 0)
        {
            // The conversion runs through Sync.GuiCall, and the 100 ms sleep afterwards paces
            // consecutive script commands.
            Sync.GuiCall(() =>
            {
                DaqTools.DaqToCsv(x_filename, false, false, x_nbWordToRead, x_startingWordToRead);
            });
            Sync.Sleep(100);
        }
        //*********************************************************************************************************
        /// <summary>
        /// Convert a daq to an amplitude histogram text file
        /// </summary>
        /// <param name="x_filename">Name of the histogram text file created</param>
        /// <param name="x_channels">Nb of the channel selected (0-8) or all channels (hodetoscope only, >8)</param>
        /// <param name="x_hg">Set to true to select HG amplitude, false for LG</param>
        /// <param name="x_nbWordToRead">Number of UFE words to read. 0 = all.</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        public void DaqToAmplitudeHistogram(string x_filename, byte x_channels, bool x_hg, UInt64 x_nbWordToRead = 0)
        {
            UInt32[] l_chArray = new UInt32[1];
            bool[] l_enArray = new bool[1];
            // Any value of NB_CHANNELS or more selects all channels. Channel 0 is then only a
            // placeholder in the one-entry array.
            bool l_allChannels = (x_channels >= DaqTools.NB_CHANNELS);
            l_enArray[0] = true;
            l_chArray[0] = (UInt32)(l_allChannels ? 0 : x_channels);
            AmplHistoPlot.ChannelsSelection l_selCh = new AmplHistoPlot.ChannelsSelection(l_chArray, l_enArray, l_allChannels, DaqTools.NB_CHANNELS);
            // The same mapping is used in DaqToPlotFile.
            DaqProcess.AmplitudeId l_id = x_hg ? DaqProcess.AmplitudeId.CompareHG : DaqProcess.AmplitudeId.CompareLG;
            Sync.GuiCall(() =>
            {
                DaqTools.DaqToAmplitudeHistogram(x_filename, l_selCh, l_id, false, false, x_nbWordToRead);
            });
            Sync.Sleep(100);
        }
        //*********************************************************************************************************
        /// <summary>
        /// Convert a TDM daq to individual daq, thanks to beacons
        /// </summary>
        /// <param name="x_filename">Name of the individual daqs created</param>
        /// <param name="x_keepTDMbeacons">Set to true to keep the TDM origin beacons in the individual files</param>
        /// <param name="x_nbWordToRead">Number of UFE words to read. O = all.</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        public void TDMtoIndividualDaq(string x_filename, bool x_keepTDMbeacons = true, UInt64 x_nbWordToRead = 0)
        {
            Sync.GuiCall(() =>
            {
                DaqTools.TDMToIndividualDaq(x_filename, x_keepTDMbeacons, false, false, x_nbWordToRead);
            });
            Sync.Sleep(100);
        }
        //*********************************************************************************************************
        /// <summary>
        /// Gtrig spill structure analyzer and status creator
        /// </summary>
        /// <param name="x_filename">Name of the Gtrig analysis file created (.txt)</param>
        /// <param name="x_gtrigCheck">Set to true to analyze Gtrigs</param>
        /// <param name="x_spillCheck">Set to true to analyze spills</param>
        /// <param name="x_nbWordToRead">Number of UFE words to read. O = all.</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        public void GtrigAndSpillCheck(string x_filename, bool x_gtrigCheck = true, bool x_spillCheck = true, UInt64 x_nbWordToRead = 0)
        {
            Sync.GuiCall(() =>
            {
                DaqTools.GtrigAndSpillCheck(x_filename, x_gtrigCheck, x_spillCheck, false, false, x_nbWordToRead);
            });
            Sync.Sleep(100);
        }
        //*********************************************************************************************************
        /// <summary>
        /// Convert one or a composition of channels extracted from a DAQ to a Plot file (histogram) without passing via the amplitude histo text file
        /// </summary>
        /// <param name="x_daqFilename">Name of the input DAQ</param>
        /// <param name="x_channels">Array of specific channels to project (4 channels max)</param>
        /// <param name="x_hg">Set to true to select HG amplitude, false for LG</param>
        /// <param name="x_xmin">Minimum ADC value to plot (O = auto)</param>
        /// <param name="x_xmax">Maximum ADC value to plot (O = auto)</param>
        /// <param name="x_plotFilename">Name of the plot file created (can be null, then dynamic name, if no path is specified, will be in the daq directory)</param>
        /// <param name="x_nbWordToRead">Number of UFE words to read. O = all.</param>
        [VisibleFromScriptNoInvoke]
        public void DaqToPlotFile(string x_daqFilename, UInt32[] x_channels, bool x_hg, UInt16 x_xmin = 0, UInt16 x_xmax = 0, string x_plotFilename = null, UInt64 x_nbWordToRead = 0)
        {
            // Only a null array is rejected here. An empty array passes and leaves all four
            // selection slots disabled.
            if(x_channels == null)
                throw new ArgumentException("The channels array must be equal to 1 or 4");
            DaqProcess.AmplitudeId l_id = x_hg ? DaqProcess.AmplitudeId.CompareHG : DaqProcess.AmplitudeId.CompareLG;
            bool[] l_enArray = new bool[4];
            UInt32[] l_chArray = new UInt32[4];
            // The selection always has four slots. Channels beyond the fourth are ignored, and
            // unused slots hold their own index but stay disabled. Example: {5, 7} gives channels
            // {5, 7, 2, 3} with enables {true, true, false, false}.
            for(int i=0;i<l_enArray.Length;i++)
            {
                l_enArray[i] = false;
                if(i < x_channels.Length)
                {
                    l_chArray[i] = x_channels[i];
                    l_enArray[i] = true;
                }
                else
                {
                    l_chArray[i] = (UInt32)i;
                    l_enArray[i] = false;
                }
            }
            // More than one channel marks the selection as a composition.
            AmplHistoPlot.ChannelsSelection l_selCh = new AmplHistoPlot.ChannelsSelection(l_chArray, l_enArray, (x_channels.Length>1), DaqTools.NB_CHANNELS);
            Sync.GuiCall(() =>
            {
                DaqTools.DaqToPlotAmplitudeHistogram(x_daqFilename, l_selCh, l_id, false, false, x_nbWordToRead);
            });
            string l_name = "";
            // With no plot name, the name is built from the DAQ name minus its extension, each
            // channel, and the amplitude id. Example: "run.daq" with {1, 3} gives "run_CH1-CH3-"
            // followed by l_id.ToString().
            if(x_plotFilename == null)
            {
                if (String.IsNullOrEmpty(Path.GetExtension(x_daqFilename)))
                    l_name = x_daqFilename + "_";
                else
                    l_name = x_daqFilename.Substring(0, x_daqFilename.LastIndexOf(".")) + "_";
                for (int i = 0; i < x_channels.Length; i++)
                {
                    l_name += "CH" + x_channels[i] + "-";
                }
                l_name += l_id.ToString();
            }
            else
            {
                // A relative plot name is placed in the DAQ file's directory, joined with a
                // backslash.
                if(Path.IsPathRooted(x_plotFilename))
                    l_name = x_plotFilename;
                else
                    l_name = Path.GetDirectoryName(x_daqFilename) + "\\" + x_plotFilename;
            }
            // When both limits are 0, the automatic scale is kept. When only xmax is 0, the upper
            // limit becomes the histogram bin count, and the plot is redrawn with the new scale.
            Sync.GuiCall(() =>
            {
                if(x_xmin != 0 || x_xmax != 0)
                {
                    DaqTools.PlotWindow.Plot.Xmin = x_xmin;
                    if (x_xmax == 0)
                        DaqTools.PlotWindow.Plot.Xmax = DaqTools.PlotWindow.Plot.Histogram.NbBins;
                    else
                        DaqTools.PlotWindow.Plot.Xmax = x_xmax;
                    DaqTools.PlotWindow.UpdateGuiScale();
                    DaqTools.PlotWindow.OnPlot(true);
                }
            });
            Sync.Sleep(100);
            // The plot is written to file before the window is destroyed, so the next call works
            // on a new PlotWindow.
            Sync.GuiCall(() =>
            {
                DaqTools.PlotWindow.PlotToFile(l_name);
                DaqTools.PlotWindow.Destroy();
            });
        }
        //*********************************************************************************************************
        /// <summary>
        /// Reset board FIFOs (Gtrig, Spill, L2) before data readout sequence starts
        /// </summary>
        /// <param name="x_enable">Set to true to reset the fifos before start</param>
        [VisibleFromScript]
        [VisibleFromSocket]
        public void ResetFifosBeforeStart(bool x_enable)
        {
            // Each of these reset commands only sets a flag on the board tab, which is used when
            // the readout sequence starts.
            if (m_appBoardTab != null)
                m_appBoardTab.EnableResetFifos = x_enable;
            else
                throw new NullReferenceException("Application Board Tab is not defined");
        }
        //*********************************************************************************************************
        /// <summary>
        /// Reset all the counters (dead time, Gtrig, external Gtrig, Spill, in/out, in, out) before data readout sequence starts
        /// </summary>
        /// <param name="x_enable">Set to true to reset the counters</param>
        [VisibleFromScript]
        [VisibleFromSocket]
        public void ResetCountersBeforeStart(bool x_enable)
        {
            if (m_appBoardTab != null)
                m_appBoardTab.EnableResetCounters = x_enable;
            else
                throw new NullReferenceException("Application Board Tab is not defined");
        }
        //*********************************************************************************************************
        /// <summary>
        /// Reset all Signal Start Readout generators (Internal Gtrig, Spill, L2, external Gtrig, external Spill, External L2),
        /// cycle, duration and phases. Allow to have clean start for all internal generators
        /// </summary>
        /// <param name="x_enable">Set to true to reset signal generators at data readout start</param>
        [VisibleFromScript]
        [VisibleFromSocket]
        public void ResetReadoutSignalStartBeforeStart(bool x_enable)
        {
            if (m_appBoardTab != null)
                m_appBoardTab.EnableResetSigStartReadout = x_enable;
            else
                throw new NullReferenceException("Application Board Tab is not defined");
        }
        //*********************************************************************************************************
        /// <summary>
        /// Turn-on supply of a range of boards (slot). Highly dependent on the boards internal firmware.
        /// Will loop, reconfig and resend even the board config file for a given board Id.
        /// </summary>
        /// <param name="x_boardIdStart">Starting board Id</param>
        /// <param name="x_boardIdStop">Ending board Id</param>
        /// <param name="x_on">Power-on when true, off when false</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        public void ChainSetHV(byte x_boardIdStart, byte x_boardIdStop, bool x_on)
        {
            // The range is computed as an int. stop - start must be at most 5, so at most 6 boards
            // are handled, matching the backplane capacity. If stop is below start, the difference
            // is negative, the check passes and the loop does nothing.
            if ((x_boardIdStop - x_boardIdStart) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : ChainSetHV board Id loop is greater than MCR capacity ({0})",_NB_BOARD_MCR));
            // The range is inclusive: start = 1, stop = 3 sets boards 1, 2 and 3.
            for (byte l_i = x_boardIdStart; l_i < (x_boardIdStop + 1); l_i++)
            {
                Sync.GuiCall(() =>
                {
                    // HvOn is set before the board id is selected. The value is then sent to the
                    // selected board by SetDirectParameters.
                    BoardLib.SetVariable("Board.DirectParam.HvOn", x_on);
                    BoardLib.SetBoardId(l_i); 
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(100);
            }
        }
        //*********************************************************************************************************
        /// <summary>
        /// Check the external clock selected status, the Gtrig and GtxRx synchronization for a range of boards (slot).
        /// Will load the board config file to get the right nb of slot on order to set ExtClkSel.
        /// </summary>
        /// <param name="x_boardIdStart">Starting board Id</param>
        /// <param name="x_boardIdStop">Ending board Id</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        public void ChainSetCheckSyncAndGtx(byte x_boardIdStart, byte x_boardIdStop)
        {
            if ((x_boardIdStop - x_boardIdStart) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : ChainSetCheckSyncAndGtx board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // For each slot, ExtClkSel is set first and the status is read after a 10 ms pause.
            for (byte l_i = x_boardIdStart; l_i < (x_boardIdStop + 1); l_i++)
            {
                Sync.GuiCall(() =>
                {
                    BoardLib.SetBoardId(l_i);
                    BoardLib.SetVariable("Board.DirectParam.ExtClkSel", true);
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(10);
                Sync.GuiCall(() =>
                {
                    bool l_res;
                    // The first status found false throws, and the message names the slot.
                    l_res = BoardLib.GetBoolVariable("Board.StatusParam.ExtClkSelLocked");
                    if (!l_res)
                        throw new ArgumentException(String.Format("CHECK FAILED : SYNC, ERROR with ExtClkSelLocked on SLOT{0} !", l_i));
                    l_res = BoardLib.GetBoolVariable("Board.StatusParam.GtrigSynchronized");
                    if (!l_res)
                        throw new ArgumentException(String.Format("CHECK FAILED : SYNC, ERROR with GtrigSynchronized on SLOT{0} !", l_i));
                    // GtxRxSynchronized is checked on every board of the range except the last
                    // one.
                    if (l_i != x_boardIdStop)
                    {
                        l_res = BoardLib.GetBoolVariable("Board.StatusParam.GtxRxSynchronized");
                        if (!l_res)
                            throw new ArgumentException(String.Format("CHECK FAILED : ERROR with GtxRxSynchronized on SLOT{0} !", l_i));
                    }
                });
                Sync.Sleep(100);
            }
        }
        //*********************************************************************************************************
        /// <summary>
        /// Configure a board in TDM readout mode. The way the sequencer, gtrig, spill and rd-start are shared between
        /// the boards depend of the boards internal firmware. Here all the boards are set to have a gtrig sequence and
        /// the Start Readout Generator must be done via a cascade of board signals.
        /// </summary>
        /// <param name="x_boardIdStart">Starting board Id</param>
        /// <param name="x_boardIdStop">Ending board Id</param>
        /// <param name="x_cfgFilenames">Configuration file name to be opened for each board (can be one unique file for all the boards)</param>
        /// <param name="x_mcbBoardId">Board Id which will gen the backplane clock, sync, fsync for the MCR</param>
        /// <param name="x_enableGtrig">Enable the Gtrig generation (the Start Rd generator is a consequence of the Gtrig, no Gtrig = no readout)</param>
        /// <param name="x_enableGtrigOnlyOnSpill">Gtrig/Sequencer merged with spill : Select if Gtrig/Seq is generated ALL the time or only on SPILL</param>
        /// <param name="x_enableReadoutOnSpillGate">Gtrig/Sequencer merged with spill : Select if led events is readout ALL the time or only on SPILL</param>
        /// <param name="x_syncResetEn">Select if a SYNC will reset the sequencer FIFO and Gtrig counter</param>
        /// <param name="x_beforeConfigure">A function to be executed just before the config is sent to the board (generaly a specific setting before configure)</param>
        [VisibleFromScriptNoInvoke]
        public void TDMPrepareDaq(byte x_boardIdStart, byte x_boardIdStop, string[] x_cfgFileNames, byte x_mcbBoardId, bool x_enableGtrig = true, 
            bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true,
            bool x_syncResetEn = true, Action<byte> x_beforeConfigure = null)
        {
            // l_nbBoard is one less than the number of boards. Example: start 2, stop 4 gives 2,
            // so three boards.
            int l_nbBoard = (x_boardIdStop - x_boardIdStart);
            if ((l_nbBoard) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : TDMPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // Either one file is shared by all boards, or there is exactly one file per board,
            // indexed from the start board.
            if (x_cfgFileNames.Length != (l_nbBoard + 1) && x_cfgFileNames.Length != 1)
                throw new IndexOutOfRangeException("ERROR : the number of strings in the cfgFileName array differs from the nb of board to be configured");
            for (byte l_i = x_boardIdStart; l_i < (x_boardIdStop + 1); l_i++)
            {
                Sync.GuiCall(() =>
                {
                    if(x_cfgFileNames.Length == 1)
                        BoardLib.OpenConfigFile(x_cfgFileNames[0]);
                    else
                        BoardLib.OpenConfigFile(x_cfgFileNames[l_i - x_boardIdStart]);
                    BoardLib.SetBoardId(l_i);
                    // The callback runs after the config file is loaded and the board id is set,
                    // but before the settings below. Any of those settings will override the same
                    // variables set by the callback.
                    x_beforeConfigure?.Invoke(l_i); //Can be any code if needed if not set to null
                    // Only the MCB board drives the backplane clock, sync and fsync. Every board,
                    // including the MCB board, selects the external clock.
                    if (l_i == x_mcbBoardId)
                    {
                        BoardLib.SetVariable("FPGA.GlobalControl.MCBClkEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.MCBSyncEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.MCBFSyncEn", true);
                    }
                    BoardLib.SetVariable("Board.DirectParam.ExtClkSel", true);
                    BoardLib.SetVariable("Board.DirectParam.GlobalTrigEn", x_enableGtrig);
                    BoardLib.SetDirectParameters();
                });
                // Direct parameters are sent first, then after a short pause the FPGA global
                // control is set and the full configuration is sent.
                Sync.Sleep(10);
                Sync.GuiCall(() =>
                {
                    BoardLib.SetVariable("FPGA.GlobalControl.GbTDMEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", x_enableGtrigOnlyOnSpill); //Gtrig ON SPILL ONLY
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", x_enableReadoutOnSpillGate); //Readout leds only on Spill
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInGresetEn", x_syncResetEn); //Reset FIFO and counters if SYNC appear
                    // x_syncResetEn drives all three SYNC reset options together.
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncTrigResetEn", x_syncResetEn); //Reset Gtrig if SYNC appear (Gtrigs should all start at 1 !)
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncSpillResetEn", x_syncResetEn); //Reset Spill counter (not tested ?)
                    BoardLib.BoardConfigure(ConfigureMode.All_Without_Update_Variable);
                });
                Sync.Sleep(200);
            }
        }
        [VisibleFromSocketNoInvoke]
        public void TDMPrepareDaq(byte x_boardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig = true,
            bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true,
            bool x_syncResetEn = true)
        {
            // Single-board form of the command for socket use, with no before-configure callback.
            string[] l_cfgFileNames = { x_cfgFileName };
            TDMPrepareDaq(x_boardId, x_boardId, l_cfgFileNames, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, null);
        }
        //*********************************************************************************************************
        /// <summary>
        /// Start a TDM DAQ. Always a instable process : the sequence is the following : first stop the acquisition for all
        /// boards, simulateneously, then reset the FIFOs for all, simultaneously, then start the boards. TDM mode is highly
        /// dependent of the boards internal firmware. There is no more USB timeout on daq start. Slot order in the backplane is very important :
        /// The readout MUST start with the first slot of the chain.
        /// </summary>
        /// <param name="x_boardIdStart">Starting board Id</param>
        /// <param name="x_boardIdStop">Ending board Id</param>
        /// <param name="x_daqFileName">File name where the TDM daq will be recorded</param>
        /// <param name="x_mcbBoardId">This board will be the one delivering the RD_START</param>
        /// <param name="x_mcbGreset">Will be true only for the first DAQ to be done</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        public void TDMStartDaq(byte x_boardIdStart, byte x_boardIdStop, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true)
        {
            if ((x_boardIdStop - x_boardIdStart) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : TDMStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The loop walks from the stop board down to the start board, so the start board is
            // handled last. Using an int counter with boardId = l_i - 1 lets the loop end cleanly
            // even when start is 0. Example: start 2, stop 4 handles boards 4, 3, then 2.
            for (int l_i = x_boardIdStop + 1; l_i > x_boardIdStart; l_i--)
            {
                byte l_boardId = (byte)(l_i - 1);
                Sync.GuiCall(() =>
                {
                    BoardLib.SetBoardId(l_boardId);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    // Boards other than the start board are only armed with StartRequestOnly and a
                    // dummy file name. Only the start board records to x_daqFileName.
                    if (l_boardId != x_boardIdStart)
                    {
                        BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", true); //Avoid to loop in a prepare / start procedure
                        BoardLib.StartAcquisitionWithStopAction("c:/dummy.daq", true);
                    }
                    else
                    {
                        // MCB readout and Greset are enabled only when the start board is also the
                        // MCB board. They are cleared on every other board.
                        if (l_boardId == x_mcbBoardId)
                        {
                            BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", true);
                            BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", x_mcbGreset);
                        }
                        BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", false);
                        // The stop action given to the start board runs _TDMStopDaq on a thread
                        // through Sync.ThreadCall. That routine stops and clears every board of
                        // the range.
                        BoardLib.StartAcquisitionWithStopAction(x_daqFileName, true, false, false, () => Sync.ThreadCall(() => _TDMStopDaq(x_boardIdStart, x_boardIdStop), true));
                    }
                });
                Sync.Sleep(100);
            }
        }
        //*********************************************************************************************************
        private void _TDMStopDaq(byte x_boardIdStart, byte x_boardIdStop)
        {
            if ((x_boardIdStop - x_boardIdStart) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : _TDMStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // First pass: every board is stopped, from the stop board down to the start board. No
            // FIFO is reset until all boards have been stopped.
            for (int l_i = x_boardIdStop + 1; l_i > x_boardIdStart; l_i--)
            {
                Sync.GuiCall(() =>
                {
                    byte l_boardId = (byte)(l_i - 1);
                    BoardLib.SetBoardId(l_boardId);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    // Only the start board is stopped with StartRequestOnly false, the same value
                    // it was started with.
                    BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", (l_boardId != x_boardIdStart));
                    BoardLib.StopAcquisition();
                });
                Sync.Sleep(10);
            }
            // Second pass: L0, L1 and L2 FIFOs and the data FIFO are cleared on each board, in the
            // same descending order.
            for (int l_i = x_boardIdStop + 1; l_i > x_boardIdStart; l_i--)
            {
                Sync.GuiCall(() =>
                {
                    byte l_boardId = (byte)(l_i - 1);
                    BoardLib.SetBoardId(l_boardId);
                    BoardLib.SetVariable("Board.DirectParam.L0FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.L1FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.L2FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.FifoDataClear", true);
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(20);
            }
        }
        //*********************************************************************************************************
        /// <summary>
        /// Stop a TDM DAQ
        /// </summary>
        [VisibleFromScript]
        [VisibleFromSocket]
        public void TDMStopDaq()
        {
            // Stops only when a transfer is running, so calling it while idle has no effect. The
            // stop action given at start then handles the board sequence.
            if (BoardLib.IsTransferingData)
                BoardLib.StopAcquisition();
        }
        //*********************************************************************************************************
        /// <summary>
        /// Configure a set of boards in FBW readout mode. The master board (fbwBoardId) configuration is read from a config file.
        /// All other boards are prepared to be read in TDM readout modes via the Mux (not the FBW fifos).
        /// </summary>
        /// <param name="x_boardIdStart">Starting board Id</param>
        /// <param name="x_boardIdStop">Ending board Id</param>
        /// <param name="x_fbwBoardId">Board Id of the MASTER for FBW readout</param>
        /// <param name="x_cfgFilename">Configuration file name to be opened for the MASTER</param>
        /// <param name="x_mcbBoardId">Board Id which will gen the backplane clock, sync, fsync for the MCR</param>
        /// <param name="x_enableGtrig">Enable the Gtrig generation (the Start Rd generator is a consequence of the Gtrig, no Gtrig = no readout)</param>
        /// <param name="x_enableGtrigOnlyOnSpill">Gtrig/Sequencer merged with spill : Select if Gtrig/Seq is generated ALL the time or only on SPILL</param>
        /// <param name="x_enableReadoutOnSpillGate">Gtrig/Sequencer merged with spill : Select if led events is readout ALL the time or only on SPILL</param>
        /// <param name="x_syncResetEn">Select if a SYNC will reset the sequencer FIFO and Gtrig counter</param>
        /// <param name="x_beforeConfigure">A function to be executed just before the config is sent to the board (generaly a specific setting before configure)</param>
        [VisibleFromScriptNoInvoke]
        public void FBWPrepareDaq(byte x_boardIdStart, byte x_boardIdStop, byte x_fbwBoardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig = true, bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true,
            bool x_syncResetEn = true, Action<byte> x_beforeConfigure = null)
        {
            int l_nbBoard = (x_boardIdStop - x_boardIdStart);
            if ((l_nbBoard) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : FBWPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));

            for (byte l_i = x_boardIdStart; l_i < (x_boardIdStop + 1); l_i++)
            {
                Sync.GuiCall(() =>
                {
                    // Only the FBW master loads the config file. Every other board starts from a
                    // new default configuration.
                    if (l_i == x_fbwBoardId)
                        BoardLib.OpenConfigFile(x_cfgFileName);
                    else
                        BoardLib.NewConfig();
                    BoardLib.SetBoardId(l_i);
                    x_beforeConfigure?.Invoke(l_i); //Can be any code if needed if not set to null
                    if (l_i == x_mcbBoardId)
                    {
                        BoardLib.SetVariable("FPGA.GlobalControl.MCBClkEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.MCBSyncEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.MCBFSyncEn", true);
                    }
                    BoardLib.SetVariable("Board.DirectParam.ExtClkSel", true);
                    BoardLib.SetVariable("Board.DirectParam.GlobalTrigEn", x_enableGtrig);
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(10);
                Sync.GuiCall(() =>
                {
                    // TDM is disabled on all boards. The master has its Mux receiver off and keeps
                    // the spill and SYNC options given by the caller.
                    BoardLib.SetVariable("FPGA.GlobalControl.GbTDMEn", false);
                    if (l_i == x_fbwBoardId)
                    {
                        BoardLib.SetVariable("FPGA.GlobalControl.GbMuxRxEn", false);
                        BoardLib.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                        BoardLib.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", x_enableGtrigOnlyOnSpill); //Gtrig ON SPILL ONLY
                        BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", x_enableReadoutOnSpillGate); //Readout leds only on Spill
                        BoardLib.SetVariable("FPGA.GlobalControl.SyncInGresetEn", x_syncResetEn); //Reset FIFO and counters if SYNC appear
                        BoardLib.SetVariable("FPGA.GlobalControl.SyncTrigResetEn", x_syncResetEn); //Reset Gtrig if SYNC appear (Gtrigs should all start at 1 !)
                        BoardLib.SetVariable("FPGA.GlobalControl.SyncSpillResetEn", x_syncResetEn); //Reset Spill counter (not tested ?)
                    }
                    else
                    {
                        // Non-master boards receive through the Mux and ignore the spill. Gtrig
                        // and readout run all the time, and their SYNC reset options are not set
                        // here.
                        BoardLib.SetVariable("FPGA.GlobalControl.GbMuxRxEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                        BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                        BoardLib.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", false); //Gtrig all the time
                        BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", false); //Readout led all the time
                    }
                    BoardLib.BoardConfigure(ConfigureMode.All_Without_Update_Variable);
                });
                Sync.Sleep(200);
            }
        }
        [VisibleFromSocketNoInvoke]
        public void FBWPrepareDaq(byte x_boardId, byte x_fbwBoardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig = true,
            bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true,
            bool x_syncResetEn = true)
        {
            // Single-board form of the command for socket use. The range is just x_boardId.
            FBWPrepareDaq(x_boardId, x_boardId, x_fbwBoardId, x_cfgFileName, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, null);
        }
        //*********************************************************************************************************
        /// <summary>
        /// Start a FBW DAQ (even for a MASTER)
        /// </summary>
        /// <param name="x_boardIdUsb">Starting board Id</param>
        /// <param name="x_fbwBoardId">Board Id of the MASTER for FBW readout</param>
        /// <param name="x_daqFileName">File name where the FBW daq will be recorded</param>
        /// <param name="x_mcbBoardId">This board will be the one delivering the RD_START</param>
        /// <param name="x_mcbGreset">Will be true only for the first DAQ to be done</param>
        /// <param name="x_monitoring">If true, monitoring only (no DAQ). Command used byt the monitoring mode (XAPILib usage)</param>
        [VisibleFromScriptNoInvoke]
        public void FBWStartDaq(byte x_boardIdUsb, byte x_fbwBoardId, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true, bool x_monitoring = false)
        {
            // The distance from the USB board to the FBW master must stay within the backplane
            // capacity.
            if ((x_fbwBoardId - x_boardIdUsb) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : FBWStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // When the master is the USB board itself, only that board is started.
            if (x_fbwBoardId == x_boardIdUsb)
                Console.WriteLine("INFO : FBW board Id = board Id start, will use standard mode");
            else
            {
                // Otherwise the master is armed first with StartRequestOnly and a dummy file, then
                // the USB board starts recording.
                Sync.GuiCall(() =>
                {
                    BoardLib.SetBoardId(x_fbwBoardId);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    BoardLib.StartAcquisitionWithStopAction("c:/dummy.daq", true);
                });
                Sync.Sleep(100);
            }
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_boardIdUsb);
                if (x_boardIdUsb == x_mcbBoardId)
                {
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", true);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", x_mcbGreset);
                }
                BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", false);
                // x_monitoring is passed through to the start call. The stop action runs
                // _FBWStopDaq on a thread.
                BoardLib.StartAcquisitionWithStopAction(x_daqFileName, true, x_monitoring, false, () => Sync.ThreadCall(() => _FBWStopDaq(x_boardIdUsb, x_fbwBoardId), true));
            });
            Sync.Sleep(100);
        }
        //
        [VisibleFromSocketNoInvoke]
        public void FBWStartDaq(byte x_boardIdUsb, byte x_fbwBoardId, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true)
        {
            // Socket form of the command, always without monitoring.
            FBWStartDaq(x_boardIdUsb, x_fbwBoardId, x_daqFileName, x_mcbBoardId, x_mcbGreset, false);
        }
        //*********************************************************************************************************
        private void _FBWStopDaq(byte x_boardIdUsb, byte x_fbwBoardId)
        {
            if ((x_fbwBoardId - x_boardIdUsb) >= _NB_BOARD_MCR)
                throw new IndexOutOfRangeException(String.Format("ERROR : _FBWStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The master is stopped before the USB board, and the FIFOs are cleared only after
            // both are stopped.
            if (x_fbwBoardId != x_boardIdUsb)
            {
                Sync.GuiCall(() =>
                {
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    BoardLib.SetBoardId(x_fbwBoardId);
                    BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    BoardLib.StopAcquisition();
                });
                Sync.Sleep(10);
            }
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_boardIdUsb);
                BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", false);
                BoardLib.StopAcquisition();
            });
            Sync.Sleep(10);
            // FIFO clear is done on the USB board first, then on the master when it is a separate
            // board.
            Sync.GuiCall(() =>
            {
                BoardLib.SetVariable("Board.DirectParam.L0FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.L1FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.L2FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.FifoDataClear", true);
                BoardLib.SetBoardId(x_boardIdUsb);
                BoardLib.SetDirectParameters();
            });
            Sync.Sleep(30);
            if (x_fbwBoardId != x_boardIdUsb)
            {
                Sync.GuiCall(() =>
                {
                    BoardLib.SetVariable("Board.DirectParam.L0FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.L1FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.L2FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.FifoDataClear", true);
                    BoardLib.SetBoardId(x_fbwBoardId);
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(30);
            }
        }
        //*********************************************************************************************************
        /// <summary>
        /// Stop a FBW DAQ (even for a MASTER)
        /// </summary>
        [VisibleFromScript]
        [VisibleFromSocket]
        public void FBWStopDaq()
        {
            if (BoardLib.IsTransferingData)
                BoardLib.StopAcquisition();
        }
        //**********************************************************************************************************
    }
}
