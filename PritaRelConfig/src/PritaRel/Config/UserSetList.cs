using System.Collections.Generic;
using System.Linq;

namespace PritaRel.Config
{
    /// <summary>
    /// Class to contain and validate global selection for User Set (XML <user_set_list>)
    /// </summary>
    public class UserSetList
    {
        /// <summary>
        /// Global list of User Set commands and mask
        /// </summary>
        public static readonly UserSetList GlobalList = new UserSetList(8);

        /// <summary>
        /// Class to contain essential information of <user_set> (XML)
        /// </summary>
        public class UserSetCommand
        {
            /// <summary>
            /// Index of the User Set
            /// </summary>
            public byte Index { get; }

            /// <summary>
            /// Name/field of the User Set
            /// </summary>
            public string Name { get; }

            /// <summary>
            /// Mask associated with column Index for the User Set commands
            /// </summary>
            public int Flag { get { return 1 << Index; } }

            /// <summary>
            /// Constructor 
            /// </summary>
            /// <param name="x_index"></param>
            /// <param name="x_name"></param>
            public UserSetCommand(byte x_index, string x_name)
            {
                Index = x_index;
                Name = x_name;
                // Each constructed command registers itself, so building a command twice with the
                // same index throws from this constructor.
                GlobalList.Add(this);
            }
        }

        /// <summary>
        /// List of user set commands from configuration (XML <user_set_list> -> <user_set>)
        /// </summary>
        private readonly List<UserSetCommand> m_list;

        /// <summary>
        /// Collection Property
        /// </summary>
        public IReadOnlyList<UserSetCommand> Commands { get { return m_list; } }

        /// <summary>
        /// List of all indexes in the list
        /// </summary>
        public byte[] Indexes => m_list.Select(l_u => l_u.Index).ToArray();

        /// <summary>
        /// Constructor (private)
        /// </summary>
        /// <param name="x_max"></param>
        private UserSetList(byte x_max = 8)
        {
            // The maximum is kept only as the list's initial capacity, and the index check reads
            // it back from there.
            m_list = new List<UserSetCommand>(x_max);
        }

        /// <summary>
        /// Add given user set to list if not present
        /// </summary>
        /// <param name="x_userSet"></param>
        internal void Add(UserSetCommand x_userSet)
        {
            // Capacity is 8 here, so indexes 0 to 8 pass this check, and 8 is accepted. The list
            // is never trimmed, so capacity holds at 8 until a ninth command is added.
            if (x_userSet.Index > m_list.Capacity)
            {
                throw new System.IndexOutOfRangeException(string.Format("User Set command index is above maximum of {0}", m_list.Capacity));
            }

            // check if the index is already in the list
            if((from l_index in Indexes where l_index == x_userSet.Index select l_index).Any())
            {
                // A duplicate index would give two commands the same Flag bit, so it is rejected.
                // The command object exists already but is left out of the register.
                throw new System.IndexOutOfRangeException(string.Format("The User Set command index '{0}' is already taken", x_userSet.Index));
            }

            m_list.Add(x_userSet);
        }
    }
}
