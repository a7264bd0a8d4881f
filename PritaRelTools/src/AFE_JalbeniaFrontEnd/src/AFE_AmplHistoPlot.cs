/*
 * Holds per-channel amplitude histograms and the view state for up to four overlaid channel plots:
 * axis limits, log scale and which channel each plot shows. Create copies the histograms and
 * per-channel event counts out of an AFE_DaqUtil, then fits both axes to the data of the enabled
 * plots. The SelectedChannel setter decides which plots are enabled and which channels they map
 * to, and autoscaleX, autoscaleY and checkTextEntries read that mapping. checkTextEntries
 * validates typed axis limits and channel numbers before storing them.
 */
using System;
using System.Linq;

namespace AFE_JalbeniaFrontEnd.src
{
    public class AFE_AmplHistoPlot
    {
        /// <summary>
        /// Number of plot slots; ChannelPlots always has this many entries, enabled or not.
        /// </summary>
        public const uint NB_PLOTS = 4;

        public AFE_AmplHistoPlot(uint l_selectedChannel, bool x_multiChannels, uint x_nbChannels, ushort x_bins)
        {
            MultiChannels = x_multiChannels;
            NbChannels    = x_nbChannels;
            NbBins        = x_bins;

            // The plots must exist before SelectedChannel is assigned below, because its setter
            // writes into them.
            ChannelPlots  = new ChannelPlot[NB_PLOTS];
            for (byte i = 0; i < ChannelPlots.Length; i++)
            {
                ChannelPlots[i] = new ChannelPlot(i);
            }

            Ymin = 1;
            Ymax = 10000;
            Ylog = true;
            setDefaultXscale();
            // MultiChannels is already set at this point, so the setter picks the right mapping.
            SelectedChannel = l_selectedChannel;
            Data            = new ulong[NbChannels][];
            for (int i = 0; i < NbChannels; i++)Data[i] = new ulong[NbBins];
            NbBinEvents = new ulong[NbChannels];
        }

        //----------------------
        static public AFE_AmplHistoPlot Create(AFE_DaqUtil x_daqToCsv)
        {
            // The constructor allocates Data as NbChannels arrays of NbBins, so the copy below
            // fills arrays of matching size.
            AFE_AmplHistoPlot l_plotAmpl = new AFE_AmplHistoPlot(x_daqToCsv.SelectedChannel, x_daqToCsv.MultiChannels, x_daqToCsv.NbChannels, x_daqToCsv.NbBins);
            for (int i = 0; i < x_daqToCsv.NbChannels; i++)
                Array.Copy(x_daqToCsv.DataHisto[i], 0, l_plotAmpl.Data[i], 0, x_daqToCsv.NbBins);
            
            Array.Copy(x_daqToCsv.NbBinEvents, l_plotAmpl.NbBinEvents, x_daqToCsv.NbBinEvents.Length);

            l_plotAmpl.autoscaleX();
            l_plotAmpl.autoscaleY();

            if (x_daqToCsv.AmplitudeIdSelected != AFE_DaqUtil.AmplitudeId.None)
                l_plotAmpl.FigureName = x_daqToCsv.FilenameIn + " (" + x_daqToCsv.AmplitudeIdSelected + ")";
            else
                l_plotAmpl.FigureName = x_daqToCsv.FilenameIn + " (" + x_daqToCsv.EdgeTypeSelected + ")";

            return l_plotAmpl;
        }

        //-------------------
        public void setDefaultXscale()
        {
            Xmin = 0;
            Xmax = NbBins;
        }

        //-------------------
        public void autoscaleY()
        {
            // Log scale starts at 1 because a zero count cannot be drawn on a log axis.
            Ymin = (ulong)(Ylog ? 1 : 0);
            Ymax = Ymin;

            for (byte ch = 0; ch < NB_PLOTS; ch++)
            {
                if (ChannelPlots[ch].m_enabled)
                {
                    // Takes the tallest bin of the channel this plot shows; disabled plots do not
                    // affect the scale.
                    ulong l_height = Data[ChannelPlots[ch].m_channel].Max();
                    if (Ymax < l_height) Ymax = l_height;
                }
            }
            // When every enabled channel is empty, the range is widened instead of left flat, e.g.
            // log scale gives Ymin 1, Ymax 1001.
            if (Ymax <= Ymin)Ymax = (Ymin + 1000);
        }

        //-------------------
        public void autoscaleX()
        {
            // Limits start inverted (Xmin at the last bin, Xmax at 0) so each enabled channel can
            // only widen them.
            Xmax = 0;
            Xmin = (ushort)(NbBins-1);

            for (byte ch = 0; ch < NB_PLOTS; ch++)
            {
                if (ChannelPlots[ch].m_enabled)
                {
                    // Search the extremum of the scale on X
                    // We search from both ends the bin which is not empty
                    int l_left=-1;
                    // l_left and l_right keep these out-of-range values when the channel is
                    // entirely zero, and the guards below then ignore that channel.
                    int l_right=NbBins;

                    for (int i = 0; i < NbBins; i++)         //We search from the left
                    {
                        if (Data[ChannelPlots[ch].m_channel][i]!=0)
                        {
                            l_left = i;
                            break;
                        }
                    }
                    for (int i = NbBins - 1; i >= 0; i--) // We search from the right
                    {
                        if (Data[ChannelPlots[ch].m_channel][i]!=0)
                        {
                            l_right = i;
                            break;
                        }
                    }
                    if(Xmax<l_right && l_right < NbBins) Xmax=(ushort)l_right;
                    if(Xmin>l_left && l_left>=0)Xmin=(ushort)l_left;
                }
            }

            // Case where there are no events
            if (Xmax == 0 && Xmin == (ushort)(NbBins - 1))
            {
                // No data: show the full range, 0 to NbBins after the increment below.
                Xmax = Xmin;
                Xmin = 0;
            }

            // Xmax becomes exclusive; with NbBins 1024 and nonzero bins 10 to 500, the result is
            // Xmin 10, Xmax 501.
            Xmax++;
        }

        //----------------------
        public ChannelPlot[] ChannelPlots { get; set; }
        /// <summary>
        /// One histogram per channel, indexed [channel][bin].
        /// </summary>
        public ulong[][] Data { get; set; }
        /// <summary>
        /// Event count per channel, shown in the info string returned by checkTextEntries.
        /// </summary>
        public ulong[] NbBinEvents { get; set; }
        public uint NbChannels { get; }
        public bool MultiChannels { get; }
        public ushort NbBins { get; }
        public ushort Xmin { get; set; }
        /// <summary>
        /// After autoscaleX this is one past the last non-empty bin, at most NbBins.
        /// </summary>
        public ushort Xmax { get; set; }
        public bool Ylog { get; set; }
        public bool Errors { get; set; }
        public string FigureName { get; set; }
        private uint m_selectedChannel;
        public uint SelectedChannel
        {
            get { return m_selectedChannel; }
            set
            {
                m_selectedChannel = value;
                // Single Channel Plot
                if (!MultiChannels)
                {
                    // Single-channel mode: only plot 0 is shown, and it displays the selected
                    // channel.
                    for (byte ch = 1; ch < NB_PLOTS; ch++)ChannelPlots[ch].m_enabled = false;
                    ChannelPlots[0].m_enabled = true;
                    ChannelPlots[0].m_channel = value;
                }
                // Multi Channels Plot
                else
                {
                    for (byte ch = 0; ch < NB_PLOTS; ch++)
                    {
                        ChannelPlots[ch].m_enabled = true;
                        // Multi-channel mode: the plots show consecutive channels, e.g. value 4
                        // maps plots 0 to 3 to channels 4 to 7.
                        ChannelPlots[ch].m_channel = ch + value;
                    }
                }
            }
        }

        public ulong Ymin { get; set; }
        public ulong Ymax { get; set; }

        //-------------------
        public class ChannelPlot
        {
            /// <summary>
            /// New plots start enabled and show channel equal to their slot index until
            /// SelectedChannel remaps them.
            /// </summary>
            public ChannelPlot(byte x_channel)
            {
                m_channel = x_channel;
                m_enabled = true;
            }
            public uint m_channel;
            public bool m_enabled;
        }

        //-------------
        public string checkTextEntries(string x_xmin, string x_xmax, string x_ymin, string x_ymax, string[] x_chNum)
        {
            string l_info = "";
            // Names the field being parsed, so a conversion failure can say which entry was bad.
            string l_throwMessage = "";

            // Keep Initial values if need to recover them
            UInt64 l_Ymin = Ymin;
            UInt64 l_Ymax = Ymax;
            UInt16 l_Xmin = Xmin;
            UInt16 l_Xmax = Xmax;

            // Check text entries
            try
            {
                l_throwMessage = "Ymin";
                l_Ymin = Convert.ToUInt64(x_ymin);
                l_throwMessage = "Ymax";
                l_Ymax = Convert.ToUInt64(x_ymax);
                l_throwMessage = "Xmin";
                l_Xmin = Convert.ToUInt16(x_xmin);
                l_throwMessage = "Xmax";
                l_Xmax = Convert.ToUInt16(x_xmax);
            }
            catch (Exception ex)
            {
                // Conversion errors are rethrown with the field name; the current limits are still
                // untouched at this point.
                if (ex is FormatException) throw new FormatException("Error : Format of '" + l_throwMessage + "' is not an integer");
                else if (ex is OverflowException) throw new OverflowException("Error : Format of '" + l_throwMessage + "' is out of range");
            }

            // Check X range

            if (l_Xmax > NbBins) throw new OverflowException("Error : Xmax > Nb Bins");
            Xmax = l_Xmax;

            // Compared with the newly stored Xmax, so the range needs at least one bin.
            if (l_Xmin >= Xmax) throw new OverflowException("Error : Xmin > Xmax");
            Xmin = l_Xmin;

            // Check Y range
            if (l_Ymin >= l_Ymax) throw new OverflowException("Error : Ymin > Ymax");
            Ymin = l_Ymin;
            Ymax = l_Ymax;

            // Check Channel numbers
            for (byte pl = 0; pl < NB_PLOTS; pl++)
            {
                if (ChannelPlots[pl].m_enabled)
                {
                    l_throwMessage = "Plot" + pl + " channel";
                    // Only enabled plots read their entry, so in single-channel mode only
                    // x_chNum[0] is parsed.
                    byte l_chNum = Convert.ToByte(x_chNum[pl]);
                    if (l_chNum >= NbChannels) throw new OverflowException("Error : Channel number on plot" + l_chNum + "' is >= " + NbChannels);

                    // Check that enabled channels are != 
                    for (byte i = 0; i < pl; i++)
                    {
                        // Compares with earlier plots whose channels were already updated in this
                        // loop, so the typed values are checked against each other.
                        if (ChannelPlots[i].m_channel == l_chNum && ChannelPlots[i].m_enabled) throw new Exception("Error : Channel number on plot" + i + " is the same than on plot" + pl);
                    }
                    ChannelPlots[pl].m_channel = l_chNum;

                    // Display bin entries in the window title bar to save time
                    l_info += "CH" + ChannelPlots[pl].m_channel + "= " + NbBinEvents[ChannelPlots[pl].m_channel] + "   ";
                }
            }

            return l_info;
        }
    }
}
