/*
 * Holds the state of one figure of up to four amplitude histogram plots: which channels are drawn,
 * the X range in bins and the Y range in counts. The constructor checks that the ChannelsSelection
 * has exactly NB_PLOTS entries and takes its own HistogramData through the copy constructor.
 * autoscaleX, autoscaleY and checkTextEntries then read that histogram and the enable flags to set
 * the axes. Xmax is an exclusive end bin, so the default and autoscaled ranges run from a bin
 * index up to at most NbBins. checkTextEntries also rewrites the selected channels in place and
 * returns getBins, a one-line summary of per-channel event totals.
 */
using System;
using System.Linq;

namespace PritaRel.Tools
{
    public class AmplHistoPlot
    {
        /// <summary>
        /// Fixed number of plots per figure; the constructor rejects selections of any other
        /// length, and every loop over plots runs exactly this many times.
        /// </summary>
        public const uint NB_PLOTS = 4;

        public struct Color
        {
            public Color(byte x_red, byte x_green, byte x_blue)
            {
                this.Red = x_red;
                this.Green = x_green;
                this.Blue = x_blue;
            }
            public byte Red;
            public byte Green;
            public byte Blue;
        }

        /// <summary>
        /// Per-channel bin counts as Data[channel][bin], one event total per channel in
        /// NbBinEvents, and error counters in BinErrors, each row of which is NbErrorType long.
        /// </summary>
        public class HistogramData : ICloneable
        {
            public UInt64[][] Data
            {
                private set;
                get;
            }
            public UInt16 NbBins
            {
                get;
                private set;
            }
            public UInt16 NbChannels
            {
                get;
                private set;
            }
            public UInt64[] NbBinEvents
            {
                get;
                private set;
            }
            public Byte NbErrorType
            {
                get;
                private set;
            }
            public UInt64[][] BinErrors
            {
                get;
                private set;
            }

            // Cloning constructor
            public object Clone()
            {
                return new HistogramData(this);
            }

            /// <summary>
            /// Copies the sizes and clones the three outer arrays. NbBinEvents holds plain values,
            /// so its copy is independent. Clone on a jagged array copies only the row references,
            /// so the rows of Data and BinErrors stay shared with x_another. A write into a row, or
            /// clearData, on either object is seen by both.
            /// </summary>
            public HistogramData(HistogramData x_another)
            {
                this.NbBins = x_another.NbBins;
                this.NbErrorType = x_another.NbErrorType;
                this.NbChannels = x_another.NbChannels;
                // As memory allocation is already done, no more allocation is necessary
                // --> just call 'Clone' that will make a shadow copy (copy of references)
                this.NbBinEvents = (UInt64[])x_another.NbBinEvents.Clone();
                this.Data = (UInt64[][])x_another.Data.Clone();
                this.BinErrors = (UInt64[][])x_another.BinErrors.Clone();
            }

            // Real constructor
            public HistogramData(UInt16 x_channels, UInt16 x_nbBins, Byte x_nbErrorType)
            {
                this.NbBins = x_nbBins;
                this.NbErrorType = x_nbErrorType;
                this.NbChannels = x_channels;
                this.NbBinEvents = new UInt64[x_channels];
                this.Data = new UInt64[x_channels][];
                for (UInt32 i = 0; i < x_channels; i++)
                {
                    this.Data[i] = new UInt64[NbBins];
                }
                // BinErrors gets one row more than Data; for 8 channels and 3 error types that is
                // 9 rows of 3 counters.
                this.BinErrors = new UInt64[x_channels + 1][];
                for (Int32 i = 0; i < (x_channels + 1); i++)
                {
                    this.BinErrors[i] = new UInt64[x_nbErrorType];
                }
            }

            /// <summary>
            /// Zeroes the event totals and every bin of every channel, leaving BinErrors as it is.
            /// On an instance made by the copy constructor the Data rows are shared, so the
            /// source's bins are zeroed too.
            /// </summary>
            public void clearData()
            {
                Array.Clear(this.NbBinEvents, 0, this.NbBinEvents.Length);
                for (UInt32 i = 0; i < this.NbChannels; i++)
                {
                    Array.Clear(this.Data[i], 0, this.Data[i].Length);
                }
            }
        }   // End of 'HistogramData' class

        /// <summary>
        /// Pairs each plot slot with a channel index and an enable flag. Both arrays are stored by
        /// reference, so later writes by checkTextEntries land in the caller's array.
        /// </summary>
        public class ChannelsSelection
        {
            public UInt32[] Channels
            {
                get;
                private set;
            }
            public Boolean[] ChannelsEn
            {
                get;
                private set;
            }
            public Boolean MultiChannel
            {
                get;
                set;
            }

            public ChannelsSelection(UInt32[] x_channels, Boolean[] x_chEn, Boolean x_multiChannel, UInt32 x_nbMaxChannels)
            {
                // Only the upper bound is checked, and it covers every entry whether enabled or
                // not; with x_nbMaxChannels 8, channel 8 is rejected and 7 accepted. LINQ Max
                // throws InvalidOperationException on an empty array.
                if (x_channels.Max() >= x_nbMaxChannels)
                {
                    throw new OverflowException(String.Format("Channel selected is over the allowed max. allowed channel ({0})", x_nbMaxChannels));
                }
                this.Channels = x_channels;
                this.ChannelsEn = x_chEn;
                this.MultiChannel = x_multiChannel;
            }
        }   // End of 'ChannelsSelection' class

        public UInt16 Xmin
        {
            set;
            get;
        }

        public UInt16 Xmax
        {
            set;
            get;
        }

        public Boolean Ylog
        {
            set;
            get;
        }

        public UInt64 Ymin
        {
            set;
            get;
        }

        public UInt64 Ymax
        {
            set;
            get;
        }

        public Boolean IsMonitored
        {
            get;
            private set;
        }

        public ChannelsSelection ChannelsSelected
        {
            get;
            private set;
        }

        public String FileName
        {
            set;
            get;
        }
        
        public String PlotType
        {
            set;
            get;
        }

        public HistogramData Histogram
        {
            get;
            set;
        }

        public Boolean Errors
        {
            set;
            get;
        }

        public AmplHistoPlot(ChannelsSelection x_channelSelection, HistogramData x_histo, Boolean x_isMonitored = false)
        {
            // Both arrays must have exactly NB_PLOTS entries, because every later loop indexes
            // them from 0 to NB_PLOTS - 1 with no further check.
            if ((x_channelSelection.Channels.Length != NB_PLOTS) || (x_channelSelection.ChannelsEn.Length != NB_PLOTS))
            {
                throw new IndexOutOfRangeException(String.Format("The Channel selection / enable differs from declared size of {0} plots per figure", NB_PLOTS));
            }
            this.ChannelsSelected = x_channelSelection;
            this.IsMonitored = x_isMonitored;
            // Takes its own HistogramData through the copy constructor; its bin rows remain shared
            // with x_histo.
            this.Histogram = new HistogramData(x_histo);
            // Defaults to a logarithmic axis from 1 to 10000 counts; the lower bound of 1 suits a
            // log scale, on which 0 cannot be drawn.
            this.Ymin = 1;
            this.Ymax = 10000;
            this.Ylog = true;
            this.setDefaultXscale();
        }

        /// <summary>
        /// Full range: Xmin 0 and Xmax NbBins, one past the last bin index.
        /// </summary>
        public void setDefaultXscale()
        {
            this.Xmin = 0;
            this.Xmax = this.Histogram.NbBins;
        }

        /// <summary>
        /// Sets Ymin to 1 on a log axis and 0 on a linear one, then raises Ymax to the highest bin
        /// among enabled plots. If nothing exceeds Ymin, Ymax becomes Ymin + 1000 so the range
        /// never collapses; a log axis with all bins at zero gives 1..1001.
        /// </summary>
        public void autoscaleY()
        {
            this.Ymin = (this.Ylog) ? (UInt64)1 : (UInt64)0;
            this.Ymax = this.Ymin;
            for (Byte i = 0; i < NB_PLOTS; i++)
            {
                if (this.ChannelsSelected.ChannelsEn[i])
                {
                    // Channels[i] indexes Data directly, so it must be below NbChannels.
                    UInt64 max = this.Histogram.Data[this.ChannelsSelected.Channels[i]].Max();
                    if (this.Ymax < max)
                    {
                        this.Ymax = max;
                    }
                }
            }
            if (this.Ymax <= this.Ymin)
            {
                this.Ymax = this.Ymin + 1000;
            }
        }

        /// <summary>
        /// Autoscale the X-axis by stripping zeros bins at the extrema of the histogram.
        /// Full range if all bins are 0 (should not apppend)
        /// </summary>
        public void autoscaleX()
        {
            // Starts from an inverted range, with Xmax 0 and Xmin at the last bin, so that any
            // nonzero bin of an enabled channel pulls both ends toward the data.
            Xmax = 0;
            Xmin = (UInt16)(this.Histogram.NbBins - 1);
            // Go through all the channels if they are enabled
            for (Byte u8_chIndex = 0; u8_chIndex < NB_PLOTS; ++u8_chIndex)
            {
                if (this.ChannelsSelected.ChannelsEn[u8_chIndex])
                {
                    // Initialize for each channel
                    Int32 s32_firstNonZeroBin = -1;
                    // -1 and NbBins are sentinels for a channel with no nonzero bin; the range
                    // checks below ignore them, so such a channel leaves Xmin and Xmax unchanged.
                    Int32 s32_lastNonZeroBin = Histogram.NbBins;

                    // Find the first and last non-zero bin location
                    //  - Scan from first to last bin
                    for (int i = 0; i < Histogram.NbBins; ++i)
                    {
                        if (Histogram.Data[this.ChannelsSelected.Channels[u8_chIndex]][i] > 0)
                        {
                            s32_firstNonZeroBin = i;
                            break;  // Stop as soon as the first is found
                        }
                    }
                    //  - Scan from last to first bin
                    for (Int32 i = Histogram.NbBins - 1; i >= 0; --i)
                    {
                        if (Histogram.Data[this.ChannelsSelected.Channels[u8_chIndex]][i] > 0)
                        {
                            s32_lastNonZeroBin = i;
                            break;  // Stop as soon as the first is found
                        }
                    }

                    // Save the first and last non zeros bins across the channels
                    if (Xmax < s32_lastNonZeroBin && s32_lastNonZeroBin < Histogram.NbBins)
                    {
                        Xmax = (UInt16)s32_lastNonZeroBin;
                    }
                    if (Xmin > s32_firstNonZeroBin && s32_firstNonZeroBin >= 0)
                    {
                        Xmin = (UInt16)s32_firstNonZeroBin;
                    }
                }
            }
            // Special case: all histogram are 0 --> show the full range of bins
            if (Xmax == 0 && Xmin == (UInt16)(this.Histogram.NbBins - 1))
            {
                Xmax = Xmin;
                Xmin = 0;
            }
            // Makes Xmax exclusive, matching setDefaultXscale: data ending in bin 500 gives Xmax
            // 501, and all-zero data gives NbBins.
            ++Xmax;
        }

        // This function throws an exception if text entries are wrong or inconsistent
        // Returns a string with the content of all bins
        public String checkTextEntries(String x_xmin, String x_xmax, String x_ymin, String x_ymax, String[] x_chNum)
        {
            // All four numbers are parsed before any property changes. The axes are stored only
            // after every range check passes, so a rejected entry leaves them as they were.
            String param = "";
            UInt64 newYmin = this.Ymin;
            UInt64 newYmax = this.Ymax;
            UInt16 newXmin = this.Xmin;
            UInt16 newXmax = this.Xmax;

            try
            {
                // param records which field is being parsed, so the rethrown message can name it.
                param = "Ymin"; newYmin = Convert.ToUInt64(x_ymin);
                param = "Ymax"; newYmax = Convert.ToUInt64(x_ymax);
                param = "Xmin"; newXmin = Convert.ToUInt16(x_xmin);
                param = "Xmax"; newXmax = Convert.ToUInt16(x_xmax);
            }
            catch (Exception x_ex)
            {
                // Only FormatException and OverflowException are turned into messages naming
                // param. Convert raises these for non-numeric text and for values outside the
                // target type; for example, an Xmax of 70000 overflows UInt16.
                if (x_ex is FormatException)
                {
                    throw new FormatException("Error : Format of '" + param + "' is not an integer");
                }
                else if (x_ex is OverflowException)
                {
                    throw new OverflowException("Error : Format of '" + param + "' is out of range");
                }
            }
            // Xmax is exclusive, so it may equal NbBins, while Xmin must be strictly below Xmax
            // and Ymin strictly below Ymax. With 1024 bins, Xmin 0 and Xmax 1024 pass, but Xmin 5
            // and Xmax 5 throw.
            if (newXmax > this.Histogram.NbBins)
            {
                throw new OverflowException("Error : Xmax > Nb Bins");
            }
            if (newXmin >= newXmax)
            {
                throw new OverflowException("Error : Xmin > Xmax");
            }
            if (newYmin >= newYmax)
            {
                throw new OverflowException("Error : Ymin > Ymax");
            }
            // From here on the axes are already changed. An error in the channel loop below throws
            // with the new axes kept and with the channels of earlier plots already rewritten.
            this.Xmax = newXmax;
            this.Xmin = newXmin;
            this.Ymin = newYmin;
            this.Ymax = newYmax;

            for (Byte i = 0; i < NB_PLOTS; i++)
            {
                if (this.ChannelsSelected.ChannelsEn[i])
                {
                    param = "Plot" + i.ToString() + " channel";
                    // Parsed outside the try above, so a non-numeric channel surfaces as Convert's
                    // own FormatException.
                    UInt16 tmpChannel = Convert.ToUInt16(x_chNum[i]);

                    if (tmpChannel >= this.Histogram.NbChannels)
                    {
                        throw new OverflowException("Error : Channel number on plot" + tmpChannel.ToString() + "' is >= " + this.Histogram.NbChannels.ToString());
                    }
                    // Compares only against earlier enabled plots, whose Channels entries already
                    // hold their new values because plots are processed in order. If plots 0 and 2
                    // are enabled and both set to 3, plot 2 throws; a match with a disabled plot
                    // is allowed.
                    for (UInt16 j = 0; j < i; j++)
                    {
                        if (this.ChannelsSelected.Channels[j] == tmpChannel && this.ChannelsSelected.ChannelsEn[j])
                        {
                            throw new Exception("Error : Channel number on plot" + j.ToString() + " is the same than on plot" + i.ToString());
                        }
                    }
                    // Written into ChannelsSelected.Channels, which is the array the caller passed
                    // to ChannelsSelection.
                    this.ChannelsSelected.Channels[i] = tmpChannel;
                }
            }
            return this.getBins();
        }

        /// <summary>
        /// Lists all NB_PLOTS slots, enabled or not, as "CH&lt;channel&gt;= &lt;events&gt;"
        /// followed by three spaces each, taking the totals from NbBinEvents rather than from the
        /// bins.
        /// </summary>
        public String getBins()
        {
            String log = "";
            for (Byte i = 0; i < NB_PLOTS; i++)
            {
                log += "CH" + this.ChannelsSelected.Channels[i].ToString() + "= " + this.Histogram.NbBinEvents[this.ChannelsSelected.Channels[i]].ToString() + "   ";
            }
            return log;
        }
    }
}
