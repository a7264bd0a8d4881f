/*
 * Describes and holds a board's USB parameters as two linked nodes. The description node is read
 * from JSON, where Settings, PIds and LibIds are required, and it turns the raw identifier arrays
 * into lists once deserialization ends. The data node is built from a description node plus an
 * optional XML node or a JSON token. It creates one value per described variable and reuses the
 * description's identifier lists. Named properties fetch single values from Settings by name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace PritaRel.Config
{
    public sealed class DescTreeUsbSettings : DescTreeNode
    {
        [JsonIgnore]
        public override string Name { get { return "UsbParam"; } }

        [JsonProperty(Required = Required.Always)]
        public IReadOnlyList<DescTreeVar> Settings { get; private set; }

        /// <summary>
        /// Sets this node's own parent first, then makes this node the parent of each described
        /// variable.
        /// </summary>
        internal override void SetRelations(DescTreeNode x_parent = null)
        {
            base.SetRelations(x_parent);

            foreach (var l_var in Settings)
                l_var.SetRelations(this);
        }

        [JsonIgnore]
        public VersionIdentifierList LibIds { get; private set; }
        [JsonIgnore]
        public VersionIdentifierList PIds { get; private set; }

        [JsonProperty("PIds", Required = Required.Always)]
        private VersionIdentifierData[] m_PIds = null;

        [JsonProperty("LibIds", Required = Required.Always)]
        private VersionIdentifierData[] m_LibIds = null;

        /// <summary>
        /// Json.NET calls this after filling the private arrays, so PIds and LibIds stay null until
        /// deserialization of this node has finished.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            PIds = new VersionIdentifierList();
            LibIds = new VersionIdentifierList();

            InitializeVersionIdentifierList(PIds, m_PIds);
            InitializeVersionIdentifierList(LibIds, m_LibIds);
        }
    }

    [JsonObject]
    public sealed class DataTreeUsbSettings : DataTreeNode, IDataTreeNodeWithChildren, IEnumerable<DataTreeNode>
    {
        public IReadOnlyList<DataTreeVar> Settings { get; private set; }

        /// <summary>
        /// Each accessor searches Settings again on every call; FileLimitKB reads the variable
        /// named FileLimit, not FileLimitKB.
        /// </summary>
        [JsonIgnore]
        public DataTreeVar Timeout => GetVar("Timeout");
        [JsonIgnore]
        public DataTreeVar StopDaqEndTimeout => GetVar("StopDaqEndTimeout");
        [JsonIgnore]
        public DataTreeVar StartRequestOnly => GetVar("StartRequestOnly");
        [JsonIgnore]
        public DataTreeVar StopOnTimeout => GetVar("StopOnTimeout");
        [JsonIgnore]
        public DataTreeVar AutoResetOnTimeout => GetVar("AutoResetOnTimeout");
        [JsonIgnore]
        public DataTreeVar PacketSize => GetVar("PacketSize");
        [JsonIgnore]
        public DataTreeVar Packets => GetVar("Packets");
        [JsonIgnore]
        public DataTreeVar FileLimitKB => GetVar("FileLimit");
        [JsonIgnore]
        public DataTreeVar Queues => GetVar("Queues");

        [JsonIgnore]
        public VersionIdentifierList PIds { get; }
        [JsonIgnore]
        public VersionIdentifierList LibIds { get; }
        [JsonIgnore]
        IReadOnlyList<DataTreeNode> IDataTreeNodeWithChildren.Children { get { return Settings; } }

        internal DataTreeUsbSettings(DataTreeBoard x_board, DescTreeUsbSettings x_descUsbSettings,
            XmlNode x_xmlNode = null) : base(x_board, x_descUsbSettings)
        {
            // Settings keeps the description's order, and every variable receives the same XML
            // node, which may be null.
            Settings = (from DescTreeVar l_descVar in x_descUsbSettings.Settings select new DataTreeVar(this, l_descVar, null, x_xmlNode)).ToArray();

            // These are the description node's own list instances, shared rather than copied.
            PIds = x_descUsbSettings.PIds;
            LibIds = x_descUsbSettings.LibIds;
        }

        internal DataTreeUsbSettings(DataTreeBoard x_board, DescTreeUsbSettings x_descUsbSettings,
            JToken x_jToken) : base(x_board, x_descUsbSettings)
        {
            // Each variable receives the whole token along with the key Settings.
            Settings = (from DescTreeVar l_descVar in x_descUsbSettings.Settings select new DataTreeVar(this, l_descVar, null, x_jToken, "Settings")).ToArray();

            PIds = x_descUsbSettings.PIds;
            LibIds = x_descUsbSettings.LibIds;
        }

        /// <summary>
        /// The source must implement IDataTreeNodeWithChildren, or the cast throws
        /// InvalidCastException before any child is copied.
        /// </summary>
        protected override void CopyFromImpl(DataTreeNode x_src) => CopyChildren((IDataTreeNodeWithChildren)x_src, this);

        protected override void CompareToImpl(DataTreeNode x_other) => CompareChildren((IDataTreeNodeWithChildren)x_other, this);

        public IEnumerator<DataTreeNode> GetEnumerator() => Settings.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Settings.GetEnumerator();

        /// <summary>
        /// First throws InvalidOperationException when no setting has this name; the match is
        /// ordinal and case-sensitive.
        /// </summary>
        private DataTreeVar GetVar(string name) => Settings.First(c => c.Name == name);

    }
}
