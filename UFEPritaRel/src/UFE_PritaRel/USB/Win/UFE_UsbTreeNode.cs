/*
 * Wraps a Windows Forms tree node that is handled only through reflection: the object's type is
 * checked by full name, and its Text, Nodes and Tag properties are looked up at run time.
 * Construction copies the name and builds wrappers for the whole subtree at once, so later changes
 * to the tree's children are not seen in Nodes. EndPoint instead reads Tag on every access and
 * turns a CyUSB endpoint found there into a cached wrapper.
 */
using CyUSB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UFE_PritaRel.USB.Win
{
    [DebuggerDisplay("FriendlyName = {FriendlyName}, ChildrenCount = {Nodes.Count}")]
    public class UFE_UsbTreeNode : UFE_IUsbTreeNode
    {
        private const string m_treeNodeType = "System.Windows.Forms.TreeNode";
        private PropertyInfo m_tagProp;
        private UFE_CyUSBEndPoint m_endPoint;
        private object m_treeNode;

        public string FriendlyName { get; private set; }

        public UFE_ICyUsbEndPoint EndPoint
        {
            get
            {
                var l_endPt = m_tagProp.GetValue(m_treeNode);
                // Tag is read on each access. The wrapper is rebuilt only when Tag holds a
                // different endpoint object than the cached one, so repeated reads return the same
                // instance; a non-endpoint Tag clears the cache and null is returned.
                if (l_endPt is CyUSBEndPoint)
                {
                    // Update/Create endpoint only if needed
                    if (m_endPoint == null || m_endPoint.CyUSBEndPoint != l_endPt)
                    {
                        // Control endpoints are tested first, since they also pass the
                        // CyUSBEndPoint check above.
                        if (l_endPt is CyControlEndPoint)
                            m_endPoint = new UFE_CyControlEndPoint(l_endPt as CyControlEndPoint);
                        else
                            m_endPoint = new UFE_CyUSBEndPoint(l_endPt as CyUSBEndPoint);
                    }
                }
                else
                    m_endPoint = null;
                return m_endPoint;

            }
        }

        public IReadOnlyCollection<UFE_IUsbTreeNode> Nodes { get; }

        internal UFE_UsbTreeNode(object x_treeNode)
        {
            if (x_treeNode == null)
                throw new NullReferenceException($"The TreeNode object '{nameof(x_treeNode)}' in {nameof(UFE_UsbTreeNode)} is null");

            if (x_treeNode.GetType().FullName != m_treeNodeType)
                throw new ArgumentException($"Invalid type in {nameof(UFE_UsbTreeNode)}", nameof(x_treeNode));

            var l_textProp = x_treeNode.GetType().GetProperty("Text");
            if (l_textProp == null)
                throw new ArgumentException($"Property Text not found in {nameof(UFE_UsbTreeNode)}", nameof(x_treeNode));

            var l_nodesProp = x_treeNode.GetType().GetProperty("Nodes");
            if (l_nodesProp == null)
                throw new ArgumentException($"Property Nodes not found in {nameof(UFE_UsbTreeNode)}", nameof(x_treeNode));

            m_tagProp = x_treeNode.GetType().GetProperty("Tag");
            if (m_tagProp == null)
                throw new ArgumentException($"Property Tag not found in {nameof(UFE_UsbTreeNode)}", nameof(x_treeNode));

            m_treeNode = x_treeNode;
            FriendlyName = (string)l_textProp.GetValue(x_treeNode);

            // Build child nodes from the tree node children
            var l_childNodes = (IEnumerable)l_nodesProp.GetValue(x_treeNode);
            var l_nodes = new List<UFE_UsbTreeNode>();
            // Children of any other type are skipped. Each TreeNode child is wrapped recursively
            // and goes through the same checks.
            foreach (var l_child in l_childNodes)
            {
                if (l_child.GetType().FullName == m_treeNodeType)
                    l_nodes.Add(new UFE_UsbTreeNode(l_child));
            }
            Nodes = l_nodes;
        }
    }
}
