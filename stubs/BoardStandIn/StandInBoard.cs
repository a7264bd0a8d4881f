// Stand-in for the front-end board, for runs and tests without hardware: the board as its USB
// chip shows it (identity, endpoints, class control requests) and the chip's firmware upgrade path
// (USB bootloader, boot programmer, EEPROM). The protocol itself is in ProtocolEngine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace BoardStandIn {
    /// <summary>
    /// One board on the bus. Application: endpoints 0x01/0x81 readout, 0x02/0x82 protocol; class
    /// requests 0x20-0x24, 0x30. Bootloader: vendor request 0xA0 (RAM write/read, zero-length write
    /// jumps). Boot programmer: vendor requests 0xB0 (ID), 0xBA/0xBB (EEPROM write/read).
    /// </summary>
    public sealed class StandInBoard {
        public enum BootMode { Application, Bootloader, BootProgrammer }

        /// <summary>The boards on the bus; one by default.</summary>
        public static readonly List<StandInBoard> Boards = new List<StandInBoard> { new StandInBoard() };

        public const int MaxPacketSize = 1024;
        const int c_eepromSize = 512 * 1024;
        const int c_reenumerateMs = 50;

        readonly object m_lock = new object();
        readonly List<byte> m_answers = new List<byte>();
        readonly List<byte> m_partialWord = new List<byte>();
        readonly Dictionary<uint, byte[]> m_ram = new Dictionary<uint, byte[]>();
        byte[] m_eeprom;    // null: the factory application image

        public ProtocolEngine Engine { get; } = new ProtocolEngine();
        /// <summary>A copy of the EEPROM, or null while it holds the factory application image.</summary>
        public byte[] Eeprom { get { lock (m_lock) { return (byte[])m_eeprom?.Clone(); } } }
        public BootMode Mode { get; private set; }
        /// <summary>USB chip firmware version (request 0x20); above 0.1 the LED and protocol endpoint exist.</summary>
        public byte Fx3Major = 4, Fx3Minor = 1;
        /// <summary>Request 0x21: (packets per DMA buffer, buffer count) for readout IN, readout OUT,
        /// protocol IN, protocol OUT.</summary>
        public byte[] DmaInfo = { 16, 4, 4, 2, 1, 4, 1, 4 };
        public bool LedOn { get; private set; } = true;
        /// <summary>The board's I2C switch: off, the chip cannot read the EEPROM (boots the USB
        /// bootloader at power-on, and EEPROM writes fail).</summary>
        public bool SdaSwitch = true;

        /// <summary>Raised after the board left the bus and came back (maybe with another identity).</summary>
        public event Action Reconnected;

        public ushort Vid { get { return Mode == BootMode.Application ? (ushort)0x206B : (ushort)0x04B4; } }
        public ushort Pid { get { return Mode == BootMode.Application ? (ushort)0x0C00 : Mode == BootMode.Bootloader ? (ushort)0x00F3 : (ushort)0x4720; } }
        // The host binds endpoints only when "Product::Manufacturer" does not contain "Control".
        public string Product { get { return Mode == BootMode.Application ? "Front-end board" : Mode == BootMode.Bootloader ? "USB boot loader" : "Boot programmer"; } }
        public string Manufacturer { get { return "Stand-in"; } }
        /// <summary>Bulk endpoints of the current mode (the boot modes have none).</summary>
        public byte[] Endpoints { get { return Mode == BootMode.Application ? new byte[] { 0x01, 0x81, 0x02, 0x82 } : new byte[0]; } }

        /// <summary>
        /// A control transfer. Direction from bit 7 of x_requestType; IN fills x_buffer. Returns the
        /// bytes transferred, -1 for a stall (request not handled).
        /// </summary>
        public int ControlTransfer(byte x_requestType, byte x_request, short x_value, short x_index, byte[] x_buffer, int x_length) {
            bool l_in = (x_requestType & 0x80) != 0;
            ushort l_value = (ushort)x_value, l_index = (ushort)x_index;
            byte[] l_reply = null;
            lock (m_lock) {
                switch (Mode) {
                    case BootMode.Application:
                        if ((x_requestType & 0x60) != 0x20 || !l_in) {
                            return -1;
                        }
                        switch (x_request) {
                            case 0x20: l_reply = new[] { Fx3Minor, Fx3Major }; break;
                            case 0x21: l_reply = DmaInfo; break;
                            case 0x22: LedOn = l_value == 0; l_reply = new byte[1]; break;
                            case 0x23: l_reply = new byte[1]; break;   // wrap-up: answers are readable at once
                            case 0x24:
                                if (l_value == 1) {
                                    Engine.Daq.Clear();
                                } else if (l_value == 2) {
                                    m_answers.Clear();
                                } else {
                                    return -1;
                                }
                                l_reply = new byte[1];
                                break;
                            case 0x30:
                                reenumerate(BootMode.Application);
                                l_reply = new byte[1];
                                break;
                            default: return -1;
                        }
                        break;
                    case BootMode.Bootloader:
                        if ((x_requestType & 0x60) != 0x40 || x_request != 0xA0) {
                            return -1;
                        }
                        return ram((uint)(l_index << 16 | l_value), l_in, x_buffer, x_length);
                    case BootMode.BootProgrammer:
                        if ((x_requestType & 0x60) != 0x40) {
                            return -1;
                        }
                        if (x_request == 0xB0 && l_in) {
                            l_reply = Encoding.ASCII.GetBytes("FX3PROG\0");
                        } else if (x_request == 0xBA || x_request == 0xBB) {
                            // Address bits 17-18 in Value bits 0-1, bit 16 in Value bit 2, bits 0-15 in Index.
                            int l_address = ((((l_value & 3) << 1) | ((l_value >> 2) & 1)) << 16) | l_index;
                            return eeprom(l_address, x_request == 0xBB, l_in, x_buffer, x_length);
                        } else {
                            return -1;
                        }
                        break;
                }
            }
            int l_len = Math.Min(x_length, l_reply.Length);
            Array.Copy(l_reply, x_buffer, l_len);
            return l_len;
        }

        /// <summary>Bulk OUT. Protocol words go to the engine; the readout OUT endpoint takes and
        /// drops. Returns the bytes taken, -1 for an endpoint the board does not have.</summary>
        public int Write(byte x_endpoint, byte[] x_data, int x_offset, int x_length) {
            lock (m_lock) {
                if (Mode != BootMode.Application || (x_endpoint != 0x01 && x_endpoint != 0x02)) {
                    return -1;
                }
                for (int i = 0; x_endpoint == 0x02 && i < x_length; i++) {
                    m_partialWord.Add(x_data[x_offset + i]);
                    if (m_partialWord.Count == 4) {
                        foreach (uint l_word in Engine.Handle(BitConverter.ToUInt32(m_partialWord.ToArray(), 0))) {
                            m_answers.AddRange(BitConverter.GetBytes(l_word));
                        }
                        m_partialWord.Clear();
                    }
                }
                Monitor.PulseAll(m_lock);
                return x_length;
            }
        }

        /// <summary>Bulk IN: 0x81 readout data (full transfers, then one short one after stop), 0x82
        /// protocol answers (what is there, up to x_length). Returns the bytes read (0 for a
        /// zero-length packet), -1 on timeout or for an endpoint the board does not have.</summary>
        public int Read(byte x_endpoint, byte[] x_buffer, int x_offset, int x_length, int x_timeoutMs) {
            if (Mode != BootMode.Application || (x_endpoint != 0x81 && x_endpoint != 0x82)) {
                return -1;
            }
            if (x_endpoint == 0x81) {
                return Engine.Daq.Read(x_buffer, x_offset, x_length, x_timeoutMs);
            }
            var l_wait = Stopwatch.StartNew();
            lock (m_lock) {
                while (m_answers.Count == 0) {
                    int l_left = x_timeoutMs - (int)l_wait.ElapsedMilliseconds;
                    if (l_left <= 0) {
                        return -1;
                    }
                    Monitor.Wait(m_lock, l_left);
                }
                int l_len = Math.Min(x_length, m_answers.Count);
                m_answers.CopyTo(0, x_buffer, x_offset, l_len);
                m_answers.RemoveRange(0, l_len);
                return l_len;
            }
        }

        /// <summary>Power off and on: the application when the switch lets the chip read an EEPROM
        /// image, else the USB bootloader. Raises Reconnected before returning.</summary>
        public void PowerCycle() {
            lock (m_lock) {
                bool l_image = m_eeprom == null || (m_eeprom[0] == 'C' && m_eeprom[1] == 'Y');
                m_ram.Clear();
                m_answers.Clear();
                m_partialWord.Clear();
                Engine.PowerOn();
                LedOn = true;
                Mode = SdaSwitch && l_image ? BootMode.Application : BootMode.Bootloader;
            }
            Reconnected?.Invoke();
        }

        // The device leaves the bus once the request has completed and comes back in x_mode.
        void reenumerate(BootMode x_mode) {
            ThreadPool.QueueUserWorkItem(_ => {
                Thread.Sleep(c_reenumerateMs);
                lock (m_lock) {
                    Mode = x_mode;
                }
                Reconnected?.Invoke();
            });
        }

        // RAM in 4 KiB pages; a zero-length write starts the program loaded at that address.
        int ram(uint x_address, bool x_in, byte[] x_buffer, int x_length) {
            if (!x_in && x_length == 0) {
                if (m_ram.Count == 0) {
                    return -1;
                }
                reenumerate(BootMode.BootProgrammer);
                return 0;
            }
            for (int i = 0; i < x_length; i++) {
                uint l_address = x_address + (uint)i;
                if (!m_ram.TryGetValue(l_address >> 12, out byte[] l_page)) {
                    if (x_in) {
                        x_buffer[i] = 0;
                        continue;
                    }
                    m_ram[l_address >> 12] = l_page = new byte[4096];
                }
                if (x_in) {
                    x_buffer[i] = l_page[l_address & 0xFFF];
                } else {
                    l_page[l_address & 0xFFF] = x_buffer[i];
                }
            }
            return x_length;
        }

        int eeprom(int x_address, bool x_read, bool x_in, byte[] x_buffer, int x_length) {
            if (!SdaSwitch || x_read != x_in || x_address + x_length > c_eepromSize) {
                return -1;
            }
            if (m_eeprom == null) {
                m_eeprom = new byte[c_eepromSize];
                for (int i = 0; i < c_eepromSize; i++) {
                    m_eeprom[i] = 0xFF;
                }
            }
            if (x_read) {
                Array.Copy(m_eeprom, x_address, x_buffer, 0, x_length);
            } else {
                Array.Copy(x_buffer, 0, m_eeprom, x_address, x_length);
            }
            return x_length;
        }
    }
}
