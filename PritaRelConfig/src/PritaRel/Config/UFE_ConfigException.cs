using System;

namespace PritaRel.Config
{
    /// <summary>
    /// Base object to represent a node in the desc tree.
    /// </summary>
    public abstract class DescTreeBase
    {
        /// <summary>
        /// Name of the item.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public abstract string Name { get; }

        /// <summary>
        /// Uses the abstract Name, so every subclass shows its own name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// A node the data tree. The data node is linked to its desc node.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Name = {Name}")]
    public abstract class DataTreeBase
    {
        /// <summary>
        /// Name of the item, by default uses the name of its DescTreeNode
        /// but can be overridden in children classes, e.g. for repeated nodes
        /// to modify the name of a node when its parent index is changed.
        /// </summary>
        public virtual string Name { get { return Desc.Name; } }

        /// <summary>
        /// Associated description node.
        /// </summary>
        public DescTreeBase Desc { get; }

        /// <summary>
        /// Main constructor ensures that every DataTreeBase instance has a linked
        /// DescTreeBase node.
        /// </summary>
        /// <param name="x_descTreeBase">Parameter can't be null</param>
        protected DataTreeBase(DescTreeBase x_descTreeBase)
        {
            // Guarantees that Desc is never null, so the default Name can read Desc.Name without a
            // check.
            if (x_descTreeBase == null)
            {
                throw new ArgumentNullException("x_descTreeBase");
            }
            Desc = x_descTreeBase;
        }
    }
}
