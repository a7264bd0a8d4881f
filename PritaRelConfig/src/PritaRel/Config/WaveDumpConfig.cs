/*
 * Defines two fixed tables of numbered identifiers: one for protocol versions and one for board
 * products. Each table is held in its own static VersionIdentifierList, and every entry is
 * constructed with that list, a numeric code, a short name and a description.
 */
namespace PritaRel.Config
{
    public static class VersionIds
    {
        /// <summary>
        /// Ids is declared above the entries because static field initializers run in textual
        /// order; if it were moved below them, each entry would be constructed with a null list.
        /// </summary>
        public static readonly VersionIdentifierList Ids = new VersionIdentifierList();
    
        /// <summary>
        /// Codes 0 to 3 run in sequence, and each description builds on the previous one: GPIF,
        /// then UART, then CRC, then user get and set commands.
        /// </summary>
        private static VersionIdentifierList.VersionIdentifier v0 = new VersionIdentifierList.VersionIdentifier(Ids, 0, "V0", "Protocol and readout on GPIF");
        private static VersionIdentifierList.VersionIdentifier v1 = new VersionIdentifierList.VersionIdentifier(Ids, 1, "V1", "Protocol on UART");
        private static VersionIdentifierList.VersionIdentifier v2 = new VersionIdentifierList.VersionIdentifier(Ids, 2, "V2", "Protocol on UART + CRC");
        private static VersionIdentifierList.VersionIdentifier v3 = new VersionIdentifierList.VersionIdentifier(Ids, 3, "V3", "Protocol on UART + CRC + UserGet/SetCmd");
    }
    
    public static class ProductIds
    {
        /// <summary>
        /// This is a separate list object from VersionIds.Ids, so product code 0 and protocol code
        /// 0 live in different tables.
        /// </summary>
        public static readonly VersionIdentifierList Ids = new VersionIdentifierList();
    
        /// <summary>
        /// Codes 0, 3 and 4 share the JALVEVIK333 prefix and differ only in the suffix, one per
        /// board revision.
        /// </summary>
        static public VersionIdentifierList.VersionIdentifier v0 = new VersionIdentifierList.VersionIdentifier(Ids, 0, "JALVEVIK333_01", "Baby Mind FEB v1");
        /// <summary>
        /// Codes 1 and 2 use other prefixes and sit between the JALVEVIK333 revisions.
        /// </summary>
        static public VersionIdentifierList.VersionIdentifier v1 = new VersionIdentifierList.VersionIdentifier(Ids, 1, "JALVEVIK349_01", "VATA FEV v1");
        static public VersionIdentifierList.VersionIdentifier v2 = new VersionIdentifierList.VersionIdentifier(Ids, 2, "JALVEVIK342_01", "32-ch DRS4 ACQ Board v1");
        static public VersionIdentifierList.VersionIdentifier v3 = new VersionIdentifierList.VersionIdentifier(Ids, 3, "JALVEVIK333_02", "Baby Mind FEB v2");
        static public VersionIdentifierList.VersionIdentifier v4 = new VersionIdentifierList.VersionIdentifier(Ids, 4, "JALVEVIK333_03", "Baby Mind FEB v2.1");
    }
}
