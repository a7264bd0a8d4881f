/*
 * Treats the serial-port endpoints of a UFE_USB device as a byte stream. Read collects data from
 * the IN endpoint in packet-sized transfers with pacing delays until enough bytes arrive or
 * ReadTimeout expires. flushRead drains one pending transfer. The Write overloads push bytes to
 * the OUT endpoint, but only when both endpoints exist.
 */
using System;
using System.Threading;
using CyUSB;
using LibUsbDotNet.Main;
using LibUsbDotNet;

namespace UFE_PritaRel.USB
{
    public class UFE_SerialCom
    {
        UFE_USB m_usb;
        public int ReadTimeout { get; set; }

        public UFE_SerialCom(UFE_USB x_usb)
        {
            m_usb = x_usb;
            ReadTimeout = 1000;         // in ms
        }

        public bool Enabled => m_usb.SerialComEPIn != null && m_usb.SerialComEPOut != null;

        /// <summary>
        /// Returns the bytes actually read, fewer than x_count on timeout or a failed transfer.
        /// Each pass asks for at most one MaxPacketSize and first sleeps about 11 µs per requested
        /// byte plus a margin: with a 512-byte packet size that is 512*11/1000+3 = 8 ms. A smaller
        /// remainder such as 100 bytes waits 1+4 = 5 ms and calls wrappupEP2InDMA before the
        /// transfer. XferData sets val to the bytes actually transferred.
        /// </summary>
        public unsafe int Read(byte[] x_buffer, int x_offset, int x_count)
        {
            int bytesReceived = 0;
            DateTime readStartDt = DateTime.Now;
            int val = 0;
            byte[] local = new byte[x_count];
            fixed (byte* p = local)
            {
                do
                {
                    val = x_count - bytesReceived;
                    if (val >= m_usb.SerialComEPIn.MaxPacketSize)
                    {
                        val = m_usb.SerialComEPIn.MaxPacketSize;
                        Thread.Sleep(val * 11 / 1000 + 3); //wait 11us per byte + 3ms for a packet
                    }
                    else
                    {
                        Thread.Sleep(val * 11 / 1000 + 4); //wait 11us per byte + 4ms for a packet
                        m_usb.wrappupEP2InDMA();
                    }
                    if (!m_usb.SerialComEPIn.XferData(local, ref val))
                        break;
                    Buffer.BlockCopy(local, 0, x_buffer, bytesReceived + x_offset, val);
                    bytesReceived += val;
                    if (val == 0)
                        Thread.Sleep(10);
                } while (bytesReceived < x_count && !((DateTime.Now - readStartDt).TotalMilliseconds >= ReadTimeout));
            }
            return bytesReceived;
        }

        /// <summary>
        /// Calls wrappupEP2InDMA, then reads up to x_len bytes and discards them; returns the byte
        /// count, or -1 if the transfer fails.
        /// </summary>
        public unsafe int flushRead(int x_len)
        {
            m_usb.wrappupEP2InDMA();
            byte[] local = new byte[x_len];
            fixed (byte* p = local)
            {
                if (!m_usb.SerialComEPIn.XferData(local, ref x_len))
                    x_len = -1;
            }
            return x_len;
        }
        public void flushRead() => flushRead(m_usb.SerialComEPIn.MaxPacketSize); // due to  small internal buffers of the serial  port architecture

        /// <summary>
        /// Copies the requested slice into a fresh array and sends it; returns false when the
        /// endpoints are missing or the transfer fails.
        /// </summary>
        public unsafe bool Write(byte[] x_buffer, int x_offset, int x_count)
        {
            bool ret = false;
            if (Enabled)
            {
                byte[] local = new byte[x_count];
                fixed (byte* p = local)
                {
                    Array.Copy(x_buffer, x_offset, local, 0, x_count);
                    ret = m_usb.SerialComEPOut.XferData(local, ref x_count);
                }
            }
            return ret;
        }

        public unsafe bool Write(byte x_byte)
        {
            bool ret = false;
            if (Enabled)
            {
                byte[] buffer = new byte[1];
                int len = 1;
                fixed (byte* p = buffer)
                {
                    *p = x_byte;
                    ret = m_usb.SerialComEPOut.XferData(buffer, ref len);
                }
            }
            return ret;
        }
    }
}
