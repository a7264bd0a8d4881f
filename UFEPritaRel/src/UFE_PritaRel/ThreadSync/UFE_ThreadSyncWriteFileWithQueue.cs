/*
 * Writes each received buffer to the file when LimitBytes is at least 1024 and echoes it over UDP
 * when a client was given. It also copies the buffer's leading 32-bit words into a concurrent
 * queue, which a monitor drains one value at a time through MonitoringDeQueue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;

namespace UFE_PritaRel.ThreadSync
{
    public class UFE_ThreadSyncWriteFileWithQueue : UFE_ThreadSyncWriteFileWithUdp
    {
        private ConcurrentQueue<uint> m_cQueue;

        #region Constructors / destructor / dispose

        public UFE_ThreadSyncWriteFileWithQueue(
            FileStream x_file,
            int x_cQueueSize,
            ulong x_limitBytes = (81920000),
            UdpClient x_UdpClient = null)
            : base(x_file, x_limitBytes, x_UdpClient)
        {
            CQueueSize = x_cQueueSize;
            m_cQueue = new ConcurrentQueue<uint>();
        }
        #endregion Constructors / destructor / dispose

        #region Properties

        public int CQueueSize { get; private set; }

        #endregion Properties

        #region Asynchronous write access

        public override bool MonitoringDeQueue(out uint x_val)
        {
            return m_cQueue.TryDequeue(out x_val);
        }
        #endregion Asynchronous write access

        #region Operations

        public override uint processBufferAndWrite(byte[] x_buf, int x_len, bool x_remainingBytes)
        {
            if (LimitBytes >= 0x400)    // 1024 bytes writing speed supported
                m_file.Write(x_buf, 0, x_len);

            m_UdpClient?.Send(x_buf, x_len);

            // Free queue slots are turned into a byte count and capped at the buffer length. For
            // example, CQueueSize 100 with 98 queued gives 2 slots, or 8 bytes, so the words at
            // offsets 0 and 4 are enqueued. A queue already past its size gives a negative count,
            // and nothing is added.
            var l_maxIt = CQueueSize - m_cQueue.Count;
            l_maxIt = (l_maxIt * 4) > x_len ? x_len : (l_maxIt * 4);

            for (int i = 0; i < l_maxIt; i += 4)
            {
                uint l_rdVal = BitConverter.ToUInt32(x_buf, i);
                m_cQueue.Enqueue(l_rdVal);
            }
            // Always reports zero errors to the caller.
            return 0;
        }
        #endregion Operations
    }
}
