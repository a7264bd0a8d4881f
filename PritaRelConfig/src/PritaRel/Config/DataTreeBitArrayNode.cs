namespace PritaRel.Config
{
    using System.Collections;

    using Newtonsoft.Json;

    /// <summary>
    /// The data instance tree
    /// This class represents basic building block for all data tree nodes that can occupy bits in the memory.
    /// </summary>
    public abstract class DataTreeBitArrayNode : DataTreeNode
    {
        /// <summary>
        /// Assigns each variable its place in the bit memory; the counter picks the instance and
        /// the offset is added to child offsets.
        /// </summary>
        public abstract void ComputeBitArrayIndex(int x_instanceCounter = 0, int x_bitOffset = 0);

        public abstract void ReadFromBitArray(BitArray x_bitArray);

        public abstract void WriteToBitArray(BitArray x_bitArray);

        /// <summary>
        /// Applied to the whole subtree, e.g. by arrays forwarding the call to every child.
        /// </summary>
        public abstract void AutoReset();

        protected DataTreeBitArrayNode(DataTreeNode x_parent, DescTreeNode x_descTreeNode)
            : base(x_parent, x_descTreeNode)
        {
        }

        [JsonIgnore]
        public DescTreeBitArrayNode BitArrayDesc
        {
            get
            {
                return Desc as DescTreeBitArrayNode;
            }
        }

        [JsonIgnore]
        public ushort BitSize
        {
            // Size comes from the description, so all instances of one description share it.
            get
            {
                return BitArrayDesc.BitSize;
            }
        }
    }
}
