using System;
using System.Collections.Generic;
using System.Linq;

namespace UFE_PritaRel
{
    /// <summary>
    /// This class is a collection of version identifiers
    /// </summary>
    public class UFE_VersionIdentifierList
    {
        /// <summary>
        /// Identifier class representing the various Device types that are supported.
        /// </summary>
        public class VersionIdentifier
        {
            /// <summary>
            /// JALVEVIK id
            /// </summary>
            public ushort Id { get { return MajorId; } }

            /// <summary>
            /// JALVEVIK major version is the baord id
            /// </summary>
            public ushort MajorId { get; }

            /// <summary>
            /// JALVEVIK Minor version is the identifier of the single variants of the board
            /// </summary>
            public ushort MinorId { get; }

            /// <summary>
            /// Short abbreviation for the device (should be used in manuals ...)
            /// </summary>
            public string ShortName { get; }

            /// <summary>
            /// The friendly name for the board to assure readability by the final user.
            /// </summary>
            public string FriendlyName { get; }

            /// <summary>
            /// Base construction
            /// </summary>
            /// <param name="x_list"></param>
            /// <param name="x_id"></param>
            /// <param name="x_shortName"></param>
            /// <param name="x_friendlyName"></param>
            public VersionIdentifier(UFE_VersionIdentifierList x_list, ushort x_id, string x_shortName, string x_friendlyName)
            {
                // The single-id form always uses minor id 0, so GetIdentifier(x_id) finds it
                // through the (x_id, 0) pair.
                MajorId = x_id;
                MinorId = 0;
                ShortName = x_shortName;
                FriendlyName = x_friendlyName;

                // A null list builds a detached identifier that is registered nowhere;
                // GetIdentifier uses this for its "Unknown" result.
                if (x_list != null && !x_list.Add(this))
                    throw new IndexOutOfRangeException(string.Format("The id '{0}' is already used in the list '{1}'", x_id, x_list.ToString()));
            }
            /// <summary>
            /// Same registration rule as above, but the major/minor pair must be unique, so 3.0 and
            /// 3.1 can both live in one list.
            /// </summary>
            public VersionIdentifier(UFE_VersionIdentifierList x_list, ushort x_majorId, ushort x_minorId, string x_shortName, string x_friendlyName)
            {
                MajorId = x_majorId;
                MinorId = x_minorId;
                ShortName = x_shortName;
                FriendlyName = x_friendlyName;

                if (x_list != null && !x_list.Add(this))
                    throw new IndexOutOfRangeException(string.Format("The id '{0}.{1}' is already used in the list '{2}'", x_majorId, x_minorId, x_list.ToString()));
            }
        }

        // List of Firmwares managed by the software.
        private List<VersionIdentifier> m_list;

        /// <summary>
        /// Read-only list of Firmwares
        /// </summary>
        internal IReadOnlyList<VersionIdentifier> Firmwares { get { return m_list; } }

        public UFE_VersionIdentifierList()
        {
            // Initializes list
            m_list = new List<VersionIdentifier>();
        }

        /// <summary>
        /// Looks up the identifier with minor id 0.
        /// </summary>
        public VersionIdentifier GetIdentifier(ushort x_id)
        {
            return GetIdentifier(x_id, 0);
        }

        /// <summary>
        /// Linear search on the major/minor pair. An unknown pair never throws or returns null: it
        /// yields a fresh "Unknown" identifier that is not added to this list.
        /// </summary>
        public VersionIdentifier GetIdentifier(ushort x_majorId, ushort x_minorId)
        {
            int i = 0;
            for (i = 0; i< m_list.Count; i++)
            {
                if (m_list[i].MajorId == x_majorId && m_list[i].MinorId == x_minorId)
                    break;
            }

            if (i < m_list.Count)
                return m_list[i];

            return new VersionIdentifier(null, x_majorId, x_minorId, "Unknown", "Unknown Identifier");
        }

        /// <summary>
        /// Adds a new identifier to the list.
        /// Return true if an identifier was added, false if the identifier was already there.
        /// </summary>
        /// <param name="x_id"></param>
        /// <returns></returns>
        internal bool Add(VersionIdentifier x_id)
        {
            // Returns false on a duplicate pair without touching the list, so the first registered
            // identifier for a pair always wins.
            bool ret = false;

            // Checks if there already exists an identifier with same major/minor pair.
            int i = 0;
            for (i = 0; i < m_list.Count; i++)
            {
                if (m_list[i].MajorId == x_id.MajorId && m_list[i].MinorId == x_id.MinorId)
                    break;
            }

            // The loop ran to the end only when no entry matched.
            if (i == m_list.Count)
            {
                ret = true;
                m_list.Add(x_id);
            }
            return ret;
        }
    }
}
