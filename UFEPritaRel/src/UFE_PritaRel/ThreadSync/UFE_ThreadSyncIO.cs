using System;
using System.Threading;

namespace UFE_PritaRel.ThreadSync
{
    public class ThreadException : Exception
    {
        public ThreadException(string x_message) : base(x_message)
        {
        }
    }

    [Obsolete]
    class UFE_ThreadSyncIO : IDisposable
    {
        /// <summary>
        /// This flag is static, so stop() or kill() on any instance ends the loop of every running
        /// instance.
        /// </summary>
        static bool m_bRunning;

        private Action m_startReadoutRqCb;
        private Action m_stopReadoutRqCb;
        private Action<uint, bool> m_updateUIendReadoutCb;
        private Action<uint> m_checkStopReadoutCb;

        // DMA variables
        private int m_EPinBufSz;
        private Thread m_tListen;

        private UFE_PritaRel.USB.UFE_USB m_usb;
        private bool m_disposed;

        public ulong XferBytes
        {
            get;
            private set;
        }

        public UInt32 XferRate
        {
            get;
            private set;
        }

        public UInt32 Errors
        {
            get;
            private set;
        }

        public bool CheckTimeoutErrors
        {
            get;
            set;
        }

        public int EPinQueueSize
        {
            get;
            set;
        }

        public int EPinPacketsPerXfer
        {
            get;
            set;
        }

        public int EPinPacketSize
        {
            get;
            set;
        }

        public UInt32 EPinTimeout
        {
            get;
            set;
        }

        public int EPinBufSz
        {
            get
            {
                return m_EPinBufSz;
            }
        }

        public byte RefreshRate
        {
            get;
            set;
        }

        public DateTime StartTime
        {
            get;
            private set;
        }

        // ----------------------------------------------
        [Obsolete]
        public UFE_ThreadSyncIO(UFE_PritaRel.USB.UFE_USB x_usb, Action x_startReadoutRqCb, 
                                Action x_stopReadoutRqCb, Action<uint, bool> x_endReadoutCb, Action<uint> x_checkStopReadoutCb)
        {
            m_usb = x_usb;

            m_startReadoutRqCb = x_startReadoutRqCb;
            m_stopReadoutRqCb = x_stopReadoutRqCb;
            m_updateUIendReadoutCb = x_endReadoutCb;
            m_checkStopReadoutCb = x_checkStopReadoutCb;
            m_bRunning = false;

            EPinPacketsPerXfer = 8;
            EPinPacketSize = 1024;

            RefreshRate = 100;
        }

        // ----------------------------------------------
        [Obsolete]
        ~UFE_ThreadSyncIO()
        {
            // The finalizer calls Dispose, which aborts and joins the reader thread from the
            // finalizer thread.
            Dispose();
        }
        public virtual void Dispose()
        {
            if (!m_disposed)
            {
                try
                {
                    kill();

                    m_startReadoutRqCb = null;
                    m_stopReadoutRqCb = null;
                    m_updateUIendReadoutCb = null;
                    m_usb = null;
                }
                finally
                {
                    m_disposed = true;
                    GC.SuppressFinalize(this);
                }
            }
        }

        // ---------------------------------------------
        public void stop()
        {
            // Stops the thread (the thread stops itself when this value is false) 
            m_bRunning = false;
        }

        public void kill()
        {
            m_bRunning = false;

            if ( m_tListen != null && m_tListen.IsAlive)
            {
                // Abort is used because the thread may be blocked inside XferData; Join waits
                // until it has really ended.
                m_tListen.Abort();
                m_tListen.Join();
                m_tListen = null;
            }
        }

        public bool start(IUFE_ThreadSyncWriter x_writer)
        {
            // Returns false rather than throwing when a callback or the writer is missing, and no
            // thread is started.
            if ((m_stopReadoutRqCb == null) || m_startReadoutRqCb == null || m_updateUIendReadoutCb == null || x_writer==null)
                return false;

            m_bRunning = true;
            if (EPinPacketSize > m_usb.ReadoutEPIn.MaxPacketSize)
                EPinPacketSize = m_usb.ReadoutEPIn.MaxPacketSize;
            m_EPinBufSz = EPinPacketSize * EPinPacketsPerXfer;
            // Unlike the newer reader, the timeout is EPinTimeout as set, with no fallback value.
            m_usb.ReadoutEPIn.TimeOut = EPinTimeout;

            // Starts the data listening thread
            m_tListen = new Thread(new ParameterizedThreadStart(xferThread))
            {
                Name = "ThreadSyncDAQ",
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };

            m_tListen.Start(x_writer);
            return true;
        }

        public bool isAlive()
        {
            return m_tListen?.IsAlive ?? false;
        }

        // ---------------------------------------------
        private unsafe void xferThread(object x_param)
        {
            IUFE_ThreadSyncWriter l_writer = x_param as IUFE_ThreadSyncWriter;
            if (l_writer == null)
                throw new NullReferenceException("The IUFE_ThreadSyncWriter 'x_param' in xferThread is null or invalid");

            int len = EPinBufSz;
            int lastChunkReceived = 0;
            bool timeoutErrorDetected = false;

            Errors = 0;
            XferBytes = 0;
            StartTime = DateTime.Now;

            // The last MaxPacketSize bytes of the buffer are expected to be the FPGA stop packet and it's is checked
            byte[] EPinData = new byte[EPinPacketsPerXfer * m_usb.ReadoutEPIn.MaxPacketSize];

            // wait for upper level to clear the USB buffers
            m_startReadoutRqCb();

            l_writer.onXferStarting(() => XferBytes, StartTime, EPinBufSz, EPinPacketsPerXfer);


            while (m_bRunning)
            {
                // Try to perform read from USB
                len = m_EPinBufSz;
                if ((m_usb.ReadoutEPIn.XferData(EPinData, ref len)))
                {
                    XferBytes += (ulong)len;
                    lastChunkReceived++;
                }
                else if (CheckTimeoutErrors)
                {
                    // (Memory test) ignore the Timeout but log it
                    Errors++;
                    l_writer.onTimeoutError();
                }
                else
                {
                    // The transfer timed out, so we stop it
                    timeoutErrorDetected = true;
                    m_bRunning = false;
                }

                // A full writer ends the loop, but the current buffer is still written below.
                if (l_writer.IsFull)
                {
                    m_bRunning = false;
                }

                // Save content to the storage file, and update the file pointer
                Errors += l_writer.processBufferAndWrite(EPinData, len, false);

                TimeSpan RxTime = DateTime.Now - StartTime;
                XferRate = (UInt32)(XferBytes / RxTime.TotalMilliseconds);
            }

            // we have to wait that we send the to FPGA the start readout stop command

            Thread.Sleep(10);

            m_stopReadoutRqCb();

            Thread.Sleep(10);

            // -----------------------------
            // BUFFER FLUSHING
            // -----------------------------

            // Reads all the packets up to a short packet or a packet where the header 
            // is a valid FPGA_stop header. If the header of every read packet isn't 
            // a valid FPGA_end packet, the function continues to read packets.

            len = m_usb.ReadoutEPIn.MaxPacketSize;
            bool readMoreData = true;

            while (readMoreData)
            {
                // Try to perform read from USB
                if ((m_usb.ReadoutEPIn.XferData(EPinData, ref len)))
                {
                    XferBytes += (ulong)len;
                    readMoreData = (len == m_usb.ReadoutEPIn.MaxPacketSize);

                    if (readMoreData)
                    {
                        // Detect the FPGA_stop packet.
                        uint val = BitConverter.ToUInt32(EPinData, len - 4);
                        try
                        {
                            // check if we got the stop readound command, if it is, we stop the reader to read more data, if not we continue in the while
                            m_checkStopReadoutCb(val);
                            readMoreData = false;
                        }
                        catch
                        {
                        }
                    }

                    // The stop word is trimmed from the data handed to the writer.
                    if (!readMoreData) len -= 4;

                    if (len > 0)
                        Errors += l_writer.processBufferAndWrite(EPinData, len, true);
                }
                else
                {
                    // len = -1 marks a failed read so the stop word is not read below.
                    len = -1;
                    readMoreData = false;
                }
            }

            l_writer.onXferFinished();

            uint unusedData = 0;
            if (len >= 0)
                unusedData = BitConverter.ToUInt32(EPinData, len);

            m_updateUIendReadoutCb(unusedData, timeoutErrorDetected);
        }
    }
}
