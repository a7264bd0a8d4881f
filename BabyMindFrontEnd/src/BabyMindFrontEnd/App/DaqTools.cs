/*
 * Runs DAQ file conversions into amplitude histograms, time histograms and amplitude plots, and
 * opens a live amplitude-histogram monitor. Each start method fixes up the file extension and asks
 * for confirmation when a word limit is given. It then builds a DaqProcess and an output CSV name
 * inside a lambda passed to LibDaqTools.CheckAndRun. The end handlers read their results back from
 * the shared m_daqProcess, open a plot window on the main thread or show a dialog, clear the
 * object and raise ConversionFinished. UserInput, MainThread and Colors are used without null
 * checks, so MainWindow sets them before any of this runs.
 */
using LibDaqTools = PritaRel.App.DaqTools;
using DaqProcess = PritaRel.App.DaqProcess;
using Gtk;
using Action = System.Action;
using System;
using System.IO;
using UFE_PritaRel.ThreadSync;
using PritaRel.Tools;
using static PritaRel.Tools.AmplHistoPlot;

namespace BabyMindFrontEnd.App
{

    internal static class DaqTools
    {
        /// <summary>
        /// Set true by startMonitoring and back to false only by the monitoring window's close
        /// action; while true, further startMonitoring calls only show an error.
        /// </summary>
        private static bool m_monitoringOn = false;
        /// <summary>
        /// One conversion object is shared by the start methods and the end handlers; starting a
        /// new conversion replaces it, and the handlers read their results from it before clearing
        /// it.
        /// </summary>
        private static DaqProcess m_daqProcess; // Use the same object to manage menus start and end
        /// <summary>
        /// Raised at the end of every conversion attempt with its final message. The message is
        /// empty after a clean success or after the user declines the word-limit prompt, and holds
        /// the error or status text otherwise.
        /// </summary>
        public static event Action<string> ConversionFinished;
        /// <summary>
        /// Assigned inside the queued main-thread action of startMonitoring and set to null by the
        /// window close action; MainWindow's DAQ-start handler reassigns its Writer while
        /// monitoring is on.
        /// </summary>
        public static DaqMonitoring Monitor { get; private set; }
        public static bool MonitoringOn { get { return m_monitoringOn; } }
        public static HistogramPlotWindow HistoPlotWindow { get; private set; }
        public static PlotWindow PlotWindow { get; private set; }
        public static Color[] Colors { get; set; }
        public static UserInput UserInput { get; set; }
        public static MainThread MainThread { get; set; }

        /// <summary>
        /// Does nothing when no conversion object exists, for example after an end handler has
        /// already cleared it.
        /// </summary>
        static public void Abort()
        {
            if (m_daqProcess != null)
                m_daqProcess.Abort();
        }

        /// <summary>
        /// A word limit of 0 skips the confirmation prompt. The output name comes from the input
        /// path: "run1.daq" with Amplitude and single channel 5 gives
        /// "run1.AmplHisto.Amplitude.CH5.csv", and with all channels selected it gives
        /// "run1.AmplHisto.Amplitude.ALL.csv".
        /// </summary>
        static public void DaqToPlotAmplitudeHistogram(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = true, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            LibDaqTools.CheckAndRun(() =>
            {
                // An input with no extension gets ".daq", e.g. "run1" becomes "run1.daq"; the
                // output name is built from this adjusted path.
                if (!x_dontCheckExtension && String.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                // A nonzero word limit asks for confirmation first; answering no still raises
                // ConversionFinished with an empty message so listeners can reset.
                if (x_nbWordToRead != 0)
                {
                    if ((uint)UserInput.Show(String.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.YESNO, UserInputResponse.YES, MessageSeverity.WARNING) != (uint)UserInputResponse.YES)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }
                // A fresh object replaces any previous one in the shared field, so the end handler
                // reads this run's channels, histogram and file name.
                m_daqProcess = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, 4000);
                String l_fileOut;
                if (!x_channels.MultiChannel)
                    l_fileOut = String.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId, x_channels.Channels[0]);
                else
                    l_fileOut = String.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId);
                m_daqProcess.DataHistoOnly = true;
                // Completion is reported through handleEndMenuDaqToPlotHisto, and x_asynchronous
                // is forwarded unchanged.
                m_daqProcess.startDaqToAmplitudeHisto(x_file, l_fileOut, handleEndMenuDaqToPlotHisto, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Follows the same steps as DaqToPlotAmplitudeHistogram, but passes an extra true to the
        /// DaqProcess constructor, calls startDaqToAmplitude and ends in handleEndMenuDaqToPlot.
        /// That handler opens a plot window rather than a histogram window, while the output name
        /// keeps the ".AmplHisto" part.
        /// </summary>
        static public void DaqToPlotAmplitude(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = true, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            LibDaqTools.CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && String.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                if (x_nbWordToRead != 0)
                {
                    if ((uint)UserInput.Show(String.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.YESNO, UserInputResponse.YES, MessageSeverity.WARNING) != (uint)UserInputResponse.YES)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }
                m_daqProcess = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, 4000, true);
                String l_fileOut;
                if (!x_channels.MultiChannel)
                    l_fileOut = String.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId, x_channels.Channels[0]);
                else
                    l_fileOut = String.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId);
                m_daqProcess.DataHistoOnly = true;
                m_daqProcess.startDaqToAmplitude(x_file, l_fileOut, handleEndMenuDaqToPlot, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Takes no asynchronous flag and sizes the process with LibDaqTools.TimeOverflowPeriod,
        /// which MainWindow reads from settings. Input "run1.daq" with edge type Both on channel 3
        /// gives "run1.TimeHisto.Both.CH3.csv".
        /// </summary>
        static public void DaqToPlotTimeHistogram(string x_file, ChannelsSelection x_channels, DaqProcess.EdgeType x_edgeType, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            // A time difference needs one channel, so multi-channel is switched off on the
            // caller's selection object and Channels[0] is used.
            if ((x_edgeType == DaqProcess.EdgeType.TimeDiff) && x_channels.MultiChannel)
            {
                // This check runs before CheckAndRun, so the dialog and the channel change happen
                // even if the conversion is never started.
                UserInput.Show(String.Format("Impossible to perform TIME DIFF histogram with all channels at a time, channel '{0}' will be selected", x_channels.Channels[0]),
                        "DAQ to Plot Time Histogram error",
                        MessageSeverity.ERROR);
                x_channels.MultiChannel = false;
            }
            LibDaqTools.CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && String.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                if (x_nbWordToRead != 0)
                {
                    if ((uint)UserInput.Show(String.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue", x_nbWordToRead), "DAQ to Plot Time Histogram conversion", UserInputChoices.YESNO, UserInputResponse.YES, MessageSeverity.WARNING) != (uint)UserInputResponse.YES)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }
                m_daqProcess = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, LibDaqTools.TimeOverflowPeriod);
                String l_fileOut;
                if (!x_channels.MultiChannel)
                    l_fileOut = String.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".TimeHisto"), x_edgeType, x_channels.Channels[0]);
                else
                    l_fileOut = String.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".TimeHisto"), x_edgeType);
                m_daqProcess.DataHistoOnly = true;
                // Shares the histogram end handler, which names the plot from the edge type
                // because no amplitude id was set for this run.
                m_daqProcess.startDaqToTimeHisto(x_file, l_fileOut, handleEndMenuDaqToPlotHisto, x_edgeType, x_channels, x_nbWordToRead);
            });
        }

        /// <summary>
        /// Callback for both histogram conversions. It runs while m_daqProcess still holds the
        /// finished run and is the only place, apart from handleEndMenuDaqToPlot, that clears it. A
        /// severity outside the four handled cases shows no dialog but still clears the object and
        /// raises ConversionFinished.
        /// </summary>
        static private void handleEndMenuDaqToPlotHisto(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            // An empty message means the conversion succeeded; otherwise the message is the error
            // text and the severity picks the dialog type.
            if (x_message == "")
            {
                // Reads the channels and histogram from m_daqProcess, which is why the field is
                // cleared only at the very end of this handler.
                AmplHistoPlot l_plot = new AmplHistoPlot(m_daqProcess.SelectedChannels, m_daqProcess.Histogram);
                l_plot.autoscaleX();
                l_plot.autoscaleY();
                l_plot.FileName = m_daqProcess.FilenameIn;
                // Time histograms have no amplitude id, the edge type names them.
                l_plot.PlotType = m_daqProcess.AmplitudeIdSelected != DaqProcess.AmplitudeId.None ? m_daqProcess.AmplitudeIdSelected.ToString() : m_daqProcess.EdgeTypeSelected.ToString();
                // A null return means the error files were written; l_errorDetected then reports
                // whether the data itself had errors.
                string l_error = m_daqProcess.writeErrors(out bool l_errorDetected);
                if (l_error == null)
                {
                    // The plot is flagged so the histogram window can show that the data carried
                    // errors.
                    l_plot.Errors = l_errorDetected;
                    if (l_errorDetected)
                        x_message = "Data conversion completed but errors have been detected and reported into error files";
                    // Windows must be created on the GTK main thread because this handler may run
                    // on the conversion thread.
                    MainThread.RunOnMainThread(() => { HistoPlotWindow = new HistogramPlotWindow(l_plot, UserInput, null, x_message, Colors); }
                    );
                }
                else
                {
                    // The write error replaces the message, so ConversionFinished listeners
                    // receive the error text instead of an empty string.
                    x_message = l_error;
                    UserInput.Show("Error:" + l_error,
                        x_title,
                        MessageSeverity.ERROR);
                }
            }
            else // There was an error in the conversion daq->histogram
            {
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        UserInput.Show("Processing encountered critical error(s): " + x_message,
                            x_title,
                            MessageSeverity.ERROR);
                        break;
                    case DaqProcess.Severity.Error:
                        UserInput.Show("Processing encountered non blocking error(s): " + x_message,
                            x_title,
                            MessageSeverity.WARNING);
                        break;
                    case DaqProcess.Severity.Warning:
                        UserInput.Show("Processing encountered warnings(s): " + x_message,
                            x_title,
                            MessageSeverity.WARNING);
                        break;
                    case DaqProcess.Severity.Info:
                        UserInput.Show("Processing info(s): " + x_message,
                            x_title,
                            MessageSeverity.INFO);
                        break;
                }
            }
            // It is cleared before the event fires, so a listener can start a new conversion right
            // away.
            m_daqProcess = null;
            ConversionFinished?.Invoke(x_message);
        }

        /// <summary>
        /// Mirrors handleEndMenuDaqToPlotHisto, but builds an AmplPlot from PlotData and opens a
        /// PlotWindow. Here l_errorDetected is not checked, so on success the window and the event
        /// receive the message exactly as it arrived.
        /// </summary>
        static private void handleEndMenuDaqToPlot(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            if (x_message == "")
            {
                AmplPlot l_plot = new AmplPlot(m_daqProcess.SelectedChannels, m_daqProcess.PlotData);
                l_plot.autoscaleX();
                l_plot.autoscaleY();
                l_plot.FileName = m_daqProcess.FilenameIn;
                // None here means no amplitude was chosen, so the edge type names the plot.
                if (m_daqProcess.AmplitudeIdSelected != DaqProcess.AmplitudeId.None)
                    l_plot.PlotType = m_daqProcess.AmplitudeIdSelected.ToString();
                else
                    l_plot.PlotType = m_daqProcess.EdgeTypeSelected.ToString();
                string l_error = m_daqProcess.writeErrors(out bool l_errorDetected);
                if (l_error == null)
                {
                    MainThread.RunOnMainThread(() => { PlotWindow = new PlotWindow(l_plot, UserInput, null, x_message, Colors); }
                    );
                }
                else
                {
                    x_message = l_error;
                    UserInput.Show("Error:" + l_error,
                        x_title,
                        MessageSeverity.ERROR);
                }
            }
            else // There was an error in the conversion daq->plot
            {
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        UserInput.Show("Processing encountered critical error(s): " + x_message,
                            x_title,
                            MessageSeverity.ERROR);
                        break;
                    case DaqProcess.Severity.Error:
                        UserInput.Show("Processing encountered non blocking error(s): " + x_message,
                            x_title,
                            MessageSeverity.WARNING);
                        break;
                    case DaqProcess.Severity.Warning:
                        UserInput.Show("Processing encountered warnings(s): " + x_message,
                            x_title,
                            MessageSeverity.WARNING);
                        break;
                    case DaqProcess.Severity.Info:
                        UserInput.Show("Processing info(s): " + x_message,
                            x_title,
                            MessageSeverity.INFO);
                        break;
                }
            }
            m_daqProcess = null;
            ConversionFinished?.Invoke(x_message);
        }

        /// <summary>
        /// Creates an empty live histogram and a window that shows it; the DaqMonitoring created
        /// with it then fills the histogram from x_writer's monitoring queue every 250 ms. x_file
        /// is used only as the plot's file name label.
        /// </summary>
        static public void startMonitoring(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_id, IUFE_ThreadSyncWriter x_writer, bool x_modal = false)
        {
            // Only one monitoring window may exist; the flag is reset only by the window close
            // action.
            if (!m_monitoringOn)
            {
                // The flag is set before the main-thread work is queued, so a second call that
                // comes before the window appears is still rejected.
                m_monitoringOn = true;
                // The histogram is sized by the channel count, DaqProcess.BIN_NB bins and
                // BinErrorType.NB error slots, and starts empty.
                HistogramData l_data = new HistogramData((ushort)LibDaqTools.NB_CHANNELS,
                                                         DaqProcess.BIN_NB,
                                                         (byte)DaqProcess.BinErrorType.NB);
                AmplHistoPlot l_plot = new AmplHistoPlot(x_channels, l_data, true);
                l_plot.setDefaultXscale();
                // A log Y axis cannot show zero, so Ymin is 1; the fixed range of 1 to 10000 keeps
                // the scale steady while counts grow.
                l_plot.Ylog = true;
                l_plot.Ymin = 1;
                l_plot.Ymax = 10000;
                l_plot.FileName = x_file;
                l_plot.PlotType = x_id.ToString();
                // Closing the window disposes the monitor and clears the flag so monitoring can be
                // started again.
                Action l_onClose = new Action(() =>
                {
                    m_monitoringOn = false;
                    Monitor?.Dispose();
                    Monitor = null;
                    l_plot = null;
                });
                // The window and the monitor are built in the queued action because the monitor
                // starts a GLib timer and the window is a GTK widget. Monitor therefore stays null
                // until this action has run, even though MonitoringOn is already true.
                MainThread.RunOnMainThread(() =>
                {
                    // l_onClose is handed to the window so closing it disposes the monitor and
                    // clears m_monitoringOn, and x_modal is passed through.
                    HistogramPlotWindow l_plotWindow = new HistogramPlotWindow(l_plot, UserInput, null, "", Colors, l_onClose, x_modal);
                    // data will already been filled when window will be show, plot directly
                    Monitor = new DaqMonitoring(l_plot.Histogram,
                        x_id,
                        () => l_plotWindow.OnPlot(false),
                        250);
                    // This writer may later be replaced by MainWindow when a new DAQ starts.
                    Monitor.Writer = x_writer;
                });
            }
            else
                UserInput.Show("Monitoring window is already connected",
                        "Monitoring",
                        MessageSeverity.ERROR);

        }
    }
}
