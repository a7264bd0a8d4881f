/*
 * Memory layout deserialized from JSON that sets Absolute to true whenever an AbsoluteIndexes list
 * was supplied.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace PritaRel.Config
{
	public sealed class VarMemoryLayout : BaseMemoryLayout
	{
		[DefaultValue(null)]
		public ushort Index { get; private set; }

		public bool Absolute { get; private set; }

		public IReadOnlyList<ushort> AbsoluteIndexes { get; private set; }

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (AbsoluteIndexes != null)
			{
				Absolute = true;
			}
		}
	}
}
