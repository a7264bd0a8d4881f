using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections;
using Newtonsoft.Json;


namespace PritaRel.Config
{
	/// <summary>
	/// Container of the device memory map tree and its properties for the frontend's internal usage and JSON deserialization purpose.
	/// </summary>
	[JsonObject, DebuggerDisplay("Name = {" + nameof(Name) + "}")]
	public sealed class DescTreeRoot : DescTreeNode, IEnumerable<DescTreeNode>
	{
		#region Interface
		#region Backed Properties
		[JsonProperty(nameof(Name), Required = Required.Always)]
		private string m_name;

		/// <remarks>Backing JSON string of <see cref="Version"/>.</remarks>
		[JsonProperty(nameof(Version), Required = Required.Always)]
		private string m_versionString;

		/// <remarks>Backing JSON string of <see cref="MinFpgaVersion"/>.</remarks>
		[JsonProperty(nameof(MinFpgaVersion), Required = Required.Always)]
		private string m_minFpgaVersion;

		/// <remarks>Backing JSON string of <see cref="CompatibleProductVId"/>.</remarks>
		[JsonProperty(nameof(CompatibleProductVId))]
		private string m_compatibleProductVId;

		/// <remarks>Backing JSON data of <see cref="HardwareVIds"/>.</remarks>
		[JsonProperty(nameof(HardwareVIds), Required = Required.Always)]
		private DescTreeNode.VersionIdentifierData[] m_hardwareVIds;

		/// <remarks>Backing JSON data of <see cref="FirmwareVIds"/>.</remarks>
		[JsonProperty(nameof(FirmwareVIds), Required = Required.Always)]
		private DescTreeNode.VersionIdentifierData[] m_firmwareVIds;
		#endregion

		#region JSON properties
		/// <summary>
		///		<para>The application title containig special strings :<br/>
		///			"[VERSION]" will be replaced by the version number.<br/>
		///			"[SERIAL]" will be replaced by the device serial number.
		///		</para>
		/// </summary>
		[JsonProperty(Required = Required.Always)]
		public string ApplicationTitle { get; private set; } // Config Only

		/// <summary>
		/// The board device memory size, checked against each DPRAM device bit size by <see cref="SanityCheck"/>.
		/// </summary>
		[JsonProperty(Required = Required.Always)]
		public ushort DeviceMemorySize { get; private set; } // Config Only
		#endregion

		#region Properties
		/// <inherited/>
		[JsonIgnore]
		public override string Name => m_name; // Config Only

		/// <summary>Root class of the FTDI configuration.</summary>
		[JsonProperty(Required = Required.Always)]
		public DescTreeBoard Board { get; private set; } // Config Only

		[JsonProperty(Required = Required.Always)]
		public IReadOnlyList<DescTreeArray> Children { get; private set; } // Config Only

		/// <summary>The board parameter version number.</summary>
		[JsonIgnore]
		public VersionNumber Version { get; private set; } // Config Only

		/// <summary>The Minimum FPGA firmware version required for this parameter description file.</summary>
		[JsonIgnore]
		public VersionNumber MinFpgaVersion { get; private set; } // Config Only
		[JsonIgnore]
		public VersionNumber CompatibleProductVId { get; private set; } // Config Only

		[JsonIgnore]
		public VersionIdentifierList HardwareVIds { get; private set; } // Config Only
		[JsonIgnore]
		public VersionIdentifierList FirmwareVIds { get; private set; } // Config Only

		[JsonProperty(Required = Required.Always)]
		public DescUserSetGetCommands UserSetGetCommands { get; private set; } // Config Only
		#endregion

		#region DevicesAndUpdates
		/// <summary>DescArrays having an IsDeviceIndex JSON property set to true, converted from JSON configuration.</summary>
		[JsonIgnore]
		public IReadOnlyList<DescTreeArray> Devices { get; private set; } // Config Only

		/// <summary>DescArrays having an IsUpdateIndex JSON property set to true, converted from JSON configuration.</summary>
		[JsonIgnore]
		public IReadOnlyList<DescTreeArray> Updates { get; private set; } // Config Only
		#endregion

		/// <summary>
		///		<para>Tests if the declared devices indexes and the  memory layout indexes are sequence linked to the declared devices bitsize.</para>
		///		<para>Tests the compatibility between the device bitsize and the DPRAM size.</para>
		///		<para>Also checks the array bit arrays for undeclared gaps.</para>
		/// </summary>
		public void SanityCheck()
		{
			// Device summary list
			var devSummary = new List<int>();
			// Collects every device index declared under every device root, so the consecutive
			// check runs over the whole board and not over each device on its own.
			foreach (var dev in Devices) {
				devSummary.AddRange(dev.MemoryLayout.DeviceIndexes.Select(devIndex => (int)devIndex.Index));
			}
			// Sorting lets indexes be declared in any order. Duplicates are kept, so two devices
			// sharing index 1 give [0,1,1], which fails the range check below.
			devSummary.Sort();

			// Check declared device list.
			// And check the device indexes are sequence linked: if device indexes are initally all shuffled they will be sorted
			if (!devSummary.SequenceEqual(Enumerable.Range(0, devSummary.Count))) {
				// An empty device list gives an empty summary that equals Range(0,0), so no
				// devices passes this check.
				throw new InvalidOperationException("Sanity Check : The " + devSummary.Count + " declared devices indexes (JSON property DeviceIndexes.Index) don't form a sequence of consecutive numbers");
			}

			foreach (DescTreeArray device in Devices) {

				// Check the device bit size comparison with the device dpram size.
				var devBitSize = device.BitSize;

				// Each device is checked against every index it declares, so the tightest limit
				// among them decides.
				foreach (var deviceIndex in device.MemoryLayout.DeviceIndexes) {
					switch (deviceIndex) {
						case DeviceIndexList.DPRAMDeviceIndex dpramIndex: {
							// A DPRAM device must fit both the board memory size and the size
							// carried by its own index.
							if (devBitSize > DeviceMemorySize) {
								throw new InvalidOperationException($"Sanity Check : '{device.TreeName}' Device bit size ({devBitSize}) is larger than available DPRAM memory size (DeviceMemorySize = {DeviceMemorySize})");
							}
							ushort maxBitSize = dpramIndex.BitSize;
							if (devBitSize > maxBitSize) {
								throw new InvalidOperationException($"Sanity Check : '{device.TreeName}' Device bit size ({devBitSize}) is larger than the given protocol's device configuration size ({maxBitSize})");
							}
							break;
						}
						default: {
							// Any index that is not a DPRAM index is cast here, so another index
							// type throws InvalidCastException.
							var configParams = (DeviceIndexList.UserSetConfigParams)deviceIndex;
							// Above one config word the limit is the full word count times 16
							// bits. For example a range of 4 allows 64 bits.
							if (configParams.NbDataWordConfigRange > 1) {
								var maxBitSize = configParams.NbDataWordConfigRange * 16;
								if (devBitSize > maxBitSize) {
									throw new InvalidOperationException($"'Sanity Check : {device.TreeName}' Device bit size ({devBitSize}) is larger than the given protocol's device configuration size ({maxBitSize})");
								}
							} else {
								// Otherwise each data word gives up NbAddrBits of its 16 bits to
								// addressing. For example 3 words with 4 address bits allow 3 * 12
								// = 36 bits.
								var maxBitSize = configParams.NbDataWord * (16 - configParams.NbAddrBits);
								if (devBitSize > maxBitSize) {
									throw new InvalidOperationException($"'Sanity Check : {device.TreeName}' Device bit size ({devBitSize}) is larger than the given protocol's device configuration size ({maxBitSize})");
								}
							}
							break;
						}
					}
				}
				// BitArray that must be 0 : if the bitarray is not cleared, there's an undeclared gap.
				BitArray bitArray = new BitArray(devBitSize);
				// Every bit starts set, and each declared field clears its own bits. Any bit still
				// set afterwards is memory no field covers.
				bitArray.SetAll(true);
				// The device is the root of its own bit array, so it is started at instance 0 and
				// offset 0. CheckAndClearBitArray requires a zero offset for devices.
				device.CheckAndClearBitArray(bitArray, 0);

				for (int i = 0; i < bitArray.Length; i++) {
					if (bitArray[i]) {
						throw new InvalidOperationException($"Sanity Check : '{device.TreeName}' Device undeclared gap at memory index '{i}' (check bit array error : the value should be 0)");
					}
				}
			}

			// Update summary list
			var updSummary = new List<int>();
			foreach (var upd in Updates) {
				updSummary.AddRange(upd.MemoryLayout.UpdateIndexes.Select(devIndex => (int)devIndex.Index));
			}
			updSummary.Sort();

			// Check declared update list.
			// And check the update indexes are sequence linked: if update indexes are initally all shuffled they will be sorted
			if (!updSummary.SequenceEqual(Enumerable.Range(0, updSummary.Count))) {
				// As with devices, duplicated or missing update indexes break the 0..n-1 sequence,
				// and no updates at all passes.
				throw new InvalidOperationException("Sanity Check : The " + updSummary.Count + " declared update indexes (JSON property DeviceIndexes.Index) don't form a sequence of consecutive numbers");
			}

			foreach (DescTreeArray update in Updates) {
				// Check the update bit size comparison with the update dpram size.
				var devBitSize = update.BitSize;
				// Every update index is cast to UserSetConfigParams by the foreach, so any other
				// index type throws InvalidCastException.
				foreach (DeviceIndexList.UserSetConfigParams deviceIndex in update.MemoryLayout.UpdateIndexes) {
					// The threshold here is above zero, while the device check uses above one.
					// With a range of 1 an update is limited to 16 bits.
					if (deviceIndex.NbDataWordConfigRange > 0) {
						var maxBitSize = deviceIndex.NbDataWordConfigRange * 16;
						if (devBitSize > maxBitSize) {
							throw new InvalidOperationException($"'Sanity Check : {update.TreeName}' Update bit size ({devBitSize}) is larger than the given protocol's Update configuration size ({maxBitSize})");
						}
					} else {
						var maxBitSize = deviceIndex.NbDataWord * (16 - deviceIndex.NbAddrBits);
						if (devBitSize > maxBitSize) {
							throw new InvalidOperationException($"'Sanity Check : {update.TreeName}' Update bit size ({devBitSize}) is larger than the given protocol's Update configuration size ({maxBitSize})");
						}
					}
				}
				// BitArray that must be 0 : if the bitarray is not cleared, there's an undeclared gap.
				BitArray bitArray = new BitArray(devBitSize);
				bitArray.SetAll(true);
				update.CheckAndClearBitArray(bitArray, 0);

				for (int i = 0; i < bitArray.Length; i++) {
					if (bitArray[i]) {
						throw new InvalidOperationException($"Sanity Check : '{update.TreeName}' Update undeclared gap at memory index '{i}' (check bit array error : the value should be 0)");
					}
				}
			}

			// The board is checked after the device and update trees.
			Board.SanityCheck();
		}

		/// <summary>
		/// Holds the UserSet and UserGet command lists read from JSON. After deserialization each
		/// entry is turned into a DeviceIndexList command.
		/// </summary>
		public class DescUserSetGetCommands
		{
			public class UserError
			{
				[JsonProperty(Required = Required.Always), DefaultValue(null)]
				public byte ErrorCode;

				[JsonProperty(Required = Required.Always)]
				public string ErrorMessage;
			}

			public class UserSetCommandData
			{
				[JsonProperty(Required = Required.Always), DefaultValue(null)]
				public ushort Index;
				public int AckDelayMs;
				[JsonProperty(Required = Required.Always)]
				public string Name;
				public bool UserSetCmd;
				public IReadOnlyList<UserError> UserErrors { get; private set; }

				/// <summary>
				/// -1 means the JSON gave no range. Any value of 0 or more builds a ranged command
				/// from Index up to IndexMax.
				/// </summary>
				public int IndexMax = -1;
			}

			public class UserGetCommandData
			{
				[JsonProperty(Required = Required.Always), DefaultValue(null)]
				public ushort Index;
				public int AckDelayMs;
				[JsonProperty(Required = Required.Always)]
				public string Name;
				public IReadOnlyList<UserError> UserErrors { get; private set; }

				public int IndexMax = -1;
			}

			[JsonProperty("UserSet", Required = Required.Always)]
			private UserSetCommandData[] m_userSetCommands;

			[JsonProperty("UserGet", Required = Required.Always)]
			private UserGetCommandData[] m_userGetCommands;

			[OnDeserialized]
			void OnDeserialized(StreamingContext context)
			{
				// Only the created command objects are kept. Nothing here stores them, so the
				// constructors must register them.
				foreach (var userSetCmdData in m_userSetCommands) {

					var userErrors = (Dictionary<byte, string>)null;
					if (userSetCmdData.UserErrors != null) {
						userErrors = new Dictionary<byte, string>();
						foreach (var userError in userSetCmdData.UserErrors) {
							// A repeated error code would give two messages for one code, so it is
							// rejected instead of being overwritten.
							if (!userErrors.ContainsKey(userError.ErrorCode)) {
								userErrors.Add(userError.ErrorCode, userError.ErrorMessage);
							} else {
								throw new InvalidOperationException(String.Format("JSON configuration Error / UserSetGetCommands.UserSet.UserErrors.ErrorCode #{0} of UserSet '{1}' is already present in the user errors list and must be unique", userError.ErrorCode, userSetCmdData.Name));
							}
						}
					}
					// A UserSetCmd entry accepts a full ushort index. A plain UserSet entry must
					// fit in an index from 0 to 7.
					if (userSetCmdData.UserSetCmd) {
						if (userSetCmdData.IndexMax >= 0) {
							// UserSetCmdCommand index range
							if (userSetCmdData.IndexMax > UInt16.MaxValue) {
								throw new InvalidOperationException(String.Format("JSON configuration Error / UserSetGetCommands.UserSet '{0}' IndexMax must be lower than {1}", userSetCmdData.Name, UInt16.MaxValue));
							}
							new DeviceIndexList.UserSetCmdCommand(userSetCmdData.Index, (ushort)userSetCmdData.IndexMax, userSetCmdData.Name, userSetCmdData.AckDelayMs, userErrors);
						} else {
							new DeviceIndexList.UserSetCmdCommand(userSetCmdData.Index, userSetCmdData.Name, userSetCmdData.AckDelayMs, userErrors);
						}
					} else {
						// The byte cast is lossless only because of this bound.
						if (userSetCmdData.Index < DeviceIndexList.UserSetCommand.CmdMax) {
							new DeviceIndexList.UserSetCommand((byte)userSetCmdData.Index, userSetCmdData.Name, userSetCmdData.AckDelayMs, userErrors);
						} else {
							throw new InvalidOperationException(String.Format("JSON configuration Error / UserSetGetCommands.UserSet.Index of UserSet '{0}' must be lower than {1}", userSetCmdData.Name, DeviceIndexList.UserSetCommand.CmdMax));
						}
					}
				}
				foreach (var userGetCmdData in m_userGetCommands) {

					var userErrors = (Dictionary<byte, string>)null;
					if (userGetCmdData.UserErrors != null) {
						userErrors = new Dictionary<byte, string>();
						foreach (var userError in userGetCmdData.UserErrors) {
							if (!userErrors.ContainsKey(userError.ErrorCode)) {
								userErrors.Add(userError.ErrorCode, userError.ErrorMessage);
							} else {
								throw new InvalidOperationException(String.Format("JSON configuration Error / UserSetGetCommands.UserGet.UserErrors.ErrorCode #{0} of UserGet '{1}' is already present in the user errors list and must be unique", userError.ErrorCode, userGetCmdData.Name));
							}
						}
					}

					// Same range rules as UserSet, but every UserGet entry accepts a full ushort
					// index.
					if (userGetCmdData.IndexMax >= 0) {
						// UserGetCommand index range
						if (userGetCmdData.IndexMax > UInt16.MaxValue) {
							throw new InvalidOperationException(String.Format("JSON configuration Error / UserSetGetCommands.UserGet '{0}' IndexMax must be lower than {1}", userGetCmdData.Name, UInt16.MaxValue));
						}
						new DeviceIndexList.UserGetCommand(userGetCmdData.Index, (ushort)userGetCmdData.IndexMax, userGetCmdData.Name, userGetCmdData.AckDelayMs, userErrors);
					} else {
						new DeviceIndexList.UserGetCommand(userGetCmdData.Index, userGetCmdData.Name, userGetCmdData.AckDelayMs, userErrors);
					}
				}
			}
		}
		#endregion

		System.Collections.IEnumerator IEnumerable.GetEnumerator() => Children.GetEnumerator(); // Config Only
		public IEnumerator<DescTreeNode> GetEnumerator() => Children.GetEnumerator(); // Config Only


		/// <summary>
		/// The order matters. Versions are parsed first, then relations are set, and only then are
		/// devices and updates found, because BitSize and the tree names depend on those relations.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// Version Number
			Version = new VersionNumber(m_versionString);
			// Min FPGA V Number
			MinFpgaVersion = new VersionNumber(m_minFpgaVersion);
			// Compatble product V Number
			if (m_compatibleProductVId != null) {
				// CompatibleProductVId is optional and stays null when the JSON leaves it out.
				CompatibleProductVId = new VersionNumber(m_compatibleProductVId);
			}
			// VIdentifier lists
			HardwareVIds = new VersionIdentifierList();
			FirmwareVIds = new VersionIdentifierList();
			InitializeVersionIdentifierList(HardwareVIds, m_hardwareVIds);
			InitializeVersionIdentifierList(FirmwareVIds, m_firmwareVIds);

			// Resolve the array childrens for device descriptor tree.
			// Board array must be resolved first before any tree resolving (board array size is undefined for JSON after parsing)
			Board.SetRelations(this);

			// All children are linked to the root before searching, so every node has its parent
			// when a search walks the tree.
			foreach (var child in Children) {
				child.SetRelations(this);
			}

			// Find device roots
			Devices = FindRootDevices().AsReadOnly();

			// Find update roots
			Updates = FindRootUpdates().AsReadOnly();
		}

		/// <summary>
		/// Depth-first search that stops at the first device array on each path. Device arrays
		/// nested inside a device are never listed as separate roots.
		/// </summary>
		private List<DescTreeArray> FindRootDevices()
		{
			var l_rootDevices = new List<DescTreeArray>();

			Action<IEnumerable<DescTreeArray>> findRootDevicesFunc = null;
			findRootDevicesFunc = x_arrays => {
				foreach (var child in x_arrays) {
					if (child.MemoryLayout.IsDevice) {
						l_rootDevices.Add(child); // Stop on device node
					} else {
						// Only array children are searched. Leaf bit nodes cannot hold devices.
						findRootDevicesFunc(child.Children.OfType<DescTreeArray>());
					}
				}
			};
			findRootDevicesFunc(this.Children);

			return l_rootDevices;
		}

		/// <summary>
		/// Same search as FindRootDevices, but it stops on update arrays. A single node can be both
		/// a device root and an update root.
		/// </summary>
		private List<DescTreeArray> FindRootUpdates()
		{
			var l_rootUpdates = new List<DescTreeArray>();

			Action<IEnumerable<DescTreeArray>> FindRootUpdatesFunc = null;
			FindRootUpdatesFunc = x_arrays => {
				foreach (var child in x_arrays) {
					if (child.MemoryLayout.IsUpdate) {
						l_rootUpdates.Add(child); // Stop on update node
					} else {
						FindRootUpdatesFunc(child.Children.OfType<DescTreeArray>());
					}
				}
			};
			FindRootUpdatesFunc(this.Children);

			return l_rootUpdates;
		}
	}
}
