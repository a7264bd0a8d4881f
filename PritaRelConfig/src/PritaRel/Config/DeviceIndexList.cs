/*
 * Keeps process-wide registries of hardware index slots: six static DeviceIndexList instances,
 * each with a fixed capacity and a highest allowed index. Every DPRAMDeviceIndex, UserSetCommand,
 * UserGetCommand, UserSetCmdCommand and UserSetConfigParams registers itself in one of them from
 * its own constructor. Add rejects an entry when the list is full, when its index or range end
 * exceeds the list limit, or when its inclusive range overlaps an entry already present.
 * UserSetConfigParams ties a user set or set-cmd command to optional get and apply commands,
 * checks buffer sizing and range consistency, and clears or fills the error maps of those
 * commands, so they must be built first. ClearAllDeviceIndexList empties all six registries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PritaRel.Config
{
    /// <summary>
    /// Bounded registry of DeviceIndex entries; the constructor is private, so instances exist only
    /// as the six static lists below.
    /// </summary>
    public class DeviceIndexList
    {
        /// <summary>
        /// Base for one hardware index slot or an inclusive range of slots; Index is the first slot
        /// and IndexMax the last, and the two are equal for a single slot.
        /// </summary>
        public class DeviceIndex
        {
            /// <summary>
            /// Bit mask for the slot, e.g. Index 3 gives 1 &lt;&lt; 3 = 8; DPRAMDeviceIndex uses it
            /// as the default ApplyField.
            /// </summary>
            public int Flag
            {
                get { return 1 << Index; }
            }
            public string Name
            {
                get;
                // Writable only from derived classes in this assembly; UserSetConfigParams uses it
                // to rename update entries that are bound to a get command.
                protected private set;
            }

            public ushort Index
            {
                get;
            }

            public ushort IndexMax
            {
                get;
            }

            public int DelayMs
            {
                get;
            }

            /// <summary>
            /// Single-slot form: IndexMax equals Index, which Add and the overlap check treat as a
            /// one-slot range.
            /// </summary>
            public DeviceIndex(ushort x_index, string x_name, int x_delayMs)
            {
                Index = x_index;
                IndexMax = x_index;
                Name = x_name;
                DelayMs = x_delayMs;
            }

            /// <summary>
            /// Range form: the minimum must be strictly below the maximum, so a range covers at
            /// least two slots, e.g. 10..13 is four slots while 5..5 throws.
            /// </summary>
            public DeviceIndex(ushort x_indexMin, ushort x_indexMax, string x_name, int x_delayMs)
            {
                if (x_indexMin >= x_indexMax)
                {
                    throw new IndexOutOfRangeException(string.Format("Impossible create the UserSet/UserSetCmd/UserGet index range for '{0}' : Index Min. '{1}' >= Index Max. '{2}'", x_name, x_indexMin, x_indexMax));
                }
                Index = x_indexMin;
                IndexMax = x_indexMax;
                Name = x_name;
                DelayMs = x_delayMs;
            }
        }

        #region Device List
        /// <summary>
        /// DPRAM device slot, limited to indexes 0..7 and registered in DPRAMDeviceList on
        /// construction.
        /// </summary>
        public class DPRAMDeviceIndex : DeviceIndex
        {
            private ushort m_argLength;

            /// <summary>
            /// Not per device: returns the largest argument length among all registered DPRAM
            /// devices, e.g. devices declared with 10 and 20 both report 20; an empty
            /// DPRAMDeviceList makes Max throw.
            /// </summary>
            public ushort ArgLen
            {
                get
                {
                    return DPRAMDeviceList.Devices.Max(x => ((DPRAMDeviceIndex)x).m_argLength);
                }
            }

            /// <summary>
            /// Bits per argument block at 16 bits per word; with ArgLen 20 this is 320, and the
            /// constructor limit of 4095 words keeps the result within a ushort (65520).
            /// </summary>
            public ushort BitSize
            {
                get { return (ushort)(16 * ArgLen); }
            }

            public int ApplyField
            {
                get;
            }

            public const byte m_deviceMax = 8;
            /// <summary>
            /// Index and length are checked before the device registers itself, so a device that
            /// fails these checks is never added to DPRAMDeviceList.
            /// </summary>
            public DPRAMDeviceIndex(byte x_index, string x_name, ushort x_argLength, int x_applyDelayMs, int x_applyField = -1)
                : base(x_index, x_name, x_applyDelayMs)
            {
                if (x_argLength >= 4096)
                {
                    throw new ArgumentException(string.Format("DPRAM Argument Length ({0}) must be lower than 4096", x_argLength));
                }

                if (x_index >= m_deviceMax)
                {
                    throw new ArgumentException(string.Format("DPRAM Index ({0}) must be lower than {1}", x_index, m_deviceMax));
                }

                m_argLength = x_argLength;
                // A value of -1 means no explicit field and selects Flag instead, e.g. index 2
                // with no field given yields ApplyField 4.
                if (x_applyField == -1)
                {
                    ApplyField = Flag;
                }
                else
                {
                    ApplyField = x_applyField;
                }
                // Registration comes last, after all properties are set; Add may still throw for a
                // duplicate index or when eight devices are already listed.
                DPRAMDeviceList.Add(this);
            }
        }

        /// <summary>
        /// User set command slot with indexes 0..7, registered in UserSetList; UserError maps error
        /// codes to messages and is filled by UserSetConfigParams.
        /// </summary>
        public class UserSetCommand : DeviceIndex
        {
            public const byte CmdMax = 8;
            public Dictionary<byte, string> UserError
            {
                get;
                internal set;
            }
            public UserSetCommand(byte x_index, string x_name, int x_ackDelayMs, Dictionary<byte, string> x_userError = null)
                : base(x_index, x_name, x_ackDelayMs)
            {
                // Checked before registration, so indexes 8 and above never reach UserSetList.
                if (x_index >= CmdMax)
                {
                    throw new ArgumentException(string.Format("UserSet Index ({0}) must be lower than {1}", x_index, CmdMax));
                }

                UserSetList.Add(this);
                // A null error map is replaced by an empty one, so UserSetConfigParams can clear
                // and fill it without null checks.
                if (x_userError == null)
                {
                    UserError = new Dictionary<byte, string>();
                }
                else
                {
                    UserError = x_userError;
                }
            }
        }

        /// <summary>
        /// User get command slot or slot range; it has no index check of its own, so UserGetList
        /// limits it to 32 entries and indexes up to 1024 inclusive.
        /// </summary>
        public class UserGetCommand : DeviceIndex
        {
            public const byte CmdMax = 32;
            public const ushort AllowedIndexMax = 1024;
            public Dictionary<byte, string> UserError
            {
                get;
                private set;
            }

            public UserGetCommand(ushort x_index, string x_name, int x_ackDelayMs, Dictionary<byte, string> x_userError = null)
                : base(x_index, x_name, x_ackDelayMs)
            {
                UserGetList.Add(this);
                if (x_userError == null)
                {
                    UserError = new Dictionary<byte, string>();
                }
                else
                {
                    UserError = x_userError;
                }
            }

            /// <summary>
            /// Range form; Add also checks the range end against 1024, and UserSetConfigParams may
            /// require the range length to match NbDataWordConfigRange.
            /// </summary>
            public UserGetCommand(ushort x_indexMin, ushort x_indexMax, string x_name, int x_ackDelayMs, Dictionary<byte, string> x_userError = null)
                : base(x_indexMin, x_indexMax, x_name, x_ackDelayMs)
            {
                UserGetList.Add(this);
                if (x_userError == null)
                {
                    UserError = new Dictionary<byte, string>();
                }
                else
                {
                    UserError = x_userError;
                }
            }
        }

        /// <summary>
        /// Same limits as UserGetCommand but registered in UserSetCmdList; it is the only set
        /// variant UserSetConfigParams accepts together with a config range.
        /// </summary>
        public class UserSetCmdCommand : DeviceIndex
        {
            public const byte CmdMax = 32;
            public const ushort AllowedIndexMax = 1024;
            public Dictionary<byte, string> UserError
            {
                get;
                private set;
            }

            public UserSetCmdCommand(ushort x_index, string x_name, int x_ackDelayMs, Dictionary<byte, string> x_userError = null)
                : base(x_index, x_name, x_ackDelayMs)
            {
                UserSetCmdList.Add(this);
                if (x_userError == null)
                {
                    UserError = new Dictionary<byte, string>();
                }
                else
                {
                    UserError = x_userError;
                }
            }

            public UserSetCmdCommand(ushort x_indexMin, ushort x_indexMax, string x_name, int x_ackDelayMs, Dictionary<byte, string> x_userError = null)
                    : base(x_indexMin, x_indexMax, x_name, x_ackDelayMs)
            {
                UserSetCmdList.Add(this);
                if (x_userError == null)
                {
                    UserError = new Dictionary<byte, string>();
                }
                else
                {
                    UserError = x_userError;
                }
            }
        }

        /// <summary>
        /// Per-index description of a user set config buffer: which set, get and apply commands
        /// serve it, how many bits of each 16-bit word hold the address, and how many words the
        /// buffer spans. The first constructor registers in UserSetConfigDeviceList, the second in
        /// UserSetConfigUpdateList.
        /// </summary>
        public class UserSetConfigParams : DeviceIndex
        {
            public DeviceIndex UserSetCmd
            {
                get;
                private set;
            }
            public bool AssociatedSet
            {
                get;
            }
            public bool AssociatedSetConfigRange
            {
                get;
            }
            public bool UserSetBlockTransfer
            {
                get;
            }
            public bool AssociatedApply
            {
                get;
            }
            public DeviceIndex AssociatedApplyCmd
            {
                get;
                private set;
            }
            public bool AssociatedGet
            {
                get;
            }
            public UserGetCommand AssociatedGetCmd
            {
                get;
                private set;
            }
            public bool AssociatedGetConfigRange
            {
                get;
            }
            public string AssociatedResetDirectParamVar
            {
                get;
            }
            public const int UserSetWordSize = 16;
            /// <summary>
            /// Bits of each 16-bit word used for the address; the remaining 16 - NbAddrBits bits
            /// carry data.
            /// </summary>
            public byte NbAddrBits
            {
                get;
                private set;
            }
            /// <summary>
            /// Words needed to hold the buffer bits, given the data bits per word.
            /// </summary>
            public ushort NbDataWord
            {
                get;
                private set;
            }
            /// <summary>
            /// Word count a config range must span; the linked command's IndexMax must equal Index
            /// + NbDataWordConfigRange - 1.
            /// </summary>
            public ushort NbDataWordConfigRange
            {
                get;
                private set;
            }

            /// <summary>
            /// Builder to use with device indexes stored in the list UserSetConfigDeviceList.
            /// This indexes are used for the user set of the configuration
            /// </summary>
            public UserSetConfigParams(byte x_deviceIndex, DeviceIndex x_userSet, byte x_nbAddrBits, ushort x_nbBitsBuffer, UserGetCommand x_associatedGetCmd, DeviceIndex x_associatedApplyCmd, string x_AssociatedResetDirectParamVar, bool x_userSetBlockTransfer, bool x_associatedSetConfigRange, bool x_associatedGetConfigRange, ushort x_nbDataWordConfigRange)
                : base((ushort)x_deviceIndex, "USER_SET_" + x_userSet.Name, 0)
            {
                // Address bits must leave at least one data bit, so only 0..15 is accepted.
                if (x_nbAddrBits >= UserSetWordSize)
                {
                    throw new InvalidOperationException(string.Format("Number of address bits for 'User Set Config params' must be within range (0-{0}). Check config-desc.json properties MemoryLayout.DeviceIndexes.NbAddrBits for DeviceIndexes.Index = {1}", UserSetWordSize - 1, x_deviceIndex));
                }

                // The buffer size is checked only when set and get do not both use a config range.
                if (!(x_associatedSetConfigRange && x_associatedGetConfigRange))
                {
                    // The maximum is 2^NbAddrBits addresses times the data bits per word, e.g.
                    // NbAddrBits 4 allows 16 * 12 = 192 bits; a buffer of 0 bits is rejected too.
                    if (x_nbBitsBuffer == 0 || x_nbBitsBuffer > Math.Pow(2, x_nbAddrBits) * (UserSetWordSize - x_nbAddrBits))
                    {
                        throw new InvalidOperationException(string.Format("Number of bits for the buffer for 'User Set Config params' must be within range defined by number of address bits (NbAddrBits={0}, NbDataWord max.={1}). Check config-desc.json properties MemoryLayout.DeviceIndexes, NbAddrBits/NbDataWord for DeviceIndexes.Index = {2}", x_nbAddrBits, Math.Pow(2, x_nbAddrBits), x_deviceIndex));
                    }
                }

                // A plain UserSetCommand cannot be combined with a set config range; only a
                // UserSetCmdCommand is allowed there.
                if ((x_userSet is UserSetCommand) && x_associatedSetConfigRange)
                {
                    throw new InvalidOperationException(string.Format("The AssociatedSetConfigRange is set to true for this device while it is connected to a UserSet. Set UserSetAccess to 'UserSetCmd' in config-desc.json properties MemoryLayout.DeviceIndexes for DeviceIndexes.Index = {0}", x_deviceIndex));
                }

                UserSetCmd = x_userSet;
                // AssociatedSet, AssociatedApply and AssociatedGet only record whether the
                // matching command was passed.
                AssociatedSet = x_userSet != null;

                AssociatedSetConfigRange = x_associatedSetConfigRange;
                UserSetBlockTransfer = x_userSetBlockTransfer;

                AssociatedApplyCmd = x_associatedApplyCmd;
                AssociatedApply = x_associatedApplyCmd != null;

                AssociatedGetCmd = x_associatedGetCmd;
                AssociatedGet = x_associatedGetCmd != null;
                AssociatedGetConfigRange = x_associatedGetConfigRange;

                AssociatedResetDirectParamVar = x_AssociatedResetDirectParamVar;

                // NbDataWord rounds up: 100 buffer bits with NbAddrBits 4 gives 100 / 12 = 8.33,
                // so 9 words.
                NbAddrBits = x_nbAddrBits;
                // The config data in fields are 16 bits of 'useful data' out of the 32 exchanged
                NbDataWord = (ushort)(Math.Ceiling((double)x_nbBitsBuffer / (UserSetWordSize - x_nbAddrBits)));
                NbDataWordConfigRange = x_nbDataWordConfigRange;

                // Registered here, before the error map and range checks below, so an exception
                // from those checks comes after this entry is already in UserSetConfigDeviceList.
                UserSetConfigDeviceList.Add(this);

                Dictionary<byte, string> l_userError;
                // Any set command that is not a UserSetCmdCommand is cast to UserSetCommand to
                // reach its error map.
                if (UserSetCmd is UserSetCmdCommand)
                {
                    l_userError = ((UserSetCmdCommand)UserSetCmd).UserError;
                }
                else
                {
                    l_userError = ((UserSetCommand)UserSetCmd).UserError;
                }
                // Clearing first rebuilds the map on every construction, so adding code 0 below
                // cannot hit a duplicate key even when the set command was used before.
                l_userError.Clear();

                // Without a config range, code 0 reports an address beyond the buffer's word
                // count; with one, the set command's range must instead match
                // NbDataWordConfigRange, e.g. Index 10 with 4 words needs IndexMax 13.
                if (!AssociatedSetConfigRange)
                {
                    l_userError.Add(0, string.Format("Address set for user set config command '{0}' (User Set Index '{1}') is greater than allowed nb of words in FPGA", UserSetCmd.Name, UserSetCmd.Index));
                }
                else
                {
                    if (UserSetCmd.IndexMax != UserSetCmd.Index + NbDataWordConfigRange - 1)
                    {
                        throw new InvalidOperationException(string.Format("The AssociatedSetConfigRange is set to true for this UserSetCmd '{0}' (Device Index = {1}) and doesn't match with the declared MaxIndex in UserSet/UserSetCmd list (NbDataWordConfigRange ({2}) + UserSetCmd.Index ({3}) - 1 != UserSetCmd.IndexMax ({4})", UserSetCmd.Name, x_deviceIndex, NbDataWordConfigRange, UserSetCmd.Index, UserSetCmd.IndexMax));
                    }
                }

                // The get command's error map is emptied and left empty here.
                if (AssociatedGet)
                {
                    l_userError = AssociatedGetCmd.UserError;
                    l_userError.Clear();
                }

                // Same range rule on the get side, applied only when a get command exists.
                if (AssociatedGetConfigRange && AssociatedGet && AssociatedGetCmd.IndexMax != AssociatedGetCmd.Index + NbDataWordConfigRange - 1)
                {
                    throw new InvalidOperationException(string.Format("The AssociatedGetConfigRange is set to true for this AssociatedGetCmd '{0}' (Device Index = {1}) and doesn't match with the declared MaxIndex in UserGet list (NbDataWordConfigRange ({2}) + UserGetCmd.Index ({3}) - 1 != UserGetCmd.IndexMax ({4})", AssociatedGetCmd.Name, x_deviceIndex, NbDataWordConfigRange, AssociatedGetCmd.Index, AssociatedGetCmd.IndexMax));
                }
            }

            /// <summary>
            /// Builder to use with device indexes stored in the list UserSetConfigUpdateList.
            /// This indexes are used to update the user settings in configuration data tree,
            /// later propagated to the device.
            /// </summary>
            public UserSetConfigParams(byte x_UpdateIndex, DeviceIndex x_userUpdate, byte x_nbAddrBits, ushort x_nbBitsBuffer, bool x_userSetBlockTransfer, bool x_userConfigRange, ushort x_nbDataWordConfigRange)
                : base((ushort)x_UpdateIndex, "USER_SET_" + x_userUpdate.Name, 0)
            {
                // Update variant: x_userUpdate may be a set, set-cmd or get command, and
                // x_userConfigRange applies to whichever side it turns out to be; address bits
                // must be 0..15 here as well.
                if (x_nbAddrBits >= UserSetWordSize)
                {
                    throw new InvalidOperationException(string.Format("Number of address bits for 'User Set Config params' must be within range (1-{0}). Check config-desc.json properties MemoryLayout.UpdateIndexes.NbAddrBits for UserIndex = {1}", UserSetWordSize - 1, x_userUpdate.Index));
                }

                // The buffer bound is skipped only when a config range is requested; the limit is
                // the same as above, e.g. 3 address bits allow 8 * 13 = 104 bits.
                if (!x_userConfigRange)
                {
                    if (x_nbBitsBuffer == 0 || x_nbBitsBuffer > Math.Pow(2, x_nbAddrBits) * (UserSetWordSize - x_nbAddrBits))
                    {
                        throw new InvalidOperationException(string.Format("Number of bits for the buffer for 'User Set Config params' must be within range defined by number of address bits (NbAddrBits={0}, NbDataWord max.={1}). Check config-desc.json properties MemoryLayout.UpdateIndexes, NbAddrBits/NbDataWord for UserIndex = {2}", x_nbAddrBits, Math.Pow(2, x_nbAddrBits), x_userUpdate.Index));
                    }
                }

                // As in the device variant, a plain UserSetCommand cannot use a config range.
                if ((x_userUpdate is UserSetCommand) && x_userConfigRange)
                {
                    throw new InvalidOperationException(string.Format("The UserConfigRange is set to true for this Update while it is connected to a UserSet. Set UserAccess to 'UserSetCmd' in config-desc.json properties MemoryLayout.UpdateIndexes for UserIndex = {0}", x_userUpdate.Index));
                }

                // Routes the command by type: set kinds fill UserSetCmd, a get command fills
                // AssociatedGetCmd, and any other DeviceIndex leaves both null.
                if ((x_userUpdate is UserSetCommand) || (x_userUpdate is UserSetCmdCommand))
                {
                    UserSetCmd = x_userUpdate;
                }
                else if (x_userUpdate is UserGetCommand)
                {
                    AssociatedGetCmd = (UserGetCommand)x_userUpdate;
                }

                // Update entries never carry an apply command or a reset variable.
                AssociatedApply = false;
                AssociatedGet = AssociatedGetCmd != null;
                AssociatedSet = UserSetCmd != null;
                UserSetBlockTransfer = x_userSetBlockTransfer;

                AssociatedResetDirectParamVar = "";

                NbAddrBits = x_nbAddrBits;
                // The config data in fields are 16 bits of 'useful data' out of the 32 exchanged
                NbDataWord = (ushort)(Math.Ceiling((double)x_nbBitsBuffer / (UserSetWordSize - x_nbAddrBits)));
                NbDataWordConfigRange = x_nbDataWordConfigRange;

                // Registered in UserSetConfigUpdateList before the range checks below.
                UserSetConfigUpdateList.Add(this);

                Dictionary<byte, string> l_error;

                // Unlike the device variant, the error map is not cleared: code 0 is added only
                // when the map is empty and no config range applies, so existing entries are kept.
                if (AssociatedSet)
                {
                    if (UserSetCmd is UserSetCmdCommand)
                    {
                        l_error = ((UserSetCmdCommand)UserSetCmd).UserError;
                        // AssociatedSetConfigRange is set only for a UserSetCmdCommand; for a
                        // UserSetCommand it stays false.
                        AssociatedSetConfigRange = x_userConfigRange;
                        if (AssociatedSetConfigRange && UserSetCmd.IndexMax != UserSetCmd.Index + NbDataWordConfigRange - 1)
                        {
                            throw new InvalidOperationException(string.Format("The AssociatedSetConfigRange is set to true for this UserSetCmd '{0}' (Update Index = {1}) and doesn't match with the declared MaxIndex in UserSet/UserSetCmd list (NbDataWordConfigRange ({2}) + UserSetCmd.Index ({3}) - 1 != UserSetCmd.IndexMax ({4})", UserSetCmd.Name, x_UpdateIndex, NbDataWordConfigRange, UserSetCmd.Index, UserSetCmd.IndexMax));
                        }
                        // else this is managed by operator/application
                    }
                    else
                    {
                        l_error = ((UserSetCommand)UserSetCmd).UserError;
                    }
                    if (l_error.Count == 0 && !AssociatedSetConfigRange)
                    {
                        l_error.Add(0, string.Format("Address set for user set config command '{0}' (User Set Index '{1}') is greater than allowed Nb of words in FPGA", UserSetCmd.Name, UserSetCmd.Index));
                    }
                }
                else
                {
                    if (AssociatedGet)
                    {
                        // A get-only entry is renamed from the USER_SET_ prefix given to the base
                        // constructor to USER_GET_.
                        Name = "USER_GET_" + x_userUpdate.Name;
                        AssociatedGetConfigRange = x_userConfigRange;
                        // Same range rule as above: Index 20 with NbDataWordConfigRange 3 requires
                        // IndexMax 22.
                        if (AssociatedGetConfigRange && AssociatedGetCmd.IndexMax != AssociatedGetCmd.Index + NbDataWordConfigRange - 1)
                        {
                            throw new InvalidOperationException(string.Format("The AssociatedGetConfigRange is set to true for this AssociatedGetCmd '{0}' (Update Index = {1}) and doesn't match with the declared MaxIndex in UserGet list (NbDataWordConfigRange ({2}) + UserGetCmd.Index ({3}) - 1 != UserGetCmd.IndexMax ({4})", AssociatedGetCmd.Name, x_UpdateIndex, NbDataWordConfigRange, AssociatedGetCmd.Index, AssociatedGetCmd.IndexMax));
                        }

                        l_error = AssociatedGetCmd.UserError;
                    }
                }

            }

        }

        #endregion
        /// <summary>
        /// UserGet and UserSetCmd lists hold up to 32 entries with indexes up to 1024; UserSet and
        /// DPRAM lists hold 8 with limit 8, which their constructors narrow to 0..7; both
        /// UserSetConfig lists hold 32 with limit 32.
        /// </summary>
        public static readonly DeviceIndexList UserGetList = new DeviceIndexList(UserGetCommand.CmdMax, UserGetCommand.AllowedIndexMax);
        public static readonly DeviceIndexList UserSetList = new DeviceIndexList(UserSetCommand.CmdMax, UserSetCommand.CmdMax);
        public static readonly DeviceIndexList UserSetCmdList = new DeviceIndexList(UserSetCmdCommand.CmdMax, UserSetCmdCommand.AllowedIndexMax);
        public static readonly DeviceIndexList DPRAMDeviceList = new DeviceIndexList(DPRAMDeviceIndex.m_deviceMax, DPRAMDeviceIndex.m_deviceMax);
        public static readonly DeviceIndexList UserSetConfigDeviceList = new DeviceIndexList(32, 32);
        public static readonly DeviceIndexList UserSetConfigUpdateList = new DeviceIndexList(32, 32);

        /// <summary>
        /// Created with the entry limit as its capacity; Add refuses to grow it, so Capacity
        /// doubles as the entry limit.
        /// </summary>
        private List<DeviceIndex> m_list;

        /// <summary>
        /// Highest index, inclusive, that an entry start or range end may use.
        /// </summary>
        public ushort AllowedIndexMax
        {
            get;
        }
        /// <summary>
        /// Exposes the backing list without copying, in registration order.
        /// </summary>
        public IReadOnlyList<DeviceIndex> Devices
        {
            get
            {
                return m_list;
            }
        }

        /// <summary>
        /// Start indexes only, as a new array in registration order; range ends are not listed.
        /// </summary>
        public ushort[] Indexes
        {
            get { return m_list.Select(l_u => l_u.Index).ToArray(); }
        }

        private DeviceIndexList(byte x_max, ushort x_allowedIndexMax)
        {
            m_list = new List<DeviceIndex>(x_max);
            AllowedIndexMax = x_allowedIndexMax;
        }

        internal void ClearAll()
        {
            m_list.Clear();
        }

        /// <summary>
        /// Validates in order: free capacity, start index, range end, then overlap with every
        /// registered entry; it throws IndexOutOfRangeException on the first failure and leaves the
        /// list unchanged.
        /// </summary>
        internal void Add(DeviceIndex x_device)
        {
            if (m_list.Count >= m_list.Capacity)
            {
                throw new IndexOutOfRangeException(string.Format("Impossible to add to the list of {0}'s the device index '{1}' for '{2}' since list capacity is limited to {3}", x_device.GetType().Name, x_device.Index, x_device.Name, m_list.Capacity));
            }

            if (x_device.Index > AllowedIndexMax)
            {
                throw new IndexOutOfRangeException(string.Format("Impossible to add to the list of {0}'s the device index '{1}' for '{2}' since allowed index max. is limited to {3}", x_device.GetType().Name, x_device.Index, x_device.Name, AllowedIndexMax));
            }

            // The range end is checked only for ranges, since for a single slot it equals the
            // start already checked.
            if (x_device.Index != x_device.IndexMax && x_device.IndexMax > AllowedIndexMax)
            {
                throw new IndexOutOfRangeException(string.Format("Impossible to add to the list of {0}'s the device index max.'{1}' for '{2}' since allowed index max. is limited to {3}", x_device.GetType().Name, x_device.IndexMax, x_device.Name, AllowedIndexMax));
            }

            // Example: with [4..7] registered, adding 6 or [2..4] fails while [8..9] succeeds.
            if (!checkNoOverlapp(x_device.Index, x_device.IndexMax))
            {
                if (x_device.Index == x_device.IndexMax)
                {
                    throw new IndexOutOfRangeException(string.Format("Impossible to add to the list of {0}'s the device index '{1}' for '{2}' since the index is already taken or taken within a taken range", x_device.GetType().Name, x_device.Index, x_device.Name));
                }
                else
                {
                    throw new IndexOutOfRangeException(string.Format("Impossible to add to the list of {0}'s the device index range [{1}..{2}] for '{3}' since the index is already taken for this range", x_device.GetType().Name, x_device.Index, x_device.IndexMax, x_device.Name));
                }
            }

            m_list.Add(x_device);
        }

        /// <summary>
        /// Returns true when [x_min..x_max] shares no slot with any registered inclusive range; an
        /// empty list returns true.
        /// </summary>
        private bool checkNoOverlapp(ushort x_min, ushort x_max)
        {
            foreach (var l_device in m_list)
            {
                // The three tests cover the new start lying inside an existing range, the new end
                // lying inside it, and the new range enclosing it.
                if ((x_min >= l_device.Index && x_min <= l_device.IndexMax)
                || (x_max >= l_device.Index && x_max <= l_device.IndexMax)
                || (x_min <= l_device.Index && x_max >= l_device.IndexMax))
                {
                    return false;
                }
            }
            return true;
        }

        // Only used by unit tests
        internal static void ClearAllDeviceIndexList()
        {
            // Afterwards, entries built earlier are no longer registered and their indexes can be
            // taken again; list capacities are kept.
            UserGetList.ClearAll();
            UserSetList.ClearAll();
            UserSetCmdList.ClearAll();
            DPRAMDeviceList.ClearAll();
            UserSetConfigDeviceList.ClearAll();
            UserSetConfigUpdateList.ClearAll();
        }
    }
}
