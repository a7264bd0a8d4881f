// Stand-in for the front-end board, for runs and tests without hardware: the FPGA side of the
// slow-control protocol, transport-neutral (request words in, answer words out). The USB stand-in
// and an Ethernet one both feed it.
using System;
using System.Collections.Generic;

namespace BoardStandIn {
    /// <summary>
    /// One board's protocol state. Words are 32 bits: ID in bits 28-31, board ID 21-27, command
    /// 16-20, argument 0-15. Answers carry ID 0x8, this board's ID and the request's command; an
    /// error answer carries command 0x1E and error flags in the low bits.
    /// </summary>
    public sealed class ProtocolEngine {
        const uint c_idHeader = 0x8, c_idArgument = 0x9, c_idTrailer = 0xA;
        const byte c_broadcast = 0x7F;
        const byte c_cmdReadout = 0x0, c_cmdVersion = 0x1, c_cmdDirect = 0x2, c_cmdStatus = 0x3, c_cmdSetConfig = 0x4,
            c_cmdGetConfig = 0x5, c_cmdApply = 0x6, c_cmdUserSet0 = 0x8, c_cmdUserSet7 = 0xF, c_cmdUserGet = 0x10,
            c_cmdUserSetCmd = 0x11, c_cmdGetBoardId = 0x12, c_cmdError = 0x1E, c_cmdIdle = 0x1F;
        const ushort c_errWordId = 0x1, c_errCmdId = 0x2, c_errSubCmdId = 0x4, c_errFrameIndex = 0x8,
            c_errValidWord = 0x2000, c_errCrcDevice = 0x4000;
        // Per-device 12-bit passwords the host puts in the valid-config word.
        static readonly ushort[] s_validPwd = { 0xFA5, 0xED8, 0x9CD, 0x76A, 0x1EC, 0x864, 0xF26, 0x45E };

        readonly object m_lock = new object();
        readonly ushort[][] m_configs = new ushort[8][];
        readonly Dictionary<ushort, ushort> m_userRegs = new Dictionary<ushort, ushort>();
        byte m_validDevices, m_appliedDevices;

        // Multi-word requests in progress: a send-config frame or the second word of a user set cmd.
        enum Frame { None, Config, UserSetCmd }
        Frame m_frame;
        bool m_frameForMe, m_frameAnswer;
        int m_frameDevice, m_frameIndex;
        ushort m_frameAddress;
        ushort[] m_frameArgs;

        /// <summary>Set by the board's hardware; the protocol only reads it (command 0x12).</summary>
        public byte BoardId { get; set; }
        /// <summary>Firmware version answers (command 1): top design is answered as version &lt;&lt; 4 | build.</summary>
        public ushort TopVersion = 2, TopBuild = 1, LibraryVersion = 12, HardwareVersion = 1, ProductId = 1;
        /// <summary>Added to the CRC the board answers for a received configuration (0: the right CRC).</summary>
        public ushort CrcAnswerOffset;
        public ushort DirectParameters { get; private set; }
        public byte AppliedDevices { get { return m_appliedDevices; } }
        public DaqSource Daq { get; } = new DaqSource();

        public ProtocolEngine() {
            Daq.BoardId = () => BoardId;
        }

        /// <summary>The configuration words last received for a device, or null.</summary>
        public ushort[] Config(int x_device) {
            lock (m_lock) {
                return (ushort[])m_configs[x_device & 7]?.Clone();
            }
        }

        /// <summary>Power-on state: no configuration, no user values, readout off.</summary>
        public void PowerOn() {
            lock (m_lock) {
                Array.Clear(m_configs, 0, m_configs.Length);
                m_userRegs.Clear();
                m_validDevices = m_appliedDevices = 0;
                m_frame = Frame.None;
                DirectParameters = 0;
                Daq.PowerOn();
            }
        }

        /// <summary>Takes one request word and returns the answer words (none for most words of a frame,
        /// for requests to another board and for broadcasts).</summary>
        public List<uint> Handle(uint x_word) {
            lock (m_lock) {
                var l_answers = new List<uint>();
                uint l_id = x_word >> 28;
                byte l_board = (byte)((x_word >> 21) & 0x7F), l_cmd = (byte)((x_word >> 16) & 0x1F);
                ushort l_arg = (ushort)x_word;

                if (m_frame == Frame.Config) {
                    continueConfig(x_word, l_id, l_cmd, l_answers);
                    return l_answers;
                }
                if (m_frame == Frame.UserSetCmd) {
                    m_frame = Frame.None;
                    if (m_frameAnswer) {
                        if (l_id != c_idArgument || l_cmd != c_cmdUserSetCmd) {
                            l_answers.Add(error(c_errWordId));
                        } else {
                            m_userRegs[m_frameAddress] = l_arg;
                            l_answers.Add(answer(c_cmdUserSetCmd, l_arg));
                        }
                    } else if (m_frameForMe && l_id == c_idArgument) {
                        m_userRegs[m_frameAddress] = l_arg;
                    }
                    return l_answers;
                }
                // Outside a frame only request headers count; stray words are dropped, as after an
                // aborted frame.
                if (l_id != c_idHeader) {
                    return l_answers;
                }
                bool l_forMe = l_board == BoardId || l_board == c_broadcast;
                bool l_answer = l_board == BoardId;
                if (l_cmd == c_cmdSetConfig && (l_arg & 0x8000) == 0) {
                    m_frame = Frame.Config;
                    m_frameForMe = l_forMe;
                    m_frameAnswer = l_answer;
                    m_frameDevice = (l_arg >> 12) & 7;
                    m_frameIndex = 0;
                    m_frameArgs = new ushort[l_arg & 0xFFF];
                    return l_answers;
                }
                if (l_cmd == c_cmdUserSetCmd) {
                    m_frame = Frame.UserSetCmd;
                    m_frameForMe = l_forMe;
                    m_frameAnswer = l_answer;
                    m_frameAddress = l_arg;
                    return l_answers;
                }
                // The get-board-ID request goes out with board field 0 and any board answers it.
                if (l_cmd == c_cmdGetBoardId) {
                    l_answers.Add(answer(c_cmdGetBoardId, BoardId));
                    return l_answers;
                }
                if (!l_forMe || l_cmd == c_cmdIdle) {
                    return l_answers;
                }
                uint l_reply = execute(l_cmd, l_arg, l_answers);
                if (l_answer) {
                    l_answers.Add(l_reply);
                } else {
                    l_answers.Clear();
                }
                return l_answers;
            }
        }

        uint execute(byte x_cmd, ushort x_arg, List<uint> x_answers) {
            switch (x_cmd) {
                case c_cmdReadout:
                    // Even argument starts (bit 0 is the stop flag); the answer echoes the argument.
                    if ((x_arg & 1) == 0) {
                        Daq.Start();
                    } else {
                        Daq.Stop();
                    }
                    return answer(x_cmd, x_arg);
                case c_cmdVersion:
                    switch (x_arg) {
                        case 0: return answer(x_cmd, (ushort)(((TopVersion & 0xFFF) << 4) | (TopBuild & 0xF)));
                        case 1: return answer(x_cmd, LibraryVersion);
                        case 2: return answer(x_cmd, HardwareVersion);
                        case 3: return answer(x_cmd, ProductId);
                        default: return error(c_errSubCmdId);
                    }
                case c_cmdDirect:
                    DirectParameters = x_arg;
                    return answer(x_cmd, x_arg);
                case c_cmdStatus:
                    // Bit 0: the external clock, selected by direct parameter bit 8, is locked; bits 8-15:
                    // applied devices.
                    return answer(x_cmd, (ushort)(((DirectParameters >> 8) & 1) | (m_appliedDevices << 8)));
                case c_cmdSetConfig: {
                        // Valid word: bit 15, device in bits 12-14, the device's password below.
                        int l_device = (x_arg >> 12) & 7;
                        if ((x_arg & 0xFFF) != s_validPwd[l_device]) {
                            return error(c_errValidWord);
                        }
                        if (m_configs[l_device] == null) {
                            return error(c_errCrcDevice);
                        }
                        m_validDevices |= (byte)(1 << l_device);
                        return answer(x_cmd, x_arg);
                    }
                case c_cmdGetConfig: {
                        int l_device = x_arg & 7;
                        ushort[] l_config = m_configs[l_device];
                        if (l_config == null || x_arg > 7) {
                            return error(c_errCrcDevice);
                        }
                        // Same shape as the send-config frame; the caller adds the last word.
                        x_answers.Add(answer(x_cmd, (ushort)((l_device << 12) | l_config.Length)));
                        for (int i = 0; i < l_config.Length; i++) {
                            x_answers.Add((c_idArgument << 28) | ((uint)i << 16) | l_config[i]);
                        }
                        return (c_idTrailer << 28) | ((uint)BoardId << 21) | ((uint)x_cmd << 16) | Crc16(l_config);
                    }
                case c_cmdApply: {
                        byte l_flags = (byte)x_arg;
                        if ((l_flags & ~m_validDevices) != 0 || x_arg > 0xFF) {
                            return error(c_errValidWord);
                        }
                        m_appliedDevices |= l_flags;
                        return answer(x_cmd, x_arg);
                    }
                case c_cmdUserGet: {
                        m_userRegs.TryGetValue(x_arg, out ushort l_value);
                        return answer(x_cmd, l_value);
                    }
                default:
                    if (x_cmd >= c_cmdUserSet0 && x_cmd <= c_cmdUserSet7) {
                        return answer(x_cmd, x_arg);
                    }
                    return error(c_errCmdId);
            }
        }

        // ArgLen argument words (ID 0x9, frame index in bits 16-27), then the trailer (ID 0xA, board,
        // command 4, CRC of the arguments). The answer echoes the CRC the board computed.
        void continueConfig(uint x_word, uint x_id, byte x_cmd, List<uint> x_answers) {
            ushort l_error = 0;
            if (m_frameIndex < m_frameArgs.Length) {
                if (x_id != c_idArgument) {
                    l_error = c_errWordId;
                } else if (((x_word >> 16) & 0xFFF) != m_frameIndex) {
                    l_error = c_errFrameIndex;
                } else {
                    m_frameArgs[m_frameIndex++] = (ushort)x_word;
                    return;
                }
            } else {
                ushort l_crc = Crc16(m_frameArgs);
                if (x_id != c_idTrailer) {
                    l_error = c_errWordId;
                } else if (x_cmd != c_cmdSetConfig) {
                    l_error = c_errCmdId;
                } else if ((ushort)x_word != l_crc) {
                    l_error = c_errCrcDevice;
                } else if (m_frameForMe) {
                    m_configs[m_frameDevice] = m_frameArgs;
                    m_validDevices &= (byte)~(1 << m_frameDevice);
                    if (m_frameAnswer) {
                        x_answers.Add(answer(c_cmdSetConfig, (ushort)(l_crc + CrcAnswerOffset)));
                    }
                }
            }
            m_frame = Frame.None;
            if (l_error != 0 && m_frameAnswer) {
                x_answers.Add(error(l_error));
            }
        }

        uint answer(byte x_cmd, ushort x_value) {
            return (c_idHeader << 28) | ((uint)BoardId << 21) | ((uint)x_cmd << 16) | x_value;
        }

        uint error(ushort x_flags) {
            return answer(c_cmdError, x_flags);
        }

        /// <summary>
        /// CRC-16 of the protocol (polynomial 0xA2EB, initial 0xFFFF, input bytes bit-reflected,
        /// result not reflected, no final XOR) over the arguments as little-endian 16-bit words.
        /// </summary>
        public static ushort Crc16(ushort[] x_args) {
            uint l_crc = 0xFFFF;
            foreach (ushort l_arg in x_args) {
                for (int b = 0; b < 16; b += 8) {
                    uint l_byte = (uint)(l_arg >> b) & 0xFF, l_reflected = 0;
                    for (int i = 0; i < 8; i++) {
                        l_reflected |= ((l_byte >> i) & 1) << (7 - i);
                    }
                    l_crc ^= l_reflected << 8;
                    for (int i = 0; i < 8; i++) {
                        l_crc = (l_crc & 0x8000) != 0 ? (l_crc << 1) ^ 0xA2EB : l_crc << 1;
                    }
                    l_crc &= 0xFFFF;
                }
            }
            return (ushort)l_crc;
        }
    }
}
