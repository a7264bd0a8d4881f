/*
 * A control endpoint with the setup fields a control transfer carries. In Read and Write, x_len is
 * passed by ref, so implementations can change it.
 */
namespace UFE_PritaRel.USB
{
    public interface UFE_ICyControlEndPoint : UFE_ICyUsbEndPoint
    {
        ushort  Index       { get; set; }
        byte    ReqCode     { get; set; }
        byte    ReqType     { get; set; }
        byte    Target      { get; set; }   // 2 -> Endpoint , 1 -> Interface ...
        ushort  Value       { get; set; }
        bool    Read(byte[] x_buff, ref int x_len);
        bool    Write(byte[] x_buff, ref int x_len);
    };
}
