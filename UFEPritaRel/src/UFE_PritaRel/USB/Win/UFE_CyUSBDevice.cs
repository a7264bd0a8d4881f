/*
 * Extends the generic device wrapper with Cy-specific access: a cached control endpoint wrapper,
 * endpoint lookup by address, and reconnect and reset calls passed to the library device.
 */
namespace UFE_PritaRel.USB.Win
{
    public class UFE_CyUSBDevice : UFE_USBDevice, UFE_ICyUsbDevice
    {
        public UFE_ICyControlEndPoint ControlEndPt
        {
            get
            {
                // The wrapper is rebuilt whenever the library returns a different control endpoint
                // object, so callers configure the current one.
                if (m_ctrlEndPoint == null || m_ctrlEndPoint.CyControlEndPoint != m_cyUsbDevice.ControlEndPt)
                {
                    m_ctrlEndPoint = new UFE_CyControlEndPoint(m_cyUsbDevice.ControlEndPt);
                }
                return m_ctrlEndPoint;
            }
        }
        
        public override UFE_IUsbTreeNode UsbTree
        {
            get { return new UFE_UsbTreeNode(TreeNode); }
        }

        /// <summary>
        /// Returns null when the library has no endpoint at that address, otherwise a new wrapper
        /// on each call.
        /// </summary>
        public UFE_ICyUsbEndPoint EndPointOf(byte x_address)
        {
            var cyEndPt = m_cyUsbDevice.EndPointOf(x_address);
            if (cyEndPt != null)
            {
                return new UFE_CyUSBEndPoint(cyEndPt);
            }
            return null;
        }

        public void ReConnect()
        {
            m_cyUsbDevice.ReConnect();
        }

        public void Reset()
        {
            m_cyUsbDevice.Reset();
        }
        
        private UFE_CyControlEndPoint m_ctrlEndPoint;
        /// <summary>
        /// As-cast of the base device; the constructor only accepts a CyUSBDevice.
        /// </summary>
        private CyUSB.CyUSBDevice m_cyUsbDevice { get { return m_usbDevice as CyUSB.CyUSBDevice; } }

        internal UFE_CyUSBDevice(CyUSB.CyUSBDevice x_cyUsbDevice)
            :base(x_cyUsbDevice)
        {
        }
    }
}
