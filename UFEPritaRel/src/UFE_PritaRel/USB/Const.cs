/*
 * USB constants. REQ_* and DIR_* match the type and direction bits of a standard request-type
 * byte. INFINITE is uint's maximum.
 */
namespace UFE_PritaRel.USB
{
    public static class Const // USB
    {
        public const uint INFINITE = 0xffffffff;
        public const byte SINGLE_XFER_LEN = 38;
        public const byte REQ_CLASS = 0x20, REQ_VENDOR = 0x40;
        public const byte TGT_ENDPT = 0x2;
        public const byte DIR_FROM_DEVICE = 0x80;
        public const byte DIR_TO_DEVICE = 0x00;
    }
}
