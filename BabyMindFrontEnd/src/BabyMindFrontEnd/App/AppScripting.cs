/*
 * Extends the library scripting class with application commands that can be called from scripts
 * and sockets, as their attributes mark. DaqToPlotFile turns a DAQ file into an amplitude
 * histogram, can rescale its x axis and saves the plot to a file, running each window step through
 * Sync.GuiCall. The three Reset...BeforeStart commands only flip the check boxes of the
 * AppBoardTab given to the constructor, and those boxes affect the next SetDaqOptions call.
 */
using System;
using System.IO;

namespace BabyMindFrontEnd.App
{
    public class AppScripting : BabyMind.Lib.LibScripting
    {
        AppBoardTab m_appBoardTab;

        public AppScripting(AppBoardTab x_appBoardTab, BabyMind.Lib.LibBoardLink x_link) : base(x_link)
        {
            m_appBoardTab = x_appBoardTab;
        }

        [PritaRel.Scripting.VisibleFromScriptNoInvokeAttribute]
        [PritaRel.Scripting.VisibleFromScriptRunOnSocketNoInvokeAttribute]
        public void DaqToPlotFile(string x_daqFilename, uint[] x_channels, bool x_hg, ushort x_xmin = 0, ushort x_xmax = 0, string x_plotFilename=null, ulong x_nbWordToRead=0)
        {
            if (x_channels == null) throw new ArgumentException("The channels array must be equal to 1 or 4");
            PritaRel.App.DaqProcess.AmplitudeId l_id = x_hg ? PritaRel.App.DaqProcess.AmplitudeId.CompareHG : PritaRel.App.DaqProcess.AmplitudeId.CompareLG;
            bool[] l_isChSelected = new bool[4];
            uint[] l_channels = new uint[4];
            for (int i = 0; i < l_isChSelected.Length; i++)
            {
                l_isChSelected[i] = false;
                if(i < x_channels.Length)
                {
                    l_channels[i] = x_channels[i];
                    l_isChSelected[i] = true;
                }
                else
                {
                    l_channels[i] = (uint)i;
                    l_isChSelected[i] = false;
                }
            }
            PritaRel.Tools.AmplHistoPlot.ChannelsSelection l_selCh = new PritaRel.Tools.AmplHistoPlot.ChannelsSelection(l_channels,
                                                                                                                                 l_isChSelected, 
                                                                                                                                 x_channels.Length > 1,
                                                                                                                                 PritaRel.App.DaqTools.NB_CHANNELS);
            this.Sync.GuiCall(() => DaqTools.DaqToPlotAmplitudeHistogram(x_daqFilename, l_selCh, l_id,false,false, x_nbWordToRead));

            // Without x_plotFilename, the name is the DAQ path minus its extension, plus channel
            // tags and the amplitude id: "data/run.daq" with channels {7, 12} and x_hg true gives
            // "data/run_CH7-CH12-CompareHG". A relative x_plotFilename is placed in the DAQ file's
            // directory with a backslash separator; a rooted one is used as given.
            string l_plotFilename = "";

            if (x_plotFilename == null)
            {
                if (String.IsNullOrEmpty(Path.GetExtension(x_daqFilename)))
                    l_plotFilename = x_daqFilename + "_";
                else
                    l_plotFilename = x_daqFilename.Substring(0, x_daqFilename.LastIndexOf(".")) + "_";
                for (int i = 0; i < x_channels.Length; i++)
                {
                    l_plotFilename += "CH" + x_channels[i] + "-";
                }
                l_plotFilename += l_id.ToString();
            }
            else
            {
                if (Path.IsPathRooted(x_plotFilename))
                    l_plotFilename = x_plotFilename;
                else
                    l_plotFilename = Path.GetDirectoryName(x_daqFilename) + "\\" + x_plotFilename;
            }

            this.Sync.GuiCall(() =>
            {
                // The axis changes only when a bound is given. An x_xmax of 0 then means up to the
                // histogram's bin count, so x_xmin 100 on its own plots from 100 to NbBins.
                if(x_xmin != 0 || x_xmax != 0)
                {
                    DaqTools.HistoPlotWindow.Plot.Xmin = x_xmin;
                    if(x_xmax == 0) DaqTools.HistoPlotWindow.Plot.Xmax = DaqTools.HistoPlotWindow.Plot.Histogram.NbBins;
                    else DaqTools.HistoPlotWindow.Plot.Xmax = x_xmax;
                    DaqTools.HistoPlotWindow.UpdateGuiScale();
                    DaqTools.HistoPlotWindow.OnPlot(true);
                }
            });
            // Waits 100 ms through Sync between replotting and saving the plot.
            this.Sync.Sleep(100, false);
            this.Sync.GuiCall(() =>
            {
                // The window is destroyed right after saving, so the call leaves this plot window
                // closed.
                DaqTools.HistoPlotWindow.PlotToFile(l_plotFilename);
                DaqTools.HistoPlotWindow.Destroy();
            });
            
        }

        [PritaRel.Scripting.VisibleFromScriptAttribute]
        [PritaRel.Scripting.VisibleFromSocketAttribute]
        [PritaRel.Scripting.VisibleFromScriptRunOnSocketAttribute]
        public void ResetFifosBeforeStart(bool x_enable)
        {
            if (m_appBoardTab != null)
                m_appBoardTab.EnableResetFifos = x_enable;
            else
                throw new System.NullReferenceException("Application Board Tab in AppScripting is not defined");
        }

        [PritaRel.Scripting.VisibleFromScriptAttribute]
        [PritaRel.Scripting.VisibleFromSocketAttribute]
        [PritaRel.Scripting.VisibleFromScriptRunOnSocketAttribute]
        public void ResetCountersBeforeStart(bool x_enable)
        {
            if (m_appBoardTab != null)
                m_appBoardTab.EnableResetCounters = x_enable;
            else
                throw new System.NullReferenceException("Application Board Tab in AppScripting is not defined");
        }

        
        [PritaRel.Scripting.VisibleFromScriptAttribute]
        [PritaRel.Scripting.VisibleFromSocketAttribute]
        [PritaRel.Scripting.VisibleFromScriptRunOnSocketAttribute]
        public void ResetReadoutSignalStartBeforeStart(bool x_enable)
        {
            if (m_appBoardTab != null)
                m_appBoardTab.EnableResetSigStartReadout = x_enable;
            else
                throw new System.NullReferenceException("Application Board Tab in AppScripting is not defined");
        }
    }
}
