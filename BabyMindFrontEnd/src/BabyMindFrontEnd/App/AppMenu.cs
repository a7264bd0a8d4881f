/*
 * Builds the "App" menu and runs its actions: DAQ file conversions, histogram creation and
 * plotting, firmware version display and export of the device configuration. Most items go through
 * GetDaqFile, which settles on a file path, usually through a dialog. Histogram items also pass
 * through ProcessDaqFileWithChannelSelection, which asks for channels on the main thread before
 * running the work. A job raises OnConversionStartEnd(false, file) just before it starts, and the
 * ConversionFinished handlers hooked in the constructor raise OnConversionStartEnd(true, error)
 * when it ends. CreateAppMenu must run before SetGuiEnable, since it assigns m_appMenu.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Graphics;
using PritaRel.GuiTools;
using PritaRel.Tools;
using static PritaRel.Tools.AmplHistoPlot;

namespace BabyMindFrontEnd.App
{
    class AppMenu
    {
        readonly IGuiApplication m_guiApp;
        readonly AppSettings.Application m_appSettings;

        /// <summary>
        /// The top-level submenu, null until CreateAppMenu runs; SetGuiEnable toggles its
        /// sensitivity as a whole.
        /// </summary>
        Gtk.Menu m_appMenu;

        /// <summary>
        /// A first argument of false means a job is starting and the string is its file path; true
        /// means it finished and the string is the error text passed by ConversionFinished.
        /// </summary>
        public event Action<bool, string> OnConversionStartEnd;

        public AppMenu(IGuiApplication x_guiApp, AppSettings.Application x_appSettings)
        {
            #region checks
            if (x_guiApp == null)
            {
                throw new NullReferenceException(string.Format("The GuiApplication '{0}' of AppMenu is null", nameof(x_guiApp)));
            }
            if (x_appSettings == null)
            {
                throw new NullReferenceException(string.Format("The AppSettings.Application '{0}' of AppMenu is null", nameof(x_appSettings)));
            }
            #endregion

            m_appSettings = x_appSettings;

            m_guiApp = x_guiApp;

            // Both ConversionFinished events are forwarded, so the end of a job reported through
            // either one reaches OnConversionStartEnd.
            DaqTools.ConversionFinished += (x_error) =>
            {
                this.OnConversionStartEnd?.Invoke(true, x_error);
            };
            PritaRel.App.DaqTools.ConversionFinished += (x_error) =>
            {
                this.OnConversionStartEnd?.Invoke(true, x_error);
            };
        }

        /// <summary>
        /// Only GuiEnable.AllEnabled makes the menu usable; every other value greys it out.
        /// </summary>
        public void SetGuiEnable(GuiEnable x_en)
        {
            switch (x_en)
            {
                case GuiEnable.AllEnabled:
                    m_appMenu.Sensitive = true;
                    break;
                default:
                    m_appMenu.Sensitive = false;
                    break;
            }
        }

        /// <summary>
        /// Creates a fresh submenu on each call and overwrites m_appMenu; the caller places the
        /// returned item in its menu bar. ContinuousGtrigSpillCheck differs from GtrigSpillCheck
        /// only in passing true for the continuous flag.
        /// </summary>
        public Gtk.MenuItem CreateAppMenu()
        {
            Gtk.MenuItem l_appItem;
            m_appMenu = GuiMenu.AddSubMenu("App", out l_appItem);

            Gtk.Menu l_subMenuDataProc = GuiMenu.AddSubMenu(m_appMenu, "Data Processing");
            GuiMenu.AddMenuItem(l_subMenuDataProc, "DaqToCsv", () => this.OnDaqToCsv());
            GuiMenu.AddMenuItem(l_subMenuDataProc, "TDMToDaq", () => this.OnTDMtoDaq());
            GuiMenu.AddMenuItem(l_subMenuDataProc, "GtrigSpillCheck", () => this.OnGtrigSpillCheck());
            GuiMenu.AddMenuItem(l_subMenuDataProc, "ContinuousGtrigSpillCheck", () => this.OnGtrigSpillCheck(true));
            GuiMenu.AddMenuSeparator(l_subMenuDataProc);
            GuiMenu.AddMenuItem(l_subMenuDataProc, "DaqToAmplHistoHG", () => this.OnDaqToAmplHisto(PritaRel.App.DaqProcess.AmplitudeId.CompareHG));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "DaqToAmplHistoLG", () => this.OnDaqToAmplHisto(PritaRel.App.DaqProcess.AmplitudeId.CompareLG));
            GuiMenu.AddMenuSeparator(l_subMenuDataProc);
            GuiMenu.AddMenuItem(l_subMenuDataProc, "DaqToTimeHistoRising", () => this.OnDaqToTimeHisto(PritaRel.App.DaqProcess.EdgeType.RisingEdge));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "DaqToTimeHistoFalling", () => this.OnDaqToTimeHisto(PritaRel.App.DaqProcess.EdgeType.FallingEdge));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "DaqToTimeHistoDiff", () => this.OnDaqToTimeHisto(PritaRel.App.DaqProcess.EdgeType.TimeDiff));
            GuiMenu.AddMenuSeparator(l_subMenuDataProc);
            GuiMenu.AddMenuItem(l_subMenuDataProc, "PlotAmplHistoHG", () => this.OnPlotAmplHisto(PritaRel.App.DaqProcess.AmplitudeId.CompareHG));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "PlotAmplHistoLG", () => this.OnPlotAmplHisto(PritaRel.App.DaqProcess.AmplitudeId.CompareLG));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "PlotAmplHistoComputeHG", () => this.OnPlotAmplHisto(PritaRel.App.DaqProcess.AmplitudeId.ComputeHG));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "PlotAmplHistoComputeLG", () => this.OnPlotAmplHisto(PritaRel.App.DaqProcess.AmplitudeId.ComputeLG));

            GuiMenu.AddMenuSeparator(l_subMenuDataProc);
            GuiMenu.AddMenuItem(l_subMenuDataProc, "PlotTimeHistoRising", () => this.OnPlotTimeHisto(PritaRel.App.DaqProcess.EdgeType.RisingEdge));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "PlotTimeHistoFalling", () => this.OnPlotTimeHisto(PritaRel.App.DaqProcess.EdgeType.FallingEdge));
            GuiMenu.AddMenuItem(l_subMenuDataProc, "PlotTimeHistoDiff", () => this.OnPlotTimeHisto(PritaRel.App.DaqProcess.EdgeType.TimeDiff));

            GuiMenu.AddMenuItem(m_appMenu, "Version", () => this.OnVersion());
            GuiMenu.AddMenuItem(m_appMenu, "Save Config To Citiroc", () => this.OnSaveToCitiroc());

            return l_appItem;
        }

        #region OnFunctions

        /// <summary>
        /// Shows nothing when the link returns null for the versions; a non-empty mismatch string
        /// adds a compatibility warning line under the versions.
        /// </summary>
        private void OnVersion()
        {
            string l_versionMismatch;
            string l_versions = m_guiApp.Link.GetFirmwareVersion(out l_versionMismatch, true);
            if (l_versions != null)
            {
                if (!string.IsNullOrEmpty(l_versionMismatch)) l_versions += "\r\n  (Warning: XML config File is not directly compatible with FPGA firmware)";
                m_guiApp.Link.UserInput.Show(l_versions, "Application versions", MessageSeverity.Information);
            }
        }

        /// <summary>
        /// Writes one text file per device into the chosen folder. Each is named after the current
        /// config file, or "citiroc" if there is none, with ".ci_" plus the device name as
        /// extension: config "run1.xml" and device "A" give "run1.ci_A". Cancelling the folder
        /// dialog writes nothing.
        /// </summary>
        private void OnSaveToCitiroc()
        {
            string l_target = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.Configuration);

            string l_saveFolder = GuiHelpers.PickDirectory("Select where to save citiroc file(s)", null, l_target);
            if (l_saveFolder != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.Configuration, l_saveFolder);

                // Every file is sized from the largest device, so all files have the same word
                // count. If Devices is empty, Max throws InvalidOperationException.
                UInt16 l_citirocSize = m_guiApp.Link.DataTree.Devices.Max(d => d.BitSize);
                foreach (DataTreeArray l_device in m_guiApp.Link.DataTree.Devices)
                {
                    string l_filename = String.IsNullOrEmpty(m_guiApp.ConfigFilename) ?
                                 Path.Combine(l_saveFolder, "citiroc") :
                                 Path.Combine(l_saveFolder, Path.GetFileNameWithoutExtension(m_guiApp.ConfigFilename));
                    StreamWriter l_file = new StreamWriter(l_filename + ".ci_" + l_device.Name);
                    // Lines end with a bare carriage return, not CR LF.
                    l_file.NewLine = "\r";
                    l_file.WriteLine("36");
                    l_file.WriteLine("CITIROC");
                    BitArray l_data = new BitArray(l_device.BitSize);
                    l_device.WriteToBitArray(l_data);
                    // The largest bit size is rounded up to whole 32-bit words. A largest device
                    // of 100 bits gives 4 words; a 70-bit device then fills 3 words and the fourth
                    // stays zero. BitArray.CopyTo packs bit 0 into the low bit of the first int.
                    int[] l_buff = new int[(int)System.Math.Ceiling(l_citirocSize / 32.0D)];
                    l_data.CopyTo(l_buff, 0);
                    foreach (int l_val in l_buff)
                    {
                        // Each word is written as 8 uppercase hex digits; an int with the top bit
                        // set prints as its full two's complement pattern, such as FFFFFFFF for
                        // -1.
                        l_file.WriteLine(string.Format("{0:X8}", l_val));
                    }
                    l_file.Close();
                }

                m_guiApp.Link.UserInput.Show("Citiroc file(s) saved", MessageSeverity.Information);
            }
        }

        /// <summary>
        /// The start event is raised inside the action, so it fires only once a file has actually
        /// been chosen.
        /// </summary>
        private void OnTDMtoDaq()
        {
            Action<string> l_action = (x_file) =>
            {
                this.OnConversionStartEnd?.Invoke(false, x_file);
                PritaRel.App.DaqTools.TDMToIndividualDaq(x_file, true, true, true, m_appSettings.DataProcessing.NbMaxWordConv);
            };
            this.GetDaqFile(l_action, m_guiApp.DaqFilename);
        }

        private void OnGtrigSpillCheck(bool x_continuousGtrig = false)
        {
            Action<string> l_action = (x_file) =>
            {
                this.OnConversionStartEnd?.Invoke(false, x_file);
                PritaRel.App.DaqTools.GtrigAndSpillCheck(x_file, true, true, x_continuousGtrig, true, true, m_appSettings.DataProcessing.NbMaxWordConv);
            };
            this.GetDaqFile(l_action, m_guiApp.DaqFilename);
        }

        private void OnDaqToCsv()
        {
            Action<string> l_action = (x_file) =>
            {
                this.OnConversionStartEnd?.Invoke(false, x_file);
                PritaRel.App.DaqTools.DaqToCsv(x_file, true, true, m_appSettings.DataProcessing.NbMaxWordConv, 0);
            };
            this.GetDaqFile(l_action, m_guiApp.DaqFilename);
        }

        private void OnDaqToAmplHisto(PritaRel.App.DaqProcess.AmplitudeId x_amplitudeId)
        {
            this.ProcessDaqFileWithChannelSelection((x_file, x_chsel) => PritaRel.App.DaqTools.DaqToAmplitudeHistogram(x_file, x_chsel, x_amplitudeId, true, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename);
        }

        private void OnDaqToTimeHisto(PritaRel.App.DaqProcess.EdgeType x_edgeType)
        {
            this.ProcessDaqFileWithChannelSelection((x_file, x_chsel) => PritaRel.App.DaqTools.DaqToTimeHistogram(x_file, x_chsel, x_edgeType, true, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename);
        }

        private void OnPlotAmplHisto(PritaRel.App.DaqProcess.AmplitudeId x_amplitudeId)
        {
            this.ProcessDaqFileWithChannelSelection((x_file, x_chsel) => DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_chsel, x_amplitudeId, true, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename, false);
        }

        private void OnPlotTimeHisto(PritaRel.App.DaqProcess.EdgeType x_edgeType)
        {
            this.ProcessDaqFileWithChannelSelection((x_file, x_chsel) => DaqTools.DaqToPlotTimeHistogram(x_file, x_chsel, x_edgeType, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename, false);
        }

        /// <summary>
        /// Finds the file to process and runs x_action on it. A given name is kept only if the file
        /// exists. With x_openDirectly and an existing file the dialog is skipped; otherwise the
        /// dialog opens with that file preselected. Cancelling yields null and x_action is not
        /// called; choosing a file also updates the remembered data directory.
        /// </summary>
        private void GetDaqFile(Action<string> x_action, string x_filename = null, bool x_openDirectly = false)
        {
            string l_filename = x_filename;
            if ((null == x_filename) || !System.IO.File.Exists(x_filename))
                l_filename = null;

            if(!x_openDirectly || l_filename == null)
            {
                string l_target = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.Data);

                l_filename = GuiHelpers.PickFileToRead("Choose DAQ File To Process", new string[] { "DAQ file", "*.daq" }, l_filename, null, l_target);
                if (l_filename != null)
                {
                    m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.Data, Path.GetDirectoryName(l_filename));
                } 
            }
            

            if (l_filename != null)
                x_action(l_filename);
        }

        /// <summary>
        /// Wraps x_action so that the user picks channels after picking a file. The start event is
        /// raised and x_action runs only when that dialog is confirmed with OK.
        /// </summary>
        public void ProcessDaqFileWithChannelSelection(Action<string, ChannelsSelection> x_action, string x_filename = null, bool x_openDirectly = false)
        {
            Action<string> l_action = (x_file) =>
           {
               ChannelsSelection l_selection = null;
               // The dialog must run on the main thread, since the action may be called from
               // elsewhere. Called there, as from the menu, it runs at once, so l_selection is
               // read only after the dialog closes.
               m_guiApp.Link.MainThread.RunOnMainThread(() =>
               {
                   using (var sel = new ChannelSelectDialog(PritaRel.App.DaqTools.NB_CHANNELS, null))
                   {
                       try
                       {
                           if ((Gtk.ResponseType)sel.Run() == Gtk.ResponseType.Ok)
                               l_selection = sel.SelectedChannels;
                       }
                       catch (Exception e)
                       {
                           // A failure inside the dialog is shown to the user and leaves
                           // l_selection null, so the job is skipped.
                           m_guiApp.Link.UserInput.Show(e.Message, MessageSeverity.Error);
                       }
                       finally
                       {
                           // Destroy sits in finally so the dialog window closes even when Run
                           // throws or the user cancels.
                           sel.Destroy();
                       }    
                   }
               }, true);
               if(l_selection != null)
               {
                   this.OnConversionStartEnd?.Invoke(false, x_file);
                   x_action(x_file, l_selection);
               }
               
           };
            this.GetDaqFile(l_action, x_filename, x_openDirectly);

        }

        
        /// <summary>
        /// Uses the same channel dialog as the file variant but has no file: x_action receives the
        /// literal "Monitoring" in place of a path. While DaqTools.MonitoringOn is set, it shows an
        /// error and returns without opening the dialog.
        /// </summary>
        public void ProcessWithChannelSelection(Action<string, ChannelsSelection> x_action)
        {
            if(DaqTools.MonitoringOn)
            {
                m_guiApp.Link.UserInput.Show("Monitoring window is already connected!", MessageSeverity.Error);
                return;
            }

            ChannelsSelection l_selection = null;
            m_guiApp.Link.MainThread.RunOnMainThread(() =>
            {
                using (var sel = new ChannelSelectDialog(PritaRel.App.DaqTools.NB_CHANNELS, null))
                {
                    try
                    {
                        if ((Gtk.ResponseType)sel.Run() == Gtk.ResponseType.Ok)
                            l_selection = sel.SelectedChannels;
                    }
                    catch (Exception e)
                    {
                        m_guiApp.Link.UserInput.Show(e.Message, MessageSeverity.Error);
                    }
                    finally
                    {
                        sel.Destroy();
                    }
                }
            }, true);
            // No start event is raised here, unlike the file variant.
            if (l_selection != null)
                x_action("Monitoring", l_selection);
        }
        #endregion
    }
}
