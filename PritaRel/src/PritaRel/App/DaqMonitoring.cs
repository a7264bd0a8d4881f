using System;
using System.Collections.Generic;
using System.Linq;
using PritaRel.Config;
using PritaRel.Tools;
using PritaRel.Scripting;
using PritaRel.Graphics;

namespace PritaRel.App
{
	/// <summary> Class monitoring the DAQ progress
	/// At a set time interval, dequeues messages from the board and updates 
	/// the histograms, before calling the refresh callback on the GUI
	/// </summary>
	public class DaqMonitoring : IDisposable
	{
		private bool m_disposedValue = false;
		private uint m_refreshTimerId = 0;
		private uint m_refreshPeriod = 0;
		private DaqProcess.AmplitudeId m_amplitudeId;
		private AmplHistoPlot.HistogramData m_histogram;
		private Action m_onRefreshCb;

		public UFE_PritaRel.ThreadSync.IUFE_ThreadSyncWriter Writer { get; set; }

		/// <summary>
		/// Registers the timer before the histogram and callback are stored, so the first tick must
		/// not come before the constructor returns.
		/// </summary>
		public DaqMonitoring(AmplHistoPlot.HistogramData x_histo, DaqProcess.AmplitudeId x_amplitudeId, Action x_onRefreshCb, uint x_refreshPeriod = 250)
		{
			//Writer is not created at startup but in monitoring thread (thread has to be created and running before writer creation)
			this.Writer = null;

			if (x_histo == null) { throw new NullReferenceException("Histogram is null"); }
			if (x_onRefreshCb == null) { throw new NullReferenceException("OnRefresh callback is null"); }

			this.m_amplitudeId = x_amplitudeId;
			this.m_refreshPeriod = x_refreshPeriod;
			this.m_refreshTimerId = GLib.Timeout.Add(x_refreshPeriod, OnRefreshTimerCallback);
			this.m_histogram = x_histo;
			this.m_onRefreshCb = x_onRefreshCb;
		}


		/// <summary>Cyclic Refresh Timer Callback </summary>
		/// <returns>boolean Timer alive - True / False (Returning true will NOT stop the timer)</returns>
		private bool OnRefreshTimerCallback()
		{
			uint l_queueData;

			if (this.Writer != null)
			{
				//use of current date instead of precalculated "last time"
				DateTime l_timeout = DateTime.Now.AddMilliseconds(this.m_refreshPeriod / 2.0);
				l_queueData = 0;
				// The dequeue runs before the time check, so one reading taken after the deadline
				// is discarded without decoding.
				while (this.Writer.MonitoringDeQueue(out l_queueData) && (DateTime.Now < l_timeout)) //block in .5 of refresh time
				{
					DaqProcess.decodeAmplitudeHisto(l_queueData, this.m_amplitudeId, this.m_histogram);
				}

				//refresh HMI
				this.m_onRefreshCb.Invoke();
			}

			// Returning true keeps the GLib timer running; only Dispose removes it.
			return true;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this.m_disposedValue)
			{
				if (disposing)
				{
					// Dispose runs once; a second call skips this because the disposed flag is
					// already set.
					GLib.Source.Remove(this.m_refreshTimerId);
					this.m_refreshTimerId = 0;
				}

				this.m_disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}
}
