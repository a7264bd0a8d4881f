/*
 * Reads a memory layout from JSON in two steps. Json.NET first fills the raw DeviceIndexes or
 * UpdateIndexes arrays into private fields. The OnDeserialized callback then resolves each entry
 * against the static UserSet, UserSetCmd and UserGet lists on DeviceIndexList and publishes the
 * result as read-only lists. Those static lists are read inside the callback, so they must already
 * be populated when this object is deserialized, or every lookup fails. Any entry that cannot be
 * resolved aborts the load with an InvalidOperationException naming its Index. IsDevice and
 * IsUpdate tell callers which of the two forms produced entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PritaRel.Config
{
	public sealed class ArrayMemoryLayout : BaseMemoryLayout
	{
		/// <summary>
		/// Raw JSON entries, read only inside OnDeserialized. The resolved form is exposed through
		/// DeviceIndexes.
		/// </summary>
		[JsonProperty("DeviceIndexes")]
		private DeviceIndexData[] m_deviceIndexes;

		/// <summary>
		/// Raw JSON entries, read only inside OnDeserialized, and only when no DeviceIndexes array
		/// was given.
		/// </summary>
		[JsonProperty("UpdateIndexes")]
		private UpdateIndexData[] m_updateIndexes;

		[JsonIgnore]
		public bool IsDevice
		{
			// An empty JSON array still sets DeviceIndexes, but to a zero-length list, so this
			// returns false for it.
			get { return DeviceIndexes != null && DeviceIndexes.Count > 0; }
		}

		[JsonIgnore]
		public bool IsUpdate
		{
			get { return UpdateIndexes != null && UpdateIndexes.Count > 0; }
		}

		[JsonIgnore]
		public IReadOnlyList<DeviceIndexList.DeviceIndex> DeviceIndexes { get; private set; }

		[JsonIgnore]
		public IReadOnlyList<DeviceIndexList.DeviceIndex> UpdateIndexes { get; private set; }

		public bool GroupedByChild { get; private set; }

		/// <summary>
		/// Runs after Json.NET has filled the raw arrays and resolves them against the declared
		/// command lists. When DeviceIndexes is present, UpdateIndexes is ignored.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// A non-null device array takes the whole callback and returns early. UpdateIndexes
			// then stays null and IsUpdate is false.
			if (m_deviceIndexes != null)
			{
				List<DeviceIndexList.DeviceIndex> list = new List<DeviceIndexList.DeviceIndex>();
				DeviceIndexData[] deviceIndexes = m_deviceIndexes;
				for (int i = 0; i < deviceIndexes.Length; i++)
				{
					DeviceIndexData device = deviceIndexes[i];
					// Entries without UserSetConfigData become plain DPRAM entries named after
					// their index.
					if (device.m_userSetConfig == null)
					{
						// ArgLength, ApplyDelayMs and ApplyField are used only on this path. For
						// example, Index 5 yields an entry named DPRAM5.
						list.Add(new DeviceIndexList.DPRAMDeviceIndex(device.Index, $"DPRAM{device.Index}", device.ArgLength, device.ApplyDelayMs, device.ApplyField));
						continue;
					}
					DeviceIndexList.DeviceIndex deviceIndex;
					try
					{
						// Every lookup failure, including the explicit None error, ends up in the
						// catch below and is reported as an undeclared index.
						deviceIndex = ((device.m_userSetConfig.UserSetAccess == DeviceIndexData.UserSetConfigData.Access.None) ? throw new InvalidOperationException($"JSON configuration Error / MemoryLayout.DeviceIndexes.Index={device.Index}: UserSetAccess Type is NONE (must be UserSet or UserSetCmd)") : ((device.m_userSetConfig.UserSetAccess == DeviceIndexData.UserSetConfigData.Access.UserSetCmd) ? DeviceIndexList.UserSetCmdList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == device.m_userSetConfig.AssociatedSetIndex) : DeviceIndexList.UserSetList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == device.m_userSetConfig.AssociatedSetIndex)));
					}
					catch
					{
						throw new InvalidOperationException($"JSON configuration Error / MemoryLayout.DeviceIndexes.Index={device.Index}: AssociatedSetIndex #{device.m_userSetConfig.AssociatedSetIndex} is not declared in UserSet/UserSetCmd list");
					}
					// Each data word holds 16 bits minus NbAddrBits address bits. For example, 4
					// words with 4 address bits give 4 * 12 = 48 buffer bits. The result is
					// truncated to ushort.
					ushort nbBitsBuffer = (ushort)(device.m_userSetConfig.NbDataWord * (16 - device.m_userSetConfig.NbAddrBits));
					DeviceIndexList.DeviceIndex associatedApply;
					try
					{
						// AssociatedApply defaults to None (0) when the JSON omits it, so the
						// apply link is optional and stays null without any lookup. Only UserSet
						// and UserSetCmd trigger a search by AssociatedApplyIndex.
						associatedApply = ((device.m_userSetConfig.AssociatedApply == DeviceIndexData.UserSetConfigData.Access.None) ? null : ((device.m_userSetConfig.AssociatedApply == DeviceIndexData.UserSetConfigData.Access.UserSetCmd) ? DeviceIndexList.UserSetCmdList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == device.m_userSetConfig.AssociatedApplyIndex) : DeviceIndexList.UserSetList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == device.m_userSetConfig.AssociatedApplyIndex)));
					}
					catch
					{
						throw new InvalidOperationException($"JSON configuration Error / MemoryLayout.DeviceIndexes.Index={device.Index}: AssociatedApplyIndex #{device.m_userSetConfig.AssociatedApplyIndex} is not declared in UserSet/UserSetCmd list");
					}
					// Stays null when AssociatedGet is false, and AssociatedGetIndex is then not
					// looked up at all.
					DeviceIndexList.UserGetCommand associatedGet = null;
					try
					{
						if (device.m_userSetConfig.AssociatedGet)
						{
							// The cast throws if the matched entry is not a UserGetCommand, and
							// that is reported as undeclared too.
							associatedGet = (DeviceIndexList.UserGetCommand)DeviceIndexList.UserGetList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == device.m_userSetConfig.AssociatedGetIndex);
						}
					}
					catch
					{
						throw new InvalidOperationException($"JSON configuration Error / MemoryLayout.DeviceIndexes.Index={device.Index}: AssociatedGetIndex #{device.m_userSetConfig.AssociatedGetIndex} is not declared in UserGet list");
					}
					// The resolved set entry and the optional get and apply links go into one
					// params object. The ushort bit count computed above is what the constructor
					// uses to derive NbDataWord for the check that follows.
					DeviceIndexList.UserSetConfigParams userSetConfigParams = new DeviceIndexList.UserSetConfigParams(device.Index, deviceIndex, device.m_userSetConfig.NbAddrBits, nbBitsBuffer, associatedGet, associatedApply, device.m_userSetConfig.AssociatedResetDirectParamVar, device.m_userSetConfig.UserSetBlockTransfer, device.m_userSetConfig.AssociatedSetConfigRange, device.m_userSetConfig.AssociatedGetConfigRange, device.m_userSetConfig.NbDataWordConfigRange);
					// The constructor derives the word count back from the bit count. A mismatch
					// means the two do not convert exactly, for example when NbAddrBits is 16 or
					// more.
					if (userSetConfigParams.NbDataWord != device.m_userSetConfig.NbDataWord)
					{
						throw new InvalidOperationException($"JSON configuration error / MemoryLayout.DeviceIndexes.Index={device.Index}: computing nbBitsBuffer for UserSetConfigParams in Device {userSetConfigParams.Name} index #{userSetConfigParams.Index}, associated set command #{userSetConfigParams.UserSetCmd.Index}");
					}
					list.Add(userSetConfigParams);
				}
				// The entries are copied into an array and wrapped read-only, so callers cannot
				// change the resolved list.
				DeviceIndexes = Array.AsReadOnly(list.ToArray());
				return;
			}
			// The update form is resolved only when the JSON has no DeviceIndexes array.
			if (m_updateIndexes != null)
			{
				List<DeviceIndexList.DeviceIndex> deviceIndexList = new List<DeviceIndexList.DeviceIndex>();
				UpdateIndexData[] updateIndexes = m_updateIndexes;
				for (int i = 0; i < updateIndexes.Length; i++)
				{
					UpdateIndexData updateIndex = updateIndexes[i];
					DeviceIndexList.DeviceIndex deviceIndex = null;
					try
					{
						// No match causes First to throw, and the catch turns that into a
						// configuration error naming UserIndex.
						switch (updateIndex.UserAccess)
						{
						case UpdateIndexData.Access.UserSet:
							deviceIndex = DeviceIndexList.UserSetList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == updateIndex.UserIndex);
							break;
						case UpdateIndexData.Access.UserSetCmd:
							deviceIndex = DeviceIndexList.UserSetCmdList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == updateIndex.UserIndex);
							break;
						case UpdateIndexData.Access.UserGet:
							deviceIndex = DeviceIndexList.UserGetList.Devices.First((DeviceIndexList.DeviceIndex l_u) => l_u.Index == updateIndex.UserIndex);
							break;
						}
					}
					catch
					{
						throw new InvalidOperationException($"JSON configuration Error / MemoryLayout: UserSet UserIndex #{updateIndex.UserIndex} is not declared in UserSet/UserGet/UserSetCmd list");
					}
					// Uses the same formula as the device branch. For example, 2 words with 8
					// address bits give 2 * 8 = 16 buffer bits.
					ushort nbBitsBuffer = (ushort)(updateIndex.NbDataWord * (16 - updateIndex.NbAddrBits));
					// This overload takes no get or apply links, and uses a single UserConfigRange
					// flag in place of the separate set and get range flags.
					DeviceIndexList.UserSetConfigParams item = new DeviceIndexList.UserSetConfigParams(updateIndex.Index, deviceIndex, updateIndex.NbAddrBits, nbBitsBuffer, updateIndex.UserSetBlockTransfer, updateIndex.UserConfigRange, updateIndex.NbDataWordConfigRange);
					// Same round-trip check as the device branch: the word count derived from
					// nbBitsBuffer must equal the JSON NbDataWord.
					if (item.NbDataWord != updateIndex.NbDataWord)
					{
						throw new InvalidOperationException($"JSON configuration error / MemoryLayout: computing nbBitsBuffer for UserSetConfigParams in Device {item.Name} index #{item.Index}, associated set command #{item.UserSetCmd.Index}");
					}
					deviceIndexList.Add(item);
				}
				UpdateIndexes = null;
				UpdateIndexes = Array.AsReadOnly(deviceIndexList.ToArray());
			}
		}

		/// <summary>
		/// One entry of the DeviceIndexes JSON array. Whether UserSetConfigData is present decides
		/// between a plain DPRAM entry and a resolved UserSetConfigParams.
		/// </summary>
		public class DeviceIndexData
		{
			/// <summary>
			/// Required.Always makes Json.NET throw during deserialization when Index is missing,
			/// before OnDeserialized runs.
			/// </summary>
			[JsonProperty(Required = Required.Always)]
			[DefaultValue(null)]
			public byte Index;

			public ushort ArgLength;

			[JsonProperty("UserSetConfigData")]
			public UserSetConfigData m_userSetConfig;

			public int ApplyDelayMs;

			/// <summary>
			/// -1 is the value used when the JSON omits ApplyField.
			/// </summary>
			public int ApplyField = -1;

			/// <summary>
			/// Describes how a device index maps onto a declared UserSet or UserSetCmd entry, plus
			/// optional get and apply entries and the word layout used to size its buffer.
			/// </summary>
			public class UserSetConfigData
			{
				[JsonProperty(Required = Required.Always)]
				[DefaultValue(null)]
				public ushort AssociatedSetIndex;

				public bool AssociatedSetConfigRange;

				[JsonProperty(Required = Required.Always)]
				[JsonConverter(typeof(StringEnumConverter))]
				public Access UserSetAccess;

				public bool UserSetBlockTransfer;

				public bool AssociatedGet;

				public ushort AssociatedGetIndex;

				public bool AssociatedGetConfigRange;

				public Access AssociatedApply;

				public ushort AssociatedApplyIndex;

				[JsonProperty(Required = Required.Always)]
				[DefaultValue(null)]
				public byte NbAddrBits;

				[JsonProperty(Required = Required.Always)]
				public ushort NbDataWord;

				public ushort NbDataWordConfigRange;

				/// <summary>
				/// Defaults to an empty string when omitted, and is passed unchanged into
				/// UserSetConfigParams.
				/// </summary>
				public string AssociatedResetDirectParamVar = "";

				public enum Access
				{
					/// <summary>
					/// None is valid only for AssociatedApply. As UserSetAccess it is rejected at
					/// load time.
					/// </summary>
					None = 0,
					UserSet = 1,
					UserSetCmd = 2
				}
			}
		}

		/// <summary>
		/// One entry of the UpdateIndexes JSON array. UserAccess selects which of the three
		/// declared lists UserIndex is searched in.
		/// </summary>
		public class UpdateIndexData
		{
			[JsonProperty(Required = Required.Always)]
			[DefaultValue(null)]
			public byte Index;

			[JsonProperty(Required = Required.Always)]
			[DefaultValue(null)]
			public ushort UserIndex;

			public bool UserConfigRange;

			[JsonProperty(Required = Required.Always)]
			[JsonConverter(typeof(StringEnumConverter))]
			[DefaultValue(null)]
			public Access UserAccess;

			[JsonProperty(Required = Required.Always)]
			[DefaultValue(null)]
			public byte NbAddrBits;

			[JsonProperty(Required = Required.Always)]
			[DefaultValue(null)]
			public ushort NbDataWord;

			public ushort NbDataWordConfigRange;

			public bool UserSetBlockTransfer;

			/// <summary>
			/// The numbering differs from UserSetConfigData.Access: there is no None, and UserSet
			/// is 0 here. The two enums therefore cannot be cast to each other by value.
			/// </summary>
			public enum Access
			{
				UserSet = 0,
				UserSetCmd = 1,
				UserGet = 2
			}
		}
	}
}
