using LibUsbDotNet.LudnMonoLibUsb;
using System.Linq;

namespace UFE_PritaRel.USB.Linux
{
    /// <summary>
    /// Device wrapper that keeps a control endpoint and a one-node tree while it is open.
    /// </summary>
    public class UFE_CyUSBDevice : UFE_USBDevice, UFE_ICyUsbDevice
    {
        #region Constructors / destructor / dispose

        internal UFE_CyUSBDevice(MonoUsbDevice x_monoDevice) : base(x_monoDevice)
        {
        }
        #endregion Constructors / destructor / dispose

        #region Operations

        internal override void Open()
        {
            // The base device has to be open before the control endpoint wraps it.
            base.Open();

            ControlEndPt = new UFE_CyControlEndPoint(m_monoDevice);
            m_usbTree = new UFE_UsbTreeNode(FriendlyName, ControlEndPt);
        }

        internal override void Close()
        {
            base.Close();

            ControlEndPt = null;
            // After Close, ControlEndPt and UsbTree are null until the device is opened again.
            m_usbTree = null;
        }

        /// <summary>
        /// Searches the EndPoint with the matching address, if found, a new UFE_CyUSBEndPoint
        /// is created and returned, else, null is returned.
        /// </summary>
        /// <param name="x_address">Address to match with an endpoint</param>
        /// <returns>A UFE_CyUSBEndPoint after matching address, null if no match found</returns>
        public UFE_ICyUsbEndPoint EndPointOf(byte x_address)
        {
            // evaluate first interface of first configuration
            if (m_monoDevice.Configs.Count > 0 && m_monoDevice.Configs[0].InterfaceInfoList.Count > 0)
            {
                // find endpoint info
                var l_endPoint = m_monoDevice.Configs[0].InterfaceInfoList[0].EndpointInfoList.FirstOrDefault(l_ep => l_ep.Descriptor.EndpointID == x_address);

                if (l_endPoint != null)
                    return new UFE_CyUSBEndPoint(m_monoDevice, l_endPoint);
            }
            return null;
        }

        /// <summary>
        /// Http://www.cypress.com/?docID=30416
        /// </summary>
        public void ReConnect()
        {
        }

        /// <summary>
        /// Attempts to reset the USB port, and terminates any transaction pending on that port.
        /// Note that this call will fail if the device is exclusively opened by another application.
        /// </summary>
        public void Reset()
        {
            m_monoDevice.ResetDevice();
        }
        #endregion Operations

        #region Properties

        /// <summary>
        /// Gets the UFE_CyControlEndPoint object to send control commands to the device.
        /// </summary>
        public UFE_ICyControlEndPoint ControlEndPt { get; private set; }

        private UFE_UsbTreeNode m_usbTree;

        /// <summary>
        /// Gets the UFE_UsbTreeNode of the device, which has all the endpoint details of the device.
        /// </summary>
        public override UFE_IUsbTreeNode UsbTree
        {
            get
            {
                return m_usbTree;
            }
        }

        #endregion Properties
    }
}
