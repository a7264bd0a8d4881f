/*
 * Contract for a writer that is told when a transfer starts, handed buffers, and told when it
 * finishes or times out.
 */
using System;

namespace UFE_PritaRel.ThreadSync
{
    public interface IUFE_ThreadSyncWriter
    {
        bool IsFull { get; }
        /// <summary>
        /// x_xferBytes is a callback, so the count is read when invoked.
        /// </summary>
        void    onXferStarting(Func<ulong> x_xferBytes, DateTime x_startTime, int x_EPinBufSz, int x_EPinPacketsPerXfer);
        void    onXferFinished(); void onTimeoutError();
        uint    processBufferAndWrite(byte[] x_buf, int x_len, bool x_remainingBytes);
        bool    MonitoringDeQueue( out uint x_val );
    }
}
