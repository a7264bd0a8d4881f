using System.Runtime.CompilerServices;

namespace UFE_PritaRel
{
    /// <summary>
    /// This is the list of the available product ids.
    /// </summary>
    public static class ProductIds
    {
        /// <summary>
        /// This is the actual list of the product Ids
        /// </summary>
        public static readonly UFE_VersionIdentifierList Ids = new UFE_VersionIdentifierList();

        /// <summary>
        /// Baby Mind FEB v1.
        /// </summary>
        public static UFE_VersionIdentifierList.VersionIdentifier v0 = new UFE_VersionIdentifierList.VersionIdentifier(Ids, 0, "JALVEVIK333_01", "Baby Mind FEB v1");

        /// <summary>
        /// VATA FEV v1.
        /// </summary>
        public static UFE_VersionIdentifierList.VersionIdentifier v1 = new UFE_VersionIdentifierList.VersionIdentifier(Ids, 1, "JALVEVIK349_01", "VATA FEV v1");

        /// <summary>
        /// 32-ch DRS4 acquisition board v1.
        /// </summary>
        public static UFE_VersionIdentifierList.VersionIdentifier v2 = new UFE_VersionIdentifierList.VersionIdentifier(Ids, 2, "JALVEVIK342_01", "32-ch DRS4 ACQ Board v1");
    }
}
