/*
 * Tree node contract adding root, parent, tree name, copying and comparison.
 */
using System;

namespace PritaRel.Config
{
    public interface IDataTreeNode : IDataTreeBase
    {
        /// <summary>
        /// Hides the base Desc with a node-specific descriptor type.
        /// </summary>
        DescTreeNode Desc{get;}
        DataTreeRoot Root{get;}
        DataTreeNode Parent{get;}
        String TreeName{get;}
        void CopyFrom(IDataTreeNode x_src);
        void CompareTo(IDataTreeNode x_other);
        
    }
}
