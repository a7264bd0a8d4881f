/*
 * Extends tree nodes with a bit size and conversion to and from a BitArray.
 */
using System.Collections;


namespace PritaRel.Config
{
    public interface IDataTreeBitArrayNode : IDataTreeNode
    {
        ushort BitSize{get;}
        DescTreeBitArrayNode BitArrayDesc{get;}

        void WriteToBitArray(BitArray x_bitArray);
        void ReadFromBitArray(BitArray x_bitArray);

        /// <summary>
        /// Both arguments default to zero when omitted.
        /// </summary>
        void ComputeBitArrayIndex(int x_instanceCounter = 0, int x_bitOffset = 0);
    }
}
