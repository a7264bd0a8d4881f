/*
 * Reads a binary DAQ file as a stream of 32-bit words and turns it into one of three outputs: one
 * CSV line per decoded word, a per-channel histogram of amplitude values, or a per-channel
 * histogram of single-edge hit times or of rising-to-falling time differences. Each public start
 * method stores its parameters in shared fields and picks a line sink, either the caller's
 * delegates from ExtWrite/ExtClose or an internal StreamWriter. It then runs the matching process
 * method inline or on one background thread. The process methods share the abort flag, the
 * progress value, the histogram arrays and the error counters, and each clears what it uses when
 * it starts. Each ends by calling the close delegate, when one is set, and then the end callback
 * with an error text that is empty on success. writeErrors reads counters and descriptions that
 * only the TimeDiff branch of processTimeHisto fills, so it has data to write only after such a
 * run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using UFE_PritaRel.Protocol;

namespace PritaRel.App
{
    /// <summary>
    /// Runs one conversion at a time per instance: m_tProcess is non-null only while a background
    /// run is active, and every start method throws while it is set. Synchronous runs never set it.
    /// </summary>
    class DaqUtil
    {
        private Thread m_tProcess;
        /// <summary>
        /// Static, so every DaqUtil instance shares it, and Abort on one instance also stops a run
        /// started by another. Each process method resets it to false on entry, so an Abort issued
        /// before a run starts has no effect on that run.
        /// </summary>
        private static bool m_abort = false;
        /// <summary>
        /// Completion callback that receives the run's error text. The text is empty when the loop
        /// ended at end of file, at the word limit or by Abort. In asynchronous mode it is invoked
        /// on the worker thread, not on the caller's thread.
        /// </summary>
        private Action<string> m_end;

        /// <summary>
        /// Word limit for the current run, where 0 means read until end of file. The limit bounds
        /// the read loop and also the length used to compute ProgressValue.
        /// </summary>
        private ulong m_nbWordToRead = 0;

        /// <summary>
        /// Line sink used by every process method. It is either the caller's delegate from ExtWrite
        /// or the private write method bound to m_writer.
        /// </summary>
        private Action<string> m_write;
        private Action m_close;
        /// <summary>
        /// Internal output file, created only when no caller writer was supplied. The private write
        /// and close methods both assume it has been opened.
        /// </summary>
        private StreamWriter m_writer;
        /// <summary>
        /// Cap on BinErrorDesc entries. The count is checked before each group of three lines is
        /// added, so the list can reach 602 entries: at 599 the check passes and three more lines
        /// are appended.
        /// </summary>
        private const ushort NB_BIN_ERRORS_MAX = 600;

        /// <summary>
        /// Values 0 to 7 match the 4-bit amplitude type held in bits 12 to 15 of a HitAmplitude
        /// word, so processAmplitudeHisto can cast that raw field to this enum and compare it
        /// directly. None (8) marks that no amplitude type is selected, as in CSV and time runs.
        /// </summary>
        public enum AmplitudeId
        {
            ComputeHG = 0b0000,
            ComputeLG = 0b0001,
            CompareHG = 0b0010,
            CompareLG = 0b0011,
            BaselineHG = 0b0100,
            BaselineLG = 0b0101,
            CompareTempHV = 0b0110,
            Error = 0b0111,
            None = AmplitudeId.Error+1
        }
        /// <summary>
        /// RisingEdge and FallingEdge equal bit 15 of a HitTime word (0 and 1), which lets
        /// processTimeHisto compare that bit with the cast enum. TimeDiff switches to pairing
        /// rising and falling edges, and None marks no selection.
        /// </summary>
        public enum EdgeType
        {
            /* Based also on the HitEdge values */
            RisingEdge = 0,
            FallingEdge = 1,
            TimeDiff = 2,
            None = 3
        }

        #region Members
        /// <summary>
        /// Size of the first dimension of DataHisto, BinErrors and NbBinEvents. Channel numbers
        /// decoded from words are used directly as indexes, so a channel at or above this value
        /// throws IndexOutOfRangeException and ends the run with an error text.
        /// </summary>
        public uint NbChannels { get; }
        /// <summary>
        /// Holds 4096, one bin for each value of a 12-bit field, so any amplitude or single-edge
        /// time value lands in range.
        /// </summary>
        public ushort NbBins { get; }
        private string m_csvSeparator;
        
        /// <summary>
        /// Validated only against NbChannels. The histograms still count every channel, and only
        /// element 0 is read, in single-channel output and in the single-channel error report.
        /// </summary>
        public uint[] SelectedChannels
        {
            get;
            private set;
        }
        /// <summary>
        /// When true, the histogram and error outputs list every channel from 0 to NbChannels-1.
        /// When false, they list only SelectedChannels[0].
        /// </summary>
        public bool MultiChannels
        {
            get;
            private set;
        }

        /// <summary>
        /// Per-channel counts indexed [channel][bin]. Cleared at the start of each histogram run
        /// and left filled afterwards, which is where DataHistoOnly callers read the results.
        /// </summary>
        public ulong[][] DataHisto { get; private set; }
        /// <summary>
        /// Number of counts added to each channel's histogram during the last run. It is printed in
        /// the output header as NB=.
        /// </summary>
        public ulong[] NbBinEvents { get; private set; }
        /// <summary>
        /// Per-channel counters indexed by BinErrorType. Only the TimeDiff branch of
        /// processTimeHisto increments them.
        /// </summary>
        public ulong[][] BinErrors { get; private set; }
        /// <summary>
        /// When true, the histogram start methods create no file and set no sink, and the process
        /// methods skip their CSV output, leaving results only in the arrays. startDaqToCsv ignores
        /// it.
        /// </summary>
        public bool DataHistoOnly { get; set; }

        // Time Diff processing purpose
        public List<string> BinErrorDesc { get; private set;}

        public string FilenameIn { get; private set; }
        /// <summary>
        /// Also the base for the error report names built in writeErrors.
        /// </summary>
        public string FilenameOut { get; private set; }
        /// <summary>
        /// Once set, ExtWrite and ExtClose stay in place for later runs, because the start methods
        /// fill these delegates only when they are null.
        /// </summary>
        public Action<string> ExtWrite { set { m_write = value; } }
        public Action ExtClose { set { m_close = value; } }
        /// <summary>
        /// Sets the shared flag that every read loop tests before each word. The run stops after
        /// the word in hand. Histogram runs still write what they have counted, and the end
        /// callback is still called with an empty error text.
        /// </summary>
        public void Abort() { m_abort = true; }
        public AmplitudeId AmplitudeIdSelected
        {
            get;
            private set;
        }
        public EdgeType EdgeTypeSelected
        {
            get;
            private set;
        }

        /// <summary>
        /// Added to the raw time difference in TimeDiff mode when the falling edge carries the next
        /// tag value after the rising edge's tag.
        /// </summary>
        public ushort TimeGtrigOverflowPeriod { get; private set; }

        #endregion

        /// <summary>
        /// Words processed divided by words expected, updated before each read. It is written by
        /// the worker thread and can be read from another thread while the run is in progress.
        /// </summary>
        public double ProgressValue
        {
            get;
            private set;
        }

        /// <summary>
        /// NB is the number of error kinds. It sizes each BinErrors row, and writeErrors prints the
        /// kinds by name in this order.
        /// </summary>
        public enum BinErrorType
        {
            RISING_AFTER_RISING = 0,
            FALLING_AFTER_FALLING,
            WRONG_TAG_ID,
            WRONG_HIT_ID,
            OUT_OF_RANGE_BINING_INDEX,
            NB
        }

        /// <summary>
        /// Default for TimeGtrigOverflowPeriod when the constructor argument is omitted.
        /// </summary>
        public const ushort TIME_GTRIG_OVERFLOW_PERIOD = 4000;

        /// <summary>
        /// Allocates every array once. Later runs clear and reuse them instead of reallocating, so
        /// references to DataHisto, NbBinEvents or BinErrors taken before a run stay valid.
        /// </summary>
        public DaqUtil(uint x_nbChannels, string x_csvSeparator = ";", ushort x_timeGtrigOverflowPeriod = TIME_GTRIG_OVERFLOW_PERIOD)
        {
            NbChannels = x_nbChannels;
            // 0xFFF + 1 = 4096 bins, covering 12-bit values 0 to 4095.
            NbBins = 0xFFF + 1;
            m_csvSeparator = x_csvSeparator;
            DataHistoOnly = false;

            TimeGtrigOverflowPeriod = x_timeGtrigOverflowPeriod;
            NbBinEvents = new ulong[NbChannels];
            DataHisto = new ulong[NbChannels][];
            for(int i = 0; i < NbChannels; i++)
                DataHisto[i] = new ulong[NbBins];
            BinErrors = new ulong[NbChannels][];
            for (int i = 0; i < NbChannels; i++)
                BinErrors[i] = new ulong[(int)BinErrorType.NB];
            BinErrorDesc = new List<string>();
        }

        /// <summary>
        /// Declaration order sets the CSV column order, and the header row is built from these
        /// names. NbColumns must stay last: it is the row length, and the header loop stops just
        /// before it.
        /// </summary>
        protected enum Columns
        {
            WordId = 0,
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
            HitEdge, // rising/falling edge or coarse
            HitTime, // Nb Window
            AmplitudeId, // BaselineHG, HG, LG
            Amplitude
            , HexWord,
            NbColumns
        };
        /// <summary>
        /// Compared with the value returned by UFE_Protocol.Mask.getWordId. Ids not listed here
        /// fall to the default branch of processCsv, which prints the raw number.
        /// </summary>
        protected enum WordId
        {
            SpillHeader = 0b0000,
            GtrigHeader = 0b0001,
            HitTime = 0b0010,
            HitAmplitude = 0b0011,
            GtrigTrailer1 = 0b0100,
            GtrigTrailer2 = 0b0101,
            SpillTrailer = 0b0110,
            SpillTime = 7,
            TDM = 14,
            Special = 15
        };
        /// <summary>
        /// Sets up a word-by-word CSV dump. With x_asynchronous the method returns once the thread
        /// has started and x_end signals completion. Otherwise it returns only after the file is
        /// converted and x_end has run.
        /// </summary>
        public void startDaqToCsv(string x_daqFileIn, string x_csvFileOut, Action<string> x_end, ulong x_nbWordToRead = 0, bool x_asynchronous = false)
        {
            // Only a background run sets m_tProcess, and that run clears it when it ends, so this
            // rejects overlapping asynchronous conversions.
            if (null != m_tProcess)
                throw new Exception("An asynchronous conversion is already going on");

            // A value of 0 reads the whole file.
            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = AmplitudeId.None;
            EdgeTypeSelected = EdgeType.None;
            FilenameIn = x_daqFileIn;
            FilenameOut = x_csvFileOut;

            // A caller-supplied writer or closer takes precedence. If none is set, the output file
            // is created here. The internal writer is cleared when its file is closed, so each
            // later run creates its own file.
            if (null == m_write)
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if (null == m_close)
                m_close = close;

            // IsBackground means the thread does not keep the application alive when the
            // application exits.
            if (x_asynchronous)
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
        /// Builds a 4096-bin histogram of the 12-bit amplitude of every HitAmplitude word whose
        /// amplitude type equals x_amplitude. Every channel is counted, and x_selectedChannels only
        /// affects the output in single-channel mode.
        /// </summary>
        public void startDaqToAmplitudeHisto(string x_daqFileIn, string x_csvFileOut, Action<string> x_end, AmplitudeId x_amplitude, uint[] x_selectedChannels, bool x_multiChannels = true, ulong x_nbWordToRead = 0, bool x_asynchronous = false)
        {
            if (null != m_tProcess)
            {
                throw new Exception("An asynchronous conversion is already going on");
            }

            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = x_amplitude;
            EdgeTypeSelected = EdgeType.None;
            FilenameIn = x_daqFileIn;
            FilenameOut = x_csvFileOut;

            // Max throws on an empty array. The channel check runs after FilenameIn, FilenameOut
            // and the selections above have already been overwritten, so a rejected call still
            // changes those properties.
            if (x_selectedChannels.Max() >= NbChannels)
                throw new Exception("Channels nb is greater than max allowed channels (" + NbChannels.ToString() + ")");
            SelectedChannels = x_selectedChannels;
            MultiChannels = x_multiChannels;

            // With DataHistoOnly set, no file is created and m_close may stay null, which is why
            // processAmplitudeHisto checks m_close before calling it.
            if (null == m_write && !DataHistoOnly)
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if (null == m_close && !DataHistoOnly)
                m_close = close;

            if (x_asynchronous)
            {
                m_tProcess = new Thread(processAmplitudeHisto);
                m_tProcess.Name = "ThreadProcessAmplHisto";
                m_tProcess.IsBackground = true;
                // Only the amplitude thread is raised to the highest priority. The other runs keep
                // the default priority.
                m_tProcess.Priority = System.Threading.ThreadPriority.Highest;
                m_tProcess.Start();
            }
            else
            {
                processAmplitudeHisto();
            }
        }
        /// <summary>
        /// Builds a 4096-bin histogram per channel from HitTime words: either the 12-bit time of
        /// the edge chosen by x_type, or, for TimeDiff, the time between a rising edge and the
        /// following falling edge. It has the same guards and output setup as the amplitude run.
        /// </summary>
        public void startDaqToTimeHisto(string x_daqFileIn, string x_csvFileOut, Action<string> x_end, EdgeType x_type, uint[] x_selectedChannels, bool x_multi = true, ulong x_nbWordToRead = 0, bool x_asynchronous = false)
        {
            if (null != m_tProcess)
            {
                throw new Exception("An asynchronous conversion is already going on");
            }

            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = AmplitudeId.None;
            EdgeTypeSelected = x_type;
            FilenameIn = x_daqFileIn;
            FilenameOut = x_csvFileOut;

            if (x_selectedChannels.Max() >= NbChannels)
                throw new Exception("Channels nb is greater than max allowed channels (" + NbChannels.ToString() + ")");
            SelectedChannels = x_selectedChannels;
            MultiChannels = x_multi;

            if (null == m_write && !DataHistoOnly)
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if (null == m_close && !DataHistoOnly)
                m_close = close;

            if (x_asynchronous)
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
        /// Default line sink. It requires m_writer to have been created by a start method.
        /// </summary>
        private void write(string x_str)
        {
            m_writer.WriteLine(x_str);
        }
        /// <summary>
        /// Closes the internal file and clears m_write only when m_write is still the internal
        /// sink. The next run then opens a fresh file, while a caller's ExtWrite delegate stays in
        /// place.
        /// </summary>
        private void close()
        {
            m_writer.Close();
            // Delegate equality compares target and method, so this is true only for this
            // instance's own write.
            if (m_write == (Action<string>)write)
                m_write = null;
        }

        /// <summary>
        /// Decodes every word into one CSV row, with empty cells for fields that the word type does
        /// not carry. Rows are passed to m_write as they are produced, so output is written
        /// incrementally and a run that stops early leaves a partial file.
        /// </summary>
        private void processCsv()
        {
            string error = "";
            ProgressValue = 0;
            m_abort = false;

            // When the file is missing, no reading takes place, but m_close and m_end still run,
            // with an error text.
            if (File.Exists(FilenameIn))
            {
                BinaryReader inFile = new BinaryReader(File.Open(FilenameIn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                // Example: a 4000-byte file holds 1000 words. With a limit of 100, the length
                // becomes 400 bytes, so progress is measured against 100 words. With a limit of
                // 5000 or 0, the length stays 4000 and the loop runs to end of file.
                long fileLengthToRead = new FileInfo(FilenameIn).Length;
                if ((m_nbWordToRead > 0) && (m_nbWordToRead < (ulong)fileLengthToRead / 4.0))
                    fileLengthToRead = (long)m_nbWordToRead * 4;
                try
                {
                    ulong nbWordProcessed = 0;
                    bool continueProcessFile = true;
                    string data = "";

                    // The header stops before NbColumns and puts a separator after every name, so
                    // each row ends with a trailing separator.
                    for (int i = 0; i < Enum.GetNames(typeof(Columns)).Length - 1; i++)
                    {
                        data += (Enum.GetNames(typeof(Columns))[i]) + m_csvSeparator;
                    }
                    // A failure while writing the header occurs outside the inner try, so it
                    // reaches the outer catch.
                    m_write(data);
                    while (continueProcessFile && ((nbWordProcessed < m_nbWordToRead) || (m_nbWordToRead == 0)) && !m_abort)
                    {
                        // Example: after 250 of 1000 expected words this gives 0.25.
                        ProgressValue = (double)nbWordProcessed / ((double)fileLengthToRead / 4.0);
                        // All cells start empty so that unused columns print as nothing between
                        // separators.
                        string[] csvData = new string[(int)Columns.NbColumns];
                        for (int i = 0; i < (int)Columns.NbColumns; i++)
                            csvData[i] = "";

                        try
                        {
                            // BinaryReader reads little-endian. Fewer than 4 remaining bytes raise
                            // EndOfStreamException, which the catch below treats as the normal end
                            // of the file.
                            uint data32 = inFile.ReadUInt32();
                            nbWordProcessed++;

                            switch (UFE_PritaRel.Protocol.UFE_Protocol.Mask.getWordId(data32))
                            {
                                case (int)WordId.SpillHeader:
                                    csvData[(int)Columns.WordId] = WordId.SpillHeader.ToString();
                                    // Board id is bits 21-27, SId bits 18-19 and spill tag bits
                                    // 0-15. Example: 0x00A40005 gives board (0x00A40005 &
                                    // 0x0FE00000) >> 21 = 5, SId 1 and tag 5.
                                    uint valSpillTag = 0x07f << 21;
                                    csvData[(int)Columns.BoardId] = ((data32 & valSpillTag) >> 21).ToString();
                                    valSpillTag = 0x3 << 18;
                                    csvData[(int)Columns.SId] = ((data32 & valSpillTag) >> 18).ToString();
                                    valSpillTag = 0xffff;
                                    csvData[(int)Columns.SpillTag] = ((data32 & valSpillTag) >> 0).ToString();
                                    break;
                                case (int)WordId.GtrigHeader:
                                    csvData[(int)Columns.WordId] = WordId.GtrigHeader.ToString();
                                    // The tag field is the low 28 bits of the word.
                                    uint valGtrigTime = 0xfffffff;
                                    csvData[(int)Columns.GtrigTag] = ((data32 & valGtrigTime) >> 0).ToString();
                                    break;
                                case (int)WordId.HitTime:
                                    csvData[(int)Columns.WordId] = WordId.HitTime.ToString();
                                    // A hit-time word carries channel bits 21-27, hit id bits
                                    // 18-20, tag bits 16-17, edge bit 15 and time bits 0-11.
                                    // processTimeHisto decodes the same layout.
                                    uint valHitTag = 0x07f << 21;
                                    csvData[(int)Columns.Channel] = ((data32 & valHitTag) >> 21).ToString();
                                    valHitTag = 0x01;
                                    // Bit 15 clear means rising and set means falling, matching
                                    // the EdgeType values.
                                    if (((data32 >> 15) & valHitTag) == 0)
                                        csvData[(int)Columns.HitEdge] = PritaRel.App.DaqUtil.EdgeType.RisingEdge.ToString();
                                    else
                                        csvData[(int)Columns.HitEdge] = PritaRel.App.DaqUtil.EdgeType.FallingEdge.ToString();
                                    valHitTag = 0x03;
                                    csvData[(int)Columns.HitTag] = ((data32 >> 16) & valHitTag).ToString();
                                    valHitTag = 0x07;
                                    csvData[(int)Columns.HitId] = ((data32 >> 18) & valHitTag).ToString();
                                    valHitTag = 0xfff;
                                    csvData[(int)Columns.HitTime] = ((data32 & valHitTag) >> 0).ToString();
                                    break;
                                case (int)WordId.HitAmplitude:
                                    csvData[(int)Columns.WordId] = WordId.HitAmplitude.ToString();
                                    uint valHitAmplitudeTag = 0x07f << 21;
                                    csvData[(int)Columns.Channel] = ((data32 & valHitAmplitudeTag) >> 21).ToString();
                                    valHitAmplitudeTag = 0x03;
                                    csvData[(int)Columns.HitTag] = ((data32 >> 16) & valHitAmplitudeTag).ToString();
                                    valHitAmplitudeTag = 0x07;
                                    csvData[(int)Columns.HitId] = ((data32 >> 18) & valHitAmplitudeTag).ToString();

                                    valHitAmplitudeTag = 0x0f;
                                    // Bits 12-15 hold the amplitude type. Values 0 to 6 map to the
                                    // matching enum member, and 7 to 15 all print as Error.
                                    switch ((data32 & (valHitAmplitudeTag << 12)) >> 12)
                                    {
                                        case 0x04:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.BaselineHG.ToString();
                                            break;
                                        case 0x05:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.BaselineLG.ToString();
                                            break;
                                        case 0x02:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.CompareHG.ToString();
                                            break;
                                        case 0x03:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.CompareLG.ToString();
                                            break;
                                        case 0x00:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.ComputeHG.ToString();
                                            break;
                                        case 0x01:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.ComputeLG.ToString();
                                            break;
                                        case 0x06:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.CompareTempHV.ToString();
                                            break;
                                        default:
                                            csvData[(int)Columns.AmplitudeId] = PritaRel.App.DaqUtil.AmplitudeId.Error.ToString();
                                            break;
                                    }
                                    // The amplitude is the low 12 bits, 0 to 4095.
                                    valHitAmplitudeTag = 0xfff;
                                    csvData[(int)Columns.Amplitude] = ((data32 & valHitAmplitudeTag) >> 0).ToString();

                                    break;
                                case (int)WordId.GtrigTrailer1:
                                    csvData[(int)Columns.WordId] = WordId.GtrigTrailer1.ToString();
                                    uint valTrailer = 0xfffffff;
                                    csvData[(int)Columns.GtrigTag] = ((data32 & valTrailer) >> 0).ToString();
                                    break;
                                case (int)WordId.GtrigTrailer2:
                                    csvData[(int)Columns.WordId] = WordId.GtrigTrailer2.ToString();
                                    // GtrigTrailer2 carries a 20-bit time in bits 0-19.
                                    uint valTrailer2 = 0xfffff;
                                    csvData[(int)Columns.GtrigTime] = ((data32 & valTrailer2) >> 0).ToString();

                                    break;
                                case (int)WordId.SpillTrailer:
                                    // Bit 20 splits the spill trailer into an A form, which
                                    // carries the spill tag, and a B form, which carries Temp
                                    // (bits 8-17) and HR (bits 0-7) instead.
                                    if ((data32 & 0x100000) == 0)
                                    {
                                        csvData[(int)Columns.WordId] = WordId.SpillTrailer.ToString() + "A";
                                        uint valTrailerAA = 0x07f << 21;
                                        csvData[(int)Columns.BoardId] = ((data32 & valTrailerAA) >> 21).ToString();
                                        valTrailerAA = 0x3 << 18;
                                        csvData[(int)Columns.SId] = ((data32 & valTrailerAA) >> 18).ToString();
                                        valTrailerAA = 0xffff;
                                        csvData[(int)Columns.SpillTag] = ((data32 & valTrailerAA) >> 0).ToString();
                                    }
                                    else
                                    {
                                        csvData[(int)Columns.WordId] = WordId.SpillTrailer.ToString() + "B";
                                        uint valTrailerAB = 0x07f << 21;
                                        csvData[(int)Columns.BoardId] = ((data32 & valTrailerAB) >> 21).ToString();
                                        valTrailerAB = 0x3 << 18;
                                        csvData[(int)Columns.SId] = ((data32 & valTrailerAB) >> 18).ToString();
                                        valTrailerAB = 0x3ff << 8;
                                        csvData[(int)Columns.Temp] = ((data32 & valTrailerAB) >> 8).ToString();
                                        valTrailerAB = 0xff;
                                        csvData[(int)Columns.HR] = ((data32 & valTrailerAB) >> 0).ToString();
                                    }
                                    break;
                                case (int)WordId.SpillTime:
                                    csvData[(int)Columns.WordId] = WordId.SpillTime.ToString();
                                    uint valSpillTimeTag = 0xfffffff;
                                    csvData[(int)Columns.SpillTime] = ((data32 & valSpillTimeTag) >> 0).ToString();
                                    break;
                                case (int)WordId.TDM:
                                    csvData[(int)Columns.WordId] = WordId.TDM.ToString();
                                    // Bits 26-27 give the TDM subtype. Only subtype 0 (Start)
                                    // carries an 8-bit spill tag, in bits 0-7.
                                    uint valTDM = 0x03 << 26;
                                    switch ((data32 & valTDM) >> 26)
                                    {
                                        case 0: // Start
                                            csvData[(int)Columns.WordId] += " / Start";
                                            valTDM = 0xff;
                                            csvData[(int)Columns.SpillTag] = ((data32 & valTDM) >> 0).ToString();
                                            break;
                                        case 1: // End
                                            csvData[(int)Columns.WordId] += " / End";
                                            break;
                                        default:
                                            csvData[(int)Columns.WordId] += " / ?";
                                            break;
                                    }
                                    // For TDM words the board id is read from 5 bits, 21-25, where
                                    // the other word types read 7 bits.
                                    valTDM = 0x1f << 21;
                                    csvData[(int)Columns.BoardId] = ((data32 & valTDM) >> 21).ToString();
                                    break;
                                case (int)WordId.Special:
                                    csvData[(int)Columns.WordId] = WordId.Special.ToString();
                                    uint valSpecial = 0x07f << 21;
                                    csvData[(int)Columns.BoardId] = ((data32 & valSpecial) >> 21).ToString();
                                    // Bits 20-24 must all be zero before the low 20 bits are read
                                    // as a command. Only a command of 0 and the value 0xF00FF add
                                    // a label, and any other word keeps the plain Special label.
                                    valSpecial = 0x1f << 20;
                                    uint spclBitsValue = ((data32 & valSpecial) >> 20);
                                    if (spclBitsValue == 0b00000)
                                    {
                                        uint commandValue = (data32 & 0xfffff);
                                        if (commandValue == 0)
                                            csvData[(int)Columns.WordId] += " / DAQ END";
                                        else if (commandValue == 0xF00FF)
                                            csvData[(int)Columns.WordId] += " / Lost of chain integrity";
                                    }
                                    break;
                                default:
                                    // Prints the numeric id for word types that have no branch.
                                    csvData[(int)Columns.WordId] = UFE_PritaRel.Protocol.UFE_Protocol.Mask.getWordId(data32).ToString();
                                    break;
                            }

                            // Uppercase hex without zero padding, for example 0xA40005.
                            csvData[(int)Columns.HexWord] = String.Format("0x{0:X}", data32);

                            data = "";
                            // Same column count as the header, so the cells stay aligned under
                            // their names.
                            for (int i = 0; i < Enum.GetNames(typeof(Columns)).Length - 1; i++)
                            {
                                data += (csvData[i]) + m_csvSeparator;
                            }
                            m_write(data);
                        }
                        catch (Exception ex)
                        {
                            // Any exception inside the loop ends the run after the current word. A
                            // failing m_write for a row is caught here too, not in the outer
                            // catch.
                            continueProcessFile = false;
                            // End of stream is the normal stop and leaves the error text empty.
                            if (ex is EndOfStreamException)
                            {
                            }
                            else
                                error = "IO access during read or write file" + ex.Message;
                        }
                    }
                }
                catch
                {
                    // Reached by failures outside the per-word try, such as the header write.
                    inFile.Close();
                    error = @"IO access during write file";
                }
                inFile.Close();
            }
            else
            {
                error = @"Input file doesn't exist anymore, impossible to convert";
            }
            // In CSV mode m_close is always set by startDaqToCsv, so it is called without a null
            // check, even when the input file was missing.
            m_close();
            m_end(error);
            // Cleared last, after m_end, so a new start call made from inside the end callback is
            // still rejected.
            m_tProcess = null;
        }

        /// <summary>
        /// Counts matching amplitude words per channel and bin, then writes the whole table in one
        /// pass after reading stops, unless DataHistoOnly is set. The counts stay in DataHisto
        /// afterwards.
        /// </summary>
        private void processAmplitudeHisto()
        {
            string error = "";
            ProgressValue = 0;
            m_abort = false;

            if (File.Exists(FilenameIn))
            {
                BinaryReader inFile = new BinaryReader(File.Open(FilenameIn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                long fileLengthToRead = new FileInfo(FilenameIn).Length;
                if ((m_nbWordToRead > 0) && (m_nbWordToRead < (ulong)fileLengthToRead / 4.0))
                    fileLengthToRead = (long)m_nbWordToRead * 4;
                try
                {
                    ulong nbWordProcessed = 0;
                    bool continueProcessFile = true;

                    // Counts from an earlier run are discarded here, so each run starts from zero.
                    Array.Clear(NbBinEvents, 0, NbBinEvents.Length);
                    for (int i = 0; i < NbChannels; i++)
                    {
                        Array.Clear(DataHisto[i], 0, DataHisto[i].Length);
                        Array.Clear(BinErrors[i], 0, BinErrors[i].Length);
                    }

                    while (continueProcessFile && ((nbWordProcessed < m_nbWordToRead) || (m_nbWordToRead == 0)) && !m_abort)
                    {
                        ProgressValue = (double)nbWordProcessed / ((double)fileLengthToRead / 4.0);
                        try
                        {
                            uint data32 = inFile.ReadUInt32();
                            nbWordProcessed++;

                            // Only HitAmplitude words are used. Every other word type is counted
                            // toward progress and skipped.
                            if (UFE_PritaRel.Protocol.UFE_Protocol.Mask.getWordId(data32) != (int)WordId.HitAmplitude)
                                continue;

                            uint ampId = 0xf;
                            // The 4-bit type field is compared with the selected enum value.
                            // Example: BaselineHG selected (4) matches words whose bits 12-15 are
                            // 0100.
                            if ((AmplitudeId)((data32 >> 12) & ampId) == AmplitudeIdSelected)
                            {
                                uint selectChannel = 0x7f;
                                byte channelSelected = (byte)((data32 >> 21) & selectChannel);
                                uint ampSelect = 0xfff;
                                ushort selectedBin = (ushort)((data32 >> 0) & ampSelect);
                                // The bin is a 12-bit value and always fits the 4096 bins. A 7-bit
                                // channel of NbChannels or more throws here, and the inner catch
                                // stops the run with an IO error text.
                                DataHisto[channelSelected][selectedBin]++;
                                NbBinEvents[channelSelected]++;
                            }
                        }
                        catch (Exception ex)
                        {
                            continueProcessFile = false;
                            if (ex is EndOfStreamException)
                            {
                            }
                            else
                                error = "IO access during read or write file" + ex.Message;
                        }
                    }
                    // Reached also after an abort or an error, so a partial histogram is still
                    // written.
                    if (!DataHistoOnly)
                    {
                        if (MultiChannels)
                        {
                            // One column per channel, headed CHn[NB=count]. Example: CH0[NB=120]
                            // when channel 0 collected 120 counts.
                            string data = @"Index" + m_csvSeparator;
                            for (int i = 0; i < NbChannels; i++)
                            {
                                data += @"CH" + i.ToString() + "[NB=" + NbBinEvents[i].ToString() + "]" + m_csvSeparator;
                            }
                            m_write(data);
                            for (int j = 0; j < NbBins; j++)
                            {
                                data = j.ToString() + m_csvSeparator;
                                for (int i = 0; i < NbChannels; i++)
                                    data += (DataHisto[i][j] + 1).ToString() + m_csvSeparator;
                                m_write(data);
                            }
                        }
                        else
                        {
                            // Single-channel output uses only SelectedChannels[0] and also prints
                            // count plus one.
                            m_write(@"Index" + m_csvSeparator + @"CH" + SelectedChannels[0].ToString() + "[NB=" + NbBinEvents[SelectedChannels[0]].ToString() + "]");
                            for (int j = 0; j < NbBins; j++)
                                m_write(j.ToString() + m_csvSeparator + (DataHisto[SelectedChannels[0]][j] + 1).ToString());
                        }
                    }
                }
                catch
                {
                    inFile.Close();
                    // Covers failures of the histogram writes after the loop.
                    error = @"IO access during amplitude histogram csv write file (file probably opened in other application";
                }
                inFile.Close();
            }
            else
            {
                error = @"Input file doesn't exist anymore, impossible to convert";
            }
            // m_close is null when DataHistoOnly left the output unset and no ExtClose was
            // supplied.
            if (null != m_close)
                m_close();
            m_end(error);
            m_tProcess = null;
        }
        /// <summary>
        /// In single-edge mode it counts the 12-bit time of every HitTime word with the chosen
        /// edge. In TimeDiff mode it pairs each rising edge with the next falling edge, bins their
        /// time difference and counts sequencing or tag errors per channel. It writes the table
        /// like processAmplitudeHisto.
        /// </summary>
        private void processTimeHisto()
        {
            string error = "";
            ProgressValue = 0;
            m_abort = false;

            if (File.Exists(FilenameIn))
            {
                BinaryReader inFile = new BinaryReader(File.Open(FilenameIn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                long fileLengthToRead = new FileInfo(FilenameIn).Length;
                if ((m_nbWordToRead > 0) && (m_nbWordToRead < (ulong)fileLengthToRead / 4.0))
                    fileLengthToRead = (long)m_nbWordToRead * 4;
                try
                {
                    ulong nbWordProcessed = 0;
                    bool continueProcessFile = true;

                    Array.Clear(NbBinEvents, 0, NbBinEvents.Length);

                    for (int i = 0; i < NbChannels; i++)
                    {
                        Array.Clear(DataHisto[i], 0, DataHisto[i].Length);
                        Array.Clear(BinErrors[i], 0, BinErrors[i].Length);
                    }


                    // Specific to calulate time internal to the chip
                    ushort previousTimeValue = 0;
                    // Filled from each falling edge that closes a pair. A falling edge that finds
                    // no open rising edge leaves these values unchanged.
                    ushort nextTimeValue = 0;
                    byte previousTagValue = 0, previousIdValue = 0 , nextTagValue = 0, nextIdValue = 0;

                    // True while a rising edge is waiting for its falling edge. This state is a
                    // single set of variables shared by all channels, so a rising edge on one
                    // channel pairs with the next falling edge on any channel, and the result is
                    // filed under the falling word's channel.
                    bool risingError = false;

                    // For error description
                    string[] previousVal = { "Previous Val;START", "Previous Val;START" };

                    // The description header is appended on every TimeDiff run, and nothing here
                    // clears BinErrorDesc, so a second run adds its header and errors after those
                    // of the first.
                    if (EdgeTypeSelected == EdgeType.TimeDiff)
                    {
                        BinErrorDesc.Add("Description" + m_csvSeparator + "WordIndexInFile" + m_csvSeparator + "WordValue" + m_csvSeparator + "Channel" + m_csvSeparator + "EdgeType" + m_csvSeparator + "TagID" + m_csvSeparator + "HitID" + m_csvSeparator + "Time");
                    }
                    while (continueProcessFile && ((nbWordProcessed < m_nbWordToRead) || (m_nbWordToRead == 0)) && !m_abort)
                    {
                        ProgressValue = (double)nbWordProcessed / ((double)fileLengthToRead / 4.0);
                        try
                        {
                            uint data32 = inFile.ReadUInt32();
                            nbWordProcessed++;

                            if (UFE_PritaRel.Protocol.UFE_Protocol.Mask.getWordId(data32) != (int)WordId.HitTime)
                                continue;

                            uint selector = 0b0001;
                            // Example: with FallingEdge selected (1), only words with bit 15 set
                            // are counted. The time bin is 12 bits and always fits.
                            if (EdgeTypeSelected != EdgeType.TimeDiff)
                            {
                                if (((data32 >> 15) & selector) == (int)EdgeTypeSelected)
                                {
                                    uint selectChannel = 0x7f;
                                    byte channelSelected = (byte)((data32 >> 21) & selectChannel);
                                    uint timeSelect = 0xfff;
                                    ushort timeValue = (ushort)((data32 >> 0) & timeSelect);
                                    DataHisto[channelSelected][timeValue]++;
                                    NbBinEvents[channelSelected]++;
                                }
                            }
                            else
                            {
                                // A rising edge always becomes the new open edge. If one was
                                // already open, the earlier one is dropped and counted as
                                // RISING_AFTER_RISING.
                                if (((data32 >> 15) & selector) == (int)EdgeType.RisingEdge) // Rising edge
                                {
                                    uint selectChannel = 0x7f;
                                    byte channelSelected = (byte)((data32 >> 21) & selectChannel);
                                    uint timeSelect = 0xfff;
                                    ushort timeValue = (ushort)((data32 >> 0) & timeSelect);

                                    uint tagIdSelect = 3;
                                    byte tagId = (byte)((data32 >> 16) & tagIdSelect);

                                    uint hitIdSelect = 7;
                                    byte hitId = (byte)((data32 >> 18) & hitIdSelect);

                                    if (!risingError)
                                    {
                                        risingError = true;
                                    }
                                    else
                                    {
                                        // The error is charged to the channel of the new rising
                                        // word.
                                        ++BinErrors[channelSelected][(int)BinErrorType.RISING_AFTER_RISING]; ;
                                        if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                        {
                                            BinErrorDesc.Add("Previous Val-2" + previousVal[1]);
                                            BinErrorDesc.Add("Previous Val-1" + previousVal[0]);
                                            BinErrorDesc.Add("Rising After Rising" + m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "RISING" + m_csvSeparator + tagId + m_csvSeparator + hitId + m_csvSeparator + timeValue);
                                        }
                                    }
                                    // previousVal holds the last two edge rows so that each error
                                    // line is preceded by the two words before it. Before any
                                    // edge, both hold the START placeholder.
                                    previousVal[1] = previousVal[0];
                                    previousVal[0] = m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "RISING" + m_csvSeparator + tagId + m_csvSeparator + hitId + m_csvSeparator + timeValue;

                                    previousTimeValue = timeValue;
                                    previousTagValue = tagId;
                                    previousIdValue = hitId;
                                }
                                else
                                { // Falling edge
                                    uint selectChannel = 0x7f;
                                    byte channelSelected = (byte)((data32 >> 21) & selectChannel);
                                    // Only a falling edge that closes an open rising edge produces
                                    // a time difference.
                                    if (risingError)
                                    {
                                        uint timeSelect = 0xfff;
                                        nextTimeValue = (ushort)((data32 >> 0) & timeSelect);

                                        uint tagIdSelect = 3;
                                        nextTagValue = (byte)((data32 >> 16) & tagIdSelect);

                                        uint hitIdSelect = 7;
                                        nextIdValue = (byte)((data32 >> 18) & hitIdSelect);

                                        // A tag one step ahead, modulo 4, means the time counter
                                        // wrapped between the two edges. Example: previous tag 3
                                        // and next tag 0 gives (3+1)&3 = 0, which matches.
                                        if (nextTagValue == ((previousTagValue + 1) & 3))
                                        {
                                            if (nextIdValue == previousIdValue)
                                            {
                                                // Example: rising at 3900, falling at 50 with the
                                                // next tag, period 4000: 50 + 4000 - 3900 = 150. A
                                                // falling time of 3990 against a rising time of 50
                                                // gives 7940, which is outside the 4096 bins.
                                                int index = (int)(nextTimeValue + TimeGtrigOverflowPeriod - previousTimeValue);
                                                // Differences outside 0 to 4095 are counted as
                                                // OUT_OF_RANGE_BINING_INDEX instead of indexing the
                                                // array.
                                                if ((index >= 0) && (index < NbBins))
                                                {
                                                    DataHisto[channelSelected][index]++;
                                                    NbBinEvents[channelSelected]++;
                                                }
                                                else
                                                {
                                                    ++BinErrors[channelSelected][(int)BinErrorType.OUT_OF_RANGE_BINING_INDEX];
                                                    if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                    {
                                                        BinErrorDesc.Add("Previous Val-2" + previousVal[1]);
                                                        BinErrorDesc.Add("Previous Val-1" + previousVal[0]);
                                                        BinErrorDesc.Add("Bin error" + m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "FALLING" + m_csvSeparator + nextTagValue + m_csvSeparator + nextIdValue + m_csvSeparator + nextTimeValue);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The tag fits but the hit ids differ, so the pair
                                                // is rejected and nothing is binned.
                                                ++BinErrors[channelSelected][(int)BinErrorType.WRONG_HIT_ID];
                                                if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                {
                                                    BinErrorDesc.Add("Previous Val-2" + previousVal[1]);
                                                    BinErrorDesc.Add("Previous Val-1" + previousVal[0]);
                                                    BinErrorDesc.Add("Hit ID error" + m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "FALLING" + m_csvSeparator + nextTagValue + m_csvSeparator + nextIdValue + m_csvSeparator + nextTimeValue);
                                                }

                                            }
                                        }
                                        else if (nextTagValue == previousTagValue)
                                        {
                                            if (nextIdValue == previousIdValue)
                                            {
                                                // Same tag, so no wrap is added. Example: 250 - 100
                                                // = 150. A falling time earlier than the rising
                                                // time, such as 90 - 100 = -10, goes to the
                                                // out-of-range count.
                                                int index = (int)(nextTimeValue - previousTimeValue);
                                                if ((index >= 0) && (index < NbBins))
                                                {
                                                    DataHisto[channelSelected][index]++;
                                                    NbBinEvents[channelSelected]++;
                                                }
                                                else
                                                {
                                                    ++BinErrors[channelSelected][(int)BinErrorType.OUT_OF_RANGE_BINING_INDEX];
                                                    if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                    {
                                                        BinErrorDesc.Add("Previous Val-2" + previousVal[1]);
                                                        BinErrorDesc.Add("Previous Val-1" + previousVal[0]);
                                                        BinErrorDesc.Add("Bin error" + m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "FALLING" + m_csvSeparator + nextTagValue + m_csvSeparator + nextIdValue + m_csvSeparator + nextTimeValue);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                ++BinErrors[channelSelected][(int)BinErrorType.WRONG_HIT_ID];
                                                if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                {
                                                    BinErrorDesc.Add("Previous Val-2" + previousVal[1]);
                                                    BinErrorDesc.Add("Previous Val-1" + previousVal[0]);
                                                    BinErrorDesc.Add("Hit ID error" + m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "FALLING" + m_csvSeparator + nextTagValue + m_csvSeparator + nextIdValue + m_csvSeparator + nextTimeValue);
                                                }

                                            }
                                        }
                                        else
                                        {
                                            // Tags neither equal nor one step ahead cannot be
                                            // paired.
                                            ++BinErrors[channelSelected][(int)BinErrorType.WRONG_TAG_ID];
                                            if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                            {
                                                BinErrorDesc.Add("Previous Val-2" + previousVal[1]);
                                                BinErrorDesc.Add("Previous Val-1" + previousVal[0]);
                                                BinErrorDesc.Add("Tag ID error" + m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "FALLING" + m_csvSeparator + nextTagValue + m_csvSeparator + nextIdValue + m_csvSeparator + nextTimeValue);
                                            }
                                        }

                                        // Any falling edge that meets an open rising edge closes
                                        // it, whether or not the pair was binned.
                                        risingError = false;
                                    }
                                    else
                                    {
                                        // A falling edge with no open rising edge is only counted.
                                        // Its description line prints the tag, hit id and time
                                        // kept from earlier words, since this branch does not
                                        // decode the current word's fields.
                                        ++BinErrors[channelSelected][(int)BinErrorType.FALLING_AFTER_FALLING];
                                        if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                        {
                                            BinErrorDesc.Add("Previous Val-2" + previousVal[1]);
                                            BinErrorDesc.Add("Previous Val-1" + previousVal[0]);
                                            BinErrorDesc.Add("Falling After falling" + m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "FALLING" + m_csvSeparator + previousTagValue + m_csvSeparator + previousIdValue + m_csvSeparator + nextTimeValue);
                                        }
                                    }
                                    // For a falling edge that closed no pair, the stored row also
                                    // carries the values kept from earlier words.
                                    previousVal[1] = previousVal[0];
                                    previousVal[0] = m_csvSeparator + nbWordProcessed + m_csvSeparator + String.Format("0x{0:X}", data32) + m_csvSeparator + channelSelected + m_csvSeparator + "FALLING" + m_csvSeparator + nextTagValue + m_csvSeparator + nextIdValue + m_csvSeparator + nextTimeValue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            continueProcessFile = false;
                            if (ex is EndOfStreamException)
                            {
                            }
                            else if (ex is IndexOutOfRangeException)
                            {
                                // Bin indexes are either 12-bit or range-checked, so this comes
                                // from a channel number at or above NbChannels.
                                error = "Bining index out of range during conversion : " + ex.StackTrace;
                            }
                            else
                                error = "IO access during read or write file : " + ex.Message;
                        }
                    }

                    if (!DataHistoOnly)
                    {
                        if (MultiChannels)
                        {
                            string data = @"Index" + m_csvSeparator;
                            for (int i = 0; i < NbChannels; i++)
                            {
                                data += @"CH" + i.ToString() + "[NB=" + NbBinEvents[i].ToString() + "]" + m_csvSeparator;
                            }
                            m_write(data);
                            for (int j = 0; j < NbBins; j++)
                            {
                                data = j.ToString() + m_csvSeparator;
                                for (int i = 0; i < NbChannels; i++)
                                    data += (DataHisto[i][j] + 1).ToString() + m_csvSeparator;
                                m_write(data);
                            }
                        }
                        else
                        {
                            m_write(@"Index" + m_csvSeparator + @"CH" + SelectedChannels[0].ToString() + "[NB=" + NbBinEvents[SelectedChannels[0]].ToString() + "]");
                            for (int j = 0; j < NbBins; j++)
                                m_write(j.ToString() + m_csvSeparator + (DataHisto[SelectedChannels[0]][j] + 1).ToString());
                        }
                    }
                }
                catch
                {
                    inFile.Close();
                    // Covers failures of the histogram writes after the loop.
                    error = @"IO access during Time histogram csv write file (file probably opened in other application";
                }
                inFile.Close();
            }
            else
            {
                error = @"Input file doesn't exist anymore, impossible to convert";
            }
            if (null != m_close)
                m_close();
            m_end(error);
            // Cleared after m_end, as in the other process methods.
            m_tProcess = null;
        }


        /// <summary>
        /// Writes two report files next to FilenameOut when error descriptions exist. It returns
        /// null on success, or when there is nothing to write, and a message on an IO failure.
        /// x_errorDetected becomes true once the description file has been written.
        /// </summary>
        public string writeErrors(out bool x_errorDetected)
        {
            string ret = null;
            x_errorDetected = false;
            try
            {
                // More than one entry means at least one error line beyond the header that the
                // TimeDiff run adds.
                if (BinErrorDesc.Count > 1)
                {
                    // Example: FilenameOut run.csv gives run.ErrorDesc.csv here and
                    // run.ErrorBin.csv below.
                    string errorDescName = String.Format("{0}.csv", Path.ChangeExtension(FilenameOut, ".ErrorDesc"));
                    // Write error description
                    StreamWriter errors = File.CreateText(errorDescName);
                    for (int i = 0; i < BinErrorDesc.Count; i++)
                    {
                        errors.WriteLine(BinErrorDesc[i]);
                    }
                    x_errorDetected = true;
                    errors.Close();

                    errorDescName = String.Format("{0}.csv", Path.ChangeExtension(FilenameOut, ".ErrorBin"));
                    // Write Error Bin Report
                    errors = File.CreateText(errorDescName);
                    string data = @"Error Type" + m_csvSeparator;
                    if (MultiChannels)
                    {
                        for (int i = 0; i < NbChannels; i++)
                        {
                            data += @"CH" + i.ToString() + m_csvSeparator;
                        }
                        errors.WriteLine(data);
                        // One row per BinErrorType, five in all, each followed by one count per
                        // channel. The row count is taken from channel 0's array, which has the
                        // same length as the others.
                        for (int i = 0; i < BinErrors[0].Length; i++)
                        {
                            data = ((BinErrorType)i).ToString();
                            for (int j = 0; j < BinErrors.Length; j++)
                            {
                                data += m_csvSeparator + BinErrors[j][i];
                            }
                            errors.WriteLine(data);
                        }

                    }
                    else
                    {
                        // Single-channel mode reports only SelectedChannels[0], even though errors
                        // were counted for every channel.
                        data += @"CH" + SelectedChannels[0].ToString();
                        errors.WriteLine(data);
                        for (int i = 0; i < BinErrors[SelectedChannels[0]].Length; i++)
                        {
                            data = ((BinErrorType)i).ToString() + m_csvSeparator + BinErrors[SelectedChannels[0]][i];
                            errors.WriteLine(data);
                        }
                    }
                    errors.Close();
                }
            }
            catch
            {
                // An exception thrown after the description file was written leaves
                // x_errorDetected true, and the message is still returned.
                ret = "IO access during write on Error files (file probably opened in other application)";
            }
            return ret;
        }

    }
}
