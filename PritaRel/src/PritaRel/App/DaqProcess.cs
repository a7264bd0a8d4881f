/*
 * Reads a binary .daq acquisition file as a stream of 32-bit words and turns it into one of
 * several outputs: a CSV with one decoded row per word, per-slot .daq files split out of a TDM
 * stream, a GTRIG/SPILL coherency report, per-channel amplitude or edge-time histograms, or
 * amplitudes in read order. Each public start method stores its options in instance fields (file
 * names, word limit, selected amplitude or edge type, channels) and sets up the write and close
 * delegates. It then runs the matching private process method, either on the calling thread or on
 * one background thread kept in m_tProcess. Every process method opens the input through
 * openReader and loops until end of stream, the word limit or an Abort, updating ProgressValue as
 * it goes. It then invokes m_close, reports through the end callback and clears m_tProcess.
 * Histogram, PlotData and BinErrorDesc are filled during a run and read afterwards, for example by
 * writeErrors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UFE_PritaRel.Protocol;
using static PritaRel.Tools.AmplHistoPlot;

namespace PritaRel.App
{
    /// <summary>
    /// This class processes input .daq file to CSV file according to processing type.
    /// </summary>
    public class DaqProcess
    {
        /// <summary>
        /// Threads process the .daq.
        /// </summary>
        Thread m_tProcess = null;

        /// <summary>
        /// External end method.
        /// </summary>
        Action<string, Severity, string> m_end = null;

        /// <summary>
        /// Number of words to read, 0 means read all file.
        /// </summary>
        ulong m_nbWordToRead = 0;

        /// <summary>
        /// Word start number, 0 means start from the beginning.
        /// </summary>
        ulong m_startingWordToRead = 0;

        /// <summary>
        /// Write method.
        /// </summary>
        Action<string> m_write = null;

        /// <summary>
        /// External write method.
        /// </summary>
        public Action<string> ExtWrite { set { m_write = value; } }
        /// <summary>
        /// Close method.
        /// </summary>
        Action m_close = null;
        /// <summary>
        /// External close method.
        /// </summary>
        public Action ExtClose { set { m_close = value; } }
        /// <summary>
        /// Write file.
        /// </summary>
        StreamWriter m_writer = null;

        /// <summary>
        /// Values returned by UFE_Protocol.Mask.getWordId for a word; every process method switches
        /// on that number to choose how the other bits of the word are split. Ids 0x8 to 0xd have
        /// no member and land in the default branches.
        /// </summary>
        protected enum WordId
        {
            SpillHeader     = 0x0,
            GtrigHeader     = 0x1,
            HitTime         = 0x2,
            HitAmplitude    = 0x3,
            GtrigTrailer1   = 0x4,
            GtrigTrailer2   = 0x5,
            SpillTrailer    = 0x6,
            SpillTime       = 0x7,
            /// <summary>
            /// TDM beacons carry their type (0 Start, 1 End) in bits 26-27 and a slot or board
            /// number in bits 21-25. processTDMtoIndividualDaq and processCsv decode them this way.
            /// </summary>
            TDM             = 0xe,
            /// <summary>
            /// When bit 20 of a Special word is clear, its low 20 bits name a control event, such
            /// as the GTRIG and SPILL reset codes that processGtrigAndSpillCheck uses to restart
            /// its tag sequences.
            /// </summary>
            Special         = 0xf,
        }


        /// <summary>
        /// Max number of bin error descriptions kept.
        /// </summary>
        const ushort NB_BIN_ERRORS_MAX = 600;
        /// <summary>
        /// Number of Bin of histogram.
        /// </summary>
        public const ushort BIN_NB = 4096;

        /// <summary>
        /// Max number of errors detailed in the error file.
        /// </summary>
        const ushort NB_ERRORS_MAX_IN_FILE = 500;
        /// <summary>
        /// Overflow period of the GTrig counter
        /// </summary>
        public const ushort TIME_GTRIG_OVERFLOW_PERIOD = 4000;
        /// <summary>
        /// Stop process.
        /// </summary>
        private static bool m_abort = false;
        /// <summary>
        /// CSV separator.
        /// </summary>
        string m_csvSeparator;
        /// <summary>
        /// Number of channel.
        /// </summary>
        public uint NbChannels { get; }
        /// <summary>
        /// Selected Channels for Histogram.
        /// </summary>
        public ChannelsSelection SelectedChannels { get; private set; }


        /// <summary>
        /// The histogram is build inside the processing thread.<br/>
        /// No method is provided to read this histogram to avoid buffer error while in build.
        /// </summary>
        public HistogramData Histogram { get; }

        /// <summary>
        /// Amplitudes in read order per channel, built inside the processing thread (null unless asked for in the constructor).
        /// </summary>
        public PritaRel.Tools.AmplPlot.PlotData PlotData { get; }

        /// <summary>
        /// Process will update data inside Histogram but will not write CSV.
        /// </summary>
        public bool DataHistoOnly { get; set; }

        /// <summary>
        /// List of error found during processing (when raising).
        /// </summary>
        public List<string> BinErrorDesc { get; private set; }

        /// <summary>
        /// Progress of the current process, from 0 to 1.
        /// </summary>
        public double ProgressValue { get; private set; }

        /// <summary>
        /// Set of amplitude.
        /// </summary>
        public enum AmplitudeId
        {
            /// <summary>
            /// Compute High Gain.
            /// </summary>
            ComputeHG    = 0,
            /// <summary>
            /// Compute Low Gain + 1b Gain.
            /// </summary>
            ComputeLG   = 1,
            /// <summary>
            /// Compare High Gain.
            /// </summary>
            CompareHG   = 2,
            /// <summary>
            /// Compare Low Gain + 1b Gain.
            /// </summary>
            CompareLG   = 3,
            /// <summary>
            /// Baseline High Gain.
            /// </summary>
            BaselineHG  = 4,
            /// <summary>
            /// Baseline Low Gain + 1b Gain.
            /// </summary>
            BaselineLG  = 5,
            /// <summary>
            /// Compare HV temperature.
            /// </summary>
            CompareTempHV  = 6,
            /// <summary>
            /// Word read is in error.
            /// </summary>
            Error       = 7,
            /// <summary>
            /// No conversion.
            /// </summary>
            None        = 8,
            /// <summary>
            /// Amplitude, read from the CompareHG words.
            /// </summary>
            Amplitude   = 9,
            /// <summary>
            /// Amplitude of the FIFO data ready, read from the CompareLG words.
            /// </summary>
            AmplitudeFifoDR = 10,
            /// <summary>
            /// Amplitude square, read from the CompareTempHV words.
            /// </summary>
            AmplitudeSquare = 11
        };

        /// <summary>
        /// Code of the data word for an amplitude id: the names of the last three ids stand for codes of the first ones.
        /// </summary>
        static AmplitudeId wordCode(AmplitudeId x_id)
        {
            // The enum values 0 to 6 equal the 4-bit amplitude codes that processCsv decodes from
            // bits 12-15, so callers cast those bits to AmplitudeId and compare them with the
            // result here. Example: Amplitude maps to CompareHG, so selecting Amplitude accepts
            // words whose code is 2. An id without its own case, such as BaselineHG (4), maps to
            // itself.
            switch ( x_id )
            {
                case AmplitudeId.Amplitude: return AmplitudeId.CompareHG;
                case AmplitudeId.AmplitudeFifoDR: return AmplitudeId.CompareLG;
                case AmplitudeId.AmplitudeSquare: return AmplitudeId.CompareTempHV;
                default: return x_id;
            }
        }

        /// <summary>
        /// AmplitudeId selected.
        /// </summary>
        public AmplitudeId AmplitudeIdSelected { get; private set; }

        /// <summary>
        /// Set of edge.
        /// </summary>
        public enum EdgeType
        {
            /// <summary>
            /// RisingEdge (0) and FallingEdge (1) equal the edge bit, bit 15, of a HitTime word.
            /// processTimeHisto compares that bit with the enum value directly, while TimeDiff and
            /// Both get their own branches there.
            /// </summary>
            RisingEdge = 0,
            FallingEdge = 1,
            TimeDiff = 2,
            /// <summary>
            /// No conversion.
            /// </summary>
            None = 3,
            /// <summary>
            /// Rising and falling edges.
            /// </summary>
            Both = 4
        };

        /// <summary>
        /// EdgeType selected.
        /// </summary>
        public EdgeType EdgeTypeSelected { get; private set; }

        /// <summary>
        /// File being processed full path name. Available after first conversion is launched and until next one.
        /// </summary>
        public string FilenameIn { get; private set; }

        /// <summary>
        /// Generated file (.csv) or output file name. Available after first conversion is launched and until next one.
        /// </summary>
        public string FilenameOut { get; private set; }

        /// <summary>
        /// Header of CSV columns.
        /// </summary>
        protected enum Columns
        {
            /// <summary>
            /// Each member's position is the index of its field in the string array built per word
            /// by processCsv, and also the column order of the CSV header, so reordering members
            /// moves header and data together.
            /// </summary>
            WordId,
            SpillTag,
            BoardId,
            SId,
            SpillTime,
            Temp,
            HR,
            GtrigTag,
            GtrigTime,
            Channel,
            HitTag,
            HitId,
            HitEdge,
            HitTime,
            AmplitudeId,
            Amplitude,
            HexWord,
            /// <summary>
            /// WordIndex is the last data column. The header always lists it, but processCsv fills
            /// it and counts it in the row width only when a non-zero starting word was given.
            /// </summary>
            WordIndex,
            /// <summary>
            /// NbColumns is a count, not a column: the header loop subtracts one name for it, and
            /// the row width subtracts two, removing it and WordIndex.
            /// </summary>
            NbColumns
        };

        /// <summary>
        /// TimeGtrig overflow Period (4000 or 8000).
        /// </summary>
        public ushort TimeGtrigOverflowPeriod { get; private set; }

        /// <summary>
        /// Constructor sets process members.
        /// </summary>
        /// <param name="x_nbChannels">Max number of channels allowed to be converted.</param>
        /// <param name="x_csvSeparator">CSV separator.</param>
        /// <param name="x_timeGtrigOverflowPeriod">Gtrig overflow period</param>
        /// <param name="x_plotData">If true PlotData is created (for startDaqToAmplitude).</param>
        public DaqProcess( uint x_nbChannels, string x_csvSeparator = ";", ushort x_timeGtrigOverflowPeriod = TIME_GTRIG_OVERFLOW_PERIOD, bool x_plotData = false )
        {
            // Histogram gets one row per channel and BIN_NB (4096) bins, with error counters sized
            // by BinErrorType.NB. The ushort cast keeps only the low 16 bits of x_nbChannels.
            NbChannels = x_nbChannels;
            Histogram = new HistogramData((ushort)x_nbChannels, BIN_NB, (byte)BinErrorType.NB);
            // PlotData exists only when asked for here. startDaqToAmplitude throws when it is
            // null, so an instance meant for read-order amplitude plots must be built with
            // x_plotData set to true.
            if ( x_plotData ) PlotData = new PritaRel.Tools.AmplPlot.PlotData((ushort)x_nbChannels, BIN_NB);

            // This separator is used in every CSV line and in the BinErrorDesc rows of
            // processTimeHisto. The BinErrorDesc rows of the amplitude runs are built with a fixed
            // semicolon instead.
            m_csvSeparator = x_csvSeparator;
            DataHistoOnly = false;
            // This period is read only by processTimeHisto in TimeDiff mode. There it is added to
            // the bin index when a falling edge carries the hit id that follows its rising edge's
            // hit id.
            TimeGtrigOverflowPeriod = x_timeGtrigOverflowPeriod;
            // BinErrorDesc lives as long as the instance. The amplitude and time histogram runs
            // clear it when they start, and writeErrors reads it after a run.
            BinErrorDesc = new List<string>();
        }

        /// <summary>
        /// Will launch convert thread (.daq -> .csv).
        /// </summary>
        /// <param name="x_daqFileIn">Input file name and path.</param>
        /// <param name="x_csvFileOut">Output file name and path.</param>
        /// <param name="x_end">
        /// End method called at end of convert.<br/>
        /// This method has 3 parameters :
        /// - First one is the severity.
        /// - Seconde one is the error message.
        /// - Third one is the daq file name without extension.
        /// </param>
        /// <param name="x_nbWordToRead">Number of words to read, 0 means all (default).</param>
        /// <param name="x_startingWordToRead">Word start number, 0 means start from the beginning (default).</param>
        /// <param name="x_asynchronous">If true convert process is launch in its own thread. Default is synchronous mode.</param>
        public void startDaqToCsv( string x_daqFileIn, string     x_csvFileOut, Action<string,
            Severity, string> x_end,
            ulong x_nbWordToRead = 0, ulong x_startingWordToRead = 0, bool x_asynchronous = false )
        {
            // m_tProcess is set only on the asynchronous path and is cleared by the process method
            // when it ends. This guard therefore rejects a new start only while a background
            // conversion is still running.
            if(m_tProcess != null)  throw new Exception("An asynchronous conversion is already going on");
                
            // m_startingWordToRead is assigned only here. Other start methods leave its last value
            // in place, but processCsv is the only method that reads it.
            m_nbWordToRead           = x_nbWordToRead;
            m_startingWordToRead     = x_startingWordToRead;
            m_end                    = x_end;
            // Both selections are reset to None, so that a value left by an earlier histogram run
            // does not remain in the public properties; processCsv itself reads neither.
            AmplitudeIdSelected      = AmplitudeId.None;
            EdgeTypeSelected         = EdgeType.None;
            FilenameIn               = x_daqFileIn;
            FilenameOut              = x_csvFileOut;

            // The default file writer is created only when no external writer was injected. The
            // internal writer gets a new file on each run.
            if ( m_write == null )
            {
                // File.CreateText overwrites any existing file at x_csvFileOut. When an ExtWrite
                // was injected, it stays in place across runs and x_csvFileOut is only recorded in
                // FilenameOut.
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            // Once assigned, close stays in m_close for later runs too. It closes m_writer
            // whenever a writer was created, and resets m_write when m_write still holds the
            // internal write.
            if ( m_close == null ) m_close = close;

            // In asynchronous mode this call returns at once and the end callback fires on the
            // background thread. In synchronous mode the callback has run before this method
            // returns. IsBackground keeps the thread from holding the process open at exit.
            if ( x_asynchronous )
            {
                m_tProcess = new Thread(processCsv);
                m_tProcess.Name = "ThreadProcessCsv";
                m_tProcess.IsBackground = true;
                m_tProcess.Start();
            }
            else
            {
                processCsv();
            }
        }

        /// <summary>
        /// Will launch convert thread (TDM.daq -> individual .daq).
        /// </summary>
        /// <param name="x_daqFileIn">Input file name and path.</param>
        /// <param name="x_fileOut">Output base file name and path.</param>
        /// <param name="x_end">
        /// End method called at end of convert.<br/>
        /// This method has 3 parameters :
        /// - First one is the severity.
        /// - Seconde one is the error message.
        /// - Third one is the daq file name without extension.
        /// </param>
        /// <param name="x_nbWordToRead">Number of words to read, 0 means read all file.</param>
        /// <param name="x_asynchronous">If true convert process is launch in its own thread. Default is synchronous mode.</param>
        /// <param name="x_keepTDMbeacons">If true daq file slot are written with the TDM beacons (default), else TDM beacons are discarded.</param>
        public void startTDMtoIndividualDaq( string x_daqFileIn,
            string x_fileOut,
            Action<string, Severity, string> x_end,
            ulong x_nbWordToRead = 0, bool x_asynchronous = false, bool x_keepTDMbeacons = true )
        {
            // No CSV writer is created for this mode. processTDMtoIndividualDaq writes its own
            // per-slot .daq files and an error text file, all named from x_fileOut, and never
            // calls m_write.
            if ( m_tProcess != null ) throw new Exception( "An asynchronous conversion is already going on" );

            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = AmplitudeId.None;
            EdgeTypeSelected = EdgeType.None;
            FilenameIn = x_daqFileIn;
            FilenameOut = x_fileOut;

            // close is still installed so that m_close runs at the end of this mode as it does in
            // the others.
            if ( m_close == null ) m_close = close;

            if ( x_asynchronous )
            {
                m_tProcess = new Thread( processTDMtoIndividualDaq );
                m_tProcess.Name = "ThreadProcessChopDaq";
                m_tProcess.IsBackground = true;
                // Thread.Start hands the flag over as an object, which is why
                // processTDMtoIndividualDaq takes an object parameter and unboxes it to bool.
                m_tProcess.Start(x_keepTDMbeacons);
            }
            else
            {
                processTDMtoIndividualDaq(x_keepTDMbeacons);
            }
        }

        /// <summary>
        /// Check Gtrig and SpillCheck in Daq file is launched.
        /// </summary>
        /// <param name="x_daqFileIn">Input file name and path.</param>
        /// <param name="x_fileOut">Output base file name and path.</param>
        /// <param name="x_end">
        /// End method called at end of convert.<br/>
        /// This method has 3 parameters :
        /// - First one is the severity.
        /// - Seconde one is the error message.
        /// - Third one is the daq file name without extension.
        /// </param>
        /// <param name="x_nbWordToRead">Number of words to read, 0 means read all file.</param>
        /// <param name="x_asynchronous">If true convert process is launch in its own thread. Default is synchronous mode.</param>
        /// <param name="x_gtrigCheck">If true GTrig check are performed.</param>
        /// <param name="x_spillCheck">If true Spill check are performed.</param>
        /// <param name="x_continuousGtrig">If true each Gtrig header tag must follow the previous one.</param>
        public void startGtrigAndSpillCheck( string x_daqFileIn,
            string x_fileOut,
            Action<string, Severity, string> x_end,
            ulong x_nbWordToRead = 0, bool x_asynchronous = false, bool x_gtrigCheck = true, bool x_spillCheck = true, bool x_continuousGtrig = true )
        {
            if ( m_tProcess != null ) throw new Exception( "An asynchronous conversion is already going on" );

            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = AmplitudeId.None;
            EdgeTypeSelected = EdgeType.None;
            FilenameIn = x_daqFileIn;
            FilenameOut = x_fileOut;

            if ( m_close == null ) m_close = close;

            // The three options become flags. For example, gtrig and spill checks on with
            // continuity off gives Gtrig | Spill, which is 3. ContinuousGtrig alone has no effect,
            // because the gtrig branches test Gtrig before they look at it.
            GtrigAndSpillCheck check = ( x_gtrigCheck ? GtrigAndSpillCheck.Gtrig : GtrigAndSpillCheck.None );

            if ( x_spillCheck ) check |= GtrigAndSpillCheck.Spill;
            if ( x_continuousGtrig ) check |= GtrigAndSpillCheck.ContinuousGtrig;

            if ( x_asynchronous )
            {
                m_tProcess = new Thread( processGtrigAndSpillCheck );
                m_tProcess.Name = "ThreadProcessChopDaq";
                m_tProcess.IsBackground = true;
                // The combined flags are passed boxed, like the beacon flag of the TDM mode, and
                // are cast back in processGtrigAndSpillCheck.
                m_tProcess.Start( check );
            }
            else
            {
                processGtrigAndSpillCheck( check );
            }
        }

        /// <summary>
        /// Will launch convert thread (.daq -> .csv).
        /// </summary>
        /// <param name="x_daqFileIn">Input file name and path.</param>
        /// <param name="x_csvFileOut">Output file name and path.</param>
        /// <param name="x_end">
        /// End method called at end of convert.<br/>
        /// This method has 3 parameters :
        /// - First one is the severity.
        /// - Seconde one is the error message.
        /// - Third one is the daq file name without extension.
        /// </param>
        /// <param name="x_amplitude">Type of amplitude to histogram.</param>
        /// <param name="x_selectedChannels">Channels selected for histogram.</param>
        /// <param name="x_nbWordToRead">Number of words to read, 0 means read all file.</param>
        /// <param name="x_asynchronous">If true convert process is launch in its own thread. Default is synchronous mode.</param>
        public void startDaqToAmplitudeHisto( string x_daqFileIn, string     x_csvFileOut, Action<string, Severity, string> x_end, AmplitudeId x_amplitude,
            ChannelsSelection x_selectedChannels, ulong x_nbWordToRead = 0, bool x_asynchronous = false )
        {
            if(m_tProcess != null)  throw new Exception("An asynchronous conversion is already going on");
                
            m_nbWordToRead           = x_nbWordToRead;
            m_end                    = x_end;
            AmplitudeIdSelected      = x_amplitude;
            EdgeTypeSelected         = EdgeType.None;
            FilenameIn               = x_daqFileIn;
            FilenameOut              = x_csvFileOut;

            // The test uses >=, so both arrays of the selection must have fewer entries than
            // NbChannels: with 32 channels, a selection of 32 entries throws.
            if ( x_selectedChannels.Channels.Length >= NbChannels || x_selectedChannels.ChannelsEn.Length >= NbChannels )
            { throw new Exception(string.Format("Selected channels number is greater than max allowed channels ({0})", NbChannels));}
            SelectedChannels = x_selectedChannels;

            // With DataHistoOnly set, no file is created and m_close is left unchanged, so the run
            // only fills Histogram. The flag must be set before this call to have that effect
            // here.
            if ( m_write == null && !DataHistoOnly )
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if ( m_close == null && !DataHistoOnly ) m_close = close;

            if ( x_asynchronous )
            {
                m_tProcess = new Thread(processAmplitudeHisto);
                m_tProcess.Name = "ThreadProcessAmplHisto";
                m_tProcess.IsBackground = true;
                // Only the amplitude histogram thread is raised to Highest priority; the other
                // modes keep the default priority.
                m_tProcess.Priority= ThreadPriority.Highest;
                m_tProcess.Start();
            }
            else
            {
                processAmplitudeHisto();
            }
        }

        /// <summary>
        /// Will launch convert thread (.daq -> amplitudes in read order, in PlotData and .csv).
        /// </summary>
        /// <param name="x_daqFileIn">Input file name and path.</param>
        /// <param name="x_csvFileOut">Output file name and path.</param>
        /// <param name="x_end">End method called at end of convert (see startDaqToAmplitudeHisto).</param>
        /// <param name="x_amplitude">Type of amplitude to get.</param>
        /// <param name="x_selectedChannels">Channels selected.</param>
        /// <param name="x_nbWordToRead">Number of words to read, 0 means read all file.</param>
        /// <param name="x_asynchronous">If true convert process is launch in its own thread. Default is synchronous mode.</param>
        public void startDaqToAmplitude( string x_daqFileIn, string x_csvFileOut, Action<string, Severity, string> x_end, AmplitudeId x_amplitude,
            ChannelsSelection x_selectedChannels, ulong x_nbWordToRead = 0, bool x_asynchronous = false )
        {
            if(m_tProcess != null)  throw new Exception("An asynchronous conversion is already going on");
            if(PlotData == null)  throw new Exception("DaqProcess was built without PlotData");

            // These assignments match startDaqToAmplitudeHisto; the run differs only in filling
            // PlotData with amplitudes in read order instead of counting them per bin.
            m_nbWordToRead           = x_nbWordToRead;
            m_end                    = x_end;
            AmplitudeIdSelected      = x_amplitude;
            EdgeTypeSelected         = EdgeType.None;
            FilenameIn               = x_daqFileIn;
            FilenameOut              = x_csvFileOut;

            if ( x_selectedChannels.Channels.Length >= NbChannels || x_selectedChannels.ChannelsEn.Length >= NbChannels )
            { throw new Exception(string.Format("Selected channels number is greater than max allowed channels ({0})", NbChannels));}
            SelectedChannels = x_selectedChannels;

            // DataHistoOnly here skips only the CSV: processAmplitude still fills PlotData.
            if ( m_write == null && !DataHistoOnly )
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if ( m_close == null && !DataHistoOnly ) m_close = close;

            if ( x_asynchronous )
            {
                m_tProcess = new Thread(processAmplitude);
                m_tProcess.Name = "ThreadProcessAmpl";
                m_tProcess.IsBackground = true;
                m_tProcess.Start();
            }
            else
            {
                processAmplitude();
            }
        }

        /// <summary>
        /// Will launch convert thread (.daq -> .csv).
        /// </summary>
        /// <param name="x_daqFileIn">Input file name and path.</param>
        /// <param name="x_csvFileOut">Output file name and path.</param>
        /// <param name="x_end">
        /// End method called at end of convert.<br/>
        /// This method has 3 parameters :
        /// - First one is the severity.
        /// - Seconde one is the error message.
        /// - Third one is the daq file name without extension.
        /// </param>
        /// <param name="x_type">Type of edges to histogram.</param>
        /// <param name="x_selectedChannels">Channels selected for histogram.</param>
        /// <param name="x_nbWordToRead">Number of words to read, 0 means read all file.</param>
        /// <param name="x_asynchronous">If true convert process is launch in its own thread. Default is synchronous mode.</param>
        public void startDaqToTimeHisto( string x_daqFileIn, string     x_csvFileOut,
            Action<string, Severity, string> x_end, EdgeType x_type,
            ChannelsSelection x_selectedChannels, ulong x_nbWordToRead = 0, bool x_asynchronous = false )
        {
            if(m_tProcess != null)  throw new Exception("An asynchronous conversion is already going on");
                
            m_nbWordToRead           = x_nbWordToRead;
            m_end                    = x_end;
            AmplitudeIdSelected      = AmplitudeId.None;
            // The edge type chooses how processTimeHisto fills the histogram: one edge kind, both
            // kinds, or rising-to-falling time differences for TimeDiff.
            EdgeTypeSelected         = x_type;
            FilenameIn               = x_daqFileIn;
            FilenameOut              = x_csvFileOut;

            // The same >= rule as the amplitude modes applies: each array of the selection must be
            // shorter than NbChannels.
            if ( x_selectedChannels.Channels.Length >= NbChannels || x_selectedChannels.ChannelsEn.Length >= NbChannels )
            { throw new Exception(string.Format("Selected channels number is greater than max allowed channels ({0})", NbChannels));}
            SelectedChannels = x_selectedChannels;

            if ( m_write == null && !DataHistoOnly )
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if ( m_close == null && !DataHistoOnly ) m_close = close;

            if ( x_asynchronous )
            {
                m_tProcess = new Thread(processTimeHisto);
                m_tProcess.Name = "ThreadProcessTimeHisto";
                m_tProcess.IsBackground = true;
                m_tProcess.Start();
            }
            else
            {
                processTimeHisto();
            }
        }

        /// <summary>
        /// Write str on file.
        /// </summary>
        /// <param name="x_str">String to be write.</param>
        private void write(string x_str)
        {
            // One call writes one line. m_writer is set only by the start methods, so this
            // delegate works only after one of them has created the file.
            m_writer.WriteLine(x_str);
        }

        /// <summary>
        /// Close Write file.
        /// </summary>
        private void close()
        {
            // Closing is skipped when no internal writer was created. The internal writer is
            // cleared with its file, so each later run creates its own file.
            m_writer?.Close();
            // The cast creates a new delegate for write on this instance. Delegate equality
            // compares target and method, so the test is true exactly when m_write still holds the
            // internal writer and not an injected ExtWrite.
            if ( m_write == (Action<string>)write )
                m_write = null;
        }

        /// <summary>
        /// Open input file reader, set x_err and return null on failure.
        /// </summary>
        private BinaryReader openReader(ref string x_err)
        {
            // FileShare.ReadWrite allows the file to be opened while another process still has it
            // open for writing. On failure, the message is kept in x_err, so the caller's later
            // check on an empty err keeps this message instead of the missing-file one.
            try { return new BinaryReader(File.Open(FilenameIn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); }
            catch ( Exception e ) { x_err = "Input file cannot be opened: " + e.Message; return null; }
        }

        public void Abort()
        {
            // m_abort is static, so Abort on any instance stops the loop of every DaqProcess
            // running at that moment. Each process method resets it to false when it starts, so an
            // Abort issued before a run has no effect on that run.
            m_abort = true;
        }

        /// <summary>
        /// Conversion process between .daq and .csv.
        /// </summary>
        private void processCsv()
        {
            // err stays empty on success. Any text placed in it makes the end callback report
            // Error.
            string err = "";
            ProgressValue = 0.0;
            m_abort = false;
            BinaryReader reader = null;

            if ( File.Exists(FilenameIn) && ( reader = openReader(ref err) ) != null )
            {

                long fileSize = new FileInfo(FilenameIn).Length;
                // A word limit smaller than the file becomes the progress denominator. Example: a
                // 4000-byte file read with m_nbWordToRead = 250 gives fileSize 1000, so
                // ProgressValue is 0.5 after 125 words.
                if ( m_nbWordToRead > 0 && m_nbWordToRead < (ulong)fileSize / 4.0 ) fileSize = (long)m_nbWordToRead * 4;

                try
                {
                    ulong         nbWord = 0;
                    bool          read = true;
                    UInt32        value;
                    UInt32        maskValue;

                    // headers names
                    string        line = "";
                    // The header takes every Columns name except NbColumns, so it includes
                    // WordIndex. Each name is followed by the separator.
                    for ( int i = 0; i < Enum.GetNames(typeof(Columns)).Length - 1; i++ )
                    {
                        line += Enum.GetNames(typeof(Columns))[i] + m_csvSeparator;
                    }
                    m_write(line);

                    // The loop ends at end of stream, on Abort, or once nbWord reaches
                    // m_nbWordToRead + m_startingWordToRead. A zero limit reads to the end of the
                    // file whatever the start word is.
                    while ( read && (nbWord < (m_nbWordToRead + m_startingWordToRead)  || m_nbWordToRead == 0 ) && !m_abort )
                    {
                        ProgressValue = (double)nbWord / ( (double)fileSize / 4.0);

                        try
                        {
                            // BinaryReader reads the four bytes in little-endian order, and the
                            // cast to uint keeps the bit pattern. nbWord is incremented right
                            // after, so it counts words from 1.
                            value = (uint)reader.ReadInt32();
                            nbWord++;
                            // Words before the start word are still read and counted but produce
                            // no row. With a start of 0, every word is written.
                            if ( nbWord >= m_startingWordToRead )
                            {
                                // One empty slot per data column. Fields that a word type does not
                                // carry stay empty, so every row keeps the same column positions.
                                string[] words = {"","","","","","","","","","","","","","","","","","",  };

                                switch ( UFE_Protocol.Mask.getWordId(value) )
                                {
                                    // Spill header
                                    case (int)WordId.SpillHeader:
                                        // Spill headers carry the board id in bits 21-27, the SId
                                        // in bits 18-19 and the 16-bit spill tag in bits 0-15.
                                        words[(int)Columns.WordId] = WordId.SpillHeader.ToString();
                                        maskValue = 0x7f;
                                        words[(int)Columns.BoardId] = (  (value >> 21) & maskValue ).ToString();
                                        maskValue = 0x3;
                                        words[(int)Columns.SId] = (  (value >> 18) & maskValue ).ToString();
                                        maskValue = 0xffff;
                                        words[(int)Columns.SpillTag] = ( value & maskValue ).ToString();
                                        break;
                    
                                    // Gtrig header
                                    case (int)WordId.GtrigHeader:
                                        words[(int)Columns.WordId] = WordId.GtrigHeader.ToString();
                                        // The gtrig tag is the low 28 bits. GtrigTrailer1 words
                                        // carry the same field, and processGtrigAndSpillCheck
                                        // compares the two.
                                        maskValue = 0xfffffff;
                                        words[(int)Columns.GtrigTag] = ( value & maskValue ).ToString();
                                        break;

                                    //Hit time
                                    case (int)WordId.HitTime:
                                        words[(int)Columns.WordId] = WordId.HitTime.ToString();
                                        // Hit time layout: channel in bits 21-27, tag in bits
                                        // 18-20, hit id in bits 16-17, edge in bit 15 (0 rising, 1
                                        // falling) and coarse time in bits 0-11. Example: low bits
                                        // 0x698123 decode to channel 3, tag 2, hit id 1, falling
                                        // edge and time 291.
                                        maskValue = 0x7f;
                                        words[(int)Columns.Channel] = (  (value >> 21) & maskValue ).ToString();
                                        maskValue = 1;
                                        if ( (  (value >> 15) & maskValue ) == 0 )
                                            words[(int)Columns.HitEdge] = EdgeType.RisingEdge.ToString();
                                        else
                                            words[(int)Columns.HitEdge] = EdgeType.FallingEdge.ToString();
                                        maskValue = 3;
                                        words[(int)Columns.HitId] = (  (value >> 16) & maskValue ).ToString();
                                        maskValue = 7;
                                        words[(int)Columns.HitTag] = ( (value >> 18) & maskValue).ToString();
                                        maskValue = 0xfff;
                                        words[(int)Columns.HitTime] = ( value & maskValue ).ToString();
                                        break;

                                    // Hit amplitude
                                    case (int)WordId.HitAmplitude:
                                        words[(int)Columns.WordId] = WordId.HitAmplitude.ToString();
                                        // Hit amplitude words share the channel, tag and hit id
                                        // fields of hit time words. Bits 12-15 give the amplitude
                                        // code and bits 0-11 the 12-bit amplitude.
                                        maskValue = 0x7f;
                                        words[(int)Columns.Channel] = (  (value >> 21) & maskValue ).ToString();
                                        maskValue = 3;
                                        words[(int)Columns.HitId] = (  (value >> 16) & maskValue ).ToString();
                                        maskValue = 7;
                                        words[(int)Columns.HitTag] = (  (value >> 18) & maskValue ).ToString();
                                        maskValue = 0xf;
                                        // Codes 0 to 6 are named by their AmplitudeId; codes 7 to
                                        // 15 are printed as "Error".
                                        switch ( (  (value >> 12) & maskValue ) )
                                        {
                                            case 0x4: words[(int)Columns.AmplitudeId] = AmplitudeId.BaselineHG.ToString(); break;
                                            case 0x5: words[(int)Columns.AmplitudeId] = AmplitudeId.BaselineLG.ToString(); break;
                                            case 0x2: words[(int)Columns.AmplitudeId] = AmplitudeId.CompareHG.ToString(); break;
                                            case 0x3: words[(int)Columns.AmplitudeId] = AmplitudeId.CompareLG.ToString(); break;
                                            case 0x0: words[(int)Columns.AmplitudeId] = AmplitudeId.ComputeHG.ToString(); break;
                                            case 0x1: words[(int)Columns.AmplitudeId] = AmplitudeId.ComputeLG.ToString(); break;
                                            case 0x6: words[(int)Columns.AmplitudeId] = AmplitudeId.CompareTempHV.ToString(); break;
                                            default: words[(int)Columns.AmplitudeId] = "Error";break;
                                        }
                                        maskValue = 0xfff;
                                        words[(int)Columns.Amplitude] = ( value & maskValue ).ToString();
                                        break;

                                    // Gtrig trailer 1
                                    case (int)WordId.GtrigTrailer1:
                                        words[(int)Columns.WordId] = WordId.GtrigTrailer1.ToString();
                                        maskValue = 0xfffffff;
                                        words[(int)Columns.GtrigTag] = ( value & maskValue ).ToString();
                                        break;

                                    // Gtrig trailer 2
                                    case (int)WordId.GtrigTrailer2:
                                        words[(int)Columns.WordId] = WordId.GtrigTrailer2.ToString();
                                        // The gtrig time is the low 20 bits of the second trailer.
                                        maskValue = 0xfffff;
                                        words[(int)Columns.GtrigTime] = ( value & maskValue ).ToString();
                                        break;

                                    // Spill trailer
                                    case (int)WordId.SpillTrailer:
                                        // Bit 20 splits the spill trailer into two forms, printed
                                        // as SpillTrailerA and SpillTrailerB. Form A repeats the
                                        // spill tag of the header; form B carries Temp in bits
                                        // 8-17 and HR in bits 0-7 instead.
                                        if ( ( ( value >> 20 ) & 0x1) == 0)
                                        {
                                            words[(int)Columns.WordId] = WordId.SpillTrailer.ToString() + "A";
                                            maskValue = 0x7f;
                                            words[(int)Columns.BoardId] = (  (value >> 21) & maskValue ).ToString();
                                            maskValue = 0x3;
                                            words[(int)Columns.SId] = (  (value >> 18) & maskValue ).ToString();
                                            maskValue = 0xffff;
                                            words[(int)Columns.SpillTag] = ( value & maskValue ).ToString();
                                        }
                                        else
                                        {
                                            words[(int)Columns.WordId] = WordId.SpillTrailer.ToString() + "B";
                                            maskValue = 0x7f;
                                            words[(int)Columns.BoardId] = (  (value >> 21) & maskValue ).ToString();
                                            maskValue = 0x3;
                                            words[(int)Columns.SId] = (  (value >> 18) & maskValue ).ToString();
                                            maskValue = 0x3ff;
                                            words[(int)Columns.Temp] = (  (value >> 8) & maskValue ).ToString();
                                            maskValue = 0xff;
                                            words[(int)Columns.HR] = ( value & maskValue ).ToString();
                                        }
                                        break;

                                    // spill time
                                    case (int)WordId.SpillTime:
                                        words[(int)Columns.WordId] = WordId.SpillTime.ToString();
                                        maskValue = 0xfffffff;
                                        // The spill time is the low 28 bits.
                                        words[(int)Columns.SpillTime] = ( value & maskValue ).ToString();
                                        break;

                                    // TDM Start or End
                                    case (int)WordId.TDM:
                                        words[(int)Columns.WordId] = WordId.TDM.ToString();
                                        maskValue = 0x3;
                                        // Bits 26-27 give the beacon type. Only a Start carries a
                                        // tag, 8 bits wide, which is printed in the SpillTag
                                        // column.
                                        switch ( (  (value >> 26) & maskValue ) )
                                        {
                                            case 0x0:
                                                words[(int)Columns.WordId] += " / Start";
                                                maskValue = 0xff;
                                                words[(int)Columns.SpillTag] = ( value & maskValue ).ToString();
                                                break;
                                            case 0x1:
                                                words[(int)Columns.WordId] += " / End";
                                                break;
                                            default:
                                                words[(int)Columns.WordId] += " / ?";
                                                break;
                                        }
                                        maskValue = 0x1f;
                                        // The 5-bit slot in bits 21-25 is printed in the BoardId
                                        // column for every TDM type.
                                        words[(int)Columns.BoardId] = (  (value >> 21)  & maskValue ).ToString();
                                        break;

                                    // Special word
                                    case (int)WordId.Special:
                                        words[(int)Columns.WordId] = WordId.Special.ToString();
                                        maskValue = 0x7f;
                                        // The board id is printed for every special word. The
                                        // event is named only when bit 20 is clear; with bit 20
                                        // set, the row shows just "Special" and the board.
                                        words[(int)Columns.BoardId] = (  (value >> 21) & maskValue ).ToString();
                                        maskValue = 0x1;
                                        if ( ( (value >> 20) & maskValue ) == 0 )
                                        {
                                            switch ( value & 0xfffff )
                                            {
                                                case 0x10000:
                                                    words[(int)Columns.WordId] += " / DAQ END";
                                                    break;
                                                case 0x00001:
                                                    words[(int)Columns.WordId] += " / GTRIG RESET";
                                                    break;
                                                case 0x00002:
                                                    words[(int)Columns.WordId] += " / SPILL RESET";
                                                    break;
                                                case 0x00003:
                                                    words[(int)Columns.WordId] += " / GTRIG+SPILL RESET";
                                                    break;
                                                case 0xf00ff:
                                                    words[(int)Columns.WordId] += " / Lost of GTX word integrity";
                                                    break;
                                                default:
                                                    words[(int)Columns.WordId] += " / Unknown";
                                                    break;
                                            }
                                        }
                                        break;
                                      default:
                                        // A word id without a WordId member is printed as its
                                        // number.
                                        words[(int)Columns.WordId] = UFE_Protocol.Mask.getWordId(value).ToString();
                                        break;
                                }

                                // complete words
                                words[(int)Columns.HexWord] = string.Format("0x{0:X}",value);
                                // By default 17 data columns are written, which is every name
                                // except WordIndex and NbColumns. A non-zero start word adds
                                // WordIndex, holding the 1-based nbWord.
                                int nbCols = Enum.GetNames(typeof(Columns)).Length - 2;
                                if ( m_startingWordToRead != 0 )
                                {
                                    words[(int)Columns.WordIndex] = nbWord.ToString();
                                    nbCols++;
                                }

                                line = "";
                                // Every field is followed by the separator, so each row, like the
                                // header, ends with one.
                                for ( int j = 0; j < nbCols; j++ )
                                {
                                    line += words[j] + m_csvSeparator;
                                }
                                m_write(line);
                            }
                        }
                        catch (Exception e) // read exception is end of stream and write should not raise exception
                        {
                            // Any exception ends the loop. End of stream is the normal exit and
                            // leaves err empty; any other exception, including one thrown by
                            // m_write, is reported as an IO error.
                            read = false;
                        
                            if ( e is EndOfStreamException )
                            {
                                // end of file reached
                            }
                            else
                            {
                                err = "IO access during read or write file" + e.Message;
                            }
                        }
                    }
                }
                catch
                {
                    // The outer catch is reached when building or writing the header throws, since
                    // the per-word catch handles everything inside the loop.
                    reader.Close();
                    err = "IO access during write file";
                }
                reader.Close();
            }
            else if ( err == "" )
            {
                err = "Input file doesn't exist anymore, impossible to convert";
            }

            // m_close runs whether or not the input could be read, so the internal CSV file is
            // closed and m_write reset on every outcome.
            m_close?.Invoke();

            // Severity follows err alone: Error when err holds text, Info otherwise. The third
            // argument names the kind of conversion.
            m_end( err, err != "" ? Severity.Error : Severity.Info ,"DAQ to CSV");
            // Clearing m_tProcess last lets the next start method proceed. On the synchronous path
            // it was already null.
            m_tProcess = null;
        }

        /// <summary>
        /// Decode word if it is a required amplitude.
        /// </summary>
        /// <param name="x_word">Word</param>
        /// <param name="x_amplitudeId">AmplitudeId</param>
        /// <param name="x_histo">Histograme to update.</param>
        /// <returns>True if the word channel is out of range.</returns>
        static public bool decodeAmplitudeHisto(UInt32 x_word, AmplitudeId x_amplitudeId, HistogramData x_histo)
        {
            UInt32 maskValue;
            bool readError = false;
 
            // Words of any other type return false and leave the histogram unchanged.
            if ( UFE_Protocol.Mask.getWordId(x_word) == (int)WordId.HitAmplitude )
            {
                maskValue = 0xf;
                // Example with x_amplitudeId = Amplitude: wordCode gives CompareHG (2). A
                // HitAmplitude word with code 2, channel 3 and amplitude 0x123 then adds one to
                // Data[3][291] and one to NbBinEvents[3].
                if ( (AmplitudeId)( (x_word >> 12) & maskValue ) == wordCode(x_amplitudeId) )
                {
                    maskValue = 0x7F;
                    // The channel field is 7 bits (0 to 127) and the amplitude field 12 bits (0 to
                    // 4095), which matches BIN_NB bins.
                    byte channel = (byte)( (x_word >> 21) & maskValue );
                    maskValue = 0xfff;
                    ushort amplitude = (ushort)( x_word & maskValue );
                    if ( channel < x_histo.NbChannels )
                    {
                        // Both counters stop at UInt64.MaxValue instead of wrapping.
                        if ( x_histo.Data[channel][amplitude] < UInt64.MaxValue ) x_histo.Data[channel][amplitude]++;
                        if ( x_histo.NbBinEvents[channel] < UInt64.MaxValue )x_histo.NbBinEvents[channel]++;
                    }
                    else
                    {
                        // A channel past the histogram's rows leaves the histogram untouched and
                        // returns true, so the caller can count and log the word.
                        readError = true;
                    }
                }
            }
            return readError;
        }

        /// <summary>
        /// Build individual daq from TDM.
        /// </summary>
        /// <param name="x_keepTDMbeacons">If true daq file slot are written with the TDM beacons (default), else TDM beacons are discarded.</param>
        private void processTDMtoIndividualDaq(object x_keepTDMbeacons)
        {
            // Thread.Start passes the flag boxed, and the synchronous call passes the bool
            // directly; both unbox here.
            bool keepBeacons = (bool)x_keepTDMbeacons;
            string err = "";
            ProgressValue = 0.0;

            ulong nbErrors = 0;
            ulong nbInfos = 0;
            // One output stream per slot, 0 to 5. Slot numbers above 5 are reported and their
            // words are dropped.
            FileStream[] fileOut = new FileStream[6];
            StreamWriter writerErr;
            string errorPathFileName = "";
            m_abort = false;

            BinaryReader reader = null;
            if ( File.Exists(FilenameIn) && ( reader = openReader(ref err) ) != null )
            {

                long fileSize = new FileInfo(FilenameIn).Length;
                if ( m_nbWordToRead > 0 && m_nbWordToRead < (ulong)fileSize / 4.0 ) fileSize = (long)m_nbWordToRead * 4;

                // Anomalies found in the first 99 words, or after this word number, are logged as
                // Info instead of Error. Example: a 10000-word file gives 9950, so anomalies at
                // words 1-99 and 9951-10000 count as infos. A file of 50 words or fewer gets its
                // own length.
                ulong abnormalLastWordNb = (double)fileSize / 4.0 > 50.0 ? (ulong)( (double)fileSize / 4.0 - 50.0 ) : (ulong)( (double)fileSize / 4.0 );

                try
                {
                    // With an empty output name, no file is created and the loop never runs. The
                    // input is only opened and closed, and the per-slot streams stay null.
                    if ( !string.IsNullOrEmpty(FilenameOut) )
                    {
                        // saveTag holds the last Start tag of each slot. start marks slots that
                        // have already seen a Start, so the first tag of a slot is never compared.
                        UInt32[] saveTag = new UInt32[6];
                        bool[] start = new bool[6];
                        // ChangeExtension with null strips the extension. Example: "out/run.csv"
                        // gives "out/run--Slot0.daq" up to "out/run--Slot5.daq" and
                        // "out/run-TDMerr.txt". FileMode.Create overwrites earlier files of the
                        // same name.
                        errorPathFileName = Path.ChangeExtension(FilenameOut, null);
                        for ( int slot = 0; slot < 6; slot++ )
                        {
                            fileOut[slot] = File.Open(errorPathFileName+"--Slot"+slot+".daq", FileMode.Create);
                            saveTag[slot] = 0;
                            start[slot] = false;
                        }

                        string errorFile = errorPathFileName + "-TDMerr.txt";
                        writerErr = File.CreateText(errorFile);

                        // The data words of the open frame are held here until its End beacon
                        // confirms the checksum. Only then are they copied to the slot file.
                        List<UInt32> words = new List<UInt32>();
                        UInt32 checksumL = 0;
                        UInt32 checksumH = 0;
                        ulong nbWord = 0;
                        bool read = true;
                        // saveWordsWhenValid is true between a Start beacon for a slot from 0 to 5
                        // and the next End or Start. Only then are data words buffered and summed.
                        bool saveWordsWhenValid = false;
                        // The slot and tag of the last Start are kept to validate the End beacon
                        // and to fill the messages.
                        UInt32 previousStartTag = 0;
                        UInt32 previousStartSlot = 0;
                        byte[] buf = new byte[4];
                        while ( read && ( nbWord < m_nbWordToRead || m_nbWordToRead == 0 ) && !m_abort )
                        {
                            ProgressValue = (double)nbWord / ( (double)fileSize / 4.0);

                            try
                            {
                                // nbWord counts from 1, so the word numbers in the messages are
                                // 1-based.
                                UInt32 value = reader.ReadUInt32();
                                nbWord++;
                                
                                int wordId = UFE_Protocol.Mask.getWordId(value);
                                switch ( wordId )
                                {
                                    case (int)WordId.TDM:
                                        UInt32 maskValue = 0x3;
                                        // Beacon fields: type in bits 26-27, slot in bits 21-25,
                                        // tag in bits 0-7.
                                        UInt32 type = (value >> 26) & maskValue;
                                        maskValue = 0x1f;
                                        UInt32 slot = (value >> 21) & maskValue;
                                        maskValue = 0xff;
                                        UInt32 tag = value & maskValue;
                                        switch ( type )
                                        {
                                            case 0: // Start
                                                // A Start while a frame is still open means its End
                                                // was never seen. The anomaly is logged and the
                                                // buffered words of that frame are dropped.
                                                if ( saveWordsWhenValid )
                                                {
                                                    if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                    {
                                                        writerErr.WriteLine(string.Format( "Info {0}:TDM End Slot not found for TDM Start Slot[{1}]/Tag[{2}], read TDM Start Slot[{3}]/Tag[{4}] at word {5}", nbInfos, previousStartSlot, previousStartTag, slot, tag, nbWord));
                                                        nbInfos++;
                                                    }
                                                    else
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine(string.Format( "Error {0}:TDM End Slot not found for TDM Start Slot[{1}]/Tag[{2}], read TDM Start Slot[{3}]/Tag[{4}] at word {5}", nbErrors, previousStartSlot, previousStartTag, slot, tag, nbWord));
                                                        nbErrors++;
                                                    }
                                                    words.Clear();
                                                }
                                                // The slot and tag are remembered even for slots
                                                // above 5, so an End for that slot still passes the
                                                // slot comparison below.
                                                previousStartTag = tag;
                                                previousStartSlot = slot;
                                                if ( slot <= 5 )
                                                {
                                                    saveWordsWhenValid = true;
                                                    // Tags count modulo 256: after tag 255, the next
                                                    // Start on the same slot must carry 0. On the first
                                                    // Start of a slot, this branch only sets start[slot]
                                                    // and empties the buffer.
                                                    if ( tag != ( ( saveTag[slot] + 1 ) & 0xff ) )
                                                    {
                                                        if ( start[slot] )
                                                        {
                                                            if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                            {
                                                                writerErr.WriteLine( string.Format( "Info {0}:TDM Start Slot Tag is not equal to previous Tag + 1, read TDM Start Slot[{1}]/Tag[{2}] for previous Tag[{3}] at word {4}", nbInfos, slot, tag, saveTag[slot], nbWord ) );
                                                                nbInfos++;
                                                            }
                                                            else
                                                            {
                                                                if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:TDM Start Slot Tag is not equal to previous Tag + 1, read TDM Start Slot[{1}]/Tag[{2}] for previous Tag[{3}] at word {4}", nbErrors, slot, tag, saveTag[slot], nbWord ) );
                                                                nbErrors++;
                                                            }
                                                        }
                                                        else start[slot] = true;

                                                        words.Clear();
                                                    }
                                                    // Both checksums are seeded with the Start word
                                                    // itself. Each buffered data word is then added to
                                                    // the low sum, and the new low sum to the high sum.
                                                    // Both wrap at 32 bits.
                                                    checksumL = value;
                                                    checksumH = value;
                                                    saveTag[slot] = tag;
                                                    // When beacons are kept, the Start beacon goes to
                                                    // the slot file at once, before the frame is
                                                    // validated. BitConverter.GetBytes uses the machine
                                                    // byte order.
                                                    if ( keepBeacons )
                                                    {
                                                        buf = BitConverter.GetBytes(value);
                                                        fileOut[slot].Write(buf, 0, 4);
                                                    }
                                                }
                                                else
                                                {
                                                    // A Start for a slot above 5 stops buffering, so the
                                                    // data words that follow are dropped until the next
                                                    // valid Start.
                                                    saveWordsWhenValid = false;
                                                    if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                    {
                                                        writerErr.WriteLine(string.Format( "Info {0}:TDM Start Slot is > 5, read TDM Start Slot[{1}]/Tag[{2}] at word {3}, {4} words binned", nbInfos, slot, tag, nbWord, words.Count));
                                                        nbInfos++;
                                                    }
                                                    else
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine(string.Format( "Error {0}:TDM Start Slot is > 5, read TDM Start Slot[{1}]/Tag[{2}] at word {3}, {4} words binned", nbErrors, slot, tag, nbWord, words.Count));
                                                        nbErrors++;
                                                    }
                                                    words.Clear();
                                                }
                                                break;
                                            case 1: // End
                                                // An End is checked only against the slot of the
                                                // last Start; a mismatch is logged as a slot
                                                // difference.
                                                if ( previousStartSlot == slot )
                                                {
                                                    maskValue = 0x7ff;
                                                    // The End word holds bits 0-10 of the low sum in its
                                                    // bits 0-10, and a 10-bit digest of the high sum in
                                                    // its bits 11-20.
                                                    UInt32 checksumLset = value & maskValue;
                                                    checksumL = checksumL & maskValue;
                                                    maskValue = 0x3ff;
                                                    UInt32 checksumHset = ( value >> 11 ) & maskValue;
                                                    // The digest takes bits 27-31 of the high sum as
                                                    // digest bits 5-9 and bits 11-15 as digest bits 0-4.
                                                    // Example: a high sum of 0xF800F800 gives 0x3E0 |
                                                    // 0x1F = 0x3FF.
                                                    UInt32 computedH = ( ( checksumH >> 22 ) & 0x3e0 ) | ( ( checksumH >> 11 ) & 0x1f );
                                                    if ( checksumL == checksumLset && computedH == checksumHset )
                                                    {
                                                        // Buffered words reach the slot file only after both
                                                        // checksum parts match. On a mismatch they are
                                                        // logged by count and cleared at the end of this
                                                        // case.
                                                        if ( slot < 6 )
                                                        {
                                                            for ( int i = 0; i < words.Count; i++ )
                                                            {
                                                                buf = BitConverter.GetBytes(words[i]);
                                                                fileOut[slot].Write(buf, 0, 4);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                        {
                                                            writerErr.WriteLine( string.Format( "Info {0}:TDM Checksum received differs from computed on Slot[{1}]/Tag[{2}], read checksumH/L[0x{3:X}/0x{4:X}] for computed[0x{5:X}/0x{6:X}] at word read {7}, {8} words binned", nbInfos, previousStartSlot, previousStartTag, checksumHset, checksumLset, checksumH, checksumL, nbWord, words.Count ) );
                                                            nbInfos++;
                                                        }
                                                        else
                                                        {
                                                            if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:TDM Checksum received differs from computed on Slot[{1}]/Tag[{2}], read checksumH/L[0x{3:X}/0x{4:X}] for computed[0x{5:X}/0x{6:X}] at word read {7}, {8} words binned", nbErrors, previousStartSlot, previousStartTag, checksumHset, checksumLset, checksumH, checksumL, nbWord, words.Count ) );
                                                            nbErrors++;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                    {
                                                        writerErr.WriteLine( string.Format( "Info {0}:TDM End Slot differs from started Slot[{1}]/Tag[{2}], read TDM End Slot[{3}] at word read {4}, {5} words binned", nbInfos, previousStartSlot, previousStartTag, slot, nbWord, words.Count ) );
                                                        nbInfos++;
                                                    }
                                                    else
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:TDM End Slot differs from started Slot[{1}]/Tag[{2}], read TDM End Slot[{3}] at word read {4}, {5} words binned", nbErrors, previousStartSlot, previousStartTag, slot, nbWord, words.Count ) );
                                                        nbErrors++;
                                                    }
                                                }
                                                // For slots 0 to 5, the End beacon is written when
                                                // beacons are kept, whether or not the checksum
                                                // matched.
                                                if ( slot < 6 )
                                                {
                                                    if ( keepBeacons )
                                                    {
                                                        buf = BitConverter.GetBytes(value);
                                                        fileOut[slot].Write(buf, 0, 4);
                                                    }
                                                }
                                                else
                                                {
                                                    if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                    {
                                                        writerErr.WriteLine( string.Format( "Info {0}:TDM Start Slot is > 5, read TDM Start Slot[{1}]/Tag[{2}] at word {3}, {4} words binned", nbInfos, slot, tag, nbWord, words.Count ) );
                                                        nbInfos++;
                                                    }
                                                    else
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:TDM Start Slot is > 5, read TDM Start Slot[{1}]/Tag[{2}] at word {3}, {4} words binned", nbErrors, slot, tag, nbWord, words.Count ) );
                                                        nbErrors++;
                                                    }
                                                }

                                                // Every End closes the frame: buffering stops and
                                                // the buffer is emptied, so non-TDM words before the
                                                // next Start are ignored.
                                                saveWordsWhenValid = false;
                                                words.Clear();
                                                break;
                                            // TDM beacons of types 2 and 3 are neither buffered
                                            // nor reported.
                                            default:
                                                break;
                                        }
                                        break;
                                    default:
                                        // Non-TDM words are buffered and summed only inside an
                                        // open frame. Words outside any frame are dropped without
                                        // a report.
                                        if ( saveWordsWhenValid )
                                        {
                                            words.Add(value);
                                            checksumL += value;
                                            // Example: a Start word S followed by data words a and
                                            // b gives L = S + a + b and H = S + (S + a) + (S + a +
                                            // b).
                                            checksumH += checksumL;
                                            // A FIFO FULL special word inside a frame is counted
                                            // as an Error wherever it appears. It never falls into
                                            // the Info band near the start or end of the file.
                                            if ( ( wordId == (int)WordId.Special ) )
                                            {
                                                maskValue = 0x1;
                                                UInt32 id = ( value >> 20 ) & maskValue;
                                                if ( id == 0 )
                                                {
                                                    if ( ( value & 0xfffff ) == 0x0010 )
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:FIFO FULL detected at word read {1}", nbErrors, nbWord ) );
                                                        nbErrors++;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                            catch ( Exception e ) // read exception is end of stream and write should not raise exception
                            {
                                read = false;

                                if ( e is EndOfStreamException )
                                {
                                    // end of file reached
                                }
                                else
                                {
                                    err = "IO access during read or write file: " + e.Message + ".";
                                }
                            }
                        }
                        words = null;

                        // Summary lines are added only when something was logged. The word total
                        // read is printed against the expected count, computed as a double.
                        if ( nbErrors > 0 || nbInfos > 0 )
                        {
                            if ( nbErrors >= NB_ERRORS_MAX_IN_FILE )
                                writerErr.WriteLine( string.Format( "{0} errors detected, stopped writing details at {1} errors", nbErrors, NB_ERRORS_MAX_IN_FILE ) );
                            writerErr.WriteLine( string.Format( "{0}/{1} words read", nbWord, (double)fileSize / 4.0 ) );
                        }
                        writerErr.Close();
                        // An error file with no entry is deleted, so its presence alone shows that
                        // anomalies were found.
                        if ( nbErrors == 0 && nbInfos == 0 ) File.Delete(errorFile);
                    }
                }
                catch
                {
                    // This catch also covers failures to create the slot files or the error file.
                    err = "IO access during write file.";
                }

                reader.Close();
                // Slot files that received no bytes are deleted, so only slots present in the
                // stream leave a file. The name is taken before Close because a closed FileStream
                // no longer reports its Length.
                for ( int slot = 0; slot < 6; slot++ )
                {
                    string name = ( fileOut[slot] != null && fileOut[slot].Length == 0 ? fileOut[slot].Name : "" );
                    fileOut[slot]?.Close();
                    if ( name != "" ) File.Delete(name);
                }
                // The summary is appended to err, so err can hold both an IO message and the
                // count. Counted errors take precedence over infos in the message.
                if ( nbErrors != 0 )
                {
                    err += string.Format("{0} error(s) found when checking TDM coherency, reported in '{1}-TDMerr.txt' file.", nbErrors, Path.GetFileName( errorPathFileName ) );
                }
                else if ( nbInfos != 0 )
                {
                    err += string.Format("{0} start/end warning(s) found when checking TDM coherency, reported in '{1}-TDMerr.txt' file.", nbInfos, Path.GetFileName( errorPathFileName ) );
                }
            }
            else if ( err == "" )
            {
                err = "Input file doesn't exist anymore, impossible to convert.";
            }

            m_close?.Invoke();            

            // Severity here follows nbErrors alone. Any counted error gives Error; every other
            // outcome, including a missing input or no anomaly at all, gives Warning.
            m_end(err, nbErrors > 0 ? Severity.Error : Severity.Warning, "TDM to Individual DAQ");
            m_tProcess = null;
        }

        /// <summary>
        /// Check if Gtrig and Spill coherency.
        /// </summary>
        /// <param name="x_check">GtrigAndSpillCheck type.</param>
        private void processGtrigAndSpillCheck( object x_check )
        {
            // The flags arrive boxed from Thread.Start, or directly from the synchronous call.
            GtrigAndSpillCheck check = (GtrigAndSpillCheck)x_check;
            string err = "";
            ProgressValue = 0.0;

            ulong nbErrors = 0;
            ulong nbInfos = 0;
            StreamWriter writerErr;
            string errorPathFileName = "";
            m_abort = false;

            BinaryReader reader = null;
            if ( File.Exists(FilenameIn) && ( reader = openReader(ref err) ) != null )
            {

                long fileSize = new FileInfo(FilenameIn).Length;
                if ( m_nbWordToRead > 0 && m_nbWordToRead < (ulong)fileSize / 4.0 ) fileSize = (long)m_nbWordToRead * 4;

                ulong abnormalLastWordNb = (double)fileSize / 4.0 > 50.0 ? (ulong)( (double)fileSize / 4.0 - 50.0 ) : (ulong)( (double)fileSize / 4.0 );

                try
                {
                    if ( !string.IsNullOrEmpty(FilenameOut) )
                    {
                        // Example: "out/run.csv" gives "out/run-GtrigSpillErr.txt".
                        // File.CreateText overwrites an earlier report of that name.
                        errorPathFileName = Path.ChangeExtension(FilenameOut, null);
                        string errorFile = errorPathFileName + "-GtrigSpillErr.txt";
                        writerErr = File.CreateText(errorFile);

                        ulong nbWord = 0;
                        bool read = true;
                        UInt32 spillTagPrevious = 0;
                        UInt32 gtrigTagPrevious = 0;
                        // spillStart is true between a spill header and its A-form trailer.
                        // gtrigStart is true between a gtrig header and its first trailer. A new
                        // header while either is set reports a missing trailer.
                        bool spillStart = false;
                        // The ...PreviousSet flags stay false until the first header of their
                        // kind, so the first tag in the file is never compared.
                        bool spillTagPreviousSet = false;
                        bool gtrigStart = false;
                        bool gtrigTagPreviousSet = false;
                        // checkWord and wordCheck require a given word type next. The initial
                        // Special value is never checked, because checkWord starts false.
                        bool checkWord = false;
                        WordId wordCheck = WordId.Special;

                        while ( read && ( nbWord < m_nbWordToRead || m_nbWordToRead == 0 ) && !m_abort )
                        {
                            ProgressValue = (double)nbWord / ( (double)fileSize / 4.0);

                            try
                            {
                                UInt32 value = reader.ReadUInt32();
                                nbWord++;
                                
                                int wordId = UFE_Protocol.Mask.getWordId(value);
		                        
                                // TDM beacons between the two words are skipped and keep the
                                // pending check. Any other word consumes the check, whether it
                                // matches or not.
                                if ( checkWord && wordId != (int)WordId.TDM )
                                {
                                    if ( wordCheck != (WordId)wordId )
                                    {
                                        WordId readW = (WordId)wordId;
                                        if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                        {
                                            writerErr.WriteLine( string.Format( "Info {0}:Expected WordId [{1}], read WordId [{2}] at word {3}", nbInfos, wordCheck.ToString(), readW.ToString(), nbWord ) );
                                            nbInfos++;
                                        }
                                        else
                                        {
                                            if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:Expected WordId [{1}], read WordId [{2}] at word {3}", nbErrors, wordCheck.ToString(), readW.ToString(), nbWord ) );
                                            nbErrors++;
                                        }
                                    }
                                    checkWord = false;
                                }
		                        switch ( wordId )
                                {
                                    case (int)WordId.SpillHeader:
                                        if ( ( check & GtrigAndSpillCheck.Spill ) == GtrigAndSpillCheck.Spill )
                                        {
                                            UInt32 maskValue = 0xffff;
                                            UInt32 spillTag = value & maskValue;
                                            // A header while a spill is still open means its
                                            // trailer was missing; the missing trailer is logged,
                                            // then the new header is processed normally.
                                            if ( spillStart )
                                            {
                                                if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                {
                                                    writerErr.WriteLine( string.Format( "Info {0}:Spill Trailer not found for Spill Header Tag[{1}], read Spill Header Tag[{2}] at word {3}", nbInfos, spillTagPrevious, spillTag, nbWord ) );
                                                    nbInfos++;
                                                }
                                                else
                                                {
                                                    if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:Spill Trailer not found for Spill Header Tag[{1}], read Spill Header Tag[{2}] at word {3}", nbErrors, spillTagPrevious, spillTag, nbWord ) );
                                                    nbErrors++;
                                                }
                                            }
                                            // Spill tags count modulo 65536, so after 65535 a tag
                                            // of 0 is expected. After a SPILL RESET special word,
                                            // the previous tag is 0, so the next header should
                                            // carry 1.
                                            if ( spillTag != ( ( spillTagPrevious + 1 ) & 0xffff ) )
                                            {
                                                if ( spillTagPreviousSet )
                                                {
                                                    if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                    {
                                                        writerErr.WriteLine( string.Format( "Info {0}:Spill Header Tag is not equal to previous Header Tag + 1, read Tag[{1}] for previous Tag[{2}] at word {3}", nbInfos, spillTag, spillTagPrevious, nbWord ) );
                                                        nbInfos++;
                                                    }
                                                    else
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:Spill Header Tag is not equal to previous Header Tag + 1, read Tag[{1}] for previous Tag[{2}] at word {3}", nbErrors, spillTag, spillTagPrevious, nbWord ) );
                                                        nbErrors++;
                                                    }
                                                }
                                                else spillTagPreviousSet = true;
                                            }
                                            spillStart = spillTagPreviousSet = true;
                                            spillTagPrevious = spillTag;

                                            checkWord = true;
                                            // A spill header must be followed by a SpillTime word.
                                            wordCheck = WordId.SpillTime;
                                        }
                                        break;

                                    // Gtrig header
                                    case (int)WordId.GtrigHeader:
                                        if ( ( check & GtrigAndSpillCheck.Gtrig ) == GtrigAndSpillCheck.Gtrig )
                                        {
                                            UInt32 maskValue = 0xfffffff;
                                            UInt32 gtrigTag = value & maskValue;
                                            if ( gtrigStart )
                                            {
                                                if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                {
                                                    writerErr.WriteLine( string.Format( "Info {0}:Gtrig Trailer not found for Gtrig Header Tag[{1}], read Gtrig Header Tag[{2}] at word {3}", nbInfos, gtrigTagPrevious, gtrigTag, nbWord ) );
                                                    nbInfos++;
                                                }
                                                else
                                                {
                                                    if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:Gtrig Trailer not found for Gtrig Header Tag[{1}], read Gtrig Header Tag[{2}] at word {3}", nbErrors, gtrigTagPrevious, gtrigTag, nbWord ) );
                                                    nbErrors++;
                                                }
                                            }
                                            // Continuity is checked only with ContinuousGtrig.
                                            // Tags count modulo 2^28, so after 0xFFFFFFF the next
                                            // header must carry 0.
                                            if ( ( check & GtrigAndSpillCheck.ContinuousGtrig ) == GtrigAndSpillCheck.ContinuousGtrig && gtrigTag != ( ( gtrigTagPrevious + 1 ) & 0xfffffff ) )
                                            {
                                                if ( gtrigTagPreviousSet )
                                                {
                                                    if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                    {
                                                        writerErr.WriteLine( string.Format( "Info {0}:Gtrig Header Tag is not equal to previous Header Tag + 1, read Tag[{1}] for previous Tag[{2}] at word {3}", nbInfos, gtrigTag, gtrigTagPrevious, nbWord ) );
                                                        nbInfos++;
                                                    }
                                                    else
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:Gtrig Header Tag is not equal to previous Header Tag + 1, read Tag[{1}] for previous Tag[{2}] at word {3}", nbErrors, gtrigTag, gtrigTagPrevious, nbWord ) );
                                                        nbErrors++;
                                                    }
                                                }
                                                else gtrigTagPreviousSet = true;
                                            }
                                            gtrigStart = gtrigTagPreviousSet = true;
                                            gtrigTagPrevious = gtrigTag;
                                        }
                                        break;

                                    // Gtrig trailer 1
                                    case (int)WordId.GtrigTrailer1:
                                        if ( ( check & GtrigAndSpillCheck.Gtrig ) == GtrigAndSpillCheck.Gtrig )
                                        {
                                            UInt32 maskValue = 0xfffffff;
                                            UInt32 gtrigTag = value & maskValue;
                                            // The first trailer must repeat the tag of the last
                                            // gtrig header.
                                            if ( gtrigTag != gtrigTagPrevious )
                                            {
                                                if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                {
                                                    writerErr.WriteLine( string.Format( "Info {0}:Gtrig Trailer Tag differs from Header Tag[{1}], read Tag[{2}] at word read {3}", nbInfos, gtrigTagPrevious, gtrigTag, nbWord ) );
                                                    nbInfos++;
                                                }
                                                else
                                                {
                                                    if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:Gtrig Trailer Tag differs from Header Tag[{1}], read Tag[{2}] at word read {3}", nbErrors, gtrigTagPrevious, gtrigTag, nbWord ) );
                                                    nbErrors++;
                                                }
                                            }
                                            gtrigStart = false;

                                            checkWord = true;
                                            // GtrigTrailer1 must be followed by GtrigTrailer2.
                                            wordCheck = WordId.GtrigTrailer2;
                                        }
                                        break;

                                    // Spill trailer
                                    case (int)WordId.SpillTrailer:
                                        // Spill trailers are checked only while a spill is open;
                                        // any other spill trailer is skipped along with its
                                        // follow-up check.
                                        if ( ( check & GtrigAndSpillCheck.Spill ) == GtrigAndSpillCheck.Spill && spillStart )
                                        {
                                            // The A form (bit 20 clear) must repeat the header
                                            // tag. It closes the spill and requires another
                                            // SpillTrailer word next.
                                            if ( ( value >> 20 & 0x1 ) == 0 )
                                            {
                                                UInt32 maskValue = 0xffff;
                                                UInt32 spillTag = value & maskValue;
                                                if ( spillTag != spillTagPrevious )
                                                {
                                                    if ( nbWord < 100 || nbWord > abnormalLastWordNb )
                                                    {
                                                        writerErr.WriteLine( string.Format( "Info {0}:Spill Trailer Tag differs from Header Tag[{1}], read Tag[{2}] at word read {3}", nbInfos, spillTagPrevious, spillTag, nbWord ) );
                                                        nbInfos++;
                                                    }
                                                    else
                                                    {
                                                        if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:Spill Trailer Tag differs from Header Tag[{1}], read Tag[{2}] at word read {3}", nbErrors, spillTagPrevious, spillTag, nbWord ) );
                                                        nbErrors++;
                                                    }
                                                }
                                                spillStart = false;

                                                checkWord = true;
                                                wordCheck = WordId.SpillTrailer;
                                            }
                                            else
                                            {
                                                // The B form is reached only while the spill is
                                                // still open, before its A form. It then requires a
                                                // SpillTime word next.
                                                checkWord = true;
                                                wordCheck = WordId.SpillTime;
                                            }
                                        }
                                        break;

                                    // Special word
                                    case (int)WordId.Special:
                                        // Reset and FIFO FULL words are handled whatever check
                                        // flags were chosen.
                                        UInt32 specialMask = 0x1;
                                        UInt32 specialFlag = ( value >> 20 ) & specialMask;
                                        if ( specialFlag == 0 )
                                        {
                                            switch ( value & 0xfffff )
                                            {
                                                // A reset sets the previous tag to 0, so the next
                                                // header is expected to carry tag 1.
                                                case 0x00001:
                                                    gtrigTagPrevious = 0;
                                                    break;
                                                case 0x00002:
                                                    spillTagPrevious = 0;
                                                    break;
                                                case 0x00003:
                                                    gtrigTagPrevious = 0;
                                                    spillTagPrevious = 0;
                                                    break;
                                                // FIFO FULL counts as an Error wherever it appears,
                                                // without the Info band near the file edges.
                                                case 0x0010:
                                                    if ( nbErrors < NB_ERRORS_MAX_IN_FILE ) writerErr.WriteLine( string.Format( "Error {0}:FIFO FULL detected at word read {1}", nbErrors, nbWord ) );
                                                    nbErrors++;
                                                    break;
                                            }
                                        }
                                        break;
                                  default:
                                        break;
                                }
                            }
                            catch ( Exception e ) // read exception is end of stream and write should not raise exception
                            {
                                read = false;

                                if ( e is EndOfStreamException )
                                {
                                    // end of file reached
                                }
                                else
                                {
                                    err = "IO access during read or write file: " + e.Message + ".";
                                }
                            }
                        }
                        if ( nbErrors > 0 || nbInfos > 0 )
                        {
                            if ( nbErrors >= NB_ERRORS_MAX_IN_FILE )
                                writerErr.WriteLine( string.Format( "{0} errors detected, stopped writing details at {1} errors", nbErrors, NB_ERRORS_MAX_IN_FILE ) );
                            writerErr.WriteLine( string.Format( "{0}/{1} words read", nbWord, (double)fileSize / 4.0 ) );
                        }
                        writerErr.Close();
                        if ( nbErrors == 0 && nbInfos == 0 ) File.Delete(errorFile);
                    }
                }
                catch
                {
                    err = "IO access during write file.";
                }

                reader.Close();
                if ( nbErrors != 0 )
                {
                    // Above 100 errors, the message suggests that the file may still hold several
                    // TDM slots, since mixed slots break the tag sequences.
                    if ( nbErrors > 100 )
                        err += string.Format( "{0} error(s) found when checking GTRIG/SPILL coherency (check that this daq file is not containing multiple TDM slots), reported in '{1}-GtrigSpillErr.txt' file.",
                            nbErrors, Path.GetFileName(errorPathFileName) );
                    else
                        err += string.Format( "{0} error(s) found when checking GTRIG/SPILL coherency, reported in '{1}-GtrigSpillErr.txt' file.",
                            nbErrors, Path.GetFileName(errorPathFileName) );
                }
                else if ( nbInfos != 0 )
                {
                    err += string.Format( "{0} start/end warning(s) found when checking GTRIG/SPILL coherency, reported in '{1}-GtrigSpillErr.txt' file.",
                        nbInfos, Path.GetFileName(errorPathFileName) );
                }
            }
            else if ( err == "" )
            {
                err = "Input file doesn't exist anymore, impossible to convert.";
            }

            m_close?.Invoke();

            // As in the TDM mode, Severity follows nbErrors only, so all other outcomes report
            // Warning.
            m_end(err, nbErrors > 0 ? Severity.Error : Severity.Warning, "Gtrig and Spill Check");
            m_tProcess = null;
        }

        /// <summary>
        /// Conversion process between .daq and histogram .csv with amplitude.
        /// </summary>
        private void processAmplitudeHisto()
        {
            string err = "";
            ProgressValue = 0.0;
            m_abort = false;

            BinaryReader reader = null;
            if ( File.Exists(FilenameIn) && ( reader = openReader(ref err) ) != null )
            {

                long fileSize = new FileInfo(FilenameIn).Length;
                if ( m_nbWordToRead > 0 && m_nbWordToRead < (ulong)fileSize / 4.0 ) fileSize = (long)m_nbWordToRead * 4;

                // Index 0 of BinErrorDesc is a header line. writeErrors writes files only when
                // more lines follow it.
                BinErrorDesc.Clear();
                BinErrorDesc.Add("Word Index;Word Read");

                try
                {
                    ulong         nbWord = 0;
                    bool          read = true;
                    UInt32        value;

                    //Clear
                    Array.Clear(Histogram.NbBinEvents, 0, Histogram.NbBinEvents.Length);
                    // Counts and per-channel error rows are reset for every channel. The extra row
                    // at index NbChannels, which holds out-of-range-channel counts, is reset on
                    // its own below.
                    for ( int channel = 0; channel < NbChannels; channel++)
                    {
                        Array.Clear(Histogram.Data[channel], 0, Histogram.Data[channel].Length);
                        Array.Clear(Histogram.BinErrors[channel], 0, Histogram.BinErrors[channel].Length);
                    }
                    Array.Clear(Histogram.BinErrors[Histogram.NbChannels], 0, Histogram.BinErrors[Histogram.NbChannels].Length);

                    // Unlike processCsv, this loop has no start word: it reads from the first word
                    // up to m_nbWordToRead words.
                    while ( read && ( nbWord < m_nbWordToRead || m_nbWordToRead == 0 ) && !m_abort )
                    {
                        ProgressValue = (double)nbWord / ( (double)fileSize / 4.0);

                        try
                        {
                            value = (uint)reader.ReadInt32();
                            // nbWord is incremented after decoding, so the word index logged here
                            // starts at 0, unlike processCsv and processTimeHisto.
                            if ( decodeAmplitudeHisto(value, AmplitudeIdSelected, Histogram) )
                            {
                                // Out-of-range channels are counted in the extra row. Since Count
                                // is checked against 600 before each Add, at most 599 word lines
                                // follow the header.
                                Histogram.BinErrors[Histogram.NbChannels][(byte)BinErrorType.OUT_OF_RANGE_CHANNEL]++;
                                if ( BinErrorDesc.Count < NB_BIN_ERRORS_MAX ) BinErrorDesc.Add( $"{nbWord};0x{value:X}" );
                            }
                            nbWord++;
                        }
                        catch (Exception e) // read exception is end of stream and write should not raise exception
                        {
                            read = false;
                        
                            if ( e is EndOfStreamException )
                            {
                                // end of file reached
                            }
                            else
                            {
                                err = "IO access during read or write file : " + e.Message;
                            }
                        }
                    }

                    // Write only required channels
                    if( !DataHistoOnly )
                    {
                        // MultiChannel writes every channel below NbChannels, not only the
                        // selected ones. The header shows each channel's event count, such as
                        // "CH0[NB=12]".
                        if ( SelectedChannels.MultiChannel )
                        {
                            string line = "Index" + m_csvSeparator;
                            for ( int channel = 0; channel < NbChannels; channel++ )
                            {
                                line += ("CH" + channel + "[NB=" + Histogram.NbBinEvents[channel] + "]" + m_csvSeparator);
                            }
                            m_write(line);

                            for ( int index = 0; index < Histogram.NbBins; index++ )
                            {
                                line = index + m_csvSeparator;
                                // Each count is written plus one: an empty bin appears as 1 and a
                                // bin with 5 events as 6. The NB totals in the header are not
                                // shifted.
                                for ( int channel = 0; channel < NbChannels; channel++ ) line += ( Histogram.Data[channel][index] + 1 ) + m_csvSeparator;
                                m_write(line);
                            }
                        }
                        else
                        {
                            // Single-channel output uses only the first entry of Channels. Its
                            // lines carry no trailing separator.
                            m_write("Index" + m_csvSeparator + "CH" + SelectedChannels.Channels[0] + "[NB=" + Histogram.NbBinEvents[SelectedChannels.Channels[0]] + "]");
                            for ( int index = 0; index < Histogram.NbBins; index++ ) m_write(index + m_csvSeparator + ( Histogram.Data[SelectedChannels.Channels[0]][index] + 1 ));
                        }
                    }
                }
                catch
                {
                    reader.Close();
                    err = "IO access during amplitude histogram csv write file (file probably opened in other application";
                }
                reader.Close();
            }
            else if ( err == "" )
            {
                err = "Input file doesn't exist anymore, impossible to convert";
            }

            m_close?.Invoke();

            // Severity follows err alone; an exception while writing the CSV is reported as Error.
            m_end( err, err != "" ? Severity.Error : Severity.Info ,"Daq to Amplitude Histogram");
            m_tProcess = null;
        }



        /// <summary>
        /// Conversion process between .daq and amplitudes in read order (PlotData and .csv).
        /// </summary>
        private void processAmplitude()
        {
            string err = "";
            ProgressValue = 0.0;
            m_abort = false;

            BinaryReader reader = null;
            if ( File.Exists(FilenameIn) && ( reader = openReader(ref err) ) != null )
            {

                long fileSize = new FileInfo(FilenameIn).Length;
                if ( m_nbWordToRead > 0 && m_nbWordToRead < (ulong)fileSize / 4.0 ) fileSize = (long)m_nbWordToRead * 4;

                BinErrorDesc.Clear();
                BinErrorDesc.Add("Word Index;Word Read");

                try
                {
                    ulong         nbWord = 0;
                    bool          read = true;
                    UInt32        value;

                    // Only the extra out-of-range row of Histogram.BinErrors is reset here; this
                    // mode leaves the histogram counts and per-channel error rows as they are.
                    PlotData.clearData();
                    Array.Clear(Histogram.BinErrors[Histogram.NbChannels], 0, Histogram.BinErrors[Histogram.NbChannels].Length);

                    while ( read && ( nbWord < m_nbWordToRead || m_nbWordToRead == 0 ) && !m_abort )
                    {
                        ProgressValue = (double)nbWord / ( (double)fileSize / 4.0);

                        try
                        {
                            value = (uint)reader.ReadInt32();
                            // This is the same filter as decodeAmplitudeHisto: a HitAmplitude word
                            // whose bits 12-15 equal wordCode of the selected id.
                            if ( UFE_Protocol.Mask.getWordId(value) == (int)WordId.HitAmplitude && (AmplitudeId)( (value >> 12) & 0xf ) == wordCode(AmplitudeIdSelected) )
                            {
                                byte channel = (byte)( (value >> 21) & 0x7f );
                                // A channel past PlotData's rows is counted in the extra BinErrors
                                // row and logged with its 0-based word index.
                                if ( channel < PlotData.NbChannels )
                                {
                                    // Points past Xmax are dropped.
                                    if ( PlotData.Index[channel] < PlotData.Xmax ) PlotData.Data[channel][PlotData.Index[channel]++] = value & 0xfff;
                                }
                                else
                                {
                                    Histogram.BinErrors[Histogram.NbChannels][(byte)BinErrorType.OUT_OF_RANGE_CHANNEL]++;
                                    if ( BinErrorDesc.Count < NB_BIN_ERRORS_MAX ) BinErrorDesc.Add( $"{nbWord};0x{value:X}" );
                                }
                            }
                            nbWord++;
                        }
                        catch (Exception e) // read exception is end of stream and write should not raise exception
                        {
                            read = false;

                            if ( !( e is EndOfStreamException ) )
                            {
                                err = "IO access during read or write file : " + e.Message;
                            }
                        }
                    }

                    // An empty plot has no X scale.
                    if ( err == "" && PlotData.Index.Max() == 0 )
                        err = $"No {AmplitudeIdSelected} amplitude found in the file";

                    // Write only required channels
                    if( !DataHistoOnly )
                    {
                        // Multi-channel output lists every channel from 0 to NbChannels-1.
                        // Otherwise only the first selected channel is listed.
                        uint[] channels = SelectedChannels.MultiChannel ? Enumerable.Range(0, (int)NbChannels).Select(c => (uint)c).ToArray() : new uint[] { SelectedChannels.Channels[0] };
                        string line = "Index" + m_csvSeparator;
                        foreach ( uint channel in channels ) line += ( "CH" + channel + "[NB=" + PlotData.Index[channel] + "]" + m_csvSeparator );
                        m_write(line);
                        // Rows run up to the longest channel. Example: channel 0 with 3 points and
                        // channel 1 with 1 gives rows 0 to 2, where channel 1's cells in rows 1
                        // and 2 are empty.
                        for ( int index = 0; index < PlotData.Index.Max(); index++ )
                        {
                            line = index + m_csvSeparator;
                            foreach ( uint channel in channels ) line += ( index < PlotData.Index[channel] ? PlotData.Data[channel][index].ToString() : "" ) + m_csvSeparator;
                            m_write(line);
                        }
                    }
                }
                catch
                {
                    reader.Close();
                    err = "IO access during amplitude csv write file (file probably opened in other application";
                }
                reader.Close();
            }
            else if ( err == "" )
            {
                err = "Input file doesn't exist anymore, impossible to convert";
            }

            m_close?.Invoke();

            // The "no amplitude found" message also counts as an error, so an empty result reports
            // Error even though the header line was written.
            m_end( err, err != "" ? Severity.Error : Severity.Info ,"Daq to Amplitude");
            m_tProcess = null;
        }

        /// <summary>
        /// Conversion process between .daq and histogram .csv with time.
        /// </summary>
        private void processTimeHisto()
        {
            string err = "";
            ProgressValue = 0.0;
            m_abort = false;

            BinaryReader reader = null;
            if ( File.Exists(FilenameIn) && ( reader = openReader(ref err) ) != null )
            {

                long fileSize = new FileInfo(FilenameIn).Length;
                if ( m_nbWordToRead > 0 && m_nbWordToRead < (ulong)fileSize / 4.0 ) fileSize = (long)m_nbWordToRead * 4;

                try
                {
                    ulong         nbWord = 0;
                    bool          read = true;
                    UInt32        value;
                    UInt32        maskValue;

                    //Clear
                    Array.Clear(Histogram.NbBinEvents, 0, Histogram.NbBinEvents.Length);
						
                    // The per-channel counts and error rows are reset. TimeDiff errors are counted
                    // in these rows by channel.
                    for ( int channel = 0; channel < NbChannels; channel++)
                    {
                        Array.Clear(Histogram.Data[channel], 0, Histogram.Data[channel].Length);
                        Array.Clear(Histogram.BinErrors[channel], 0, Histogram.BinErrors[channel].Length);
                    }

                    //Build bin
                    ushort        timeCoarse = 0;
                    // In TimeDiff mode, timeCoarse, hitId and tagId hold the last rising edge.
                    // timePrevCoarse, hitIdPrev and tagIdPrev hold the falling edge being paired
                    // with it.
                    ushort        timePrevCoarse=0;
                    byte          hitId = 0;
                    byte          hitIdPrev=0;
                    byte          tagId = 0;
                    byte          tagIdPrev=0;
                    // checkRisingEdge is true while a rising edge waits for its falling edge. One
                    // flag serves all channels.
                    bool          checkRisingEdge=false;
                    // prevWords keeps the descriptions of the last two hit time words, newest at
                    // index 0. Each error adds them before its own line to give context.
                    string[]      prevWords = {"Previous Val;START", "Previous Val;START" };
                    BinErrorDesc.Clear();
                    // Only TimeDiff mode adds a header line. In the edge modes BinErrorDesc stays
                    // empty, so writeErrors writes no files after them.
                    if ( EdgeTypeSelected == EdgeType.TimeDiff )
                    {
                        BinErrorDesc.Add("Description" + m_csvSeparator + "WordIndexInFile" + m_csvSeparator + "WordValue" + m_csvSeparator + "Channel" + m_csvSeparator + "EdgeType" + m_csvSeparator + "TagID" + m_csvSeparator + "HitID" + m_csvSeparator + "Time");
                    }

                    while ( read && ( nbWord < m_nbWordToRead || m_nbWordToRead == 0 ) && !m_abort )
                    {
                        ProgressValue = (double)nbWord / ( (double)fileSize / 4.0);

                        try
                        {
                            value = reader.ReadUInt32();
                            nbWord++;
                            if ( UFE_Protocol.Mask.getWordId(value) == (int)WordId.HitTime )
                            {
                                maskValue = 1;
                                if ( !( EdgeTypeSelected == EdgeType.TimeDiff ) )
                                {
                                    // (int)EdgeTypeSelected is 0 for RisingEdge and 1 for
                                    // FallingEdge, matching bit 15; Both accepts either edge.
                                    // Example: with FallingEdge, a falling word for channel 3 with
                                    // time 291 adds one to Data[3][291].
                                    if ( (int)( (value >> 15) & maskValue ) == (int)EdgeTypeSelected || EdgeTypeSelected == EdgeType.Both ) // Rising or falling
                                    {
                                        maskValue = 0x7f;
                                        byte channel = (byte)( (value >> 21) & maskValue );
                                        maskValue = 0xfff;
                                        ushort time = (ushort)( value & maskValue );
                                        // A channel with no histogram row throws
                                        // IndexOutOfRangeException. The catch below turns it into
                                        // the binning message and ends the read.
                                        Histogram.Data[channel][time]++;
                                        Histogram.NbBinEvents[channel]++;
                                    }
                                }
                                else
                                {
                                    if ( ( (value >> 15) & maskValue ) == 0 )
                                    {
                                        maskValue = 0x7f;
                                        byte channel = (byte)( (value >> 21) & maskValue );
                                        maskValue = 0xfff;
                                        timeCoarse = (ushort)( value & maskValue );
                                        maskValue = 3;
                                        hitId = (byte)( (value >> 16) & maskValue );
                                        maskValue = 7;
                                        tagId = (byte)( (value >> 18) & maskValue );

                                        // A second rising edge before any falling edge is counted
                                        // against the channel of the new word. The new edge then
                                        // replaces the waiting one.
                                        if(!checkRisingEdge)checkRisingEdge=true;
                                        else 
                                        {
                                            Histogram.BinErrors[channel][(byte)BinErrorType.RISING_AFTER_RISING]++;
                                            if(BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                            {
                                                BinErrorDesc.Add("Previous Val-2" + prevWords[1]);
                                                BinErrorDesc.Add("Previous Val-1" + prevWords[0]);
                                                BinErrorDesc.Add($"Rising After Rising{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}RISING{m_csvSeparator}{hitId}{m_csvSeparator}{tagId}{m_csvSeparator}{timeCoarse}");
                                            }
                                        }
                                        // The history shifts on every hit time word in TimeDiff
                                        // mode, so index 1 always holds the word before the
                                        // newest.
                                        prevWords[1] = prevWords[0];
                                        prevWords[0] = $"{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}RISING{m_csvSeparator}{hitId}{m_csvSeparator}{tagId}{m_csvSeparator}{timeCoarse}";
                                    }
                                    else
                                    {

                                        maskValue = 0x7f;
                                        byte channel = (byte)( (value >> 21) & maskValue );
                                        if ( checkRisingEdge )
                                        {
                                            maskValue = 0xfff;
                                            timePrevCoarse = (ushort)( value & maskValue );
                                            maskValue = 3;
                                            hitIdPrev = (byte)( (value >> 16) & maskValue );
                                            maskValue = 7;
                                            tagIdPrev = (byte)( (value >> 18) & maskValue );

                                            // The hit id wraps modulo 4, so a rising hit id of 3
                                            // followed by a falling hit id of 0 counts as one
                                            // ahead. One ahead means the falling time counts past
                                            // one gtrig period.
                                            if ( hitIdPrev == ( ( hitId + 1 ) & 3 ) )
                                            {
                                                if ( tagIdPrev == tagId )
                                                {
                                                    // Example: period 4000, rising at 3990 with hit id
                                                    // 3, falling at 10 with hit id 0 and the same tag
                                                    // gives bin 10 + 4000 - 3990 = 20.
                                                    int binning = timePrevCoarse + TimeGtrigOverflowPeriod - timeCoarse;
                                                    // Indexes below 0 or at or above NbBins (4096) are
                                                    // counted as out-of-range binning errors instead of
                                                    // being added.
                                                    if ( binning >= 0 && binning < Histogram.NbBins )
                                                    {
                                                        Histogram.Data[channel][binning]++;
                                                        Histogram.NbBinEvents[channel]++;
                                                    }
                                                    else
                                                    {
                                                        Histogram.BinErrors[channel][(byte)BinErrorType.OUT_OF_RANGE_BINING_INDEX]++;
                                                        if(BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                        {
                                                            BinErrorDesc.Add("Previous Val-2" + prevWords[1]);
                                                            BinErrorDesc.Add("Previous Val-1" + prevWords[0]);
                                                            BinErrorDesc.Add($"Bin error{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}FALLING{m_csvSeparator}{hitIdPrev}{m_csvSeparator}{tagIdPrev}{m_csvSeparator}{timePrevCoarse}");
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    Histogram.BinErrors[channel][(byte)BinErrorType.WRONG_HIT_ID]++;
                                                    if(BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                    {
                                                        BinErrorDesc.Add("Previous Val-2" + prevWords[1]);
                                                        BinErrorDesc.Add("Previous Val-1" + prevWords[0]);
                                                        BinErrorDesc.Add($"Hit ID error{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}FALLING{m_csvSeparator}{hitIdPrev}{m_csvSeparator}{tagIdPrev}{m_csvSeparator}{timePrevCoarse}");
                                                    }
                                                }
                                            }
                                            else if ( hitIdPrev == hitId )
                                            {
                                                if ( tagIdPrev == tagId )
                                                {
                                                    // With equal hit ids, the bin is the plain
                                                    // difference: rising at 100 and falling at 150 gives
                                                    // 50. A falling time below the rising time gives a
                                                    // negative index, which is counted as out of range.
                                                    int binning = timePrevCoarse - timeCoarse;
                                                    if ( binning >= 0 && binning < Histogram.NbBins )
                                                    {
                                                        Histogram.Data[channel][binning]++;
                                                        Histogram.NbBinEvents[channel]++;
                                                    }
                                                    else
                                                    {
                                                        Histogram.BinErrors[channel][(byte)BinErrorType.OUT_OF_RANGE_BINING_INDEX]++;
                                                        if(BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                        {
                                                            BinErrorDesc.Add("Previous Val-2" + prevWords[1]);
                                                            BinErrorDesc.Add("Previous Val-1" + prevWords[0]);
                                                            BinErrorDesc.Add($"Bin error{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}FALLING{m_csvSeparator}{hitIdPrev}{m_csvSeparator}{tagIdPrev}{m_csvSeparator}{timePrevCoarse}");
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    Histogram.BinErrors[channel][(byte)BinErrorType.WRONG_HIT_ID]++;
                                                    if(BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                    {
                                                        BinErrorDesc.Add("Previous Val-2" + prevWords[1]);
                                                        BinErrorDesc.Add("Previous Val-1" + prevWords[0]);
                                                        BinErrorDesc.Add($"Hit ID error{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}FALLING{m_csvSeparator}{hitIdPrev}{m_csvSeparator}{tagIdPrev}{m_csvSeparator}{timePrevCoarse}");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Histogram.BinErrors[channel][(byte)BinErrorType.WRONG_TAG_ID]++;
                                                if(BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                {
                                                    BinErrorDesc.Add("Previous Val-2" + prevWords[1]);
                                                    BinErrorDesc.Add("Previous Val-1" + prevWords[0]);
                                                    BinErrorDesc.Add($"Tag ID error{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}FALLING{m_csvSeparator}{hitIdPrev}{m_csvSeparator}{tagIdPrev}{m_csvSeparator}{timePrevCoarse}");
                                                }
                                            }
                                            // Any falling edge that meets a waiting rising edge
                                            // consumes it, whether the pair was binned or
                                            // reported.
                                            checkRisingEdge = false;
                                        }
                                        else
                                        {
                                            // A falling edge with no waiting rising edge is
                                            // counted against its own channel and does not change
                                            // the pairing state.
                                            Histogram.BinErrors[channel][(byte)BinErrorType.FALLING_AFTER_FALLING]++;
                                            if(BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                            {
                                                BinErrorDesc.Add("Previous Val-2" + prevWords[1]);
                                                BinErrorDesc.Add("Previous Val-1" + prevWords[0]);
                                                BinErrorDesc.Add($"Falling After falling{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}FALLING{m_csvSeparator}{hitId}{m_csvSeparator}{tagId}{m_csvSeparator}{timePrevCoarse}");
                                            }
                                        }
                                        prevWords[1] = prevWords[0];
                                        prevWords[0] = $"{m_csvSeparator}{nbWord}{m_csvSeparator}0x{value:X}{m_csvSeparator}{channel}{m_csvSeparator}FALLING{m_csvSeparator}{hitIdPrev}{m_csvSeparator}{tagIdPrev}{m_csvSeparator}{timePrevCoarse}";
                                    }
                                }
                            }
                        }
                        catch (Exception e) // read exception is end of stream and write should not raise exception
                        {
                            read = false;
                        
                            if ( e is EndOfStreamException )
                            {
                                // end of file reached
                            }
                            else if ( e is IndexOutOfRangeException )
                            {
                                // The stack trace is used as the message for a bad index. Reading
                                // stops there and the histogram keeps what was counted so far.
                                err = "Bining index out of range during conversion : "+e.StackTrace;
                            }
                            else
                            {
                                err = "IO access during read or write file : " + e.Message;
                            }
                        }
                    }

                    // Write only required channels
                    if( !DataHistoOnly )
                    {
                        // The output format matches processAmplitudeHisto: all channels or only
                        // the first selected one, with each count written plus one.
                        if ( SelectedChannels.MultiChannel )
                        {
                            string line = "Index" + m_csvSeparator;
                            for ( int channel = 0; channel < NbChannels; channel++ )
                            {
                                line += ( "CH" + channel + "[NB=" + Histogram.NbBinEvents[channel] + "]" + m_csvSeparator );
                            }

                            m_write(line);
                            for ( int index = 0; index < Histogram.NbBins; index++ )
                            {
                                line = index + m_csvSeparator;
                                for ( int channel = 0; channel < NbChannels; channel++ ) line += ( Histogram.Data[channel][index] + 1 ) + m_csvSeparator;
                                m_write(line);
                            }
                        }
                        else
                        {
                            m_write("Index" + m_csvSeparator + "CH" + SelectedChannels.Channels[0] + "[NB=" + Histogram.NbBinEvents[SelectedChannels.Channels[0]] + "]");
                            for ( int index = 0; index < Histogram.NbBins; index++ ) m_write(index + m_csvSeparator + ( Histogram.Data[SelectedChannels.Channels[0]][index] + 1 ));
                        }
                    }
                }
                catch
                {
                    reader.Close();
                    err = "IO access during Time histogram csv write file (file probably opened in other application";
                }
                reader.Close();
            }
            else if ( err == "" )
            {
                err = "Input file doesn't exist anymore, impossible to convert";
            }

            m_close?.Invoke();

            // Severity follows err alone, so an index error or a write failure reports Error.
            m_end( err, err != "" ? Severity.Error : Severity.Info, "Daq to Time Histogram" );
            m_tProcess = null;
        }

        /// <summary>
        /// Write Error file.
        /// </summary>
        /// <param name="x_errorDetected">[OUT] Return true if error was detected (need to show error file) else false.</param>
        /// <returns>Return null if no error, else return error message.</returns>
        public string writeErrors(out bool x_errorDetected)
        {
            string err = null;
            x_errorDetected = false;
            try
            {
                // Count > 1 means at least one line after the header that the amplitude and
                // TimeDiff runs place at index 0.
                if ( BinErrorDesc.Count > 1 )
                {
                    StreamWriter writerErr;
                    // ChangeExtension replaces the extension before ".csv" is appended. Example:
                    // "out/run.csv" gives "out/run.ErrorDesc.csv" here and "out/run.ErrorBin.csv"
                    // below.
                    string errorFileName = string.Format("{0}.csv", Path.ChangeExtension(FilenameOut, ".ErrorDesc"));
                    writerErr = File.CreateText(errorFileName);
                    for ( int i = 0; i < BinErrorDesc.Count; i++ )
                    {
                        writerErr.WriteLine(BinErrorDesc[i]);
                    }
                    // The flag is set as soon as the description file is written. If the second
                    // file then fails, the caller gets both a true flag and an error message.
                    x_errorDetected = true;
                    writerErr.Close();

                    errorFileName = string.Format("{0}.csv", Path.ChangeExtension(FilenameOut, ".ErrorBin"));
                    writerErr = File.CreateText(errorFileName);
                    string line = "Error Type" + m_csvSeparator;
                    // The multi-channel table has one line per BinErrorType. Its values come from
                    // every BinErrors row, the last of which holds the out-of-range-channel
                    // counts.
                    if ( SelectedChannels.MultiChannel )
                    {
                        for ( int channel = 0; channel < NbChannels; channel++ )
                        {
                            line += ( "CH" + channel + m_csvSeparator );
                        }
                        writerErr.WriteLine(line);
                        for ( int i = 0; i < Histogram.BinErrors[0].Length; i++ )
                        {
                            // Concatenating with an empty string gives the enum name, such as
                            // RISING_AFTER_RISING, as the first cell.
                            line =(BinErrorType)i + "";
                            for ( int channel = 0; channel < Histogram.BinErrors.Length; channel++ )
                            {
                                line += m_csvSeparator + Histogram.BinErrors[channel][i];
                            }
                            writerErr.WriteLine(line);
                        }
                    }
                    else
                    {
                        // The single-channel table shows only the first selected channel. The
                        // out-of-range-channel counts in the extra row do not appear in it.
                        line += ( "CH" + SelectedChannels.Channels[0] );
                        writerErr.WriteLine(line);
                        for ( int i = 0; i < Histogram.BinErrors[SelectedChannels.Channels[0]].Length; i++ )
                        {
                            line = (BinErrorType)i + m_csvSeparator + Histogram.BinErrors[SelectedChannels.Channels[0]][i];
                            writerErr.WriteLine(line);
                        }
                    }
                    writerErr.Close();
                }
            }
            catch
            {
                // Any failure in creating or writing either file gives this message; the file
                // being written may be left partly written.
                err = "IO access during write on Error files (file probably opened in other application)";
            }
            return err;
        }
        
        /// <summary>
        /// Error index type.
        /// </summary>
        public enum BinErrorType
        {
            /// <summary>
            /// Values index the second dimension of Histogram.BinErrors, and NB is their count,
            /// passed to HistogramData in the constructor. processTimeHisto counts the first five
            /// per channel. OUT_OF_RANGE_CHANNEL is counted by the amplitude runs in the row at
            /// index NbChannels.
            /// </summary>
            RISING_AFTER_RISING = 0,
            FALLING_AFTER_FALLING,
            WRONG_TAG_ID,
            WRONG_HIT_ID,
            OUT_OF_RANGE_BINING_INDEX,
            OUT_OF_RANGE_CHANNEL,
            NB
        }

        /// <summary>
        /// Flags to know which check to perform on Gtrig and Spill
        /// </summary>
        [Flags]
        enum GtrigAndSpillCheck { None = 0, Gtrig = 1, Spill = 2, ContinuousGtrig = 4 }

        /// <summary>
        /// Severity design error level of endMethod.
        /// </summary>
        public enum Severity
        { Info, Warning, Error, CriticalError };
    }
}
