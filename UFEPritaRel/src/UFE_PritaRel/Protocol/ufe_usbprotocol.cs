/*
 * Implements the transport hooks of UFE_Protocol over a UFE_USB's serial endpoints: commands are
 * written as raw bytes, answers are read as fixed-length buffers, and a 4-byte answer is turned
 * into a word by the base helper getWordFromUsbBuf. Command and answer calls lock on the instance,
 * so one thread's write or read does not interleave with another's. Missing endpoints, failed
 * writes and short or empty reads all raise ProtocolException.
 */
using System;
using UFE_PritaRel.USB;

namespace UFE_PritaRel.Protocol
{
     
    public class UFE_USBProtocol : UFE_Protocol
    {

        UFE_USB m_usb;
        /// <summary>
        /// When false, a failed read leaves the base AllowReconnect flag unchanged.
        /// </summary>
        bool m_allowAutoReconnect;

        /// <summary>
        /// The base receives a callback that flushes pending serial input.
        /// </summary>
        public UFE_USBProtocol(UFE_USB x_usb, byte x_board,int[] x_sleep_ms,
            bool x_broadcast_en, UFE_Command x_command = null,
            UFE_Answer x_answer = null, Action<string> x_exceptionHandle = null,bool x_allowAutoReconnect=true) : 
                base(x_board,()=>x_usb.m_serial.flushRead() ,x_sleep_ms,x_broadcast_en, x_command, x_answer,x_exceptionHandle)

        {
            if (x_usb == null)
            {
                throw new NullReferenceException("The USB 'x_usb' in UFE_Protocol is null");
            }
            m_usb = x_usb;
            m_allowAutoReconnect = x_allowAutoReconnect;
        }

        /// <summary>
        /// Checks only the IN endpoint.
        /// </summary>
        protected override bool serialIsNull()
        {
            return m_usb.SerialComEPIn == null;
        }

        protected override bool serialWrite(byte[] x_buffer, int x_offset, int x_count)
        {
            return m_usb.m_serial.Write(x_buffer, x_offset, x_count);
        }

        /// <summary>
        /// Sends the whole buffer; x_str is used only to name the command in error text.
        /// </summary>
        protected override void serialCommand(byte[] x_buffer,string x_str)
        {
            lock (this)
            {
                if (m_usb.SerialComEPOut == null)
                {
                    throw new ProtocolException("No USB endpoint detected: check if the board is connected");  
                }

                if(!m_usb.m_serial.Write(x_buffer, 0, x_buffer.Length))
                {
                    throw new ProtocolException(string.Format("Endpoint error during '{0}' protocol command on transfer data from host to USB : transfer error (0 chars transmitted), USB status={1}, {2}, {3:X}",
                                                                x_str, m_usb.SerialComEPIn.LastError, m_usb.SerialComEPIn.NtStatus, m_usb.SerialComEPIn.UsbdStatus));                        
                }
            }
        }

        protected override uint serialAnswer(string x_str)
        {

            uint value = 0;


            lock (this)
            {
                if (m_usb.SerialComEPIn == null)
                {
                    throw new ProtocolException("No USB endpoint detected: check if the board is connected");
                }

                // read answer
                int length = 4;
                // Answers are exactly 4 bytes; readSerialBuffer throws on any other count, so a
                // returned buffer always holds a full word.
                byte[] l_buffer = readSerialBuffer(ref length,x_str);
                value = getWordFromUsbBuf(l_buffer, 0);
            }

            return value;
        }

        /// <summary>
        /// Reads up to l_len bytes and writes the received count back into l_len. Zero or negative
        /// means nothing arrived: AllowReconnect is cleared when auto-reconnect is allowed, pending
        /// input is flushed, and the error carries the IN endpoint status. A partial read throws
        /// without flushing. Only a full read sets AllowReconnect back to true.
        /// </summary>
        protected override byte[] readSerialBuffer(ref int l_len,string x_str)
        {
            int l_lenExpected = l_len;
            byte[] l_buffer = new byte[l_len];

            unsafe
            {
                fixed (byte* ptr = l_buffer)
                {
                    l_len = m_usb.m_serial.Read(l_buffer, 0, l_lenExpected);
                }
            }
            if (l_len <= 0)
            {
                if (AllowReconnect && m_allowAutoReconnect)
                {
                    AllowReconnect = false;
                }
                m_usb.m_serial.flushRead();
                UFE_ICyUsbEndPoint l_serialEpIn = m_usb.SerialComEPIn;
                throw new ProtocolException(string.Format("Endpoint error during '{0}' protocol answer on data transfer from USB to host : timeout or wrong board ID, {1} bytes received ({2} expected), USB status = {3}, {4}, {5:X}",
                                                           x_str, l_len, l_lenExpected, l_serialEpIn.LastError, l_serialEpIn.NtStatus, l_serialEpIn.UsbdStatus));
               
            }
            else if (l_len != l_lenExpected)
            {
                throw new ProtocolException(string.Format("Endpoint error during '{0}' protocol answer on data transfer from USB to host : {1} bytes received ({2} expected)",x_str, l_len, l_lenExpected));
            }

            AllowReconnect = true;
            return l_buffer;
        }
    }
}
