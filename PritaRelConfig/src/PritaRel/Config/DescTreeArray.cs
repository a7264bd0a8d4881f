using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Diagnostics;

namespace PritaRel.Config
{
	/// <summary>
	/// Node that evolved to enclose other nodes and define a logical hierarchy.
	/// </summary>
	[JsonObject, DebuggerDisplay("Name = {" + nameof(Name) + "} x{" + nameof(NumInstances) + "}")]
	public sealed class DescTreeArray : DescTreeBitArrayNode, IEnumerable<DescTreeBitArrayNode>
	{
		#region Interface
		#region Json properties

		[JsonProperty(Required = Required.Always)]
		public IReadOnlyList<DescTreeBitArrayNode> Children { get; private set; }

		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public Access Mode { get; private set; }

		public ushort NumInstances { get; private set; }
		#endregion

		#region Properties
		[JsonIgnore]
		public override BaseMemoryLayout BaseMemoryLayout => MemoryLayout;

		public ArrayMemoryLayout MemoryLayout { get; private set; }

		public GuiProperties Gui { get; private set; } // gui reference used to compute the automatic gui generation

		/// <summary>The GUI layout, automatically computed using default logic.</summary>
		[JsonIgnore]
		public GuiLayout GuiAutoLayout
		{
			get
			{
				if (Gui?.IsRoot ?? false) {
					return GuiLayout.Tab;
				}
				var columns = Gui?.SelfNumColumns ?? 0;
				var rows = Gui?.SelfNumRows ?? 0;

				// An array is paged when its instances exceed the columns. For example 8
				// instances with 4 columns gives Pages | Table.
				return (NumInstances > 1 && NumInstances > columns ? GuiLayout.Pages : GuiLayout.Default)
					| (rows > 0 || columns > 0 ? GuiLayout.Table : GuiLayout.Default);
			}
		}

		/// <summary>
		/// The width of the array as it is mapped in it's parent's enclosing bit array.<br/>
		/// </summary>
		/// <remarks>
		/// The value strictly represent the enclosing bit array elements size
		/// </remarks>
		[JsonIgnore]
		public override ushort BitSize => (ushort)Children.Sum(c => ((c as DescTreeArray)?.NumInstances ?? 1) * c.BitSize);

		/// <summary>
		/// The width of the footprint of the array as it is mapped in it's parentS enclosing bit array for one instance.
		/// </summary>
		[JsonIgnore]
		public override ushort FootprintBitSize => (ushort)Children.Sum(c => ((c as DescTreeArray)?.NumInstances ?? 1) * c.FootprintBitSize);
		#endregion
		#endregion

		#region Gui Properties
		public class GuiProperties
		{
			public bool IsRoot { get; private set; }
			public uint SelfNumColumns { get; private set; }
			public uint SelfNumRows { get; private set; }
			public uint ChildrenNumColumns { get; private set; }
			public IReadOnlyList<IReadOnlyList<string>> AbsoluteIndex { get; private set; }
			public IReadOnlyList<string> RelativeIndex { get; private set; }
		}
		#endregion

		public enum Access
		{
			ReadWrite = 0,
			Read,
			Write
		}

		[Flags]
		public enum GuiLayout
		{
			Default = 0,
			Tab = 1 << 0,
			Pages = 1 << 1,
			Table = 1 << 2
		}

		/// <returns>
		/// The offset of a child item, specifically in this array's address space. 
		/// </returns>
		public int GetChildBitOffset(DescTreeBitArrayNode x_child)
		{
			// When grouped by child, instance n of a child sits n child-strides further along.
			// Otherwise whole copies of this array follow each other, each FootprintBitSize wide.
			if (MemoryLayout.GroupedByChild) {
				// if we're grouped by child, then the offset, regardless of 
				// the child's layout, is the size of it's footprint times the number of instances

				// except the child can override this behaviour... 
				if (x_child.BaseMemoryLayout.Increment != 0) {
					// A non-zero Increment takes the place of the computed stride for this child.
					return x_child.BaseMemoryLayout.Increment;
				} else {
					return x_child.FootprintBitSize;
				}
			} else {
				return FootprintBitSize;
			}
		}

		public override void CheckAndClearBitArray(BitArray x_bitArray, int x_instanceCounter, int x_bitOffset = 0)
		{
			if (MemoryLayout.IsDevice) {
				if (x_bitArray.Length != BitSize) {
					throw new InvalidOperationException($"CheckAndClearBitArray : Device '{TreeName}' BitArray size and BitSize don't match ({x_bitArray.Length} != {BitSize})");
				} else if (x_bitOffset != 0) {
					throw new InvalidOperationException($"CheckAndClearBitArray : Device '{TreeName}' has a non-zero given bit offset ({x_bitOffset})");
				}
			}
			// OnDeserialized turns 0 into 1, so this only triggers for values set after
			// deserialization.
			if (NumInstances == 0) {
				throw new InvalidOperationException("CheckAndClearBitArray : Device '{TreeName}', NumInstances must be greater than 0");
			}
			if (!MemoryLayout.IsDevice && !MemoryLayout.IsUpdate && MemoryLayout.MsbFirst) {
				throw new InvalidOperationException("CheckAndClearBitArray: Device '" + TreeName + " with 'MemoryLayout.MsbFirst = true' property is not allowed for a Config.DescArray which is not DeviceIndex nor UpdateIndex");
			}
			// A device is counted once whatever its NumInstances, because its bit array covers a
			// single instance.
			int numInstances = MemoryLayout.IsDevice ? 1 : NumInstances;

			for (int arrayInstance = 0; arrayInstance < numInstances; ++arrayInstance) {// array instances loop
				// Turns the parent instance number and the local instance into a flat instance
				// number. For example parent instance 2 with 3 instances and local instance 1
				// gives 7.
				int itemInstance = x_instanceCounter * numInstances + arrayInstance;
				foreach (DescTreeBitArrayNode child in Children) {
					int bitOffset = arrayInstance * GetChildBitOffset(child);
					child.CheckAndClearBitArray(x_bitArray, itemInstance, x_bitOffset + bitOffset);
				}
			}
		}

		internal override void SetRelations(DescTreeNode x_parent = null)
		{
			base.SetRelations(x_parent);

			foreach (var child in Children) {
				child.SetRelations(this);
			}
		}

		#region IEnumerable implementation
		IEnumerator IEnumerable.GetEnumerator() => Children.GetEnumerator();
		public IEnumerator<DescTreeBitArrayNode> GetEnumerator() => Children.GetEnumerator();
		#endregion

		[OnDeserialized]
		void OnDeserialized(StreamingContext context)
		{
			if (MemoryLayout == null) {
				// MemoryLayout is optional in JSON. A default layout is used so later code can
				// read it without null checks.
				MemoryLayout = new ArrayMemoryLayout();
			}
			if (NumInstances == 0) {
				// A missing or zero NumInstances means a single instance.
				NumInstances = 1;
			}
		}
	}
}
