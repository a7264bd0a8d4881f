/*
 * Runs USB bulk readout on a dedicated high-priority background thread: start validates the
 * callbacks and writer, sizes the transfer buffer and endpoint timeout and launches xferThread.
 * The thread reads fixed-size chunks from the readout endpoint, feeds each to the writer and keeps
 * byte counts and rates until a short read, a stop on timeout or a cleared m_running ends the
 * loop. close then optionally drains what is left in the DMA buffer, finishes the writer and
 * reports why the transfer ended through the end-of-readout callback, while State moves from Open
 * to XferFinished to Closed.
 */
using System;
using System.Diagnostics;
using System.Threading;

using UFE_PritaRel.USB;

namespace UFE_PritaRel.ThreadSync
{
    public class UFE_ThreadUniSyncIO : UFE_ThreadSync
    {
        private UFE_USB m_usb;

        public int EPinQueueSize { get; internal set; }

        // ---------------------------------------------------

        public UFE_ThreadUniSyncIO(  UFE_USB x_usb
                                    , Action<ThreadStopType> x_onEndReadout
                                    , Action x_onStopAcquisition
                                    , bool x_resetDAQTimeOn1stXferByte = false) : base(x_onEndReadout, x_onStopAcquisition, x_resetDAQTimeOn1stXferByte)
        {
            // Defaults give 8 packets of 1024 bytes per transfer; start may shrink the packet size
            // to the endpoint maximum.
            m_usb = x_usb;

            EPinPacketsPerXfer = 8;
            EPinPacketSize = 1024;
        }

        // ----------------------------------------------
        protected override void dispose(bool x_disposing = true)
        {
            // State is set to Closed before kill is called; the end-of-readout callback and USB
            // handle are then dropped, so a later start fails its callback check.
            if (x_disposing)
            {
                try
                {
                    State = ThreadState.Closed;
                    kill();

                    m_onEndReadout = null;
                    m_usb = null;
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
        }

        // ---------------------------------------------
        internal override void start(IUFE_ThreadSyncWriter x_writer)
        {
            // Every callback and the writer are checked before any field changes, so a rejected
            // start leaves the object as it was.
            if (m_onEndReadout == null)
                throw new InvalidOperationException("The onEndReadoutCb handle passed to the thread is null");

            if (x_writer == null)
                throw new InvalidOperationException("The Synchronous Writer passed to the thread is null");

            if (m_onStopAcquisition == null)
                throw new InvalidOperationException("The OnStopAcquisition handle passed to the thread is null");

            m_running = true;
            // Packet size is clamped before sizing the buffer; e.g. 8 packets with a 512-byte
            // endpoint maximum give EPinBufSz 4096 instead of 8192.
            if (EPinPacketSize > m_usb.ReadoutEPIn.MaxPacketSize)
                EPinPacketSize = m_usb.ReadoutEPIn.MaxPacketSize;
            EPinBufSz = EPinPacketSize * EPinPacketsPerXfer;
            // EPinTimeout is applied only when a timeout is meant to end the transfer; otherwise a
            // fixed 1000 is used and failed reads are retried.
            m_usb.ReadoutEPIn.TimeOut = (uint)(StopOnTimeout ? EPinTimeout : 1000);

            // Counters from a previous run are cleared before the new thread exists.
            MaxXferRate = 0; RealTimeXferRate = 0;
            XferBytes = 0; XferRate = 0;

            m_writer = x_writer;

            m_tListen = new Thread(xferThread)
            {
                Name = "ThreadSyncWriter",
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };

            // State becomes Open before Start(), so a very short transfer that has already run
            // close() leaves it Closed.
            State = ThreadState.Open;
            m_tListen.Start();
        }

        private void xferThread()
        {
            if (m_writer == null)
                throw new InvalidOperationException("The Synchronous Writer passed to the thread is not of expected type or is null");

            int len = EPinBufSz;
            ThreadStopType stopType = ThreadStopType.FpgaStopAck;

            Errors = 0;
            m_StartTime = DateTime.Now;
            DateTime windowStart = m_StartTime;

            ElapsedTime = TimeSpan.Zero;

            byte refreshMeter = 0;
            ulong prevXferBytes = 0;
            bool startedToBeFull = false;

            m_writer.onXferStarting(() => XferBytes, m_StartTime, EPinBufSz, EPinPacketsPerXfer);

            bool autoRstOnTout = false;
            // bufferFlushed means the loop ended without a stop on timeout, so close() skips the drain;
            // it is cleared only in the StopOnTimeout branch.
            bool bufferFlushed = true;
            // One buffer of exactly EPinBufSz bytes is reused for every read, so the writer has to
            // consume the data within processBufferAndWrite.
            byte[] buf = new byte[EPinBufSz];
            unsafe
            {
                fixed (byte* pBuf = buf)
                {
                    *pBuf = 0;
                    while (m_running)
                    {
                        len = EPinBufSz;
                        // A successful read shorter than the full buffer is taken as the end of
                        // data: the loop ends after this chunk is processed.
                        if (m_usb.ReadoutEPIn.XferData(buf, ref len))
                        {
                            XferBytes += (ulong)len;

                            if (len != EPinBufSz)
                                m_running = false;
                        }
                        else if (m_running)
                        {
                            // A failed read is handled only while still running. With
                            // CheckTimeoutErrors it is counted, the writer logs it and reading
                            // goes on; otherwise with StopOnTimeout the acquisition is stopped,
                            // the loop ends and close is told to drain; with neither set the read
                            // is retried after a 10 ms pause.
                            Trace.WriteLine(String.Format("TUS:TOUT, {0}, {1}, {2:X}, {3}", m_usb.ReadoutEPIn.LastError, m_usb.ReadoutEPIn.NtStatus, m_usb.ReadoutEPIn.UsbdStatus, len));

                            if (CheckTimeoutErrors)
                            {
                                Errors++;
                                m_writer.onTimeoutError();
                            }
                            else if (StopOnTimeout)
                            {
                                stopType = ThreadStopType.XferTimeout;
                                m_onStopAcquisition?.Invoke();
                                m_running = false;
                                bufferFlushed = false;
                            }

                            // With AutoResetOnTimeout the endpoint's DMA is reset right away on
                            // each failed read.
                            if (AutoResetOnTimeout)
                            {
                                m_usb.resetEPxInDMA(1);
                                Trace.WriteLine("TUS:EP1In reset");
                                autoRstOnTout = false;
                            }
                            else
                                autoRstOnTout = AutoResetOnTimeout;

                            Thread.Sleep(10);
                        }

                        // After a failed read len holds whatever XferData left in it, and any
                        // bytes it reports still go to the writer.
                        if (len > 0)
                        {
                            Errors += m_writer.processBufferAndWrite(buf, len, false);

                            // Restarting the clock on the first non-empty chunk keeps the wait for
                            // first data out of ElapsedTime and XferRate; clearing the flag makes
                            // this happen once.
                            if (m_resetDAQTimeOn1stXferByte)
                            {
                                m_resetDAQTimeOn1stXferByte = false;
                                m_StartTime = DateTime.Now;
                            }
                        }
                        else
                            Trace.WriteLine("TUS:Len0");

                        // startedToBeFull makes the stop request fire once; the loop keeps reading
                        // so data still arriving reaches the writer until a short read or timeout
                        // ends it.
                        if (m_writer.IsFull && !startedToBeFull)
                        {
                            Trace.WriteLine("TUS:WriterFull");
                            m_onStopAcquisition?.Invoke();
                            startedToBeFull = true;
                        }

                        ElapsedTime = DateTime.Now - m_StartTime;
                        // Rates are bytes per millisecond; e.g. 8,192,000 bytes over 1000 ms gives
                        // 8192.
                        XferRate = (uint)(XferBytes / ElapsedTime.TotalMilliseconds);
                        // refreshMeter counts from 0 up to m_averaging, so the windowed rate is
                        // recomputed every m_averaging + 1 reads; e.g. m_averaging 9 gives a
                        // 10-read window.
                        if (refreshMeter == m_averaging)
                        {
                            TimeSpan dt = DateTime.Now - windowStart;
                            RealTimeXferRate = (uint)((XferBytes - prevXferBytes) / dt.TotalMilliseconds);
                            windowStart = DateTime.Now;
                            refreshMeter = 0;
                            prevXferBytes = XferBytes;
                        }
                        else
                        {
                            refreshMeter++;
                        }
                        if (MaxXferRate < RealTimeXferRate)
                            MaxXferRate = RealTimeXferRate;

                        Thread.Yield();
                    }
                }
            }
            // close runs on this readout thread, so the end-of-readout callback is invoked here,
            // not on the thread that called start.
            close(autoRstOnTout, bufferFlushed, stopType);
        }

        protected override unsafe void close(bool x_resetTimeoutReq, bool x_bufferFlushed, ThreadStopType x_stopType, bool x_getRemainingBytes = true)
        {
            // The overall average can exceed every windowed sample, so it is folded into the
            // maximum too.
            if (MaxXferRate < XferRate)
                MaxXferRate = XferRate;

            ElapsedTime = DateTime.Now - m_StartTime;

            // A drain happens only after a stop on timeout: reads of the DMA buffer size continue
            // until one returns shorter, and a failed read ends the drain, after an endpoint reset
            // when AutoResetOnTimeout is set.
            if (x_bufferFlushed)
            {
                Trace.WriteLine("TUS:flushed");
            }
            else
            {
                int l_nbLoop = 0;
                int toXferSz = (int)m_usb.DMAinfo.m_readoutEPIn.m_bufferSize;
                int len = toXferSz;
                byte[] buf = new byte[toXferSz];

                fixed (byte* pBuf = buf)
                {
                    *pBuf = 0;
                    while (len == m_usb.DMAinfo.m_readoutEPIn.m_bufferSize)
                    {
                        len = toXferSz;
                        if (m_usb.ReadoutEPIn.XferData(buf, ref len))
                            XferBytes += (ulong)len;
                        else
                        {
                            if (CheckTimeoutErrors)
                            {
                                Errors++;
                                m_writer.onTimeoutError();
                            }
                            Trace.WriteLine(String.Format("TUS:CTOUT, {0}, {1}, {2:X}", m_usb.ReadoutEPIn.LastError, m_usb.ReadoutEPIn.NtStatus, m_usb.ReadoutEPIn.UsbdStatus));
                            if (!AutoResetOnTimeout)
                                break;
                            m_usb.resetEPxInDMA(1);
                            Trace.WriteLine("TUS:CEP1In reset");
                            break;
                        }
                        l_nbLoop++;

                        // With x_getRemainingBytes false, drained bytes still count in XferBytes
                        // but are not given to the writer.
                        if ((len > 0) & x_getRemainingBytes)
                            Errors += m_writer.processBufferAndWrite(buf, len, false);
                    }
                    Trace.WriteLine(String.Format("TUS:Flush {0} buffers", l_nbLoop));
                }
            }

            if (x_resetTimeoutReq)
            {
                m_usb.resetEPxInDMA(1);
                Trace.WriteLine("TUS:EP1In reset in close");
            }

            // IsFull is read before m_writer is cleared; a transfer ended by FPGA acknowledgment
            // while the writer was full is reported as WriterFull, and any other stop type passes
            // through unchanged.
            bool isFull = false;
            if (m_writer != null)
            {
                m_writer.onXferFinished();
                isFull = m_writer.IsFull;
                m_writer = null;
            }

            // State is XferFinished while the callback runs and becomes Closed only after it
            // returns.
            State = ThreadState.XferFinished;

            Trace.WriteLine("TUS:endreadoutCb");

            ThreadStopType stopType = ((x_stopType == ThreadStopType.FpgaStopAck) & isFull) ? ThreadStopType.WriterFull : x_stopType;

            m_onEndReadout(stopType);

            State = ThreadState.Closed;
        }
    }
}
