/*
 * Holds a complete configuration data tree. The constructors build the top-level array instances
 * and the board from a description plus optional XML or JSON data, and put the board first in
 * Children. They then find the device, update and GUI root arrays, and assign bit indices to
 * devices and update arrays. While the tree is built, nodes record load problems through the
 * internal Log methods, so the four diagnostic lists are filled once construction returns.
 * Variable changes are broadcast through TriggerValueChanged.
 */
namespace PritaRel.Config
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Represents a root of the data tree
    /// - holds global information
    /// - is able to create the data tree form the description tree
    /// </summary>
    [JsonObject]
    public sealed class DataTreeRoot : DataTreeNode, IEnumerable<DataTreeNode>, IDataTreeNodeWithChildren
    {
        public delegate void ValueChangedHandler(DataTreeVar x_dataTreeVar, object x_previousValue);

        /// <summary>
        /// Raised only from TriggerValueChanged; with no subscriber, the trigger does nothing.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        [JsonIgnore]
        public new DescTreeRoot Desc
        {
            get
            {
                return base.Desc as DescTreeRoot;
            }
        }

        /// <summary>
        /// Serialized, unlike the board and the lookup lists; built from the version the data was
        /// loaded with.
        /// </summary>
        public DataTreeInfo Info { get; }

        [JsonIgnore]
        public DataTreeBoard Board { get; }

        /// <summary>
        /// The board sits at index 0, followed by the top-level array instances in description
        /// order. Its serialized form is the "$.Children" shape the JSON loaders search.
        /// </summary>
        public IReadOnlyList<DataTreeNode> Children { get; }

        [JsonIgnore]
        public IReadOnlyList<DataTreeArray> Devices { get; }

        [JsonIgnore]
        public IReadOnlyList<DataTreeArray> UpdateUserSetGet { get; }

        [JsonIgnore]
        public IReadOnlyList<DataTreeArray> GuiRoots { get; }

        /// <summary>
        /// The diagnostic properties are live read-only views of the private lists below, not
        /// copies.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<DescTreeVar> MissingVariables
        {
            get
            {
                return m_missingVariables;
            }
        }

        [JsonIgnore]
        public IReadOnlyList<DescTreeVar> InvalidVariables
        {
            get
            {
                return m_invalidVariables;
            }
        }

        [JsonIgnore]
        public IReadOnlyList<DescTreeBitArrayNode> MissingNodes
        {
            get
            {
                return m_missingNodes;
            }
        }

        [JsonIgnore]
        public IReadOnlyList<System.Tuple<DescTreeBitArrayNode, string>> MigratedNodes
        {
            get
            {
                return m_migratedNodes;
            }
        }

        /// <summary>
        /// Field initializers run before the base constructor, so these lists exist before any node
        /// can log into them.
        /// </summary>
        private readonly List<DescTreeVar> m_missingVariables = new List<DescTreeVar>();
        private readonly List<DescTreeVar> m_invalidVariables = new List<DescTreeVar>();
        private readonly List<DescTreeBitArrayNode> m_missingNodes = new List<DescTreeBitArrayNode>();
        private readonly List<System.Tuple<DescTreeBitArrayNode, string>> m_migratedNodes = new List<System.Tuple<DescTreeBitArrayNode, string>>();

        /// <summary>
        /// A missing board element aborts construction, while missing arrays are only logged. Bit
        /// indices are computed last because ComputeBitArrayIndex reads InstanceIndex, which needs
        /// every parent's Children to be complete.
        /// </summary>
        internal DataTreeRoot(DescTreeRoot x_descTreeRoot, VersionNumber x_xmlVersion, XmlNode x_xmlNode = null)
            : base(null, x_descTreeRoot)
        {
            Info = new DataTreeInfo(x_xmlVersion);
            var children = CreateChildren(this, x_descTreeRoot.Children, x_xmlVersion, x_xmlNode);
            Board = CreateBoard(this, Desc.Board, x_xmlVersion, x_xmlNode);
            Children = new DataTreeNode[] { Board }.Concat(children.Cast<DataTreeNode>()).ToArray();

            // `?. == true` treats a null MemoryLayout or Gui as no match.
            Devices = Helpers.FindRoots<DataTreeArray>(this, (l_arr) => l_arr.Desc.MemoryLayout?.IsDevice == true);
            UpdateUserSetGet = Helpers.FindRoots<DataTreeArray>(this, (l_arr) => l_arr.Desc.MemoryLayout?.IsUpdate == true);
            GuiRoots = Helpers.FindRoots<DataTreeArray>(this, (l_arr) => l_arr.Desc.Gui?.IsRoot == true);

            // Each device and update array starts numbering from instance counter 0 and bit offset
            // 0.
            foreach (DataTreeArray device in Devices)
            {
                device.ComputeBitArrayIndex();
            }

            foreach (DataTreeArray updateArray in UpdateUserSetGet)
            {
                updateArray.ComputeBitArrayIndex();
            }
        }

        internal DataTreeRoot(DescTreeRoot x_descTreeRoot, VersionNumber x_xmlVersion, JObject x_jObjects)
            : base(null, x_descTreeRoot)
        {
            Info = new DataTreeInfo(x_xmlVersion);
            var children = CreateChildren(this, x_descTreeRoot.Children, x_xmlVersion, x_jObjects);
            Board = CreateBoard(this, Desc.Board, x_xmlVersion, x_jObjects);
            Children = new DataTreeNode[] { Board }.Concat(children.Cast<DataTreeNode>()).ToArray();

            Devices = Helpers.FindRoots<DataTreeArray>(this, (l_arr) => l_arr.Desc.MemoryLayout?.IsDevice == true);
            UpdateUserSetGet = Helpers.FindRoots<DataTreeArray>(this, (l_arr) => l_arr.Desc.MemoryLayout?.IsUpdate == true);
            GuiRoots = Helpers.FindRoots<DataTreeArray>(this, (l_arr) => l_arr.Desc.Gui?.IsRoot == true);

            foreach (DataTreeArray device in Devices)
            {
                device.ComputeBitArrayIndex();
            }

            foreach (DataTreeArray updateArray in UpdateUserSetGet)
            {
                updateArray.ComputeBitArrayIndex();
            }
        }

        /// <summary>
        /// Builds a tree with no loaded data. The two arguments select the XML constructor with a
        /// null node, so no lookups happen, and the description's own Version becomes the data
        /// version. A null description is dereferenced during construction and throws.
        /// </summary>
        public DataTreeRoot(DescTreeRoot x_descTreeRoot)
            : this(x_descTreeRoot, x_descTreeRoot?.Version)
        {
        }

        protected override void CopyFromImpl(DataTreeNode x_src)
        {
            CopyChildren((IDataTreeNodeWithChildren)x_src, this);
        }

        protected override void CompareToImpl(DataTreeNode x_other)
        {
            CompareChildren((IDataTreeNodeWithChildren)x_other, this);
        }

        internal void LogMissingVariable(DescTreeVar x_descVar)
        {
            m_missingVariables.Add(x_descVar);
        }

        internal void LogInvalidVariable(DescTreeVar x_descVar)
        {
            m_invalidVariables.Add(x_descVar);
        }

        internal void LogMissingNode(DescTreeBitArrayNode x_descNode)
        {
            m_missingNodes.Add(x_descNode);
        }

        /// <summary>
        /// Serves as the arrays' migration callback. A null previous name is filed under
        /// MissingNodes; otherwise the description is paired with the old path it was found under.
        /// </summary>
        internal void LogMigratedNode(DescTreeBitArrayNode x_descNode, string x_previousName)
        {
            if (x_previousName == null)
            {
                m_missingNodes.Add(x_descNode);
                return;
            }

            m_migratedNodes.Add(new System.Tuple<DescTreeBitArrayNode, string>(x_descNode, x_previousName));
        }

        internal void TriggerValueChanged(DataTreeVar x_dataTreeVar, object x_previousValue)
        {
            ValueChanged?.Invoke(x_dataTreeVar, x_previousValue);
        }

        /// <summary>
        /// When XML is given, the board element is mandatory and its absence throws
        /// MissingConfigDataNode. Without XML, the board is built with no data.
        /// </summary>
        private static DataTreeBoard CreateBoard(DataTreeRoot x_dataRoot, DescTreeBoard x_descBoard, VersionNumber x_xmlVersion, XmlNode x_xmlNode = null)
        {
            XmlNode xmlBoard = null;
            if (x_xmlNode != null)
            {
                xmlBoard = x_xmlNode.SelectSingleNode(x_descBoard.Name);
                if (xmlBoard == null)
                {
                    throw new MissingConfigDataNode(x_descBoard);
                }
            }

            return new DataTreeBoard(x_dataRoot, x_descBoard, x_xmlVersion, xmlBoard);
        }

        private static DataTreeBoard CreateBoard(DataTreeRoot x_dataRoot, DescTreeBoard x_descBoard, VersionNumber x_xmlVersion, JObject x_jObjects)
        {
            JToken jBoard = null;
            if (x_jObjects != null)
            {
                // The board is matched by Name in the root object's Children array. SelectToken
                // throws if two entries share that name.
                jBoard = x_jObjects.SelectToken("$.Children[?(@.Name == '" + x_descBoard.Name + "')]");
                if (jBoard == null)
                {
                    throw new MissingConfigDataNode(x_descBoard);
                }
            }

            return new DataTreeBoard(x_dataRoot, x_descBoard, x_xmlVersion, jBoard);
        }

        /// <summary>
        /// Top-level arrays get no VersionUpdater fallback: a missing instance is logged straight
        /// to MissingNodes and still created without data. Each missing instance logs its
        /// description again, so three absent instances of one description give three identical
        /// entries.
        /// </summary>
        private static List<DataTreeArray> CreateChildren(DataTreeRoot x_dataRoot, IReadOnlyList<DescTreeArray> x_descArrays, VersionNumber x_xmlVersion, XmlNode x_xmlNode = null)
        {
            if (x_dataRoot == null)
            {
                throw new System.NullReferenceException($"The {nameof(DataTreeRoot)} '{nameof(x_dataRoot)}' in {nameof(DataTreeRoot)}.{nameof(CreateChildren)} is null");
            }

            if (x_descArrays == null)
            {
                throw new System.NullReferenceException($"The {nameof(DescTreeArray)} list '{nameof(x_descArrays)}' in {nameof(DataTreeRoot)}.{nameof(CreateChildren)} is null");
            }

            if (x_xmlVersion == null)
            {
                throw new System.NullReferenceException($"The {nameof(VersionNumber)} '{nameof(x_xmlVersion)}' in {nameof(DataTreeRoot)}.{nameof(CreateChildren)} is null");
            }


            List<DataTreeArray> result = new List<DataTreeArray>();

            foreach (var descData in x_descArrays)
            {
                for (int i = 0; i < descData.NumInstances; i++)
                {
                    string descDataNameWithIndex = descData.Name;
                    if (descData.NumInstances > 1)
                    {
                        descDataNameWithIndex += i;
                    }

                    XmlNode xmlConfigDataChildNode = null;
                    if (x_xmlNode != null)
                    {
                        xmlConfigDataChildNode = x_xmlNode.SelectSingleNode(descDataNameWithIndex);
                        if (xmlConfigDataChildNode == null)
                        {
                            x_dataRoot.LogMissingNode(descData);
                        }
                    }

                    DataTreeArray childNode = new DataTreeArray(x_dataRoot, descData, x_xmlVersion, xmlConfigDataChildNode);
                    result.Add(childNode);
                }
            }

            return result;
        }

        /// <summary>
        /// JSON version of the method above, with the same rules; instances are matched by Name in
        /// the object's Children array.
        /// </summary>
        private static List<DataTreeArray> CreateChildren(DataTreeRoot x_dataRoot, IReadOnlyList<DescTreeArray> x_descArrays, VersionNumber x_xmlVersion, JObject x_jObjects)
        {
            if (x_dataRoot == null)
            {
                throw new System.NullReferenceException($"The {nameof(DataTreeRoot)} '{nameof(x_dataRoot)}' in {nameof(DataTreeRoot)}.{nameof(CreateChildren)} is null");
            }

            if (x_descArrays == null)
            {
                throw new System.NullReferenceException($"The {nameof(DescTreeArray)} list '{nameof(x_descArrays)}' in {nameof(DataTreeRoot)}.{nameof(CreateChildren)} is null");
            }

            if (x_xmlVersion == null)
            {
                throw new System.NullReferenceException($"The {nameof(VersionNumber)} '{nameof(x_xmlVersion)}' in {nameof(DataTreeRoot)}.{nameof(CreateChildren)} is null");
            }


            List<DataTreeArray> result = new List<DataTreeArray>();

            foreach (var descData in x_descArrays)
            {
                for (int i = 0; i < descData.NumInstances; i++)
                {
                    string descDataNameWithIndex = descData.Name;
                    if (descData.NumInstances > 1)
                    {
                        descDataNameWithIndex += i;
                    }

                    JToken jConfigDataChildNode = null;
                    if (x_jObjects != null)
                    {
                        jConfigDataChildNode = x_jObjects.SelectToken("$.Children[?(@.Name == '" + descDataNameWithIndex + "')]");
                        if (jConfigDataChildNode == null)
                        {
                            x_dataRoot.LogMissingNode(descData);
                        }
                    }

                    DataTreeArray childNode = new DataTreeArray(x_dataRoot, descData, x_xmlVersion, jConfigDataChildNode);
                    result.Add(childNode);
                }
            }

            return result;
        }

        public IEnumerator<DataTreeNode> GetEnumerator()
        {
            return Children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Children.GetEnumerator();
        }
    }
}
