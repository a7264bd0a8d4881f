using System;
using System.Diagnostics;
using System.Threading;
using UFE_PritaRel.Ethernet;

namespace UFE_PritaRel.ThreadSync
{
    public class UFE_ThreadSyncEth : UFE_ThreadSync
    {
        private UFE_UDPClient m_eth;

        public UFE_ThreadSyncEth(
            UFE_UDPClient x_eth,
            Action<ThreadStopType> x_onEndReadout,
            Action x_onStopAcquisition,
            bool x_resetDAQTimeOn1stXferByte = false
            ) : base(x_onEndReadout, x_onStopAcquisition, x_resetDAQTimeOn1stXferByte)
        {
            m_eth = x_eth;
            // 8 packets of 1024 bytes give an 8192-byte read buffer.
            EPinPacketsPerXfer = 8;
            EPinPacketSize = 1024;
        }

        #region Dispose Methods

        protected override void dispose(bool x_disposing = true)
        {
            if (x_disposing)
            {
                try
                {
                    State = ThreadState.Closed;
                    // State is set to Closed first, so kill skips its own close call.
                    kill();

                    m_onEndReadout = null;
                    m_eth = null;
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
        }
        #endregion Dispose Methods

        #region Operations

        internal override void start(IUFE_ThreadSyncWriter x_writer)
        {
            if (m_onEndReadout == null)
                throw new InvalidOperationException($"The onEndReadoutCb handle passed to the thread is null");

            if (x_writer == null)
                throw new InvalidOperationException($"The Synchronous Writer passed to the thread is null");

            if (m_onStopAcquisition == null)
                throw new InvalidOperationException($"The OnStopAcquisition handle passed to the thread is null");


            m_running = true; // true: landa expression dont work, due to changed m_running inside landa_expression, thus use local var

            // Without StopOnTimeout a fixed 1000 ms read timeout is used.
            m_eth.DAQTimeout = StopOnTimeout ? (int)EPinTimeout : 1000;

            EPinBufSz = EPinPacketSize * EPinPacketsPerXfer;
            MaxXferRate = 0;
            RealTimeXferRate = 0;
            XferBytes = 0;
            XferRate = 0;

            m_writer = x_writer;
            
            // State becomes Open before the thread starts, so a worker that closes at once is not
            // overwritten.
            m_tListen = new Thread(xferThread);
            m_tListen.Name = "ThreadSyncWriter";
            m_tListen.IsBackground = true;
            m_tListen.Priority = ThreadPriority.Highest;
            State = ThreadState.Open;
            m_tListen.Start();
        }
        #endregion Operations

        #region Transfer Thread

        private unsafe void xferThread()
        {
            if (m_writer == null)
                throw new InvalidOperationException($"The Synchronous Writer passed to the thread is not of expected type or is null");

            int l_len;
            var l_ThreadStopType = ThreadStopType.FpgaStopAck;

            // Clear general parameters
            Errors = 0;

            m_StartTime = DateTime.Now;
            var l_parcialTime = m_StartTime;
            ElapsedTime = TimeSpan.Zero;

            byte l_average = 0;
            ulong l_lastXfBytes = 0;

            bool l_writerFullFlag = false;

            // The writer gets a getter, not a snapshot, so it can read the live byte count.
            m_writer.onXferStarting(() => XferBytes, m_StartTime, EPinBufSz, EPinPacketsPerXfer);

            // onXferFinished handled by writer on Thread exit

            bool l_bufferCleaned = true;

            // Example: with 8192 bytes per read, each loop pass moves at most 8192 bytes.
            byte[] l_buf = new byte[EPinBufSz];

            // Clear endpoint buffer before reading
            fixed (byte* l_bufPtr = &l_buf[0])
            {
                *l_bufPtr = 0;

                // Start read transfers loop
                while (m_running)
                {
                    l_len = m_eth.DAQRead(l_buf, 0, EPinBufSz);
                    if (l_len > 0)
                        XferBytes += (uint)l_len;

                    // If the read operation fails, do a 10ms sleep to avoid a too high stress
                    // on the processor since we continually are trying to read.
                    else if (m_running)
                    {
                        // Check if the read was failed due to timeout error, if so count errors in
                        if (CheckTimeoutErrors)
                        {
                            Errors++;
                            m_writer.onTimeoutError();
                        }
                        // Timeout mecanism ::
                        // if "checkTimeoutErrors" is off and "stopOnTimeout" active, stop the acquisition 
                        else if (StopOnTimeout)
                        {
                            // Set stop type: transfer timeout
                            l_ThreadStopType = ThreadStopType.XferTimeout;

                            // Stop FPGA acquisition and set EP3 in idle mode
                            m_onStopAcquisition?.Invoke();

                            // l_bufferCleaned is cleared so close drains whatever data is left.
                            m_running = false;
                            l_bufferCleaned = false;
                        }

                        // If the read operation fails, sleep to avoid a too high stress
                        // on the processor since we continually are trying to read.
                        Thread.Sleep(10);
                    }

                    // Data is passed on before the rate update, so the writer sees each block in
                    // order.
                    if (l_len > 0)
                    {
                        Errors += m_writer.processBufferAndWrite(l_buf, l_len, false);

                        // Reset DAQ TIME count - for MPPC and other measurements protocolls
                        if (m_resetDAQTimeOn1stXferByte)
                        {
                            m_resetDAQTimeOn1stXferByte = false;
                            // The rate clock restarts at the first data, so time spent waiting
                            // does not lower XferRate.
                            m_StartTime = DateTime.Now;
                        }
                    }
                    else
                        Trace.WriteLine($"TSE:Len0");

                    // Test if writer full
                    if (!l_writerFullFlag && m_writer.IsFull)
                    {
                        Trace.WriteLine($"TSE:WriterFull");

                        // Stop FPGA acquisition and set EP3 in idle mode
                        m_onStopAcquisition?.Invoke();
                        // The stop request is sent once; the loop keeps reading until the device
                        // stops.
                        l_writerFullFlag = true;
                    }

                    // Compute transfer rate in MB/s 
                    ElapsedTime = DateTime.Now - m_StartTime;
                    // Bytes per millisecond, about KB/s. Example: 8,000,000 bytes in 2000 ms give
                    // 4000.
                    XferRate = (uint)((XferBytes) / ElapsedTime.TotalMilliseconds);

                    // Example: with m_averaging 4 the rate over the last window is taken every
                    // fifth pass.
                    if (l_average == m_averaging)
                    {
                        var l_span = DateTime.Now - l_parcialTime;
                        RealTimeXferRate = (uint)((XferBytes - l_lastXfBytes) / l_span.TotalMilliseconds);

                        l_parcialTime = DateTime.Now;
                        l_average = 0;
                        l_lastXfBytes = XferBytes;
                    }
                    else
                        l_average++;

                    // Check and update if the current transfer rate is the maximum.
                    if (MaxXferRate < RealTimeXferRate)
                        MaxXferRate = RealTimeXferRate;

                    Thread.Yield();
                }
            }
            // After a timeout stop, the remaining data is drained; otherwise no flush is done.
            if (l_bufferCleaned)
                close(false, true, l_ThreadStopType);
            else
                close(false, false, l_ThreadStopType);
        }

        protected override void close(bool x_resetTimeoutReq, bool x_bufferFlushed, ThreadStopType x_stopType, bool x_getRemainingBytes = true)
        {
            if (MaxXferRate < XferRate)
                MaxXferRate = XferRate;

            ElapsedTime = DateTime.Now - m_StartTime;

            if (x_bufferFlushed)
                Trace.WriteLine($"TSE:flushed");
            else
            {
                var l_flushCount = 0;
                // Flushing reads full packets until a short or empty read shows the buffer is
                // empty.
                var l_buf = new byte[m_eth.MaxPacketSize];
                int l_len = m_eth.MaxPacketSize;

                // Flush all data in buffer
                unsafe
                {
                    fixed (byte* l_bufPtr = &l_buf[0])
                    {
                        *l_bufPtr = 0;

                        while (l_len == m_eth.MaxPacketSize)
                        {
                            l_len = m_eth.DAQRead(l_buf, 0, m_eth.MaxPacketSize);
                            if (l_len > 0)
                                XferBytes += (uint)l_len;
                            else
                            {
                                if (CheckTimeoutErrors)
                                {
                                    Errors++;
                                    m_writer.onTimeoutError();
                                }
                                break;
                            }

                            l_flushCount++;

                            // Bytes are always counted, but they are written only when
                            // x_getRemainingBytes is set.
                            if (l_len > 0 & x_getRemainingBytes)
                                Errors += m_writer.processBufferAndWrite(l_buf, l_len, true);
                        }
                        Trace.WriteLine($"TSE:Flush {l_flushCount} buffers");
                    }
                }
            }
            // Finish file
            bool writerFullFlag = false;
            // m_writer is nulled so a later close or kill does not finish the writer twice.
            if (m_writer != null)
            {
                m_writer.onXferFinished();
                writerFullFlag = m_writer.IsFull;
                m_writer = null;
            }

            State = ThreadState.XferFinished;

            // Invoke end readout handler
            Trace.WriteLine($"TSE:endreadoutCb");

            // Override xfer stop type : invoking Writer FULL
            var l_userStopType = x_stopType == ThreadStopType.FpgaStopAck & writerFullFlag ?
                    ThreadStopType.WriterFull :
                    x_stopType;

            // Called on whichever thread runs close, which is the worker or the caller of kill.
            m_onEndReadout(l_userStopType);

            State = ThreadState.Closed;
        }
        #endregion Transfer Thread
    }
}
