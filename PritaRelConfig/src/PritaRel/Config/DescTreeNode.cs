/*
 * Base for nodes of a configuration tree deserialized from JSON with Newtonsoft.Json. Parent links
 * are assigned afterwards through SetRelations, one time per node, and Root and TreeName walk
 * those links upward. After deserialization, any "Versioning" entries become a VersionUpdater
 * built with the node's TreeName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace PritaRel.Config
{
	[DebuggerDisplay("Name = {Name}")]
	public abstract class DescTreeNode
	{
		[JsonProperty("Versioning")]
		private IReadOnlyList<DescVersionChange> m_versioning;

		[JsonIgnore]
		public abstract string Name { get; }

		[JsonIgnore]
		public DescTreeRoot Root
		{
			get
			{
				if (Parent != null)
				{
					return Parent.Root;
				}
				// Reached on the node with no parent; the cast throws InvalidCastException if that
				// node is not a DescTreeRoot.
				return (DescTreeRoot)(object)this;
			}
		}

		[JsonIgnore]
		public DescTreeNode Parent { get; private set; }

		[JsonIgnore]
		public VersionUpdater Versioning { get; private set; }

		[JsonIgnore]
		public string TreeName
		{
			get
			{
				StringBuilder builder = new StringBuilder();
				DescTreeNode node = this;
				// Prepends "/Name" for each ancestor, so a child "A" under a root named "R" yields
				// "/R/A".
				do
				{
					builder.Insert(0, node.Name);
					builder.Insert(0, "/");
					node = node.Parent;
				}
				while (node != null);
				return builder.ToString();
			}
		}

		internal virtual void SetRelations(DescTreeNode x_parent = null)
		{
			// A non-null Parent means relations were already set, so a second call throws.
			if (Parent != null)
			{
				throw new InvalidOperationException("JSON configuration Error / DescTreeNode.SetRelations: Relations can only be set once for " + Parent.Name);
			}
			if (!(this is DescTreeRoot) && x_parent == null)
			{
				throw new NullReferenceException("JSON configuration Error / DescTreeNode.SetRelations: Only the root node has no parent (" + Name + ")");
			}
			Parent = x_parent;
		}

		public override string ToString()
		{
			return TreeName;
		}

		protected void InitializeVersionIdentifierList(VersionIdentifierList x_idList, VersionIdentifierData[] x_versionIdentifierData)
		{
			foreach (VersionIdentifierData data in x_versionIdentifierData)
			{
				// 65535 marks an Id that was not given, so the major/minor constructor is used
				// instead. The created object is not stored here; x_idList is passed to its
				// constructor.
				if (data.Id == 65535)
				{
					new VersionIdentifierList.VersionIdentifier(x_idList, data.MajorId, data.MinorId, data.ShortName, data.FriendlyName);
				}
				else
				{
					new VersionIdentifierList.VersionIdentifier(x_idList, data.Id, data.ShortName, data.FriendlyName);
				}
			}
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (m_versioning != null)
			{
				// TreeName is evaluated here, so it reflects Parent as it stands when
				// deserialization completes.
				Versioning = new VersionUpdater(m_versioning.Select(v => new VersionChange(TreeName, v.Version, v.PreviousName, v.PreviousParent, v.ConversionFormula, v.LegacyParent)));
			}
		}

		private sealed class DescVersionChange
		{
			public string Version { get; private set; }

			public string PreviousName { get; private set; }

			public string PreviousParent { get; private set; }

			public string ConversionFormula { get; private set; }

			public string LegacyParent { get; private set; }
		}

		public class VersionIdentifierData
		{
			[JsonProperty(Required = Required.Always)]
			public string ShortName;

			public string FriendlyName;

			/// <summary>
			/// These fields start at 65535, the value InitializeVersionIdentifierList treats as an
			/// unset Id.
			/// </summary>
			[DefaultValue(0)]
			public ushort Id = 65535;

			[DefaultValue(65535)]
			public ushort MajorId = 65535;

			[DefaultValue(65535)]
			public ushort MinorId = 65535;
		}
	}
}
