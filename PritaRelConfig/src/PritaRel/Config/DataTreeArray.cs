/*
 * Builds and drives one group node of the configuration data tree. Each constructor expands the
 * description's children into live nodes: one DataTreeArray per declared instance and one
 * DataTreeVar per variable, filled from an optional XML or JSON source. Arrays whose data is
 * absent, or is found only through a VersionUpdater, are reported to the root through its
 * LogMigratedNode callback. Once the tree is complete, the root calls ComputeBitArrayIndex
 * top-down. WriteToBitArray and ReadFromBitArray then walk the children in list order, and
 * serialization keeps every sub-array but only saved variables.
 */
namespace PritaRel.Config
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Data tree node holding a group of bit array nodes (sub arrays and variables).
    /// </summary>
    [JsonObject]
    public sealed class DataTreeArray : DataTreeBitArrayNode, IDataTreeNodeWithChildren, IEnumerable<DataTreeBitArrayNode>
    {
        /// <summary>
        /// Appends the instance position only when the description has more than one instance,
        /// which matches the names CreateChildren looks up. A description "Ch" with three instances
        /// gives "Ch0", "Ch1" and "Ch2", while a single instance stays "Ch".
        /// </summary>
        public override string Name
        {
            get
            {
                string name = base.Name;
                if(Desc.NumInstances > 1)
                {
                    name += InstanceIndex;
                }
                return name;
            }
        }

        /// <summary>
        /// Typed view of the base description; the `as` cast yields null if it is not a
        /// DescTreeArray.
        /// </summary>
        [JsonIgnore]
        public new DescTreeArray Desc
        {
            get
            {
                return base.Desc as DescTreeArray;
            }
        }

        /// <summary>
        /// Position among the parent's children that share this description, found by a fresh scan
        /// on every read. It is 0 when the parent is not a DataTreeArray or only one sibling has
        /// the description. The parent's Children is assigned only after all its children are
        /// constructed, so this (and Name) must not be read from inside a child constructor.
        /// </summary>
        [JsonIgnore]
        public int InstanceIndex
        {
            get
            {
                var parent = Parent as DataTreeArray;
                var parentInstances = parent?.GetInstancesOf(Desc).ToArray();
                if (parentInstances?.Length > 1)
                {
                    return Array.IndexOf<DataTreeArray>(parentInstances, this);
                }

                return 0;
            }
        }

        [JsonIgnore]
        public DataTreeArray ParentArray
        {
            get
            {
                return Parent as DataTreeArray;
            }
        }

        /// <summary>
        /// Creation order: for each description child in turn, its instances 0..N-1, or its single
        /// variable. Set once by the constructor.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<DataTreeBitArrayNode> Children { get; }

        /// <summary>
        /// Serialized under the name "Children". Every sub-array is kept, but a variable is kept
        /// only when its Behavior equals Saved exactly, so any other behavior value leaves it out
        /// of the saved data. A new list is built on each read.
        /// </summary>
        [JsonProperty("Children")]
        public IReadOnlyList<DataTreeBitArrayNode> SChildren
        {
            get
            {
                List<DataTreeBitArrayNode> savedChildren = new List<DataTreeBitArrayNode>();
                foreach (var child in Children)
                {
                    if (child is DataTreeVar)
                    {
                        if (((DescTreeVar)child.Desc).Behavior == DescTreeVar.BehaviorFlags.Saved)
                        {
                            savedChildren.Add(child);
                        }
                    }
                    else
                    {
                        savedChildren.Add(child);
                    }
                }

                return savedChildren;
            }
        }

        [JsonIgnore]
        public IEnumerable<DataTreeArray> ChildArrays
        {
            get
            {
                return Children.OfType<DataTreeArray>();
            }
        }

        [JsonIgnore]
        public IEnumerable<DataTreeVar> ChildVariables
        {
            get
            {
                return Children.OfType<DataTreeVar>();
            }
        }

        /// <summary>
        /// Exposes the same list typed as DataTreeNode; IReadOnlyList&lt;T&gt; covariance lets it
        /// be returned as is.
        /// </summary>
        [JsonIgnore]
        IReadOnlyList<DataTreeNode> IDataTreeNodeWithChildren.Children
        {
            get
            {
                return this.Children;
            }
        }

        /// <summary>
        /// Each constructor builds the whole subtree before returning, because every child
        /// constructor creates its own children. Root.LogMigratedNode is read only after the base
        /// constructor has run. The overloads differ only in parent kind (root or array) and source
        /// (XML or JSON). A null source means child arrays do no lookups and report nothing.
        /// </summary>
        internal DataTreeArray(DataTreeRoot x_root, DescTreeArray x_descTreeArray, VersionNumber x_xmlVersion, XmlNode x_xmlNode = null)
            : base(x_root, x_descTreeArray)
        {
            Children = CreateChildren(this, x_descTreeArray.Children, x_xmlVersion, x_xmlNode, Root.LogMigratedNode).AsReadOnly();
        }

        internal DataTreeArray(DataTreeArray x_parent, DescTreeArray x_descTreeArray, VersionNumber x_xmlVersion, XmlNode x_xmlNode = null)
            : base(x_parent, x_descTreeArray)
        {
            Children = CreateChildren(this, x_descTreeArray.Children, x_xmlVersion, x_xmlNode, Root.LogMigratedNode).AsReadOnly();
        }

        internal DataTreeArray(DataTreeRoot x_root, DescTreeArray x_descTreeArray, VersionNumber x_xmlVersion, JToken x_jToken)
            : base(x_root, x_descTreeArray)
        {
            Children = CreateChildren(this, x_descTreeArray.Children, x_xmlVersion, x_jToken, Root.LogMigratedNode).AsReadOnly();
        }

        internal DataTreeArray(DataTreeArray x_parent, DescTreeArray x_descTreeArray, VersionNumber x_xmlVersion, JToken x_jToken)
            : base(x_parent, x_descTreeArray)
        {
            Children = CreateChildren(this, x_descTreeArray.Children, x_xmlVersion, x_jToken, Root.LogMigratedNode).AsReadOnly();
        }

        /// <summary>
        /// The source must implement IDataTreeNodeWithChildren, otherwise the cast throws
        /// InvalidCastException before anything is copied.
        /// </summary>
        protected override void CopyFromImpl(DataTreeNode x_src)
        {
            CopyChildren((IDataTreeNodeWithChildren)x_src, this);
        }

        protected override void CompareToImpl(DataTreeNode x_other)
        {
            CompareChildren((IDataTreeNodeWithChildren)x_other, this);
        }

        public override void AutoReset()
        {
            foreach (var child in Children)
            {
                child.AutoReset();
            }
        }

        /// <summary>
        /// Children write first, in list order, at the indices fixed by ComputeBitArrayIndex. Any
        /// reversal then runs over the whole array, not only this node's bits.
        /// </summary>
        public override void WriteToBitArray(BitArray x_bitArray)
        {
            foreach (var child in Children)
            {
                child.WriteToBitArray(x_bitArray);
            }

            if (Desc.MemoryLayout.MsbFirst)
            {
                // Reverse in place - device are LSB first - memory sub-layout for MSB first is not supported (this layout has no value any way)
                if (!Desc.MemoryLayout.IsDevice)
                {
                    // Thrown after the children have already written, so the caller's array is
                    // left filled in LSB-first order.
                    throw new InvalidOperationException("Only devices can have MsbFirst memory layout");
                }

                // Swaps mirror positions up to the midpoint. With 8 bits, i runs 0..3 and swaps
                // 0↔7, 1↔6, 2↔5 and 3↔4; with 7 bits the middle bit 3 stays put.
                int count = x_bitArray.Count;
                for (int i = 0; i < count / 2; i++)
                {
                    int swapIdx = count - i - 1;

                    bool swapVal = x_bitArray[i];
                    x_bitArray[i] = x_bitArray[swapIdx];
                    x_bitArray[swapIdx] = swapVal;
                }
            }
        }

        public override void ReadFromBitArray(BitArray x_bitArray)
        {
            // Reverses a copy (new BitArray copies its source), so the caller's array is untouched
            // and the children read their LSB-first indices. Unlike the write path, IsDevice is
            // not checked.
            if (Desc.MemoryLayout.MsbFirst)
            {
                // User configuration definition expects LSB first
                x_bitArray = new BitArray(x_bitArray);

                int count = x_bitArray.Count;
                for (int i = 0; i < count / 2; i++)
                {
                    int swapIdx = count - i - 1;

                    bool swapVal = x_bitArray[i];
                    x_bitArray[i] = x_bitArray[swapIdx];
                    x_bitArray[swapIdx] = swapVal;
                }
            }

            foreach (var child in Children)
            {
                child.ReadFromBitArray(x_bitArray);
            }
        }

        /// <summary>
        /// Assigns indices top-down. A device uses index 0; any other array uses InstanceIndex.
        /// instanceId flattens nesting: counter 2, NumInstances 4 and index 1 give 2*4+1 = 9. Each
        /// child's offset shifts by index times the description's per-child offset: base 100, index
        /// 2 and GetChildBitOffset 10 give 120, while a device passes 100 unchanged.
        /// </summary>
        public override void ComputeBitArrayIndex(int x_instanceCounter = 0, int x_bitOffset = 0)
        {
            int idx = this.Desc.MemoryLayout.IsDevice ? 0 : InstanceIndex;
            int instanceId = (x_instanceCounter * Desc.NumInstances) + idx;
            foreach (var child in Children)
            {
                int idxOffset = idx * Desc.GetChildBitOffset(child.BitArrayDesc);
                child.ComputeBitArrayIndex(instanceId, x_bitOffset + idxOffset);
            }
        }

        /// <summary>
        /// Follows Children order, so a node's position here equals the suffix it was created with.
        /// Descriptions are compared with ==.
        /// </summary>
        public IEnumerable<DataTreeArray> GetInstancesOf(DescTreeArray x_descArray)
        {
            return ChildArrays.Where((c) => c.Desc == x_descArray);
        }

        public IEnumerator<DataTreeBitArrayNode> GetEnumerator()
        {
            return Children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Children.GetEnumerator();
        }

        /// <summary>
        /// XML variant. A null array, description list or version throws NullReferenceException. An
        /// array description yields NumInstances nodes (none for zero), and a variable yields one
        /// DataTreeVar. Any other description type throws NotSupportedException and aborts the
        /// whole build.
        /// </summary>
        private static List<DataTreeBitArrayNode> CreateChildren(DataTreeArray x_dataArray, IReadOnlyList<DescTreeBitArrayNode> x_descBits, VersionNumber x_xmlVersion, XmlNode x_xmlParentNode = null, Action<DescTreeBitArrayNode, string> x_arrayMigratedCallback = null)
        {
            if (x_dataArray == null)
            {
                throw new System.NullReferenceException($"The {nameof(DataTreeArray)} '{nameof(x_dataArray)}' in {nameof(DataTreeArray)}.{nameof(CreateChildren)} is null");
            }

            if (x_descBits == null)
            {
                throw new System.NullReferenceException($"The {nameof(DescTreeBitArrayNode)} list '{nameof(x_descBits)}' in {nameof(DataTreeArray)}.{nameof(CreateChildren)} is null");
            }

            if (x_xmlVersion == null)
            {
                throw new System.NullReferenceException($"The {nameof(VersionNumber)} '{nameof(x_xmlVersion)}' in {nameof(DataTreeArray)}.{nameof(CreateChildren)} is null");
            }

            List<DataTreeBitArrayNode> result = new List<DataTreeBitArrayNode>();

            foreach (var descNode in x_descBits)
            {
                // Array
                var descArray = descNode as DescTreeArray;
                if (descArray != null)
                {
                    for (int i = 0; i < descArray.NumInstances; i++)
                    {
                        string descDataNameWithIndex = descArray.Name;
                        if (descArray.NumInstances > 1)
                        {
                            descDataNameWithIndex += i;
                        }

                        XmlNode childXmlNode = null;

                        if (x_xmlParentNode != null)
                        {
                            // The instance name is used directly as a relative XPath, so the data
                            // must be a direct child element such as "Ch1".
                            childXmlNode = x_xmlParentNode.SelectSingleNode(descDataNameWithIndex);

                            // Missing name, try rename or replace
                            VersionUpdater versioning = descNode.Versioning;
                            // When found is false, the callback gets the old XML path plus the
                            // matched element's name, which the root records as a migration. When
                            // found is true, the callback gets null, which the root files as a
                            // missing node.
                            if (childXmlNode == null && versioning != null)
                            {
                                bool found;
                                childXmlNode = versioning.FindXMLNode(x_xmlParentNode, x_xmlVersion, out found);
                                if (childXmlNode != null)
                                {
                                    if (!found)
                                    {
                                        // Node found by applying rename actions
                                        x_arrayMigratedCallback?.Invoke(descNode, VersionUpdater.GetXmlPath(descNode, x_xmlParentNode) + childXmlNode.Name);
                                    }
                                    else
                                    {
                                        x_arrayMigratedCallback?.Invoke(descNode, null);
                                    }
                                }
                            }

                            // Still absent after any versioning attempt, so the node is reported
                            // as missing and built without data. Without a VersionUpdater, this is
                            // the only report.
                            if (childXmlNode == null)
                            {
                                x_arrayMigratedCallback?.Invoke(descNode, null);
                            }
                        }

                        DataTreeArray childNode = new DataTreeArray(x_dataArray, descArray, x_xmlVersion, childXmlNode);
                        result.Add(childNode);
                    }
                    continue;
                }

                // Variable
                var descVar = descNode as DescTreeVar;
                if (descVar != null)
                {
                    // A variable receives the parent element itself and resolves its own data
                    // inside it.
                    DataTreeVar childNode = new DataTreeVar(x_dataArray, descVar, x_xmlVersion, x_xmlParentNode);
                    result.Add(childNode);
                    continue;
                }

                throw new System.NotSupportedException("Unsupported configuration description tree node type: " + descNode.GetType().FullName);
            }

            return result;
        }

        /// <summary>
        /// JSON variant with the same flow. Array instances are matched by Name inside the parent
        /// token's "Children" array instead of by element name.
        /// </summary>
        private static List<DataTreeBitArrayNode> CreateChildren(DataTreeArray x_dataArray, IReadOnlyList<DescTreeBitArrayNode> x_descBits, VersionNumber x_xmlVersion, JToken x_jTokenParentNode, Action<DescTreeBitArrayNode, string> x_arrayMigratedCallback = null)
        {
            if (x_dataArray == null)
            {
                throw new System.NullReferenceException($"The {nameof(DataTreeArray)} '{nameof(x_dataArray)}' in {nameof(DataTreeArray)}.{nameof(CreateChildren)} is null");
            }

            if (x_descBits == null)
            {
                throw new System.NullReferenceException($"The {nameof(DescTreeBitArrayNode)} list '{nameof(x_descBits)}' in {nameof(DataTreeArray)}.{nameof(CreateChildren)} is null");
            }

            if (x_xmlVersion == null)
            {
                throw new System.NullReferenceException($"The {nameof(VersionNumber)} '{nameof(x_xmlVersion)}' in {nameof(DataTreeArray)}.{nameof(CreateChildren)} is null");
            }

            List<DataTreeBitArrayNode> result = new List<DataTreeBitArrayNode>();

            foreach (var descNode in x_descBits)
            {
                // Array
                var descArray = descNode as DescTreeArray;
                if (descArray != null)
                {
                    for (int i = 0; i < descArray.NumInstances; i++)
                    {
                        string descDataNameWithIndex = descArray.Name;
                        if (descArray.NumInstances > 1)
                        {
                            descDataNameWithIndex += i;
                        }

                        JToken jNodeChild = null;

                        if (x_jTokenParentNode != null)
                        {
                            // SelectToken returns null when no entry has the name, and throws if
                            // several match, so duplicate names abort loading.
                            jNodeChild = x_jTokenParentNode.SelectToken("$.Children[?(@.Name == '" + descDataNameWithIndex + "')]");

                            // Missing name, try rename or replace
                            VersionUpdater versioning = descNode.Versioning;
                            if (jNodeChild == null && versioning != null)
                            {
                                bool found;
                                jNodeChild = versioning.FindJsonNode(x_jTokenParentNode, x_xmlVersion, out found);
                                if (jNodeChild != null)
                                {
                                    if (!found)
                                    {
                                        // Node found by applying rename actions
                                        x_arrayMigratedCallback?.Invoke(descNode, VersionUpdater.GetJsonPath(descNode, jNodeChild) + (string)jNodeChild.SelectToken(".Name"));
                                    }
                                    else
                                    {
                                        x_arrayMigratedCallback?.Invoke(descNode, null);
                                    }
                                }
                            }

                            if (jNodeChild == null)
                            {
                                x_arrayMigratedCallback?.Invoke(descNode, null);
                            }
                        }

                        DataTreeArray childNode = new DataTreeArray(x_dataArray, descArray, x_xmlVersion, jNodeChild);
                        result.Add(childNode);
                    }
                    continue;
                }

                // Variable
                var descVar = descNode as DescTreeVar;
                if (descVar != null)
                {
                    // A variable receives the parent token and the "Children" key to search under.
                    DataTreeVar childNode = new DataTreeVar(x_dataArray, descVar, x_xmlVersion, x_jTokenParentNode, "Children");
                    result.Add(childNode);
                    continue;
                }

                throw new System.NotSupportedException("Unsupported configuration description tree node type: " + descNode.GetType().FullName);
            }

            return result;
        }
    }
}
