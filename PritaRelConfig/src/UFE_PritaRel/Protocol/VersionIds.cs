using System;
using System.Runtime.CompilerServices;

namespace UFE_PritaRel.Protocol
{
    /// <summary>
    /// This is the list of the available protocol version ids.
    /// </summary>
    public static class VersionIds
    {
        /// <summary>
        /// This is the actual list of the version Ids
        /// </summary>
        public static readonly UFE_VersionIdentifierList Ids = new UFE_VersionIdentifierList();

        /// <summary>
        /// version 0.
        /// </summary>
        static UFE_VersionIdentifierList.VersionIdentifier v0 = new UFE_VersionIdentifierList.VersionIdentifier(Ids, 0, "V0", "Protocol and readout on GPIF");

        /// <summary>
        /// Version 1.
        /// </summary>
        static UFE_VersionIdentifierList.VersionIdentifier v1 = new UFE_VersionIdentifierList.VersionIdentifier(Ids, 1, "V1", "Protocol on UART");

        /// <summary>
        /// Version 2.
        /// </summary>
        static UFE_VersionIdentifierList.VersionIdentifier v2 = new UFE_VersionIdentifierList.VersionIdentifier(Ids, 2, "V2", "Protocol on UART + CRC");

    }
}
