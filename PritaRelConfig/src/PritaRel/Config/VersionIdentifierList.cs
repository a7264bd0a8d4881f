/*
 * Holds firmware identifiers keyed by a major and minor id pair. Identifiers register themselves
 * from their constructors, and registration throws when the pair is already present, so each pair
 * appears once. Lookups scan the list linearly, and an unknown pair yields a new Unknown
 * identifier that is not added.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace PritaRel.Config
{
    public class VersionIdentifierList
    {
        private List<VersionIdentifier> m_list;

        internal IReadOnlyList<VersionIdentifier> Firmwares
        {
            get
            {
                return m_list;
            }
        }

        public VersionIdentifierList()
        {
            m_list = new List<VersionIdentifier>();
        }

        /// <summary>
        /// Single-id lookups use minor id 0, matching identifiers built with the single-id
        /// constructor.
        /// </summary>
        public VersionIdentifier GetIdentifier(ushort x_id)
        {
            return GetIdentifier(x_id, 0);
        }

        /// <summary>
        /// The loop stops at the first match, so i equals Count only when no entry matches.
        /// </summary>
        public VersionIdentifier GetIdentifier(ushort x_majorId, ushort x_minorId)
        {
            int i;

            for (i = 0; i < m_list.Count; i++)
            {
                if (m_list[i].MajorId == x_majorId && m_list[i].MinorId == x_minorId)
                {
                    break;
                }
            }

            if (i < m_list.Count)
            {
                return m_list[i];
            }

            // Built with a null list, so it is not registered and each miss returns a fresh
            // object.
            return new VersionIdentifier(null, x_majorId, x_minorId, "Unknown", "Unknown Identifier");
        }

        public bool Exists(ushort x_id)
        {
            return Exists(x_id, 0);
        }

        public bool Exists(ushort x_majorId, ushort x_minorId)
        {
            int i;

            for (i = 0; i < m_list.Count; i++)
            {
                if (m_list[i].MajorId == x_majorId && m_list[i].MinorId == x_minorId)
                {
                    break;
                }
            }

            return i < m_list.Count;
        }

        /// <summary>
        /// Returns false and adds nothing when the major and minor pair already exists.
        /// </summary>
        internal bool Add(VersionIdentifier x_id)
        {
            var l_rt = false;
            int i;

            for (i = 0; i < m_list.Count; i++)
            {
                if (m_list[i].MajorId == x_id.MajorId && m_list[i].MinorId == x_id.MinorId)
                {
                    break;
                }
            }

            if (i == m_list.Count)
            {
                m_list.Add(x_id);
                l_rt = true;
            }

            return l_rt;
        }



        public class VersionIdentifier
        {
            public ushort Id
            {
                get { return MajorId; }
            }
            public ushort MajorId
            {
                get;
            }
            public ushort MinorId
            {
                get;
            }
            public string ShortName
            {
                get;
            }
            public string FriendlyName
            {
                get;
            }

            /// <summary>
            /// Sets MinorId to 0, and with a null list the identifier is not registered; the
            /// properties are set before Add because Add compares them.
            /// </summary>
            public VersionIdentifier(VersionIdentifierList x_list, ushort x_id, string x_shortName, string x_friendlyName)
            {
                MajorId = x_id;
                MinorId = 0;
                ShortName = x_shortName;
                FriendlyName = x_friendlyName;

                if (x_list != null && !x_list.Add(this))
                {
                    // The list is shown through its ToString, which VersionIdentifierList does not
                    // override, so the message contains the type name.
                    throw new IndexOutOfRangeException(string.Format("The id '{0}' is already used in the list '{1}'", x_id, x_list.ToString()));
                }
            }

            public VersionIdentifier(VersionIdentifierList x_list, ushort x_majorId, ushort x_minorId, string x_shortName, string x_friendlyName)
            {
                MajorId = x_majorId;
                MinorId = x_minorId;
                ShortName = x_shortName;
                FriendlyName = x_friendlyName;

                if (x_list != null && !x_list.Add(this))
                {
                    throw new IndexOutOfRangeException(string.Format("The id '{0}.{1}' is already used in the list '{2}'", x_majorId, x_minorId, x_list.ToString()));
                }
            }
        }
    }
}
