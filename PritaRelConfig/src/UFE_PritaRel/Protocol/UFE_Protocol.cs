/*
 * Defines the bit layout of 32-bit protocol words, registries of device indexes and user set
 * commands, and validated user set parameters. Mask holds field masks and shifts and extracts the
 * word id. Constructing a DeviceIndex or UserSetCommand registers its index in a static
 * GlobalList, and that list throws on a duplicate or out-of-range index, so a given index can be
 * constructed only once. UFE_UserSetConfigParams checks a command and its address and buffer
 * sizes, then derives how many 16-bit data words the buffer needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UFE_PritaRel.Protocol
{
    /// <summary>
    /// Exception thrown for protocol errors
    /// </summary>
    public class ProtocolException : Exception
    {
        public ProtocolException(string x_message) : base(x_message) { }
    }

    /// <summary>
    /// Valid for all version, base file
    /// </summary>
    public class Mask
    {
        /// <summary>
        /// These shifts count positions inside the upper 16-bit half of the word. Adding
        /// m_wordBoardCmdShift gives bit 28 for the word id, bit 21 for the board id and bit 16 for
        /// the command, matching the masks below.
        /// </summary>
        protected const byte m_wordIdShift = 12;
        protected const byte m_boardIdShift = 5;
        protected const byte m_cmdIdShift = 0;

        protected const byte m_wordBoardCmdShift = 16;
        protected const byte m_subCmdIdShift = 12;

        protected const UInt32 m_wordIdMask = 0xF0000000;
        protected const UInt32 m_boardIdMask = 0x0FE00000;
        protected const UInt32 m_cmdIdMask = 0x001F0000;
        /// <summary>
        /// The frame index covers bits 16-25, the same bits as the board and command fields.
        /// </summary>
        protected const UInt32 m_frameIndexMask = 0x03FF0000;

        protected const UInt32 m_subCmdIdMask = 0x0000F000;
        /// <summary>
        /// The sub-command argument is the low 10 bits (0-1023), below the sub-command nibble at
        /// bits 12-15.
        /// </summary>
        protected const UInt32 m_subCmdIdArgMask = 0x000003FF;

        /// <summary>
        /// Keeps only the top four bits and shifts them down, e.g. 0x3ABC0000 gives 3.
        /// </summary>
        public static byte getWordId(UInt32 x_word) { return (byte)((x_word & m_wordIdMask) >> 28); }
    }

    /// <summary>
    /// Device list
    /// </summary>
    public class DeviceIndexList
    {
        public class DeviceIndex
        {
            public byte Index { get; }
            public byte ArgLen { get; }
            /// <summary>
            /// Each argument word is 16 bits, so an ArgLen of 2 gives a BitSize of 32.
            /// </summary>
            public UInt16 BitSize { get { return (UInt16)(16 * ArgLen); } }
            public int ApplyField { get; }
            /// <summary>
            /// This is a one-hot bit for the device, e.g. index 3 gives 8.
            /// </summary>
            public int Flag { get { return 1 << Index; } }

            public DeviceIndex(byte x_index, byte x_argLength, int x_applyField = -1)
            {
                Index = x_index; ArgLen = x_argLength;
                // A value of -1 means no explicit field, so the device's own Flag is used.
                if (x_applyField == -1)
                    ApplyField = Flag;
                else
                    ApplyField = x_applyField;
                // Registering during construction makes a reused or too-large index fail at
                // creation.
                GlobalList.Add(x_index);
            }
        }

        public static readonly DeviceIndexList GlobalList = new DeviceIndexList();
        private List<byte> m_list;
        public byte[] Indexes { get { return m_list.ToArray(); } }

        /// <summary>
        /// The constructor is private, so GlobalList is the only instance. Its starting capacity of
        /// 8 is the bound that Add checks.
        /// </summary>
        DeviceIndexList(byte x_max = 8)
        {
            m_list = new List<byte>(x_max);
        }

        /// <summary>
        /// Add a device index to the global list
        /// </summary>
        /// <param name="x_index"></param>
        internal void Add(byte x_index)
        {
            // Rejects an index above the list's current capacity, which is 8 unless the list has
            // grown.
            if (x_index > m_list.Capacity)
            {
                throw new IndexOutOfRangeException(string.Format("Device index is above maximum of {0}", m_list.Capacity));
            }
            if (m_list.Contains(x_index))
            {
                throw new IndexOutOfRangeException(string.Format("The Device index '{0}' is already taken", x_index));
            }
            m_list.Add(x_index);
        }
    }

    /// <summary>
    /// User set list
    /// </summary>
    public class UserSetList
    {
        public class UserSetCommand
        {
            public byte Index { get; }
            public string Name { get; }
            public int Flag { get { return 1 << Index; } }

            public UserSetCommand(byte x_index, string x_name)
            {
                Index = x_index;
                Name = x_name;
                // The command registers itself before the constructor returns, so a duplicate
                // index throws here.
                GlobalList.Add(this);
            }
        }

        public static readonly UserSetList GlobalList = new UserSetList();
        private List<UserSetCommand> m_list;
        public IReadOnlyList<UserSetCommand> Commands { get { return m_list; } }
        public byte[] Indexes { get { return m_list.Select(l_u => l_u.Index).ToArray(); } }

        UserSetList(byte x_max = 8)
        {
            m_list = new List<UserSetCommand>(x_max);
        }

        /// <summary>
        /// Add a new user set command
        /// </summary>
        /// <param name="x_userSet"></param>
        internal void Add(UserSetCommand x_userSet)
        {
            if (x_userSet.Index > m_list.Capacity)
            {
                throw new IndexOutOfRangeException(string.Format("User Set command index is above maximum of {0}", m_list.Capacity));
            }
            // Duplicates are found by index only, so names may repeat.
            if (Indexes.Contains(x_userSet.Index))
            {
                throw new IndexOutOfRangeException(string.Format("The User Set command index '{0}' is already taken", x_userSet.Index));
            }
            m_list.Add(x_userSet);
        }
    }

    /// <summary>
    /// User set config parameters
    /// </summary>
    public class UFE_UserSetConfigParams
    {
        /// <summary>
        /// Number of bits per word
        /// </summary>
        public const int UserSetWordSize = 16;

        /*** Command-related attributes ***/
        public UserSetList.UserSetCommand UserSetCmd { get; private set; }

        /*** USER SET Attributes ***/
        public byte NbAddrBits { get; private set; }
        public UInt16 NbDataWord { get; private set; }

        /// <summary>
        /// Constructor for Config Params
        /// </summary>
        /// <param name="x_userSetCmd">user set command, index 0-7</param>
        /// <param name="x_nbAddrBits"> 1-15 bits </param>
        /// <param name="x_nbBitsBuffer"> 1-65535 bits, at most Power(2, x_nbAddrBits) * (16 - x_nbAddrBits) </param>
        public UFE_UserSetConfigParams(UserSetList.UserSetCommand x_userSetCmd, byte x_nbAddrBits, UInt16 x_nbBitsBuffer)
        {
            /*** Command-related attributes ***/
            if (x_userSetCmd.Index > 7) throw new ProtocolException("Selection for 'User Set Config params' must be within range (0-7)");

            /*** USER SET Attributes ***/
            if (x_nbAddrBits == 0 || x_nbAddrBits >= UserSetWordSize) throw new ProtocolException(string.Format("Number of address bits for 'User Set Config params' must be within range (1-{0})", UserSetWordSize - 1));
            // The limit is 2^addr words of (16 - addr) data bits each, e.g. 4 address bits allow
            // 16 * 12 = 192 bits.
            if (x_nbBitsBuffer == 0 || x_nbBitsBuffer > Math.Pow(2, x_nbAddrBits) * (UserSetWordSize - x_nbAddrBits)) throw new ProtocolException("Number of bits for the buffer for 'User Set Config params' must be within range defined by number of address bits (" + x_nbAddrBits + ")");

            UserSetCmd = x_userSetCmd;

            NbAddrBits = x_nbAddrBits;
            // Rounds up to whole words, e.g. 100 bits with 4 address bits need ceil(100 / 12) = 9
            // words.
            NbDataWord = (UInt16)Math.Ceiling(x_nbBitsBuffer / (float)(UserSetWordSize - x_nbAddrBits));
        }
    }
}
