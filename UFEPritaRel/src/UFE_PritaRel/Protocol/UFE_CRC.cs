using System;

namespace UFE_PritaRel.Protocol
{
    /// <summary>
    /// checkedValue is the expected CRC of message, for self-testing the configuration.
    /// </summary>
    public class CRC_CCITT_11021
    {
        public const UInt16 checkedValue = 10673;
        public static UFE_CRC.CRCstruct CRC = new UFE_CRC.CRCstruct(0x00001021, 16, 0x0ffff, 0,false, false);
        public static byte[] message = System.Text.Encoding.ASCII.GetBytes("123456789");
    }

    public class CRC_16_18005
    {
        public const UInt16 checkedValue = 47933;
        public static UFE_CRC.CRCstruct CRC = new UFE_CRC.CRCstruct(0x00008005, 16, 0, 0, true, true);
        public static byte[] message = System.Text.Encoding.ASCII.GetBytes("123456789");
    }

    public class CRC_21_21BF1F
    {
        /// <summary>
        /// For 21-bit size the init value is wider than the mask; bits above bit 20 shift out of
        /// the result through the mask.
        /// </summary>
        public static UFE_CRC.CRCstruct CRC = new UFE_CRC.CRCstruct(0x0021BF1F, 21, 0x0ffffff, 0, true, false);
    }

    public class CRC_16_1A2EB
    {
        public static UFE_CRC.CRCstruct CRC = new UFE_CRC.CRCstruct(0x0000A2EB, 16, 0x0ffff, 0, true, false);
    }

    public class CRC_32_104C11DB7
    {
        public const UInt32 checkedValue = 0xCBF43926;
        public static UFE_CRC.CRCstruct CRC = new UFE_CRC.CRCstruct(0x04C11DB7, 32, 0xffffffff, 0xffffffff, true, true);
        public static byte[] message = System.Text.Encoding.ASCII.GetBytes("123456789");
    }

    public class UFE_CRC
    {
        public struct CRCstruct
        {
            public UInt32 m_polynomial;
            public byte m_size;
            public UInt32 m_initRemainder;
            public UInt32 m_finalXor;
            public bool m_reflectDin;
            public bool m_reflectCRC;

            public CRCstruct(UInt32 x_polynomial, byte x_size, UInt32 x_initRemainder, UInt32 x_finalXor, bool x_reflectDin, bool x_reflectCRC)
            {
                m_polynomial = x_polynomial;
                m_size = x_size;
                m_initRemainder = x_initRemainder;
                m_finalXor = x_finalXor;
                m_reflectDin = x_reflectDin;
                m_reflectCRC = x_reflectCRC;
            }
        }

        private CRCstruct m_crcStruct;

        // Lookup table for generator polynomial
        private UInt32[] m_table;
        private UInt32 m_mask;

        // Performs bit reflection
        private UInt32 reflect(UInt32 x_val, byte x_nbBits)
        {
            UInt32 t_ret = 0;
            for (byte i = 0 ; i < x_nbBits ; i++)
            {
                if ((x_val & 0x01) == 0x01)
                {
                    t_ret |= (UInt32)(0x01 << ((x_nbBits - 1) - i));
                }
                x_val >>= 1;
            }
            return t_ret;
        }

        public UFE_CRC(CRCstruct x_crcStruct)
        {
            // Sizes run 8 to 32: the table indexes by the top byte of the remainder, which needs
            // at least 8 bits.
            if (x_crcStruct.m_size > 32)
                throw new OverflowException("CRC size must be lower or equal to 32");

            if (x_crcStruct.m_size < 8)
                throw new OverflowException("CRC size must be greater or equal to 8");

            m_crcStruct = x_crcStruct;
            m_table = new UInt32[256];
            // 1 << 32 would wrap to 1 in C#, so size 32 takes an all-ones mask directly; size 16
            // gives 0xFFFF.
            m_mask = (UInt32)((m_crcStruct.m_size == 32) ? -1 : ((1 << m_crcStruct.m_size) - 1));
            buildTable();
        }

        private void buildTable()
        {
            UInt32 remainder;
            UInt32 topBit = (UInt32)(0x01 << (m_crcStruct.m_size - 1));

            for (int dividend = 0; dividend < 256; dividend++)
            {
                // Move the dividend into the most significant bits of the remainder.
                remainder = (UInt32)(dividend << (m_crcStruct.m_size - 8));

                /*
                 * Loop proceeds 8 times:
                 */
                for (byte bit = 8; bit > 0; bit--)
                {
                    // If the uppermost bit is a 1...
                    if ((remainder & topBit) > 0)
                    {
                        // XOR the previous remainder with the divisor.
                        remainder = (UInt32)((remainder << 1) ^ m_crcStruct.m_polynomial);
                    }

                    else
                    {
                        // If the uppermost bit is a 0, just shift the remainder.
                        remainder = (UInt32)(remainder << 1);
                    }
                }
                //We only want to keep bits from x^size to x^0 after the final shift
                m_table[dividend] = (UInt32)(remainder & m_mask);
            }
        }

        public UInt32 crc(byte[] x_message)
        {
            byte data;
            UInt32 remainder = m_crcStruct.m_initRemainder;
            UInt32 t_crcVal;
            // Divide the message by the polynomial, a byte at a time.
            for (int t_buffIndex = 0 ; t_buffIndex < x_message.Length ; t_buffIndex++)
            {
                /*
                 * Bitwise xor the byte with the (upper - using x_size above) byte of our remainder
                 *  - This CRC routine can cope with any CRC size greater than or equal to 8
                 */

                data = (byte)((m_crcStruct.m_reflectDin ? reflect(x_message[t_buffIndex], 8) : x_message[t_buffIndex]) ^ (remainder >> (m_crcStruct.m_size - 8)));
                // Bits shifted above m_size accumulate but are dropped by the final mask.
                remainder = (UInt32)((m_table[data] ^ (remainder << 8)));
            }
            // The final remainder is the CRC.
            t_crcVal = (UInt32)((remainder & m_mask) ^ m_crcStruct.m_finalXor);

            // Bit-order of CRC is reflected prior to completion
            if (m_crcStruct.m_reflectCRC)
            {
                t_crcVal = reflect(t_crcVal, m_crcStruct.m_size);
            }
            return t_crcVal;
        }
    }
}
