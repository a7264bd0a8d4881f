using LibUsbDotNet.LudnMonoLibUsb;
using LibUsbDotNet.Main;

namespace UFE_PritaRel.USB.Linux
{
    /// <summary>
    /// Endpoint 0 wrapper that sends control transfers built from the setup fields below.
    /// </summary>
    public class UFE_CyControlEndPoint : UFE_CyUSBEndPoint, UFE_ICyControlEndPoint
    {
        private const int CtrlMaxPacketSize = 512;
        private readonly MonoUsbDevice m_monoDevice;

        #region Constructors / destructor / dispose

        internal UFE_CyControlEndPoint(MonoUsbDevice x_monoDevice) : base(0x00, CtrlMaxPacketSize)
        {
            m_monoDevice = x_monoDevice;
            // IsReader is always false for this base constructor, so the start direction is 0x00,
            // host to device.
            Direction = IsReader ? Const.DIR_FROM_DEVICE : Const.DIR_TO_DEVICE;
        }
        #endregion Constructors / destructor / dispose

        #region Operations

        /// <summary>
        /// Read and Write set Direction for good, so a later bare XferData call uses the last
        /// direction.
        /// </summary>
        public bool Read(byte[] buff, ref int x_len)
        {
            Direction = (byte)UsbCtrlFlags.Direction_In;
            return XferData(buff, ref x_len);
        }

        public bool Write(byte[] buff, ref int x_len)
        {
            Direction = (byte)UsbCtrlFlags.Direction_Out;
            return XferData(buff, ref x_len);
        }

        public override bool XferData(byte[] x_buff, ref int x_len)
        {
            // Direction value determines write (0x00) / read(0x80)
            var l_reqType = (byte)(Direction | Target | ReqType);
            // The ushort values are cast to short; values above 0x7FFF keep their bits but turn
            // negative.
            var l_setup = new UsbSetupPacket(l_reqType, ReqCode, (short)Value, (short)Index, (short)x_len);

            // x_len is both the requested length and, on return, the length transferred.
            return m_monoDevice.ControlTransfer(ref l_setup, x_buff, x_len, out x_len);
        }
        #endregion Operations

        #region Properties

        /// <summary>
        /// Gets and sets the data transfer direction for Control Endpoint 0,
        /// mask value : 0x00 - Host to Device(Write), 0x80 - Device to Host(Read).
        /// </summary>
        public byte Direction { get; set; }

        /// <summary>
        /// Gets and sets the Index parameter of the setup packet used to submit the vendor/class command.
        /// </summary>
        public ushort Index { get; set; }

        /// <summary>
        /// Gets and sets the vendor/class command to be performed.
        /// </summary>
        public byte ReqCode { get; set; }

        /// <summary>
        /// Gets and sets the request type of the setup packet used to submit the vendor/class command,
        /// mask value :  0x00 - stardard, 0x20 - class, 0x40 - vendor.
        /// </summary>
        public byte ReqType { get; set; }

        /// <summary>
        /// Gets and sets the target of control transfer, maks Value: 0x00 - device, 0x01 - interface, 0x02 -endpoint, 0x03 - other
        /// </summary>
        public byte Target { get; set; }

        /// <summary>
        /// Gets and sets the Value parameter of the setup packet used to submit the vendor/class command.
        /// </summary>
        public ushort Value { get; set; }

        #endregion Proeprties
    }
}
