/*
 * Runs a background thread, started by the constructor, that keeps reading ByteLevel bytes at a
 * time from a UFE_SerialCom. Each chunk is decoded as UTF-8 and passed to the text callback, and
 * short reads are counted in TimeoutErrorNb. Dispose aborts the thread.
 */
using System;
using System.Text;
using System.Threading;

namespace UFE_PritaRel.USB
{
    public class AutomaticReader : IDisposable
    {
        UFE_SerialCom m_com;
        Action<string> m_updateText;
        Thread m_tRead;

        public ushort ByteLevel { get; private set; }
        public ushort TimeoutErrorNb { get; set; }

        public AutomaticReader(UFE_SerialCom x_com, Action<string> x_updateText, ushort x_byteLevel = 1)
        {
            m_com = x_com;
            m_updateText = x_updateText;
            ByteLevel = x_byteLevel;

            TimeoutErrorNb = 0;

            // Create thread and start it
            m_tRead = new Thread(readThread);
            m_tRead.Name = "ThreadSerialComRead";
            m_tRead.IsBackground = true;
            m_tRead.Priority = ThreadPriority.Normal;
            m_tRead.Start();
        }

        #region IDisposable Support
        public virtual void Dispose()
        {
            dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path stops the thread; the finalizer path does nothing.
        /// </summary>
        void dispose(bool x_disposing = true)
        {
            if (x_disposing)
                m_tRead.Abort();        // kill the thread
        }

        ~AutomaticReader()
        {
            dispose(false);
        }
        #endregion

        /// <summary>
        /// Loops until aborted; m_updateText runs on this reader thread and receives an empty
        /// string when a read returns nothing.
        /// </summary>
        void readThread()
        {
            Byte[] data = new byte[ByteLevel];
            while (true)
            {
                // Do a USB read
                int len = m_com.Read(data, 0, ByteLevel);
                // A read shorter than ByteLevel means UFE_SerialCom.Read hit its ReadTimeout or a
                // transfer failed.
                if (len < ByteLevel) TimeoutErrorNb++;

                m_updateText(Encoding.UTF8.GetString(data, 0, len));
            }
        }
    }
}
