/*
 * Fills a histogram from a monitoring queue on a GLib timer. The timer starts in the constructor
 * and fires every refresh period until Dispose removes it. Each tick decodes queued items into the
 * histogram for at most half the period, then calls the refresh callback; while Writer is null, a
 * tick does nothing.
 */
using System;

namespace BabyMindFrontEnd.App {
    internal class DaqMonitoring : IDisposable {

        public UFE_PritaRel.ThreadSync.IUFE_ThreadSyncWriter Writer { get; set; }

        uint m_refreshTimerId;
        uint m_refreshPeriod;

        PritaRel.App.DaqProcess.AmplitudeId m_amplitudeId;
        PritaRel.Tools.AmplHistoPlot.HistogramData m_histogram;

        System.Action m_onRefreshCb;

        bool m_disposedValue = false;

        public DaqMonitoring(PritaRel.Tools.AmplHistoPlot.HistogramData x_histo, PritaRel.App.DaqProcess.AmplitudeId x_amplitudeId, System.Action x_onRefreshCb, uint x_refreshPeriod = 250)
        {
            Writer = null;
            if (x_histo == null) throw new System.NullReferenceException("Histogram in DaqMonitoring is null");
            if (x_onRefreshCb == null) throw new System.NullReferenceException("OnRefresh callback in DaqMonitoring is null");

            m_amplitudeId = x_amplitudeId;

            m_refreshPeriod = x_refreshPeriod;
            m_refreshTimerId = GLib.Timeout.Add(x_refreshPeriod, () => this.OnRefreshTimerCallback());

            m_histogram = x_histo;
            m_onRefreshCb = x_onRefreshCb;
        }

        /// <summary>
        /// With the default 250 ms period, decoding stops 125 ms after the tick starts or earlier
        /// if the queue runs empty. The time check subtracts TickCount values, which stays correct
        /// when the counter wraps around. Returning true keeps the GLib timer running.
        /// </summary>
        bool OnRefreshTimerCallback()
        {
            UInt32 l_item = 0;
            if (Writer != null)
            {
                int tnow = System.Environment.TickCount;
                int tend = tnow + (int)(m_refreshPeriod / 2);
                while(this.Writer.MonitoringDeQueue(out l_item) && System.Environment.TickCount - tend < 0)
                {
                    PritaRel.App.DaqProcess.decodeAmplitudeHisto(l_item, m_amplitudeId, m_histogram);
                }

                m_onRefreshCb();
            }

            return true;
        }

        /// <summary>
        /// m_disposedValue keeps the timer source from being removed twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    GLib.Source.Remove(m_refreshTimerId);
                    m_refreshTimerId = 0;
                }

                // nothing to be disposed
                m_disposedValue = true;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
