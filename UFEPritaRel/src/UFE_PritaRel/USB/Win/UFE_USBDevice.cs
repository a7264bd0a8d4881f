/*
 * Wraps a CyUSB device: identity fields are read through, the device tree is reached through a
 * public property named Tree found by reflection, and Dispose releases the wrapped device. The
 * device list creates these wrappers and caches one per library device.
 */
using System;
using System.Reflection;

namespace UFE_PritaRel.USB.Win
{
    public class UFE_USBDevice : IDisposable, UFE_IUsbDevice
    {
        public string FriendlyName
        {
            get { return m_usbDevice.FriendlyName; }
        }
        
        public ushort ProductID
        {
            get { return m_usbDevice.ProductID; }
        }
        
        public ushort VendorID
        {
            get { return m_usbDevice.VendorID; }
        }
        
        public byte UsbAddress
        {
            get { return m_usbDevice.USBAddress; }
        }
        
        public virtual UFE_IUsbTreeNode UsbTree
        {
            get { return new UFE_UsbTreeNode(TreeNode); }
        }

        protected CyUSB.USBDevice m_usbDevice { get; }

        /// <summary>
        /// Calls the reflected getter on each access; the PropertyInfo itself is looked up once in
        /// the constructor.
        /// </summary>
        protected object TreeNode {
            get { return m_treeProp.GetValue(m_usbDevice); }
        }

        /// <summary>
        /// A null device throws NullReferenceException and a device type without a public Tree
        /// property throws ArgumentException, so TreeNode needs no checks later.
        /// </summary>
        internal UFE_USBDevice(CyUSB.USBDevice x_usbDevice)
        {
            if (x_usbDevice == null)
            {
                throw new NullReferenceException("The USBDevice 'x_usbDevice' in UFE_USBDevice is null");
            }
            m_usbDevice = x_usbDevice;
            m_treeProp = x_usbDevice.GetType().GetProperty("Tree");
            if(m_treeProp == null)
            {
                throw new ArgumentException("Property Tree not found in UFE_USBDevice", "x_usbDevice");
            }
        }

        /// <summary>
        /// Decimal USB address, then vendor and product IDs as four uppercase hex digits, e.g.
        /// address 5, vendor 0x1234, product 0xAB gives "5:1234-00AB"; UFE_USB.getBusId parses the
        /// part before the colon.
        /// </summary>
        public override string ToString()
        {
            return $"{UsbAddress}:{VendorID.ToString("X4")}-{ProductID.ToString("X4")}";
        }

        #region IDisposable Support
        private bool m_disposedValue = false; // Pour détecter les appels redondants
        private PropertyInfo m_treeProp;

        /// <summary>
        /// Runs once; the wrapped device is disposed only when x_disposing is true, and later calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool x_disposing)
        {
            if (!m_disposedValue)
            {
                if (x_disposing)
                {
                    m_usbDevice.Dispose();
                }

                m_disposedValue = true;
            }
        }

        // Ce code a été ajouté pour implémenter correctement le modèle supprimable.
        public void Dispose()
        {
            // Ne modifiez pas ce code. Placez le code de nettoyage dans Dispose(bool disposing) ci-dessus.
            Dispose(true);
        }
        #endregion
    }
}
