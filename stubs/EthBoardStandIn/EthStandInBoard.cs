// Stand-in for the front-end board on Ethernet, for runs and tests without hardware: the board's
// UDP side. The configuration port takes SET-IP, GET-VERSION and the testing word; the slow-control
// port feeds the request words to BoardStandIn.ProtocolEngine and sends its answers back; while a
// readout runs, the readout data (BoardStandIn.DaqSource) goes out by UDP to the DAQ address.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BoardStandIn;

namespace EthBoardStandIn {
    /// <summary>
    /// One board at an IP address, listening on the board's fixed ports (slow control 50000,
    /// configuration 50005). All words are 32-bit little-endian. Configuration port: 0x1031AAE1 +
    /// SC IP + DAQ IP + DAQ, SC and CFG ports (16-bit each) tells the board where to send; 0x20212223
    /// asks the network processor version (one word back to the SC IP at the CFG port); 0xCAFEDECA +
    /// value sets the testing word. Every answer word and every readout packet is one datagram.
    /// </summary>
    public sealed class EthStandInBoard : IDisposable {
        public const int ScPort = 50000, CfgPort = 50005;
        const uint c_setIp = 0x1031AAE1, c_getVersion = 0x20212223, c_testing = 0xCAFEDECA;
        const int c_daqPacket = 1024;

        readonly Socket m_sc, m_cfg;
        volatile IPEndPoint m_hostSc, m_hostDaq, m_hostCfg;
        volatile bool m_open = true;

        public ProtocolEngine Engine { get; } = new ProtocolEngine();
        /// <summary>Network processor version answered to GET-VERSION.</summary>
        public ushort NiosVersion = 0x20;
        public uint TestingWord { get; private set; }

        public EthStandInBoard(IPAddress x_address) {
            m_sc = bind(x_address, ScPort);
            m_cfg = bind(x_address, CfgPort);
            start(() => receive(m_cfg, onConfig));
            start(() => receive(m_sc, onSlowControl));
            start(sendReadout);
        }

        public void Dispose() {
            m_open = false;
            m_sc.Close();
            m_cfg.Close();
        }

        static Socket bind(IPAddress x_address, int x_port) {
            var l_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            l_socket.Bind(new IPEndPoint(x_address, x_port));
            return l_socket;
        }

        static void start(ThreadStart x_body) {
            new Thread(x_body) { IsBackground = true, Name = "EthStandInBoard" }.Start();
        }

        void receive(Socket x_socket, Action<byte[], int> x_onDatagram) {
            var l_buffer = new byte[2048];
            EndPoint l_from = new IPEndPoint(IPAddress.Any, 0);
            try {
                while (m_open) {
                    x_onDatagram(l_buffer, x_socket.ReceiveFrom(l_buffer, ref l_from));
                }
            } catch (SocketException) {
            } catch (ObjectDisposedException) {
            }
        }

        void onConfig(byte[] x_data, int x_length) {
            if (x_length < 4) {
                return;
            }
            uint l_cmd = BitConverter.ToUInt32(x_data, 0);
            if (l_cmd == c_setIp && x_length >= 18) {
                var l_scIp = new IPAddress(new[] { x_data[4], x_data[5], x_data[6], x_data[7] });
                var l_daqIp = new IPAddress(new[] { x_data[8], x_data[9], x_data[10], x_data[11] });
                m_hostDaq = new IPEndPoint(l_daqIp, BitConverter.ToUInt16(x_data, 12));
                m_hostSc = new IPEndPoint(l_scIp, BitConverter.ToUInt16(x_data, 14));
                m_hostCfg = new IPEndPoint(l_scIp, BitConverter.ToUInt16(x_data, 16));
            } else if (l_cmd == c_getVersion && m_hostCfg != null) {
                send(BitConverter.GetBytes((uint)NiosVersion), 4, m_hostCfg);
            } else if (l_cmd == c_testing && x_length >= 8) {
                TestingWord = BitConverter.ToUInt32(x_data, 4);
            }
        }

        void onSlowControl(byte[] x_data, int x_length) {
            for (int i = 0; i + 4 <= x_length; i += 4) {
                foreach (uint l_word in Engine.Handle(BitConverter.ToUInt32(x_data, i))) {
                    send(BitConverter.GetBytes(l_word), 4, m_hostSc);
                }
            }
        }

        // Readout data in packets as it is produced; after stop, what is left in one short packet.
        void sendReadout() {
            var l_buffer = new byte[c_daqPacket];
            while (m_open) {
                int l_len = Engine.Daq.Read(l_buffer, 0, c_daqPacket, 100);
                if (l_len > 0) {
                    send(l_buffer, l_len, m_hostDaq);
                }
            }
        }

        void send(byte[] x_data, int x_length, IPEndPoint x_to) {
            if (x_to == null) {
                return;
            }
            try {
                m_sc.SendTo(x_data, x_length, SocketFlags.None, x_to);
            } catch (SocketException) {
            } catch (ObjectDisposedException) {
            }
        }
    }
}
