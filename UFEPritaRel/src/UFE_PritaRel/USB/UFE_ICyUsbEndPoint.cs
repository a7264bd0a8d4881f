/*
 * Endpoint contract: read-only descriptor data and status codes, a settable timeout and transfer
 * size, and XferData to move a buffer.
 */
namespace UFE_PritaRel.USB
{
    public interface UFE_ICyUsbEndPoint
    {
        byte Address            { get;}
        int MaxPacketSize       { get;}
        int Usb3PacketSizeLimit { get; }
        byte SSMaxBurst         { get;}
        uint LastError          { get;}
        uint NtStatus           { get;}
        uint UsbdStatus         { get;}
        uint TimeOut            { get; set;}
        int XferSize            { get; set; }
        /// <summary>
        /// x_len is passed by ref, so after the call it can differ from the length requested.
        /// </summary>
        bool XferData(byte[] x_buff, ref int x_len);
    };
}
