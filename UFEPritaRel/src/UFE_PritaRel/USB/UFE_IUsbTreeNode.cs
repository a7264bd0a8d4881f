using System.Collections.Generic;

namespace UFE_PritaRel.USB
{
    /// <summary>
    /// Recursive node: each entry in Nodes is itself a node, so the tree is walked by descending
    /// through Nodes.
    /// </summary>
    public interface UFE_IUsbTreeNode
    {
        string                 FriendlyName  { get; }
        UFE_ICyUsbEndPoint     EndPoint      { get; }
        IReadOnlyCollection<UFE_IUsbTreeNode>   Nodes { get; }
    }
}
