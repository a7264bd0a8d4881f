/*
 * Declares two contracts: IConfigLoader, which starts, opens and saves a configuration by file
 * name, and an internal read-only view of a data tree node's identity, links and children.
 */
using System.Collections.Generic;

namespace PritaRel.Config
{
    public interface IConfigLoader
    {
        void NewConfig();
        bool OpenConfigFile(string x_filename);
        bool SaveConfigFile(string x_filename = null);
    }

    // interface for Low level helpers
    internal interface IDataTreeNodeWithChildren
    {
        string Name { get; }
        string TreeName { get; }

        DescTreeNode Desc { get; }
        DataTreeRoot Root { get; }
        DataTreeNode Parent { get; }
        IReadOnlyList<DataTreeNode> Children { get; }
    }
}
