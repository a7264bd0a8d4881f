/*
 * Holds the view settings of a figure of four amplitude plots: X and Y axis ranges, a log flag and
 * which data channel each plot slot shows. It works over its own PlotData copy of per-channel
 * sample arrays. The constructor checks the channel selection size, copies the data and sets
 * default ranges. autoscaleX and autoscaleY recompute ranges from the data. checkTextEntries
 * parses user-typed bounds and channel numbers and checks them against the data before storing
 * them.
 */
using System;
using System.Linq;
using static PritaRel.Tools.AmplHistoPlot;

namespace PritaRel.Tools
{
    public class AmplPlot
    {
        /// <summary>
        /// Number of plot slots per figure; the constructor requires the channel numbers and the
        /// enable flags of the selection to have exactly this length.
        /// </summary>
        public const uint NB_PLOTS = 4;

        public ushort Xmin { get; set; }
        public ushort Xmax { get; set; }
        public bool Ylog { get; set; }
        public double Ymin { get; set; }
        public double Ymax { get; set; }

        public bool IsMonitored { get; }
        public ChannelsSelection ChannelsSelected { get; }
        public string FileName { get; set; }      
        public string PlotType { get; set; }

        public PlotData Data
        {
            get; set;
        }

        public AmplPlot(ChannelsSelection x_channelSelection, PlotData x_data, bool x_isMonitored = false)
        {
            // The other methods index both arrays by plot slot 0..3, so a different length is
            // rejected here rather than failing later in a loop.
            if ((x_channelSelection.Channels.LongLength != NB_PLOTS) || (x_channelSelection.ChannelsEn.LongLength != NB_PLOTS))
            {
                throw new IndexOutOfRangeException($"The Channel selection / enable differs from declared size of {NB_PLOTS} plots per figure");
            }

            ChannelsSelected = x_channelSelection;
            IsMonitored = x_isMonitored;
            // The copy constructor clones only the outer arrays, so the per-channel sample arrays
            // are still the ones held by x_data, and changes to their contents show on both sides.
            Data = new PlotData(x_data);
            
            // Defaults are a linear Y axis from 0 to 5000 and the full X range of the data.
            Ymin = 0;
            Ymax = 5000;
            Ylog = false;

            setDefaultXscale();
        }

        /// <summary>
        /// Shows the whole sample range, from 0 to the per-channel array length Data.Xmax.
        /// </summary>
        public void setDefaultXscale()
        {
            Xmin = 0;
            Xmax = Data.Xmax;
        }

        /// <summary>
        /// May throw an exception when calculating the max from the monitored channel data
        /// </summary>
        public void autoscaleY()
        {
            // The lower bound is 1 in log mode, since a log axis cannot start at 0, and 0
            // otherwise; Ymax starts there so the loop only raises it.
            Ymin = (ulong)(Ylog ? 1 : 0);
            Ymax = Ymin;

            for (byte channel = 0; channel < NB_PLOTS; ++channel)
            {
                if (ChannelsSelected.ChannelsEn[channel])
                {
                    // Each enabled slot looks up the data channel it shows; Enumerable.Max throws
                    // InvalidOperationException when that channel's array is empty, as it is when
                    // Data.Xmax is 0.
                    double yChMax = Data.Data[ChannelsSelected.Channels[channel]].Max();
                    if (Ymax < yChMax)
                    {
                        Ymax = yChMax;
                    }
                }
            }

            // Rounds up so the top of the axis is an integer at or above the largest sample, e.g.
            // 812.3 gives 813.
            Ymax = Math.Ceiling(Ymax);

            //required when all data are equal
            if (Ymax <= Ymin)
            {
                // Example: in log mode with every sample 0, Ymax stays at 1, equals Ymin, and
                // becomes 1001.
                Ymax = Ymin + 1000;
            }
        }

        /// <summary>
        /// May throw an exception when calculating the max of the monitored Index
        /// </summary>
        public void autoscaleX()
        {
            Xmin = 0;
            // Takes the largest index among all channels, enabled or not; the uint to ushort cast
            // keeps only the low 16 bits in an unchecked context, so 70000 would give 4464.
            Xmax = (ushort)Data.Index.Max();
        }

        public void checkTextEntries(string x_xmin, string x_xmax, string x_ymin, string x_ymax, string[] x_chNum)
        {
            // quantityName follows the field being parsed, in the order Ymin, Ymax, Xmin, Xmax, so
            // the rethrown FormatException or OverflowException names it; X values must fit a
            // ushort (0..65535).
            string quantityName = "";
            double ymin = Ymin;
            double ymax = Ymax;
            ushort xmin = Xmin;
            ushort xmax = Xmax;

            try
            {
                quantityName = "Ymin";
                ymin = Convert.ToDouble(x_ymin);
                quantityName = "Ymax";
                ymax = Convert.ToDouble(x_ymax);
                quantityName = "Xmin";
                xmin = Convert.ToUInt16(x_xmin);
                quantityName = "Xmax";
                xmax = Convert.ToUInt16(x_xmax);
            }
            catch (Exception ex)
            {
                if (ex is FormatException)
                {
                    throw new FormatException("Error : Format of '" + quantityName + "' is not an integer");
                }
                else if (ex is OverflowException)
                {
                    throw new OverflowException("Error : Format of '" + quantityName + "' is out of range");
                }
            }

            // All range checks run before any property is assigned, so a failing check leaves the
            // four bounds unchanged; Xmax may equal Data.Xmax but not exceed it.
            if (xmax > Data.Xmax)
            {
                throw new OverflowException("Error : Xmax overflow wrt data");
            }

            // Equal bounds are rejected as well as reversed ones.
            if (xmin >= xmax)
            {
                throw new OverflowException("Error : Xmin > Xmax");
            }

            if (ymin >= ymax)
            {
                throw new OverflowException("Error : Ymin > Ymax");
            }
            Xmax = xmax;
            Xmin = xmin;
            Ymin = ymin;
            Ymax = ymax;

            // Channel numbers are read only for enabled slots, with x_chNum indexed by slot;
            // disabled slots keep their current channel.
            for (byte plot = 0; plot < NB_PLOTS; ++plot)
            {
                if (ChannelsSelected.ChannelsEn[plot])
                {
                    quantityName = "Plot" + plot + " channel";
                    byte ch_num = Convert.ToByte(x_chNum[plot]);

                    if (ch_num >= Data.NbChannels)
                    {
                        throw new OverflowException("Error : Channel number on plot" + ch_num + "' is >= " + Data.NbChannels);
                    }

                    // Compares with the slots before this one, whose channels were already updated
                    // earlier in this loop, so two enabled slots cannot show the same channel; a
                    // disabled slot may share it.
                    for (byte pl = 0; pl < plot; ++pl)
                    {
                        if (ChannelsSelected.Channels[pl] == ch_num && ChannelsSelected.ChannelsEn[pl])
                        {
                            throw new Exception("Error : Channel number on plot" + pl + " is the same than on plot" + plot);
                        }
                    }

                    // Assigned slot by slot, so if a later slot fails its check, the axis bounds
                    // and the earlier slots' channels have already changed.
                    ChannelsSelected.Channels[plot] = ch_num;
                }
            }
        }

        /// <summary>
        /// Per-channel store: Data[channel][x] with Xmax samples per channel, one Index value per
        /// channel, and a conversion function and a name per channel.
        /// </summary>
        public class PlotData : ICloneable
        {
            public object Clone()
            {
                return new PlotData(this);
            }

            public ushort Xmax { get; }
            public ushort NbChannels { get; }

            public double[][] Data { get; private set; }
            public uint[] Index { get; private set; }

            public Func<ushort, double>[] Conversion { get; set; }
            public string[] Name { get; set; }

            public PlotData(PlotData x_another)
            {
                Xmax = x_another.Xmax;
                NbChannels = x_another.NbChannels;
                // Array.Clone is shallow: the new outer arrays hold the same channel sample
                // arrays, delegates and strings as x_another.
                Data = (double[][])x_another.Data.Clone();
                Index = (uint[])x_another.Index.Clone();
                Conversion = (Func<ushort, double>[])x_another.Conversion.Clone();
                Name = (string[])x_another.Name.Clone();
            }

            public PlotData(ushort x_channels, ushort x_max)
            {
                Xmax = x_max;
                NbChannels = x_channels;

                Index = new uint[x_channels];
                Data = new double[x_channels][];
                for (int ch = 0; ch < x_channels; ++ch)
                {
                    Data[ch] = new double[Xmax];
                }

                // Conversion and Name entries start null here and are filled by the caller.
                Conversion = new Func<ushort, double>[x_channels];
                Name = new string[x_channels];
            }

            /// <summary>
            /// Zeroes every sample and index value in place, keeping array sizes, Conversion and
            /// Name.
            /// </summary>
            public void clearData()
            {
                for (int ch = 0; ch < NbChannels; ++ch)
                {
                    Array.Clear(Data[ch], 0, Data[ch].Length);
                }
                Array.Clear(Index, 0, Index.Length);
            }
        }
    }
}
