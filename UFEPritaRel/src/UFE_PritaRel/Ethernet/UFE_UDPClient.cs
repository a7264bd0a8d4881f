/*
 * Talks to an FPGA board over UDP using one send socket and three bound receive sockets for slow
 * control, DAQ data and configuration, all on the local IPv4 address. Connect must run first. It
 * binds the sockets and sends the board an addressing packet that says where SC, DAQ and
 * configuration traffic should go. It then checks the link by asking for the firmware version on
 * the configuration port. After that, SCWrite/SCRead carry slow-control traffic and DAQRead pulls
 * data datagrams. The 32-bit testing word in m_testingValue is shared by SendTestingToFPGA and
 * EnableMessagesOnNiosTerm, and each of them sends the whole word.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace UFE_PritaRel.Ethernet
{
    public class UFE_UDPClient : IDisposable
    {
        /// <summary>
        /// Source port 0 lets the operating system pick a free ephemeral port for the send socket.
        /// </summary>
        const ushort _UDP_PORT_TX_SRC = 0;
        const ushort _UDP_PORT_TX_DEST_SC = 50000;
        const ushort _UDP_PORT_TX_DEST_CFG = 50005;
        const ushort _UDP_PORT_RX_SRC = 50000;
        const ushort _UDP_PORT_RX_DEST_SC = 50001;
        /// <summary>
        /// Base receive ports; outside legacy mode Connect adds 3 × device index to each, so
        /// several boards on one PC get separate ports.
        /// </summary>
        const ushort _UDP_PORT_RX_DEST_DAQ = 50000;
        const ushort _UDP_PORT_RX_DEST_CFG = 50002;

        /// <summary>
        /// 1472 = 1500-byte Ethernet MTU minus the 20-byte IPv4 header minus the 8-byte UDP header,
        /// the largest payload that fits one unfragmented frame.
        /// </summary>
        public ushort MaxPacketSize { get; } = 1472;       // With MTU of 1500bytes of standard Ethernet Communication.
                                                /* Depending on the internet connection and speed issue, some configurations doesn't support those packet sizes and lost packets occurs */
        Socket m_socketTX;
        Socket m_socketRX_DAQ;
        Socket m_socketRX_SC;
        Socket m_socketRX_CFG;
        public IPAddress LocalIP { get; private set; }
        public IPAddress RemoteIP { get; private set; }
        public IPAddress DaqPC_IP { get; private set; }

        IPEndPoint m_epTX_SC;
        IPEndPoint m_epTX_CFG;
        /// <summary>
        /// Each *_base endpoint holds the board address and source port; the matching non-base
        /// endpoint is reset from it before every ReceiveFrom call, which takes the endpoint by
        /// ref.
        /// </summary>
        IPEndPoint m_epRX_SC_base;
        IPEndPoint m_epRX_SC;
        IPEndPoint m_epRX_DAQ_base;
        IPEndPoint m_epRX_DAQ;
        IPEndPoint m_epRX_CFG_base;
        IPEndPoint m_epRX_CFG;
        int m_timeoutRX_SC;
        int m_timeoutRX_DAQ;
        public int DAQTimeout           // in ms
        {
            get
            {
                return m_timeoutRX_DAQ;
            }
            // The value is stored even before Connect; Connect copies it onto the DAQ socket when
            // it creates it, and later sets reach the live socket at once.
            set
            {
                m_timeoutRX_DAQ = value;
                if (m_socketRX_DAQ != null)
                    m_socketRX_DAQ.ReceiveTimeout = value;
            }
        }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Testing word sent to the board: SendTestingToFPGA(ushort) sets the low 16 bits, and
        /// EnableMessagesOnNiosTerm sets bits 31 and 24.
        /// </summary>
        UInt32 m_testingValue;

        // for multiple board support
        public byte DeviceIndex { get; private set; }
        public int BaseBoardId { get; internal set; }

        /// <summary>
        /// Only stores the timeouts; no socket exists until Connect.
        /// </summary>
        public UFE_UDPClient(int x_timeoutRX_DAQ, int x_timeoutRX_SC)  // in ms
        {
            DAQTimeout = x_timeoutRX_DAQ;
            m_timeoutRX_SC = x_timeoutRX_SC;
        }

        public static IPAddress GetLocalIPv4(NetworkInterfaceType x_type)
        {
            IPAddress ip = new IPAddress(0);
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                if (item.NetworkInterfaceType == x_type && item.OperationalStatus == OperationalStatus.Up)
                    foreach (UnicastIPAddressInformation addr in item.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            ip = addr.Address;
            return ip;
        }

        /// <summary>
        /// Returns the local IP as text on success; failures surface as an Exception with a
        /// message, including a board that does not answer the version request.
        /// </summary>
        public string Connect(byte[] x_remoteIP, byte[] x_localIP, byte[] x_daqPC_IP, byte x_deviceIndex, bool x_legacyPorts)
        {
            DeviceIndex = x_deviceIndex;

            try { RemoteIP = new IPAddress(x_remoteIP); }
            catch { throw new Exception(String.Format("The Board Remote IP address of device[{0}] defined in the 'App-Settings.jspon' file and used for the Ethernet connection has a wrong format!", x_deviceIndex)); }
            try { LocalIP = new IPAddress(x_localIP); }
            catch { throw new Exception("The Local IP address defined in the 'App-Settings.jspon' file and used for the Ethernet connection has a wrong format!"); }
            
            // Set the DQC PC IP or use the Local IP if none is defined
            DaqPC_IP = null;
            // Four zero bytes mean no DAQ PC is configured, so DaqPC_IP stays null and
            // ConfigureUDP is told to send DAQ data to LocalIP instead.
            if (!x_daqPC_IP.SequenceEqual(new Byte[4]))
            {
                try { DaqPC_IP = new IPAddress(x_daqPC_IP); }
                catch { throw new Exception("The DAQ PC IP address defined in the 'App-Settings.jspon' file and used for the Board to DAQ PC connection has a wrong format!"); }
            }

            try
            {
                // Create UDP socket
                m_socketTX = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                m_socketTX.Bind(new IPEndPoint(LocalIP, _UDP_PORT_TX_SRC));

                // Legacy mode uses fixed ports 50002/50001/50005 for DAQ/SC/CFG; otherwise each
                // base gets DeviceIndex*3 added, e.g. device 2 listens on 50006, 50007 and 50008.
                int port_rx_daq = x_legacyPorts ? 50002 : (_UDP_PORT_RX_DEST_DAQ + x_deviceIndex * 3);
                m_socketRX_DAQ = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                m_socketRX_DAQ.Bind(new IPEndPoint(LocalIP, port_rx_daq));
                // A 50,000,000-byte receive buffer lets bursts of DAQ datagrams queue while the
                // application is not reading.
                m_socketRX_DAQ.ReceiveBufferSize = 50000000;
                m_socketRX_DAQ.ReceiveTimeout = m_timeoutRX_DAQ;

                int port_rx_sc = x_legacyPorts ? _UDP_PORT_RX_DEST_SC : (_UDP_PORT_RX_DEST_SC + x_deviceIndex * 3);
                m_socketRX_SC = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                m_socketRX_SC.Bind(new IPEndPoint(LocalIP, port_rx_sc));
                m_socketRX_SC.ReceiveTimeout = m_timeoutRX_SC;

                int port_rx_cfg = x_legacyPorts ? 50005 : (_UDP_PORT_RX_DEST_CFG + x_deviceIndex * 3);
                m_socketRX_CFG = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // No timeout is set here; GetVersion sets 500 ms on this socket before it reads.
                m_socketRX_CFG.Bind(new IPEndPoint(LocalIP, port_rx_cfg));

                // End points that define the communication with the specified port of the FPGA board
                m_epTX_SC = new IPEndPoint(RemoteIP, _UDP_PORT_TX_DEST_SC);
                m_epTX_CFG = new IPEndPoint(RemoteIP, _UDP_PORT_TX_DEST_CFG);
                m_epRX_SC_base = new IPEndPoint(RemoteIP, _UDP_PORT_RX_SRC);
                m_epRX_SC = new IPEndPoint(RemoteIP, _UDP_PORT_RX_SRC);
                m_epRX_DAQ_base = new IPEndPoint(RemoteIP, _UDP_PORT_RX_SRC);
                m_epRX_DAQ = new IPEndPoint(RemoteIP, _UDP_PORT_RX_SRC);
                m_epRX_CFG_base = new IPEndPoint(RemoteIP, _UDP_PORT_RX_SRC);
                m_epRX_CFG = new IPEndPoint(RemoteIP, _UDP_PORT_RX_SRC);

                // Because this is set before ConfigureUDP and GetVersion, it stays true if they
                // fail, so Disconnect still closes the sockets.
                IsConnected = true;

                // Tells the board the reply addresses and the three receive ports just bound; the
                // binds come first so the board's packets find open sockets.
                ConfigureUDP(LocalIP, DaqPC_IP == null ? LocalIP : DaqPC_IP, port_rx_sc, port_rx_daq, port_rx_cfg);
            }
            catch (Exception _e) { throw new Exception("UDP connect failed from exception (" + _e.Message + ")"); }

            // The version request is the connectivity check: ConfigureUDP waits for no reply, so
            // this is where a silent board is detected.
            if (GetVersion() == -1)
                throw new Exception("Board is not responding on UDP Configuration port. Check if board is connected or if it is compatible with the required Ethernet NIOS version (required >= 0x20) else set UDPLegacyPort=true in 'app-settings.json'");

            FlushSCRead();

            return LocalIP.ToString();
        }

        public void Disconnect()
        {
            try
            {
                if (IsConnected)
                {
                    m_socketTX?.Close();
                    m_socketRX_DAQ?.Close();
                    m_socketRX_SC?.Close();
                    m_socketRX_CFG?.Close();
                    IsConnected = false;
                }
            }
            catch (Exception _e) { throw new Exception("UDP disconnect failed from exception (" + _e.Message + ")"); }
        }

        /// <summary>
        /// Sends a 4-byte request to the board's CFG port and reads a 4-byte reply, returning its
        /// first two bytes as the version, or -1 if nothing arrives within 500 ms. The 500 ms
        /// timeout stays on the CFG socket afterwards. BitConverter uses host byte order, so on a
        /// little-endian PC the command goes out low byte first.
        /// </summary>
        public int GetVersion()
        {
            int fw = -1;
            Byte[] buffer = new byte[4];
            byte[] convertBuffer = BitConverter.GetBytes((uint)0x20212223);          // GET FIRMWARE VERSION
            for (byte i = 0; i < 4; i++)
                buffer[i] = convertBuffer[i];
            m_socketTX.SendTo(buffer, buffer.Length, SocketFlags.None, m_epTX_CFG);
            m_epRX_CFG.Address = m_epRX_CFG_base.Address;
            m_epRX_CFG.Port = m_epRX_CFG_base.Port;
            EndPoint epRX_CFG = m_epRX_CFG;
            m_socketRX_CFG.ReceiveTimeout = 500;
            try
            {
                m_socketRX_CFG.ReceiveFrom(buffer, 4, SocketFlags.None, ref epRX_CFG);
                // Only the low 16 bits are kept; bytes 2 and 3 of the reply are ignored.
                fw = BitConverter.ToUInt16(buffer, 0);
            }
            catch (SocketException) { }
            return fw;
        }

        /// <summary>
        /// Builds an 18-byte packet: command word (bytes 0–3), SC reply IP (4–7), DAQ destination
        /// IP (8–11), then the DAQ, SC and CFG ports as 16-bit low-byte-first values (12–17).
        /// Example: port 50007 = 0xC357 is written as 0x57, 0xC3. The packet is sent without
        /// waiting for an answer.
        /// </summary>
        void ConfigureUDP(IPAddress x_sc_ip, IPAddress x_daq_addr, int x_sc_port, int x_daq_port, int x_cfg_port)
        {
            byte[] convertBuffer;
            byte[] buffer = new byte[18];
            byte i, j = 0;

            convertBuffer = BitConverter.GetBytes((uint)0x1031AAE1);      // SET IP ADDRESSES
            for (i = 0; i < 4; i++)
                buffer[i] = convertBuffer[i];

            convertBuffer = x_sc_ip.GetAddressBytes();       // GET IP ADDRESS
            for (i = 0; i < 4; i++)
                buffer[i + 4] = convertBuffer[i];

            convertBuffer = x_daq_addr.GetAddressBytes();       // GET IP ADDRESS
            for (i = 0; i < 4; i++)
                buffer[i + 8] = convertBuffer[i];

            j = 12;
            buffer[j++] = (byte)(x_daq_port & 0x00FF);           // GET PORT ADDRESS
            buffer[j++] = (byte)((x_daq_port & 0xFF00) >> 8);           // GET PORT ADDRESS
            buffer[j++] = (byte)(x_sc_port & 0x00FF);           // GET PORT ADDRESS
            buffer[j++] = (byte)((x_sc_port & 0xFF00) >> 8);           // GET PORT ADDRESS
            buffer[j++] = (byte)(x_cfg_port & 0x00FF);           // GET PORT ADDRESS
            buffer[j++] = (byte)((x_cfg_port & 0xFF00) >> 8);           // GET PORT ADDRESS

            m_socketTX.SendTo(buffer, buffer.Length, SocketFlags.None, m_epTX_CFG);
        }

        /// <summary>
        /// Sends the testing word twice, first with its low 16 bits set to 2 and then to 0, keeping
        /// the upper flag bits; Connect calls this last.
        /// </summary>
        public void FlushSCRead()
        {
            SendTestingToFPGA(2);
            SendTestingToFPGA(0);
        }

        /// <summary>
        /// Sends one datagram of x_count bytes to the board's SC port 50000 and returns the byte
        /// count the socket reports as sent.
        /// </summary>
        public int SCWrite(byte[] x_buffer, int x_offset, int x_count)
        {
            return m_socketTX.SendTo(x_buffer, x_offset, x_count, SocketFlags.None, m_epTX_SC);
        }

        /// <summary>
        /// Keeps receiving datagrams into consecutive buffer positions until x_count bytes are
        /// gathered, so a reply split over several datagrams is reassembled. A timeout, using the
        /// SC timeout from the constructor, before that point is rethrown to the caller.
        /// </summary>
        public int SCRead(byte[] x_buffer, int x_offset, int x_count)
        {
            int bytesReceived = 0;
            m_epRX_SC.Address = m_epRX_SC_base.Address;
            m_epRX_SC.Port = m_epRX_SC_base.Port;
            EndPoint epRX_SC = m_epRX_SC;
            try
            {
                do
                {
                    bytesReceived += m_socketRX_SC.ReceiveFrom(x_buffer, x_offset + bytesReceived, x_count - bytesReceived, SocketFlags.None, ref epRX_SC);
                } while (bytesReceived < x_count);
            }
            catch (Exception e)
            {
                if (!(e is SocketException) || bytesReceived != x_count)
                    throw;
            }
            return bytesReceived;
        }

        /// <summary>
        /// Receives at most one datagram per call and returns its length; any exception, including
        /// DAQTimeout expiring, is swallowed and reported as 0 bytes.
        /// </summary>
        public int DAQRead(byte[] x_buffer, int x_offset, int x_count)
        {
            int bytesReceived = 0;
            m_epRX_DAQ.Address = m_epRX_DAQ_base.Address;
            m_epRX_DAQ.Port = m_epRX_DAQ_base.Port;
            EndPoint epRX_DAQ = m_epRX_DAQ;
            try
            {
                bytesReceived = m_socketRX_DAQ.ReceiveFrom(x_buffer, x_offset, x_count, SocketFlags.None, ref epRX_DAQ);
            }
            catch { }
            return bytesReceived;
        }

        /// <summary>
        /// Replaces only the low 16 bits: with m_testingValue 0x81000005 and x_value 2 the word
        /// becomes 0x81000002, and the flag bits survive.
        /// </summary>
        public void SendTestingToFPGA(ushort x_value)
        {
            m_testingValue &= 0xFFFF0000;
            m_testingValue |= x_value;
            SendTestingToFPGA();
        }

        /// <summary>
        /// Sends an 8-byte packet to the CFG port: the write command word followed by the current
        /// testing word, both in host byte order.
        /// </summary>
        void SendTestingToFPGA()
        {
            Byte[] buffer = new byte[8];
            byte[] convertBuffer = BitConverter.GetBytes((uint)0xCAFEDECA);       // write command
            for (byte i = 0; i < 4; i++)
                buffer[i] = convertBuffer[i];
            convertBuffer = BitConverter.GetBytes(m_testingValue);
            for (byte i = 0; i < 4; i++)
                buffer[i + 4] = convertBuffer[i];

            m_socketTX.SendTo(buffer, buffer.Length, SocketFlags.None, m_epTX_CFG);
        }

        /// <summary>
        /// Bit 31 follows x_en and bit 24 follows x_printInfoOnNiosTerm; e.g. both true on
        /// 0x00000002 gives 0x81000002. The whole word, low half included, is then sent.
        /// </summary>
        public void EnableMessagesOnNiosTerm(bool x_en, bool x_printInfoOnNiosTerm)
        {
            if (x_en)
                m_testingValue |= 0x80000000;
            else
                m_testingValue &= 0x7FFFFFFF;
            if (x_printInfoOnNiosTerm)
                m_testingValue |= 0x01000000;
            else
                m_testingValue &= 0xFEFFFFFF;
            SendTestingToFPGA();
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disconnects on the first call only; there is no finalizer, so sockets are closed only
        /// through Dispose or Disconnect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
