/*
 * Builds the App menu of the GUI and runs the data-processing actions behind its items on DAQ
 * files. Each processing item goes through GetDaqFile, which lets the user pick a .daq file and
 * then runs a DaqTools conversion on it; histogram items first ask for a channel selection through
 * ProcessDaqFileWithChannelSelection. OnConversionStartEnd reports progress: it fires with false
 * and the file path just before a conversion starts, and with true and the error text when
 * DaqTools.ConversionFinished is raised. CreateAppMenu must run before SetGuiEnable, because it
 * creates the menu that SetGuiEnable toggles.
 */
using System;
using System.IO;
using System.Linq;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Graphics;
using PritaRel.GuiTools;
using PritaRel.Tools;


namespace PritaRel.App
{
    class AppMenu
    {
        private readonly IGuiApplication m_guiApp;
        private readonly AppSettings.Application m_appSettings;

        private Gtk.Menu m_appMenu;

        #region ctor
        public AppMenu(IGuiApplication x_guiApp, AppSettings.Application x_appSettings)
        {
            if (x_guiApp == null) { throw new ArgumentNullException(nameof(x_guiApp)); }
            if (x_appSettings == null) { throw new ArgumentNullException(nameof(x_appSettings)); }

            m_appSettings = x_appSettings;

            m_guiApp = x_guiApp;

            // Subscribes to a static DaqTools event, so every conversion that finishes in DaqTools
            // is forwarded as a finished notification; the handler is never removed here.
            DaqTools.ConversionFinished += x_error => OnConversionStartEnd?.Invoke(true, x_error);
        }
        #endregion

        /// <summary>
        /// Only GuiEnable.AllEnabled makes the menu sensitive; every other value greys out the
        /// whole App menu. Throws if CreateAppMenu has not run yet, because m_appMenu is still
        /// null.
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

        public event Action<bool, string> OnConversionStartEnd;      // <finished (false = start), filename or error>


        #region APP Menu

        /////////////////
        // APP Menu //
        /////////////////

        public Gtk.MenuItem CreateAppMenu()
        {
            Gtk.MenuItem l_MIApp;
            // Keeps the submenu in m_appMenu for SetGuiEnable and returns the top-level item for
            // the caller to place.
            m_appMenu = GuiMenu.AddSubMenu("App", out l_MIApp);

            var subPP = GuiMenu.AddSubMenu(m_appMenu, "Data Processing");

            GuiMenu.AddMenuItem(subPP, "DaqToCsv", () => OnDaqToCsv());
            GuiMenu.AddMenuItem(subPP, "TDMToDaq", () => OnTDMtoDaq());
            GuiMenu.AddMenuItem(subPP, "GtrigSpillCheck", () => OnGtrigSpillCheck());
            GuiMenu.AddMenuSeparator(subPP);
            // The amplitude id or edge type passed here selects the histogram variant; each
            // handler is shared by several items.
            GuiMenu.AddMenuItem(subPP, "DaqToAmplHistoHG", () => OnDaqToAmplHisto(DaqProcess.AmplitudeId.CompareHG));
            GuiMenu.AddMenuItem(subPP, "DaqToAmplHistoLG", () => OnDaqToAmplHisto(DaqProcess.AmplitudeId.CompareLG));
            GuiMenu.AddMenuSeparator(subPP);
            GuiMenu.AddMenuItem(subPP, "DaqToTimeHistoRising", () => OnDaqToTimeHisto(DaqProcess.EdgeType.RisingEdge));
            GuiMenu.AddMenuItem(subPP, "DaqToTimeHistoFalling", () => OnDaqToTimeHisto(DaqProcess.EdgeType.FallingEdge));
            GuiMenu.AddMenuItem(subPP, "DaqToTimeHistoDiff", () => OnDaqToTimeHisto(DaqProcess.EdgeType.TimeDiff));
            GuiMenu.AddMenuSeparator(subPP);
            GuiMenu.AddMenuItem(subPP, "PlotAmplHistoHG", () => OnPlotAmplHisto(DaqProcess.AmplitudeId.CompareHG));
            GuiMenu.AddMenuItem(subPP, "PlotAmplHistoLG", () => OnPlotAmplHisto(DaqProcess.AmplitudeId.CompareLG));
            GuiMenu.AddMenuItem(subPP, "PlotAmplHistoComputeHG", () => OnPlotAmplHisto(DaqProcess.AmplitudeId.ComputeHG));
            GuiMenu.AddMenuItem(subPP, "PlotAmplHistoComputeLG", () => OnPlotAmplHisto(DaqProcess.AmplitudeId.ComputeLG));
            GuiMenu.AddMenuSeparator(subPP);
            GuiMenu.AddMenuItem(subPP, "PlotTimeHistoRising", () => OnPlotTimeHisto(DaqProcess.EdgeType.RisingEdge));
            GuiMenu.AddMenuItem(subPP, "PlotTimeHistoFalling", () => OnPlotTimeHisto(DaqProcess.EdgeType.FallingEdge));
            GuiMenu.AddMenuItem(subPP, "PlotTimeHistoDiff", () => OnPlotTimeHisto(DaqProcess.EdgeType.TimeDiff));

            GuiMenu.AddMenuItem(m_appMenu, "Version", () => OnVersion());
            GuiMenu.AddMenuItem(m_appMenu, "Save Config To Citiroc", () => OnSaveToCitiroc());
            

            return  l_MIApp;


        }

        



        private void OnVersion()
        {
            string l_versionMismatch;
            // A null message means no version text is available, and nothing is shown; a non-empty
            // mismatch string only adds a warning line to the message.
            string l_message = m_guiApp.Link.GetFirmwareVersion(out l_versionMismatch, true);
            if (l_message != null)
            {
                if(!string.IsNullOrEmpty(l_versionMismatch))
                    l_message += "\r\n  (Warning: XML config File is not directly compatible with FPGA firmware)";
                m_guiApp.Link.UserInput.Show(l_message, "Application versions", MessageSeverity.Information);


            }

        }

        private void OnSaveToCitiroc()
        {
            
            string l_initDirectory = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.ExportFiles);
            string l_saveFolder = GuiHelpers.PickDirectory("Select where to save citiroc file(s)", null, l_initDirectory);
            if (l_saveFolder != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.ExportFiles, l_saveFolder);
                // The largest device bit size fixes the number of 32-bit words written to every
                // file, so all files have the same length. For example, devices of 100 and 70 bits
                // both give ceil(100/32) = 4 words, and the shorter one is padded with zero bits.
                // LINQ Max throws if there are no devices.
                ushort regBinSize = m_guiApp.Link.DataTree.Devices.Max(d => d.BitSize);
                
                
                foreach (var ci in m_guiApp.Link.DataTree.Devices)
                {
                    // The output name is the config file name without its extension, or 'citiroc'
                    // if none is set, plus '.ci_' and the device name. For example, 'run.xml' and
                    // device 'A' give 'run.ci_A'. An existing file of that name is overwritten.
                    string l_fileName = String.IsNullOrEmpty(m_guiApp.ConfigFilename) ?
                        Path.Combine(l_saveFolder, "citiroc"):
                        Path.Combine(l_saveFolder, Path.GetFileNameWithoutExtension(m_guiApp.ConfigFilename));
                    StreamWriter sw = new StreamWriter(l_fileName + ".ci_" + ci.Name);
                    // Lines end with a bare carriage return.
                    sw.NewLine = "\r";
                    sw.WriteLine("36");
                    sw.WriteLine("CITIROC");

                    // The bit array has the device's own size. CopyTo packs it into ints starting
                    // at bit 0 of val[0], which always fits because val was sized from the largest
                    // device.
                    System.Collections.BitArray ba = new System.Collections.BitArray(ci.BitSize);
                    ci.WriteToBitArray(ba);
                    int[] val = new int[(int)Math.Ceiling(regBinSize / 32.0)];
                    ba.CopyTo(val, 0);


                    foreach (int v in val)
                    {
                        // Each word is written as 8 upper-case hex digits; a negative int appears
                        // in two's complement, e.g. -1 as FFFFFFFF.
                        sw.WriteLine(string.Format("{0:X8}", v));
                    }

                    sw.Close();



                }
                m_guiApp.Link.UserInput.Show("Citiroc file(s) saved", MessageSeverity.Success);


            }
        }

        private void OnTDMtoDaq()
        {
            // The start notification fires only once a file has been picked, because GetDaqFile
            // runs this delegate only with a non-null file.
            Action<string> l_action = delegate (string x_file)
            {
                OnConversionStartEnd?.Invoke(false, x_file);
                DaqTools.TDMToIndividualDaq(x_file, true, true, true, m_appSettings.DataProcessing.NbMaxWordConv);
            };
            GetDaqFile(l_action, m_guiApp.DaqFilename, false);
        }

        private void OnGtrigSpillCheck()
        {
            Action<string> l_action = delegate (string x_file)
            {
                OnConversionStartEnd?.Invoke(false, x_file);
                DaqTools.GtrigAndSpillCheck(x_file, true, true, true, true, m_appSettings.DataProcessing.NbMaxWordConv);
            };
            GetDaqFile(l_action, m_guiApp.DaqFilename, false);
        }




        // App methods

        private void OnDaqToCsv()
        {
            Action<string> l_action = delegate (string x_file)
            {
                OnConversionStartEnd?.Invoke(false, x_file);
                DaqTools.DaqToCsv(x_file, true, true, m_appSettings.DataProcessing.NbMaxWordConv);
            };
            GetDaqFile(l_action, m_guiApp.DaqFilename, false);
        }

        private void OnDaqToAmplHisto(DaqProcess.AmplitudeId x_amplitudeId)
        {

            // The channel dialog is shown after the file is chosen; x_amplitudeId is captured, so
            // one handler serves both the HG and LG items.
            ProcessDaqFileWithChannelSelection((x_file, x_chsel) => DaqTools.DaqToAmplitudeHistogram(x_file, x_chsel, x_amplitudeId, true, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename);
        }

        private void OnDaqToTimeHisto(DaqProcess.EdgeType x_edgeType)
        {
            ProcessDaqFileWithChannelSelection((x_file, x_chsel) => DaqTools.DaqToTimeHistogram(x_file, x_chsel, x_edgeType, true, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename);
        }

        private void OnPlotAmplHisto(DaqProcess.AmplitudeId x_amplitudeId)
        {
            ProcessDaqFileWithChannelSelection((x_file, x_chsel) => DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_chsel, x_amplitudeId, true, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename);
        }

        private void OnPlotTimeHisto(DaqProcess.EdgeType x_edgeType)
        {
            ProcessDaqFileWithChannelSelection((x_file, x_chsel) =>DaqTools.DaqToPlotTimeHistogram(x_file, x_chsel, x_edgeType, true, m_appSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename);
        }

        /// <summary>
        /// A file name that is null or does not exist is dropped. The picker is skipped only when
        /// x_openDirectly is true and the file exists; otherwise it opens pre-filled with the file,
        /// starting in the last tree-files directory, and the folder of the chosen file is
        /// remembered. x_action runs only with a non-null file, so cancelling the picker does
        /// nothing.
        /// </summary>
        private void GetDaqFile(Action<string> x_action, string x_filename = null, bool x_openDirectly = false)
        {
            string l_file = x_filename;
            if (x_filename == null || !File.Exists(x_filename))
                l_file = null;

            if (!x_openDirectly || l_file == null)
            {

                string l_initDirectory = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.TreeFiles);
                l_file = GuiHelpers.PickFileToRead("Choose DAQ File To Process", new string[] { "DAQ file", "*.daq" }, x_filename: l_file, x_currentDirectory: l_initDirectory);
                if (l_file != null)
                {
                    m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.TreeFiles, Path.GetDirectoryName(l_file));

                }
            }
            if (l_file != null) x_action(l_file);

        }

        /// <summary>
        /// Wraps x_action in a file action that first asks for channels on the main thread. The
        /// selection stays null when the dialog is cancelled or throws, and then neither the start
        /// notification nor x_action runs.
        /// </summary>
        public void ProcessDaqFileWithChannelSelection(Action<string, AmplHistoPlot.ChannelsSelection> x_action, string x_filename = null, bool x_openDirectly = false)
        {
            Action<string> l_action = delegate (string x_file)
            {
                AmplHistoPlot.ChannelsSelection l_selection = null;
                m_guiApp.Link.MainThread.RunOnMainThread(delegate ()
                {
                    using (ChannelSelectDialog l_dialog = new ChannelSelectDialog(DaqTools.NB_CHANNELS))
                    {
                        try
                        {
                            // Any response other than Ok leaves l_selection null. Exceptions from
                            // the dialog are shown to the user rather than rethrown, and the
                            // finally block always destroys the dialog.
                            if (l_dialog.Run() == (int)Gtk.ResponseType.Ok)
                                l_selection = l_dialog.SelectedChannels;

                        }
                        catch (Exception ex)
                        {
                            m_guiApp.Link.UserInput.Show(ex.Message);
                        }
                        finally
                        {
                            l_dialog.Destroy();
                        }
                    }
                }, x_allowAsync: true);

                if (l_selection != null)
                {
                    OnConversionStartEnd?.Invoke(false, x_file);
                    x_action(x_file, l_selection);
                }
            };

            GetDaqFile(l_action, x_filename, x_openDirectly);


        }

        /// <summary>
        /// Uses the same channel dialog as ProcessDaqFileWithChannelSelection but without a file.
        /// It refuses with a message while DaqTools.MonitoringOn is set, and it passes the literal
        /// 'Monitoring' in place of a file name. No conversion notification is raised.
        /// </summary>
        public void ProcessWithChannelSelection(Action<string, AmplHistoPlot.ChannelsSelection> x_action)
        {
            if (DaqTools.MonitoringOn)
            {
                m_guiApp.Link.UserInput.Show("Monitoring window is already connected!");
            }
            else
            {
                AmplHistoPlot.ChannelsSelection l_selection = null;
                m_guiApp.Link.MainThread.RunOnMainThread(delegate ()
                {
                    using (ChannelSelectDialog l_dialog = new ChannelSelectDialog(DaqTools.NB_CHANNELS))
                    {
                        try
                        {
                            if (l_dialog.Run() == (int)Gtk.ResponseType.Ok)
                                l_selection = l_dialog.SelectedChannels;
                        }
                        catch (Exception ex)
                        {
                            m_guiApp.Link.UserInput.Show(ex.Message);
                        }
                        finally
                        {
                            l_dialog.Destroy();
                        }
                    }

                }, x_allowAsync: true);

                if (l_selection != null) x_action("Monitoring", l_selection);
            }
        }


        #endregion







    }

}
