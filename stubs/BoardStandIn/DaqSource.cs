// Stand-in for the front-end board, for runs and tests without hardware: the readout data the
// board produces between readout start and stop, in the data word format the DAQ file decoder
// reads, at a modest rate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace BoardStandIn {
    /// <summary>
    /// Spills of events: spill header + spill time, events (gtrig header, per channel a rising and a
    /// falling hit time and a high- and a low-gain amplitude, gtrig trailers 1 and 2), spill trailers
    /// A and B + spill time. Stop closes the open spill and adds the DAQ END word.
    /// </summary>
    public sealed class DaqSource {
        const uint c_spillHeader = 0x0, c_gtrigHeader = 0x1, c_hitTime = 0x2, c_hitAmplitude = 0x3, c_gtrigTrailer1 = 0x4,
            c_gtrigTrailer2 = 0x5, c_spillTrailer = 0x6, c_spillTime = 0x7, c_special = 0xF;
        const uint c_ampCompareHG = 0x2, c_ampCompareLG = 0x3, c_daqEnd = 0x10000;
        const int c_timePeriod = 4000;          // hit time coarse counter period (hit ID counts periods)
        const int c_maxPending = 8 << 20;       // bytes kept for a reader that does not read

        readonly object m_lock = new object();
        readonly List<byte> m_pending = new List<byte>();
        readonly Stopwatch m_clock = new Stopwatch();
        readonly Random m_random = new Random(1);
        long m_events;
        int m_eventsInSpill;
        bool m_spillOpen, m_ended;
        uint m_spillTag, m_gtrigTag;

        public int EventsPerSecond = 500, EventsPerSpill = 100, Channels = 8;
        internal Func<byte> BoardId = () => 0;
        public bool Running { get; private set; }

        internal void Start() {
            lock (m_lock) {
                m_pending.Clear();
                m_ended = false;
                m_events = 0;
                m_clock.Restart();
                Running = true;
            }
        }

        internal void Stop() {
            lock (m_lock) {
                if (!Running) {
                    return;
                }
                produce();
                if (m_spillOpen) {
                    closeSpill();
                }
                add((c_special << 28) | ((uint)BoardId() << 21) | c_daqEnd);
                Running = false;
                m_ended = true;
                Monitor.PulseAll(m_lock);
            }
        }

        /// <summary>Drops what the reader has not taken (readout IN DMA reset).</summary>
        public void Clear() {
            lock (m_lock) {
                m_pending.Clear();
                m_ended = false;
            }
        }

        internal void PowerOn() {
            lock (m_lock) {
                Running = m_spillOpen = false;
                m_spillTag = m_gtrigTag = 0;
                Clear();
            }
        }

        /// <summary>
        /// Bulk IN read: returns x_count bytes once produced; after stop, what is left as one short
        /// transfer (0 bytes when nothing is left), once. Returns -1 on timeout.
        /// </summary>
        public int Read(byte[] x_buffer, int x_offset, int x_count, int x_timeoutMs) {
            var l_wait = Stopwatch.StartNew();
            lock (m_lock) {
                while (true) {
                    produce();
                    if (m_pending.Count >= x_count || m_ended) {
                        int l_len = Math.Min(x_count, m_pending.Count);
                        m_ended &= m_pending.Count >= x_count;
                        m_pending.CopyTo(0, x_buffer, x_offset, l_len);
                        m_pending.RemoveRange(0, l_len);
                        return l_len;
                    }
                    int l_left = x_timeoutMs - (int)l_wait.ElapsedMilliseconds;
                    if (l_left <= 0) {
                        return -1;
                    }
                    Monitor.Wait(m_lock, Math.Min(l_left, 10));
                }
            }
        }

        // Events due by now at EventsPerSecond; a reader too slow for them loses events, as with a
        // full FIFO.
        void produce() {
            if (!Running) {
                return;
            }
            long l_due = (long)(m_clock.Elapsed.TotalSeconds * EventsPerSecond);
            for (; m_events < l_due; m_events++) {
                if (m_pending.Count > c_maxPending) {
                    m_events = l_due;
                    break;
                }
                if (!m_spillOpen) {
                    openSpill();
                }
                addEvent();
                if (++m_eventsInSpill >= EventsPerSpill) {
                    closeSpill();
                }
            }
        }

        void openSpill() {
            m_spillTag = (m_spillTag + 1) & 0xFFFF;
            add((c_spillHeader << 28) | ((uint)BoardId() << 21) | m_spillTag);
            add((c_spillTime << 28) | timeUs(0xFFFFFFF));
            m_spillOpen = true;
            m_eventsInSpill = 0;
        }

        void closeSpill() {
            uint l_board = (uint)BoardId() << 21;
            add((c_spillTrailer << 28) | l_board | m_spillTag);
            // Trailer B: bit 20 set, temperature (10 bits) at bit 8, HR (8 bits) at bit 0.
            add((c_spillTrailer << 28) | l_board | (1u << 20) | ((uint)(400 + m_random.Next(8)) << 8) | (uint)m_random.Next(256));
            add((c_spillTime << 28) | timeUs(0xFFFFFFF));
            m_spillOpen = false;
        }

        void addEvent() {
            m_gtrigTag = (m_gtrigTag + 1) & 0xFFFFFFF;
            add((c_gtrigHeader << 28) | m_gtrigTag);
            uint l_tag = (m_gtrigTag & 7) << 18;
            for (uint l_ch = 0; l_ch < Channels; l_ch++) {
                uint l_chTag = (l_ch << 21) | l_tag;
                // Rising then falling edge; a falling edge past the period end counts in the next hit ID.
                int l_period = m_random.Next(3), l_rise = m_random.Next(c_timePeriod);
                int l_fall = l_rise + 40 + (int)l_ch * 10 + Math.Abs(gauss(8));
                add((c_hitTime << 28) | l_chTag | ((uint)l_period << 16) | (uint)l_rise);
                add((c_hitTime << 28) | l_chTag | ((uint)((l_period + l_fall / c_timePeriod) & 3) << 16) | (1u << 15) | (uint)(l_fall % c_timePeriod));
                // Amplitudes: a pedestal, or a few photo-electron peaks above it.
                int l_pe = m_random.Next(5);
                int l_hg = clamp12(200 + (int)l_ch * 20 + l_pe * 150 + gauss(12));
                add((c_hitAmplitude << 28) | l_chTag | (c_ampCompareHG << 12) | (uint)l_hg);
                add((c_hitAmplitude << 28) | l_chTag | (c_ampCompareLG << 12) | (uint)clamp12(100 + l_hg / 10 + gauss(3)));
            }
            add((c_gtrigTrailer1 << 28) | m_gtrigTag);
            add((c_gtrigTrailer2 << 28) | timeUs(0xFFFFF));
        }

        uint timeUs(uint x_mask) {
            return (uint)(m_clock.Elapsed.Ticks / 10) & x_mask;
        }

        int gauss(double x_sigma) {
            double l_u = 1.0 - m_random.NextDouble();
            return (int)(x_sigma * Math.Sqrt(-2.0 * Math.Log(l_u)) * Math.Cos(2.0 * Math.PI * m_random.NextDouble()));
        }

        static int clamp12(int x_value) {
            return Math.Max(0, Math.Min(0xFFF, x_value));
        }

        void add(uint x_word) {
            m_pending.Add((byte)x_word);
            m_pending.Add((byte)(x_word >> 8));
            m_pending.Add((byte)(x_word >> 16));
            m_pending.Add((byte)(x_word >> 24));
        }
    }
}
