/*
 * Sends slow-control command bytes to a board over a UDP client and reads back fixed-length
 * answers, plugging that transport into the UFE_Protocol base through its overridden serial hooks.
 * Each command write and each answer read is done under a lock on the instance, and socket errors
 * reach the caller as ProtocolException naming the command.
 */
using System;

using USB = UFE_PritaRel.USB;
using UFE_PritaRel.Ethernet;

namespace UFE_PritaRel.Protocol
{
    public class UFE_EthProtocol : UFE_Protocol
    {
        private UFE_UDPClient m_eth;

        /// <summary>
        /// The base constructor is handed an action that calls FlushSCRead on this client.
        /// </summary>
        public UFE_EthProtocol( UFE_UDPClient x_eth,
                                byte x_board,
                                int[] x_sleep_ms,
                                bool x_broadcast_en,
                                UFE_Command x_command = null,
                                UFE_Answer x_answer = null,
                                Action<string> x_exceptionHandle = null) : base(x_board, () => { x_eth.FlushSCRead(); }, x_sleep_ms, x_broadcast_en, x_command, x_answer, x_exceptionHandle)

        {
            if (x_eth == null)
                throw new NullReferenceException("The Ethernet UDP client 'x_eth' in UFE_Protocol is null");
            m_eth = x_eth;
        }

        protected override bool serialIsNull()
        {
            return (m_eth == null);
        }

        /// <summary>
        /// Reports success only when the client says it sent exactly x_count bytes; any socket
        /// exception is swallowed and reported as false.
        /// </summary>
        protected override bool serialWrite(byte[] x_buffer, int x_offset, int x_count)
        {
            bool l_ret = false;
            try
            {
                l_ret = m_eth.SCWrite(x_buffer, x_offset, x_count) == x_count;
            } catch
            {
            }

            return l_ret;
        }

        /// <summary>
        /// A short send throws inside the try and is caught and wrapped again, so both a short send
        /// and a socket exception reach the caller as one ProtocolException naming x_str.
        /// </summary>
        protected override void serialCommand(byte[] x_buffer, string x_str)
        {
            lock (this)
            {
                if (m_eth == null || !m_eth.IsConnected)
                    throw new ProtocolException("No Ethernet socket detected");

                try
                {
                    if (m_eth.SCWrite(x_buffer, 0, x_buffer.Length) != x_buffer.Length)
                        throw new ProtocolException("Slow Control Write requested bytes nb. not fully sent");
                }
                catch (Exception e)
                {
                    throw new ProtocolException("Ethernet socket error during '"+ x_str+ "' protocol command on transfer data from host to Ethernet : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Every answer is one 4-byte word: four bytes are requested and getWordFromUsbBuf builds
        /// the value from offset 0.
        /// </summary>
        protected override UInt32 serialAnswer(string x_str)
        {
            UInt32 l_readVal = 0;
            lock (this)
            {
                if (m_eth == null || !m_eth.IsConnected)
                    throw new ProtocolException("No Ethernet socket detected");

                int len = 4;
                byte[] buf = readSerialBuffer(ref len, x_str);
                l_readVal = getWordFromUsbBuf(buf, 0);
            }
            return l_readVal;
        }

        /// <summary>
        /// l_len goes in as the expected count and comes out as what SCRead returned; anything but
        /// an exact match throws, with zero reported as timeout or wrong board ID, so a returned
        /// buffer is always full. E.g. expecting 4 and getting 2 throws "2 bytes received (4
        /// expected)".
        /// </summary>
        protected override unsafe byte[] readSerialBuffer(ref int l_len, string x_str)
        {
            int answerBytesCount = l_len;
            byte[] buf = new byte[l_len];

            unsafe
            {
                fixed (byte* pBuf = buf)
                {
                    l_len = m_eth.SCRead(buf, 0, answerBytesCount);
                }
            }

            if (l_len == 0)
                throw new ProtocolException(String.Format("Endpoint error during '{0}' protocol answer on data transfer from Ethernet to host : timeout or wrong board ID, {1} bytes received ({2} expected)", x_str, l_len, answerBytesCount));
            else if (l_len != answerBytesCount)
                throw new ProtocolException(String.Format("Endpoint error during '{0}' protocol answer on data transfer from Ethernet to host : {1} bytes received ({2} expected)", x_str, l_len, answerBytesCount));

            return buf;
        }
    }

    public class ProtocolException : Exception
    {
        public ProtocolException(string x_message) : base(x_message)
        {
        }
    }
}
