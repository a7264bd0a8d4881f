/*
 * Implements three sinks for the readout thread's data: one writes each chunk to a file until a
 * byte limit, one also forwards chunks over UDP, and one checks that the stream is a counting
 * sequence and logs mismatches as text rows. The reader calls onXferStarting first, which stores
 * the delegate returning its running byte total; IsFull and the check sink's rows and footer read
 * that delegate. processBufferAndWrite is then called per chunk, its return value is added to the
 * reader's error count, and onXferFinished closes the transfer.
 */
using System;
using System.IO;
using System.Net.Sockets;

using UFE_PritaRel.USB;

namespace UFE_PritaRel.ThreadSync
{
    public class UFE_ThreadSyncWriteFile : IUFE_ThreadSyncWriter
    {
        private Func<ulong> m_xferBytes;

        protected FileStream m_file;

        public ulong LimitBytes
        {
            set;
            get;
        }

        /// <summary>
        /// A limit below 1024 disables the check, so such a writer never reports full; otherwise it
        /// is full once the reader's total reaches the limit. With the default 81920000, that is
        /// after 81,920,000 transferred bytes, counted by the reader rather than by what was
        /// written here.
        /// </summary>
        public virtual bool IsFull
        {
            get
            {
                return (LimitBytes >= 1024) &&
                    (m_xferBytes() >= LimitBytes);
            }
        }

        /// <summary>
        /// Nothing is queued for monitoring here, so this always yields 0 and false.
        /// </summary>
        public virtual bool MonitoringDeQueue(out UInt32 x_val)
        {
            x_val = 0;
            return false;
        }

        //..............................................................................................

        public UFE_ThreadSyncWriteFile(FileStream x_file, ulong x_limitBytes = 81920000)
        {
            if (x_file == null)
                throw new NullReferenceException("The FileStream 'x_file' in UFE_ThreadSyncWriteFile is null");

            if (x_limitBytes < 0)
                throw new ArgumentException("The number of limit bytes in UFE_ThreadSyncWriteFile is lower than 0");

            m_file = x_file;
            LimitBytes = x_limitBytes;
        }

        public virtual void onXferStarting(Func<ulong> x_xferBytes, DateTime x_startTime, int x_EPinBufSz, int x_EPinPacketsPerXfer)
        {
            if(x_xferBytes == null)
                throw new NullReferenceException("Error while trying to start the file synchronous writer : no delegates function for xferBytes");
            m_xferBytes = x_xferBytes;
        }

        public virtual void onXferFinished()
        {
        }

        public virtual void onTimeoutError()
        {
        }

        /// <summary>
        /// The chunk is written unchanged and no errors are ever reported.
        /// </summary>
        public virtual UInt32 processBufferAndWrite(byte[] x_buf, int x_len, bool x_remainingBytes)
        {
            m_file.Write(x_buf, 0, x_len);
            return 0;
        }
    }

    //..............................................................................................

    public class UFE_ThreadSyncWriteFileWithUdp : UFE_ThreadSyncWriteFile
    {
        protected UdpClient m_UdpClient;

        public UFE_ThreadSyncWriteFileWithUdp(FileStream x_file, 
                                              ulong x_limitBytes = 81920000,
                                              UdpClient x_UdpClient = null) : base(x_file, x_limitBytes)
        {
            m_UdpClient = x_UdpClient;
        }

        /// <summary>
        /// The file is written only when LimitBytes is at least 1024, so a smaller limit turns this
        /// into a UDP-only forwarder; the chunk is sent to the client's default remote host
        /// whenever a client was given.
        /// </summary>
        public override UInt32 processBufferAndWrite(byte[] x_buf, int x_len, bool x_remainingBytes)
        {
            if (LimitBytes >= 1024)
                m_file.Write(x_buf, 0, x_len);

            m_UdpClient?.Send( x_buf, x_len);
            return 0;
        }
    }

    //..............................................................................................

    public class UFE_ThreadSyncCheckRAM : IUFE_ThreadSyncWriter
    {
        private FileStream m_file;
        private UInt32 m_prevVal;
        private bool m_1st;

        private Func<ulong> m_xferBytes;

        public UFE_ThreadSyncCheckRAM(FileStream x_file)
        {
            if(x_file == null)
                throw new ArgumentException("x_file");

            m_file = x_file;
        }

        public virtual bool IsFull
        {
            get
            {
                return false;
            }
        }

        public bool MonitoringDeQueue(out UInt32 x_val)
        {
            x_val = 0;
            return false;
        }

        public virtual void onXferStarting(Func<ulong> x_xferBytes, DateTime x_startTime, int x_EPinBufSz, int x_EPinPacketsPerXfer)
        {
            if (x_xferBytes == null)
                throw new NullReferenceException("Error while trying to start the RAM synchronous writer : no delegates function for xferBytes");
            m_xferBytes = x_xferBytes;

            m_prevVal = 0;
            m_1st = true;

            // This header and every other line this class writes are copied as raw in-memory char
            // data, two bytes per character, not encoded as ASCII or UTF-8. Fields are separated
            // by ';' so the file reads as columns.
            string header = "Start=;" + x_startTime.ToString() +
                            "\n;m_EPinBufSz=;m_EPinPacketsPerXfer=\n;" + x_EPinBufSz.ToString() + ";" + x_EPinPacketsPerXfer.ToString() + "\n" +
                            "xferBytes;index(<m_EPinBufSz);byteIndex;val;prevVal;val-prevVal\n";

            Byte[] buf = new Byte[header.Length * sizeof(char)];
            System.Buffer.BlockCopy(header.ToCharArray(), 0, buf, 0, buf.Length);
            m_file.Write(buf, 0, buf.Length);
        }

        public virtual void onXferFinished()
        {
            DateTime end = DateTime.Now;
            string footer = "End=;" + end.ToString() + "\nXferBytes=;" + m_xferBytes().ToString() + "\n";

            Byte[] buf = new Byte[footer.Length * sizeof(char)];
            System.Buffer.BlockCopy(footer.ToCharArray(), 0, buf, 0, buf.Length);

            m_file.Write(buf, 0, buf.Length);
        }

        public virtual void onTimeoutError()
        {
            string timeoutdescr = m_xferBytes().ToString() + ";;;XFER not finished\n";
            Byte[] buf = new Byte[timeoutdescr.Length * sizeof(char)];
            System.Buffer.BlockCopy(timeoutdescr.ToCharArray(), 0, buf, 0, buf.Length);
            m_file.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Each chunk is walked as 32-bit words and every word must equal the previous word plus
        /// one, with the previous value carried across calls; the first word after onXferStarting
        /// only seeds m_prevVal. E.g. prevVal 5 and val 7 gives diff 7 - 6 = 1 and a logged row;
        /// the word then becomes the new reference, so one jump counts as one error, not a run.
        /// </summary>
        public virtual UInt32 processBufferAndWrite(byte[] x_buf, int x_len, bool x_remainingBytes)
        {
            UInt32 nberr = 0;

            // For each 32-bit word in the buffer
            for (int i = 0; i < x_len; i += sizeof(UInt32))
            {
                if (m_1st)
                {
                    m_prevVal = BitConverter.ToUInt32(x_buf, 0);
                    m_1st = false;
                }
                else
                {
                    UInt32 val = BitConverter.ToUInt32(x_buf, i);
                    if (val != (m_prevVal + 1))
                    {
                        nberr++;

                        int diff = (int)val - (int)(m_prevVal + 1);
                        
                        // The reader adds len to its total before calling, so subtracting x_len
                        // gives this chunk's stream offset; e.g. total 16384, x_len 8192, i 12
                        // gives byte 8204.
                        ulong byteIndex = m_xferBytes() - (ulong)x_len + (ulong)i;
                        string data = m_xferBytes().ToString() + ";" + i.ToString() +  ";" + byteIndex.ToString() +";" +
                                      val.ToString() + ";" + m_prevVal.ToString() + ";" + diff.ToString() + "\n";

                        Byte[] buf = new Byte[data.Length * sizeof(char)];
                        System.Buffer.BlockCopy(data.ToCharArray(), 0, buf, 0, buf.Length);
                        m_file.Write(buf, 0, buf.Length);
                    }
                    m_prevVal = val;
                }
            }
            return nberr;
        }
    }
}
