using System;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.ThreadSync;
using static PritaRel.Tools.AmplHistoPlot;

namespace PritaRel.App
{
    /// <summary>
    /// Class containing static tools to operate on Daq files
    /// </summary>
    public static class DaqTools
    {
        /// <summary>
        /// Current DAQ processing, null when none is running
        /// </summary>
        private static DaqProcess m_daqProcess;

        public static UserInput UserInput { get; set; }
        public static MainThread MainThread { get; set; }

        /// <summary>
        /// Number of channels of the experimentation
        /// </summary>
        public static uint NB_CHANNELS = 96; // 96 in 2022       3 * 32    128: for 2018 bench test, 96 for real 2018 test

        /// <summary>
        /// String used to separate values in CSV files
        /// </summary>
        private static string m_csvSeparator = ";";
        /// <summary>
        /// if monitoring is on
        /// </summary>
        private static bool m_monitoringOn = false;


        /// <summary>
        /// Monitor object for the DAQ monitoring
        /// </summary>
        public static DaqMonitoring Monitor { get; private set; }


        /// <summary>
        /// Get the monitoring task status
        /// </summary>
        public static bool MonitoringOn { get { return m_monitoringOn; } }


        /// <summary>
        /// Abort the running monitoring task
        /// </summary>
        public static void Abort()
        {
            // m_daqProcess is null whenever none is running, so calling this with nothing in
            // flight does nothing.
            m_daqProcess?.Abort();
        }

        /// <summary>
        /// Event called when a DAQ conversion has finished asynchronously
        /// </summary>
        public static event Action<string> ConversionFinished;

        /// <summary>
        /// Getter for the progress value of current amplitude conversion
        /// </summary>
        public static double ProgressValue { get { return m_daqProcess?.ProgressValue ?? 0; } }

        /// <summary>
        /// Getter/Setter for the string used to separate values in CSV files
        /// </summary>
        public static string CsvSeparator { get { return m_csvSeparator; } set { m_csvSeparator = value; } }


        /// <summary>
        /// Window containing plot when plotting histogram
        /// </summary>
        public static HistogramPlotWindow PlotWindow { get; private set; }


        /// <summary>
        /// Getter/Setter for plot colors
        /// </summary>
        public static Color[] Colors { get; set; }


        /// <summary>
        /// Time overflow used for time histogram only (as of 08/09/20, this is a UI option)
        /// </summary>
        private static ushort m_timeOverflowPeriod = 4000;
        /// <summary>
        /// Getter/Setter for time overflow used for time histogram only (as of 08/09/20, this is a UI option)
        /// </summary>
        public static ushort TimeOverflowPeriod { get { return m_timeOverflowPeriod; } set { m_timeOverflowPeriod = value; } }


        /// <summary>
        /// Convert a DAQ file to a CSV file
        /// </summary>
        /// <param name="x_filename">DAQ filename</param>
        /// <param name="x_asynchronous">Flag for asynchronous conversion</param>
        /// <param name="x_dontCheckExtension">Do not check the filename extension</param>
        /// <param name="x_nbWordToRead">Number of words to read (from, stating at, x_startingWordToRead)</param>
        /// <param name="x_startingWordToRead">Starting word to read</param>
        public static void DaqToCsv(string x_filename,
                                    bool x_asynchronous = false,
                                    bool x_dontCheckExtension = false,
                                    ulong x_nbWordToRead = 0,
                                    ulong x_startingWordToRead = 0)
        {
            // CheckAndRun refuses to start while another process is held in m_daqProcess, and turns
            // any exception raised here into a message box plus a ConversionFinished call.
            CheckAndRun(() =>
            {
                // An extension is only appended when the name has none, so "run" becomes "run.daq"
                // but "run.bin" is left as is.
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_filename)))
                    x_filename += ".daq";

                // 10 * (1 << 20) = 10 485 760 bytes, the 10MB quoted in the warning below.
                const long ON_BOARD_BUFFER_SIZE = 10 * (1 << 20);   //bytes // OBSOLETE: limited due to on-board esram size

                // Zero means no limit, so the confirmation is only asked when the caller capped
                // the read.
                if (x_nbWordToRead != 0UL)
                {
                    if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                                   "DAQ to CSV conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        // Every early return still raises ConversionFinished with an empty
                        // message, so listeners waiting on the event are always released.
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }


                //warn when daq file is too big
                var l_fileInfo = new System.IO.FileInfo(x_filename);
                // The size warning appears when the file exceeds 10MB and the read is either
                // unlimited (0) or larger than that size. The file's byte length is compared with
                // a word count here.
                if ((l_fileInfo.Length > ON_BOARD_BUFFER_SIZE) && ((x_nbWordToRead > (ulong)ON_BOARD_BUFFER_SIZE) || (x_nbWordToRead == 0)))
                {
                    if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?",
                                       "DAQ to CSV conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }



                // Assigned last, after both prompts pass. A cancelled or failed run therefore
                // leaves m_daqProcess null and does not block the next conversion.
                m_daqProcess = new DaqProcess(NB_CHANNELS, CsvSeparator, DaqProcess.TIME_GTRIG_OVERFLOW_PERIOD);
                // The CSV is written next to the input with its extension swapped, e.g. "run.daq"
                // gives "run.csv". handleEndMenuDaqTo later clears m_daqProcess.
                m_daqProcess.startDaqToCsv(x_filename, System.IO.Path.ChangeExtension(x_filename, ".csv"), handleEndMenuDaqTo, x_nbWordToRead, x_startingWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Extract spills from a large DAQ file containing several ones, giving one DAQ per spill
        /// </summary>
        /// <param name="x_filename">DAQ filename</param>
        /// <param name="x_keepTDMbeacons">should TDM before and after beacons be saved to the resulting .daq ?</param>
        /// <param name="x_asynchronous">should the conversion be asynchronous ?</param>
        /// <param name="x_dontCheckExtension">Do not check the filename extension</param>
        /// <param name="x_nbWordToRead">number of bytes to read from the DAQ</param>
        public static void TDMToIndividualDaq(string x_filename,
                                              bool x_keepTDMbeacons=true,
                                              bool x_asynchronous = false,
                                              bool x_dontCheckExtension = false,
                                              ulong x_nbWordToRead = 0)
        {
            // Same guard, extension, limit and size checks as DaqToCsv. Only the dialog titles and
            // the started operation differ.
            CheckAndRun(() =>
            {
                //ensure that an extension is used (and that it is .daq)
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_filename)))
                    x_filename += ".daq";

                //check the number of words to read
                const long ON_BOARD_BUFFER_SIZE = 10 * (1 << 20);   //bytes // OBSOLETE: limited due to on-board esram size

                if (x_nbWordToRead != 0UL)
                {
                    if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                                   "DAQ to TDM chopping conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }


                //warn when daq file is too big
                var l_fileInfo = new System.IO.FileInfo(x_filename);
                if ((l_fileInfo.Length > ON_BOARD_BUFFER_SIZE) && ((x_nbWordToRead > (ulong)ON_BOARD_BUFFER_SIZE) || (x_nbWordToRead == 0)))
                {
                    if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?",
                                       "DAQ to TDM chopping conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }



                // Passes the fixed period as the third argument, not TimeOverflowPeriod, which only
                // the time histogram paths use.
                m_daqProcess = new DaqProcess(NB_CHANNELS, CsvSeparator, DaqProcess.TIME_GTRIG_OVERFLOW_PERIOD);
                // The second argument expects an output name, but this operation takes its output
                // names from the DAQ filename, so the input path is passed twice.
                m_daqProcess.startTDMtoIndividualDaq(x_filename,  //DAQ fullpath
                                                   x_filename,  //no such thing as csv parsing for individual daq: use daqfilename for both files
                                                    handleEndMenuDaqTo,      //do callback when done
                                                    x_nbWordToRead,     //number of bytes to read
                                                    x_asynchronous,     //asynchronous
                                                    x_keepTDMbeacons);  //keep the TDM beacons
            });
        }


        /// <summary>
        /// Find potential SPILL words in a daq file, and optional highlight GTRIG faults.
        /// Dumps a CSV file containing the suspicious words.
        /// </summary>
        public static void GtrigAndSpillCheck(string x_filename, 
                                              bool x_gtrigCheck=true,
                                              bool x_spillCheck = true,
                                              bool x_asynchronous = false,
                                              bool x_dontCheckExtension = false,
                                              ulong x_nbWordToRead = 0)
        {
            GtrigAndSpillCheck(x_filename, x_gtrigCheck, x_spillCheck, true, x_asynchronous, x_dontCheckExtension, x_nbWordToRead);
        }

        /// <summary>
        /// Same as above; x_continuousGtrig false skips the check that each GTRIG tag follows the previous one.
        /// </summary>
        public static void GtrigAndSpillCheck(string x_filename,
                                              bool x_gtrigCheck,
                                              bool x_spillCheck,
                                              bool x_continuousGtrig,
                                              bool x_asynchronous,
                                              bool x_dontCheckExtension,
                                              ulong x_nbWordToRead)
        {
            // Same guard, extension, limit and size checks as DaqToCsv, with GTRIG/SPILL titles.
            CheckAndRun(() =>
            {
                //ensure that an extension is used (and that it is .daq)
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_filename)))
                    x_filename += ".daq";

                //check the number of words to read
                const long ON_BOARD_BUFFER_SIZE = 10 * (1 << 20);   //bytes // OBSOLETE: limited due to on-board esram size

                if (x_nbWordToRead != 0UL)
                {
                    if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                                   "GTRIG/SPILL check", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }


                //warn when daq file is too big
                var l_fileInfo = new System.IO.FileInfo(x_filename);
                if ((l_fileInfo.Length > ON_BOARD_BUFFER_SIZE) && ((x_nbWordToRead > (ulong)ON_BOARD_BUFFER_SIZE) || (x_nbWordToRead == 0)))
                {
                    if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?",
                                       "GTRIG/SPILL check", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }



                // The finishing callback is handleEndMenuDaqTo, so the report and m_daqProcess reset
                // match the CSV conversion.
                m_daqProcess = new DaqProcess(NB_CHANNELS, CsvSeparator, DaqProcess.TIME_GTRIG_OVERFLOW_PERIOD);
                m_daqProcess.startGtrigAndSpillCheck(x_filename,  //DAQ fullpath
                                                   x_filename,  //no such thing as csv parsing for individual daq: use daqfilename for both files
                                                    handleEndMenuDaqTo,      //do callback when done
                                                    x_nbWordToRead,     //number of bytes to read
                                                    x_asynchronous,     //asynchronous
                                                    x_gtrigCheck,       //check GTRIG
                                                    x_spillCheck,       //check SPILL
                                                    x_continuousGtrig); //check GTRIG tags follow each other
                
            });
        }


        /// <summary>
        /// Convert a DAQ file to amplitude histogram
        /// </summary>
        /// <param name="x_file">Input DAQ file</param>
        /// <param name="x_channels">Channels selected for the histogram</param>
        /// <param name="x_amplitudeId">Amplitude to get</param>
        /// <param name="x_asynchronous">Flag for asynchronous conversion</param>
        /// <param name="x_dontCheckExtension">Do not check the filename extension</param>
        /// <param name="x_nbWordToRead">Number of words to read (from, stating at, x_startingWordToRead)</param>
        public static void DaqToAmplitudeHistogram(string x_file, 
                                                   ChannelsSelection x_channels, 
                                                   DaqProcess.AmplitudeId x_amplitudeId,
                                                   bool x_asynchronous = false, 
                                                   bool x_dontCheckExtension = false,
                                                   ulong x_nbWordToRead = 0)
        {
            // Unlike the CSV and TDM paths, there is no 10MB size check before a histogram run.
            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_file)))
                    x_file += ".daq";

                if (x_nbWordToRead != 0UL)
                {
                    if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                                   "DAQ to Amplitude Histogram conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }


                // Created before the output name is built, so an exception while building the name
                // is caught by CheckAndRun, which resets m_daqProcess.
                m_daqProcess = new DaqProcess(NB_CHANNELS, CsvSeparator, DaqProcess.TIME_GTRIG_OVERFLOW_PERIOD);
                string l_filename;
                // Single-channel output names the first selected channel, e.g.
                // "run.AmplHisto.<id>.CH5.csv". A multi-channel run uses ".ALL.csv" instead.
                if (!x_channels.MultiChannel)
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.CH{x_channels.Channels[0]}.csv";
                else
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.ALL.csv";
                m_daqProcess.startDaqToAmplitudeHisto(x_file, l_filename, handleEndMenuDaqTo, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Convert a DAQ file to amplitude histogram and direcly plot that histogram, without saving it to file (no csv generated)
        /// </summary>
        /// <param name="x_file">Input DAQ file</param>
        /// <param name="x_channels">Channels selected for the histogram</param>
        /// <param name="x_amplitudeId">Amplitude to get</param>
        /// <param name="x_asynchronous">Flag for asynchronous conversion</param>
        /// <param name="x_dontCheckExtension">Do not check the filename extension</param>
        /// <param name="x_nbWordToRead">Number of words to read (from, stating at, x_startingWordToRead)</param>
        public static void DaqToPlotAmplitudeHistogram(string x_file, 
                                                       ChannelsSelection x_channels, 
                                                       DaqProcess.AmplitudeId x_amplitudeId,
                                                       bool x_asynchronous = true, 
                                                       bool x_dontCheckExtension = false,
                                                       ulong x_nbWordToRead = 0)
        {
            // Plotting variant: same checks as DaqToAmplitudeHistogram, but it ends in
            // handleEndMenuDaqToPlot and opens a window.
            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_file)))
                    x_file += ".daq";

                if (x_nbWordToRead != 0UL)
                {
                    if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                                   "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }


                // A name is still built and passed even though DataHistoOnly is set below.
                m_daqProcess = new DaqProcess(NB_CHANNELS, CsvSeparator, DaqProcess.TIME_GTRIG_OVERFLOW_PERIOD);
                string l_filename;
                if (!x_channels.MultiChannel)
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.CH{x_channels.Channels[0]}.csv";
                else
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.ALL.csv";
                // Must be set before the start call so the run only fills the histogram that the
                // plot callback reads.
                m_daqProcess.DataHistoOnly = true;
                m_daqProcess.startDaqToAmplitudeHisto(x_file, l_filename, handleEndMenuDaqToPlot, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }


        /// <summary>
        /// Convert a DAQ file to time histogram
        /// </summary>
        /// <param name="x_file">Input DAQ file</param>
        /// <param name="x_channels">Channels selected for the histogram</param>
        /// <param name="x_edgeType">Time to edge get</param>
        /// <param name="x_asynchronous">Flag for asynchronous conversion</param>
        /// <param name="x_dontCheckExtension">Do not check the filename extension</param>
        /// <param name="x_nbWordToRead">Number of words to read (from, stating at, x_startingWordToRead)</param>
        public static void DaqToTimeHistogram(string x_file, 
                                              ChannelsSelection x_channels, 
                                              DaqProcess.EdgeType x_edgeType,
                                              bool x_asynchronous = false, 
                                              bool x_dontCheckExtension = false,
                                              ulong x_nbWordToRead = 0)
        {
            // This check runs outside CheckAndRun, so the selection is changed even if another
            // conversion is running and this one is refused.
            if ((x_edgeType == DaqProcess.EdgeType.TimeDiff) && x_channels.MultiChannel)
            {
                // TimeDiff needs a single channel, so the caller's selection object is modified
                // and the first listed channel is used.
                UserInput.Show($"Impossible to perform TIME DIFF histogram with all channels at a time, channel '{x_channels.Channels[0]}' will be selected",
                               "DAQ to Time Histogram conversion",
                               MessageSeverity.Error);
                x_channels.MultiChannel = false;
            }

            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_file)))
                    x_file += ".daq";

                if (x_nbWordToRead != 0UL)
                {
                    if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                                   "DAQ to Time Histogram conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }


                // Time histograms use the user-set TimeOverflowPeriod instead of the fixed
                // TIME_GTRIG_OVERFLOW_PERIOD used by the other paths.
                m_daqProcess = new DaqProcess(NB_CHANNELS, CsvSeparator, TimeOverflowPeriod);
                string l_filename;
                if (!x_channels.MultiChannel)
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.CH{x_channels.Channels[0]}.csv";
                else
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.ALL.csv";
                m_daqProcess.startDaqToTimeHisto(x_file, l_filename, handleEndMenuDaqTo, x_edgeType, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Convert a DAQ file to time histogram and direcly plot that histogram, without saving it to file (no csv generated)
        /// </summary>
        /// <param name="x_file">Input DAQ file</param>
        /// <param name="x_channels">Channels selected for the histogram</param>
        /// <param name="x_edgeType">Time to edge get</param>
        /// <param name="x_dontCheckExtension">Do not check the filename extension</param>
        /// <param name="x_nbWordToRead">Number of words to read (from, stating at, x_startingWordToRead)</param>
        public static void DaqToPlotTimeHistogram(string x_file, 
                                                  ChannelsSelection x_channels, 
                                                  DaqProcess.EdgeType x_edgeType,
                                                  bool x_dontCheckExtension = false,
                                                  ulong x_nbWordToRead = 0)
        {
            // Same TimeDiff single-channel rule as DaqToTimeHistogram, applied to the caller's
            // selection object.
            if ((x_edgeType == DaqProcess.EdgeType.TimeDiff) && x_channels.MultiChannel)
            {
                UserInput.Show($"Impossible to perform TIME DIFF histogram with all channels at a time, channel '{x_channels.Channels[0]}' will be selected",
                               "DAQ to Plot Time Histogram error",
                               MessageSeverity.Error);
                x_channels.MultiChannel = false;
            }

            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_file)))
                    x_file += ".daq";

                if (x_nbWordToRead != 0UL)
                {
                    if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue",
                                   "DAQ to Plot Time Histogram conversion", UserInputChoices.OKCancel, UserInputResponse.OK, MessageSeverity.Warning) != UserInputResponse.Accept)
                    {
                        if (ConversionFinished != null)
                            ConversionFinished("");
                        return;
                    }
                }


                m_daqProcess = new DaqProcess(NB_CHANNELS, CsvSeparator, TimeOverflowPeriod);
                string l_filename;
                if (!x_channels.MultiChannel)
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.CH{x_channels.Channels[0]}.csv";
                else
                    l_filename = $"{System.IO.Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.ALL.csv";
                m_daqProcess.DataHistoOnly = true;
                // Always asynchronous; this method has no flag to override it.
                m_daqProcess.startDaqToTimeHisto(x_file, l_filename, handleEndMenuDaqToPlot, x_edgeType, x_channels, x_nbWordToRead, true);
            });
        }


        //MENU CALLBACKS

        /// <summary>
        /// The Daq to CSV conversion menu item callback
        /// </summary>
        private static void handleEndMenuDaqTo(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            // An empty message means success. Only then are error files written and the
            // binning-error flag checked.
            if (x_message == "")
            {
                bool l_errorReport;
                // A non-null return is a message describing a failure to write the error files. It
                // replaces the message sent to ConversionFinished.
                var l_writeErrorResult = m_daqProcess.writeErrors(out l_errorReport);
                if (l_writeErrorResult != null)
                {
                    x_message = l_writeErrorResult;
                    UserInput.Show("Error :" + l_writeErrorResult, x_title, MessageSeverity.Error);
                }
                else
                {
                    if (l_errorReport)
                    {
                        x_message = "Processing completed but some bining error(s) have been detected and reported into error files";
                        UserInput.Show(x_message, x_title, MessageSeverity.Warning);
                    }
                    else
                        UserInput.Show("Processing completed without errors", x_title, MessageSeverity.Info);
                }
            }
            else
            {
                // A Severity value outside these four cases shows no dialog, but the reset and
                // event below still happen.
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
                        break;

                    case DaqProcess.Severity.Error:
                        UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Warning:
                        UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Info:
                        UserInput.Show("Processing info(s): " + x_message, x_title, MessageSeverity.Info);
                        break;
                }
            }

            // Must be cleared before the event fires, so a listener can start a new conversion
            // from within ConversionFinished.
            m_daqProcess = null;

            if (ConversionFinished != null)
                ConversionFinished(x_message);
        }


        /// <summary>
        /// The Daq to Amplitude Histogram Plot menu item callback
        /// </summary>
        private static void handleEndMenuDaqToPlot(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            if (x_message == "")
            {
                // The plot reads state from m_daqProcess, so all of this must happen before
                // m_daqProcess is set to null further down.
                var l_plot = new AmplHistoPlot(m_daqProcess.SelectedChannels, m_daqProcess.Histogram, false);
                l_plot.autoscaleX();
                l_plot.autoscaleY();
                l_plot.FileName = m_daqProcess.FilenameIn;
                // Amplitude runs name the plot after their amplitude id. Time runs leave it as
                // None and use the edge type instead.
                if (m_daqProcess.AmplitudeIdSelected != DaqProcess.AmplitudeId.None)
                    l_plot.PlotType = m_daqProcess.AmplitudeIdSelected.ToString();
                else
                    l_plot.PlotType = m_daqProcess.EdgeTypeSelected.ToString();

                bool l_errorReport;
                var l_writeErrorResult = m_daqProcess.writeErrors(out l_errorReport);
                if (l_writeErrorResult != null)
                {
                    x_message = l_writeErrorResult;
                    UserInput.Show("Error:" + l_writeErrorResult, x_title, MessageSeverity.Error);
                }
                else
                {
                    l_plot.Errors = l_errorReport;
                    if (l_errorReport)
                        x_message = "Data conversion completed but errors have been detected and reported into error files";

                    // GTK widgets must be created on the main thread, while this callback may run
                    // on the worker thread.
                    MainThread.RunOnMainThread(() =>
                    {
                        // l_plot is captured by the lambda, so it stays valid after m_daqProcess is
                        // cleared.
                        PlotWindow = new HistogramPlotWindow(l_plot, UserInput, null, x_message, Colors, null, false);
                    });
                }
            }
            else
            {
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
                        break;

                    case DaqProcess.Severity.Error:
                        UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Warning:
                        UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Info:
                        UserInput.Show("Processing info(s): " + x_message, x_title, MessageSeverity.Info);
                        break;
                }
            }

            // Cleared even on error, so a failed plot run never blocks later conversions.
            m_daqProcess = null;

            if (ConversionFinished != null)
                ConversionFinished(x_message);
        }

        /// <summary>
        /// Start the real time monitoring of FPGA advanced result in terms of Amplitude or Time
        /// DaqMonitoring class accumulate histogram data from advanced result, and the plot is refreshed after a delay
        /// </summary>
        public static void startMonitoring(string x_file, 
                                           ChannelsSelection x_channels, 
                                           DaqProcess.AmplitudeId x_id,
                                           IUFE_ThreadSyncWriter x_writer,
                                           bool x_modal = false)
        {
            // Only one monitoring window at a time. The flag is cleared by the window's close
            // action.
            if (!m_monitoringOn)
            {
                m_monitoringOn = true;

                //create plot
                var l_plot = new AmplHistoPlot(x_channels, new HistogramData((ushort)NB_CHANNELS, DaqProcess.BIN_NB, (byte)DaqProcess.BinErrorType.NB), true);

                l_plot.setDefaultXscale();
                l_plot.Ylog = true;

                // A log Y axis needs a positive minimum, so Ymin is 1 rather than 0. The range
                // spans four decades up to 10000.
                l_plot.Ymin = 1;
                l_plot.Ymax = 10000;

                l_plot.FileName = x_file;
                l_plot.PlotType = x_id.ToString();

                // Runs when the window closes. It disposes of the monitor and clears the flag so
                // monitoring can start again.
                Action l_onClose = () =>
                {
                    m_monitoringOn = false;
                    Monitor?.Dispose();
                    Monitor = null;
                    l_plot = null;
                };

                //Do as much as possible on the main thread because plot is drawn there
                MainThread.RunOnMainThread(() =>
                {
                    // Monitor is only assigned inside this main-thread action, so it can still be
                    // null right after startMonitoring returns.
                    HistogramPlotWindow l_plotWindow = new HistogramPlotWindow(l_plot, UserInput, null, "", Colors, l_onClose, x_modal);

                    //start DAQ monitoring
                    Monitor = new DaqMonitoring(l_plot.Histogram,
                                                    x_id,
                                                    () => l_plotWindow.OnPlot(false),
                                                    250);
                    // Set after the monitor exists, so it receives the caller's writer for its
                    // data.
                    Monitor.Writer = x_writer;
                });
            }
            else
                UserInput.Show("Monitoring window is already connected",
                                   "Monitoring",
                                   MessageSeverity.Error);
        }


        /// <summary>
        /// Check if it is possible to launch a new conversion
        /// </summary>
        public static void CheckAndRun(Action x_action)
        {
            // m_daqProcess doubles as the busy flag. It is non-null from the moment a process is
            // created until a finishing callback runs.
            if (m_daqProcess != null)
            {
                UserInput.Show("There can be only one CSV conversion at a time", "DAQ processing error", MessageSeverity.Error);
                return;
            }

            try
            {
                x_action();
            }
            catch (Exception l_e)
            {
                // A partly created process is dropped so the next call is not refused.
                m_daqProcess = null;
                UserInput.Show(l_e.Message, "DAQ processing error", MessageSeverity.Error);
                if (ConversionFinished != null)
                    ConversionFinished(l_e.Message);
            }
        }
    }
}
