using LibUsbDotNet.LudnMonoLibUsb;

namespace UFE_PritaRel.USB.Linux
{
    /// <summary>
    /// Base wrapper over a MonoUsbDevice; exposes identity fields and open/close.
    /// </summary>
    public class UFE_USBDevice : UFE_IUsbDevice
    {
        protected MonoUsbDevice m_monoDevice { get; }

        #region Constructors / destructor / dispose

        internal UFE_USBDevice(MonoUsbDevice x_monoDevice)
        {
            m_monoDevice = x_monoDevice;
        }

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose only closes the device; the same instance is not opened again
                    // afterwards.
                    Close();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion Constructors / destructor / dispose

        #region UFE_CyUSBDevice

        #region Operations

        internal virtual void Open()
        {
            m_monoDevice.Open();
        }

        internal virtual void Close()
        {
            m_monoDevice.Close();
        }

        #endregion Operations

        #region Properties

        /// <summary>
        /// Gets the Friendly Name of the device, implemented as "Product"::"Manufacturer".
        /// </summary>
        public string FriendlyName
        {
            get
            {
                // Example: product "Board" and manufacturer "Lab" give "Board::Lab".
                return m_monoDevice.Info.ProductString + "::" + m_monoDevice.Info.ManufacturerString;
            }
        }

        /// <summary>
        /// Gets the product ID of the device.
        /// </summary>
        public ushort ProductID
        {
            get
            {
                // Descriptor IDs are signed shorts; the cast keeps the same 16 bits as an unsigned
                // value.
                return (ushort)m_monoDevice.Info.Descriptor.ProductID;
            }
        }

        /// <summary>
        /// Gets the vendor ID of the device.
        /// </summary>
        public ushort VendorID
        {
            get
            {
                return (ushort)m_monoDevice.Info.Descriptor.VendorID;
            }
        }

        /// <summary>
        /// Gets the USB address, which is a zero-based value assigned by the USB bus driver.
        /// </summary>
        public byte UsbAddress
        {
            get
            {
                return m_monoDevice.DeviceAddress;
            }
        }

        /// <summary>
        /// Tree structure with configuration information.
        /// </summary>
        public virtual UFE_IUsbTreeNode UsbTree { get; }

        #endregion Properties

        #region Utilities

        /// <summary>
        /// Helps in debugging by printing the USB address, Vendor ID and Product ID of
        /// the device in the form { USB Address : Vendor ID - Product ID }
        /// </summary>
        /// <returns>{USB Address : Vendor ID(Hex) - Product ID(Hex) }</returns>
        public override string ToString()
        {
            // Example: address 5, vendor 0x04B4, product 0x00F1 give "5:04B4-00F1".
            return $"{UsbAddress}:{VendorID.ToString("X4")}-{ProductID.ToString("X4")}";
        }
        #endregion Utilities

        #endregion UFE_CyUSBDevice
    }
}
