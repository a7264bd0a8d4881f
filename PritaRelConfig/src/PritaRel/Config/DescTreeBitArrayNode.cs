using Newtonsoft.Json;
using System.Collections;
using System.Diagnostics;

namespace PritaRel.Config
{
	[DebuggerDisplay("Name = {" + nameof(Name) + "}")]
	public abstract class DescTreeBitArrayNode : DescTreeNode
	{
		#region Abstract methods/properties
		[JsonIgnore]
		public abstract BaseMemoryLayout BaseMemoryLayout { get; }

		/// <summary>
		/// How many bits this instance occupies.
		/// This value is also used to check size internal consistency between all nodes.
		/// </summary>
		[JsonIgnore]
		public abstract ushort BitSize { get; }

		/// <summary>
		/// The width of one instance of this node as it is mapped in it's parent's enclosing bit array.
		/// </summary>
		[JsonIgnore]
		public abstract ushort FootprintBitSize { get; }

		/// <summary>
		/// Clears the bits this node occupies in x_bitArray, starting at x_bitOffset.
		/// x_instanceCounter is the running instance number of this node inside its parent.
		/// </summary>
		public abstract void CheckAndClearBitArray(BitArray x_bitArray, int x_instanceCounter, int x_bitOffset = 0);
		#endregion

		#region Interface
		#region Backed properties
		[JsonProperty(nameof(Name), Required = Required.Always)]
		private string m_name;
		#endregion

		#region Properties
		[JsonIgnore]
		public override string Name => m_name;
		#endregion
		#endregion
	}
}
