namespace PritaRel.Config
{
    /// <summary>
    /// Class to encapsulate configuration parameters (<user_set_config_params> from XML)
    /// </summary>
    public class UserSetConfigParams
    {
        /// <summary>
        /// Fixed size of a User Set Word in bits
        /// </summary>
        public const int UserSetWordSize = 16;

        /// <summary>
        /// Selected user set command
        /// </summary>
        public UserSetList.UserSetCommand UserSetCmd { get; private set; }

        /// <summary>
        /// Number of bits for address
        /// </summary>
        public byte NbAddrBits { get; private set; }

        /// <summary>
        /// Number of user Set word (based on address bits)
        /// </summary>
        public ushort NbDataWord { get; private set; }

        /// <summary>
        /// Constructor to be used with explicit address for User Set words
        /// </summary>
        /// <param name="x_userSetCmd"></param>
        /// <param name="x_nbAddrBits"></param>
        /// <param name="x_nbBitsBuffer"></param>
        public UserSetConfigParams(UserSetList.UserSetCommand x_userSetCmd, byte x_nbAddrBits, ushort x_nbBitsBuffer)
        {
            // Index 7 is the highest that still fits a flag in one byte.
            if(x_userSetCmd.Index > 7)
                throw new System.InvalidOperationException("Selection for 'User Set Config params' must be within range (0-7)");

            // Address bits must leave at least one data bit in a 16-bit word, so the allowed range
            // is 1 to 15.
            if (x_nbAddrBits == 0 || x_nbAddrBits >= UserSetWordSize)
                throw new System.InvalidOperationException(string.Format("Number of address bits for 'User Set Config params' must be within range (1-{0})", UserSetWordSize - 1));

            // Each word carries (16 - address bits) data bits and the address can select 2^bits
            // words. For example, 4 address bits give 16 words of 12 bits, so at most 192 buffer
            // bits.
            if (x_nbBitsBuffer == 0 || x_nbBitsBuffer > System.Math.Pow(2, x_nbAddrBits) * (UserSetWordSize - x_nbAddrBits))
                throw new System.InvalidOperationException("Number of bits for the buffer for 'User Set Config params' must be within range defined by number of address bits (" + x_nbAddrBits + ")");

            UserSetCmd = x_userSetCmd;
            NbAddrBits = x_nbAddrBits;
            // The bit count is rounded up to whole words. For example, 100 bits with 4 address
            // bits give 100/12 = 8.33, so 9 words.
            NbDataWord = (ushort)System.Math.Ceiling(x_nbBitsBuffer/((double)UserSetWordSize - x_nbAddrBits));
        }
    }
}
