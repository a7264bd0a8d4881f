using System.Collections.Generic;

namespace UFE_PritaRel.USB.Linux
{
    /// <summary>
    /// A TreeView Control is filled with TreeNode objects that describe the interfaces
    /// and alternate settings of a device's configurations. This class is used by CyUSBDevice,
    /// and each TreeNode will correspond to a node in the TreeView. 
    /// There is a one-to-one mapping between the cells in the TreeView and the TreeNode 
    /// objects in a CyUSB.CyUSBDevice. The device level TreeNode objects are children of the
    /// tree's root node. The properties of this class provide the information to be displayed on them.
    /// </summary>
    public class UFE_UsbTreeNode : UFE_IUsbTreeNode
    {
        /// <summary>
        /// Gets the child endpoint of the current interface node, if the current node
        /// is not an interface node, a null is returned
        /// </summary>
        public UFE_ICyUsbEndPoint EndPoint { get; }

        /// <summary>
        /// Gets the child nodes of the current interface node, if the current node
        /// is not an interface node, a null is returned
        /// </summary>
        public IReadOnlyCollection<UFE_IUsbTreeNode> Nodes { get; } = new UFE_UsbTreeNode[0];

        /// <summary>
        /// Gets the friendly name of the current node.
        /// </summary>
        public string FriendlyName { get; }

        /// <summary>
        /// Leaf node: Nodes stays an empty array, never null.
        /// </summary>
        internal UFE_UsbTreeNode(string x_friendlyName, UFE_ICyUsbEndPoint x_endPoint)
        {
            FriendlyName = x_friendlyName;
            EndPoint = x_endPoint;
        }
    }
}
