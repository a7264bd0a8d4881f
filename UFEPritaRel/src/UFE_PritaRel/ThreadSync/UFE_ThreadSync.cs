using System;
using System.Diagnostics;
using System.Threading;

namespace UFE_PritaRel.ThreadSync
{
    /// <summary>
    /// Base for readout threads; subclasses start the worker thread, and close must set State back
    /// to Closed.
    /// </summary>
    public abstract class UFE_ThreadSync
    {
        #region members

        /// <summary>
        /// Real-time rate is recomputed once every m_averaging + 1 loop passes.
        /// </summary>
        protected const byte m_averaging = 4;

        protected Action<ThreadStopType> m_onEndReadout;

        protected Action m_onStopAcquisition;

        /// <summary>
        /// Not volatile; stop() depends on the worker reading the new value.
        /// </summary>
        protected bool m_running;

        protected Thread m_tListen = null;

        protected IUFE_ThreadSyncWriter m_writer = null;

        protected bool m_resetDAQTimeOn1stXferByte;

        protected DateTime m_StartTime;

        #endregion members

        #region Constructors / destructor

        public UFE_ThreadSync(Action<ThreadStopType> x_onEndReadout, Action x_onStopAcquisition, bool x_resetDAQTimeOn1stXferByte = false)
        {
            m_onEndReadout = x_onEndReadout;
            m_onStopAcquisition = x_onStopAcquisition;
            m_resetDAQTimeOn1stXferByte = x_resetDAQTimeOn1stXferByte;
            m_running = false;
            State = ThreadState.Closed;
            AutoResetOnTimeout = true;
        }

        ~UFE_ThreadSync()
        {
            dispose(false);
        }

        #endregion Constructors / destructor

        #region Dispose Methods

        public virtual void Dispose()
        {
            dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void dispose(bool x_disposing = true);

        #endregion Dispose Methods

        #region Operations

        internal abstract void start(IUFE_ThreadSyncWriter x_writer);

        /// <summary>
        /// Requests the transfer thread to stop.
        /// </summary>
        internal void stop()
        {
            Trace.WriteLine("TS:stopRq");
            // Only asks the loop to end; close runs on the worker thread when the loop exits.
            m_running = false;
        }

        /// <summary>
        /// Aborts the transfer thread and closes the transfer if still open.
        /// </summary>
        internal void kill()
        {
            m_running = false;
            if (m_tListen != null && m_tListen.IsAlive)
            {
                Trace.WriteLine("TS:kill rq");
                // Thread.Abort can stop the worker anywhere, so the writer is finished here
                // instead when close below does not run (it finishes the writer itself).
                m_tListen.Abort();
                m_tListen.Join();
                m_tListen = null;
                if (State == ThreadState.Closed)
                {
                    m_writer?.onXferFinished();
                    m_writer = null;
                }
            }

            // Runs close from the caller when the aborted worker never reached it.
            if (State != ThreadState.Closed)
                close(AutoResetOnTimeout, false, ThreadStopType.StopDaqEndEvTimeout, true);
        }

        protected abstract void close(bool x_resetTimeoutReq, bool x_bufferFlushed, ThreadStopType x_stopType, bool x_getRemainingBytes = true);
        #endregion Operations

        #region Properties

        public ulong XferBytes { get; protected set; }

        public uint XferRate { get; protected set; }

        public uint RealTimeXferRate { get; protected set; }

        public uint MaxXferRate { get; protected set; }

        public TimeSpan ElapsedTime { get; protected set; }

        public uint Errors { get; protected set; }

        public int EPinBufSz { get; protected set; }

        /// <summary>
        /// Will be true until the the operation is finished, including the cleaning operation,.
        /// you may suppose it is ok to stop the code untill this flag is false.
        /// </summary>
        public bool IsAlive => m_tListen?.IsAlive == true;

        /// <summary>
        /// Gets the class's state, closed when the threadreadouthandler is not running.
        /// </summary>
        public ThreadState State { get; protected set; }

        public bool CheckTimeoutErrors { get; internal set; }

        public bool StopOnTimeout { get; internal set; }

        public bool AutoResetOnTimeout { get; internal set; }

        public uint EPinTimeout { get; internal set; }

        public int EPinPacketsPerXfer { get; internal set; }

        public int EPinPacketSize { get; internal set; }
        #endregion Properties

        #region Enums

        public enum ThreadState
        {
            Open = 0,
            XferFinished = 1,
            /// <summary>
            /// Open after start, XferFinished once the writer is done, Closed after the end-readout
            /// callback.
            /// </summary>
            Closed = 2,
            /// <summary> The name the board link uses for Open: the transfer thread is reading. </summary>
            Running = Open,
        }

        public enum ThreadStopType
        {
            XferTimeout = 0,
            StopDaqEndEvTimeout = 1,
            FpgaStopAck = 2,
            WriterFull = 3,
        }
        #endregion Enums
    }
}
