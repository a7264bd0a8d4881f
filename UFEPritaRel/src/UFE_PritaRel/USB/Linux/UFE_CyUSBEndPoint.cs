using LibUsbDotNet.Info;
using LibUsbDotNet.LudnMonoLibUsb;
using LibUsbDotNet.Main;
using System;
using System.Linq;

namespace UFE_PritaRel.USB.Linux
{
    /// <summary>
    /// Bulk endpoint wrapper; the constructor rejects any address outside the Read/Write endpoint
    /// enums and any non-bulk type.
    /// </summary>
    public class UFE_CyUSBEndPoint : UFE_ICyUsbEndPoint
    {
        private readonly MonoUsbDevice m_monoDevice;
        private readonly UsbEndpointInfo m_endPoint;

        #region Constructors / destructor / dispose

        /// <summary>
        /// Used by the control endpoint, which has no device or endpoint info here, so IsReader
        /// stays false.
        /// </summary>
        protected UFE_CyUSBEndPoint(byte x_address, int x_maxPacketSize)
        {
            Address = x_address;
            MaxPacketSize = x_maxPacketSize;
        }

        internal UFE_CyUSBEndPoint(MonoUsbDevice x_monoDevice, UsbEndpointInfo x_endPoint)
        {
            if (x_monoDevice == null)
                throw new NullReferenceException($"The MonoUsbDevice '{nameof(x_monoDevice)}' in {nameof(UFE_CyUSBEndPoint)} is null");

            if (x_endPoint == null)
                throw new NullReferenceException($"The UsbEndpointInfo '{nameof(x_endPoint)}' in {nameof(UFE_CyUSBEndPoint)} is null");

            m_monoDevice = x_monoDevice;
            m_endPoint = x_endPoint;

            // The burst count chosen below depends on this address.
            Address = m_endPoint.Descriptor.EndpointID;

            // On USB 3.0 the max packet size is 1024
            switch (Address)
            {
                case (byte)ReadEndpointID.Ep01:
                    SSMaxBurst = 15;
                    break;

                case (byte)WriteEndpointID.Ep01:
                    SSMaxBurst = 0;
                    break;

                case (byte)ReadEndpointID.Ep02:
                    SSMaxBurst = 0;
                    break;

                case (byte)WriteEndpointID.Ep02:
                    SSMaxBurst = 0;
                    break;
            }

            // Example: a 1024-byte descriptor with burst 15 gives 16 * 1024 = 16384 bytes.
            MaxPacketSize = (SSMaxBurst + 1) * m_endPoint.Descriptor.MaxPacketSize;
            // Direction comes from membership in the ReadEndpointID enum, not from the address's
            // direction bit.
            IsReader = ((byte[])Enum.GetValues(typeof(ReadEndpointID))).Contains(m_endPoint.Descriptor.EndpointID);
            if (!IsReader)
            {
                if (!((byte[])Enum.GetValues(typeof(WriteEndpointID))).Contains(m_endPoint.Descriptor.EndpointID))
                    throw new InvalidOperationException("Invalid Endpoint address: " + m_endPoint.Descriptor.EndpointID);
            }

            // Masking with Interrupt (0x03) keeps the two transfer-type bits of the attributes.
            var l_endPointType = (EndpointType)(byte)(m_endPoint.Descriptor.Attributes & (int)EndpointType.Interrupt);

            if (l_endPointType != EndpointType.Bulk)
                throw new InvalidOperationException("Invalid Endpoint type: " + l_endPointType);
        }
        #endregion Constructors / destructor / dispose

        #region Operations

        /// <summary>
        /// Performs transfer of data from/to host, direction is determined by the endpoint, in case of
        /// UFE_CyControlEndPoint the direction is determined by the property UFE_ICyControlEndPoint.Direction
        /// </summary>
        /// <param name="x_buff">Buffer to Read/Write data.</param>
        /// <param name="x_len">Requested length of write/read data in bytes [B]. After reading the number of bytes tranfered.</param>
        /// <returns>true for success</returns>
        public virtual bool XferData(byte[] x_buff, ref int x_len)
        {
            // A null reader or writer leaves false and a transferred length of 0.
            bool l_success = false;
            int l_transfered = 0;

            // Reader
            if (IsReader)
            {
                // A reader is opened on every call, with the requested length as its buffer size.
                var l_endPointRdr = m_monoDevice.OpenEndpointReader((ReadEndpointID)m_endPoint.Descriptor.EndpointID, x_len);
                if (l_endPointRdr != null)
                    l_success = l_endPointRdr.Read(x_buff, 0, x_len, (int)TimeOut, out l_transfered) == ErrorCode.None;
            }
            // Writer
            else
            {
                var l_endPointWtr = m_monoDevice.OpenEndpointWriter((WriteEndpointID)m_endPoint.Descriptor.EndpointID);
                if (l_endPointWtr != null)
                    l_success = l_endPointWtr.Write(x_buff, 0, x_len, (int)TimeOut, out l_transfered) == ErrorCode.None;
            }

            // On return x_len holds the bytes actually moved, which is 0 on failure.
            x_len = l_transfered;
            return l_success;
        }

        #endregion Operations

        #region Properties

        protected bool IsReader { get; }

        /// <summary>
        /// Gets the endpoint address the endpoint represented by this object.
        /// </summary>
        public virtual byte Address { get; }

        /// <summary>
        /// Gets the maximum packet size of the current endpoint.
        /// </summary>
        public virtual int MaxPacketSize { get; }

        /// <summary>
        /// Gets the maximum transfer length of the current endpoint.
        /// </summary>
        public int Usb3PacketSizeLimit => 16384;
        /// <summary>
        /// 15 until the constructor sets it; the control endpoint keeps 15.
        /// </summary>
        public byte SSMaxBurst { get; } = 15;

        /// <summary>
        /// Gets the last error code of the transfer, specific to the OS, the maning of the value.
        /// is released in documentaion of driver corresponding to the OS.
        /// </summary>
        public uint LastError { get; }

        /// <summary>
        /// Gets the NTSTATUS value corresponding to the protocol of a read/write operation.
        /// </summary>
        public uint NtStatus { get; }

        /// <summary>
        /// Gets the USB-standard status code of the XferData operation.
        /// </summary>
        public uint UsbdStatus { get; }

        /// <summary>
        /// Gets and sets the timeout applicable for the host->device transfer.
        /// </summary>
        public uint TimeOut { get; set; }

        /// <summary>
        /// Gets and sets the transfer size of the endpoint.
        /// </summary>
        public int XferSize { get; set; }

        #endregion Properties
    }
}
