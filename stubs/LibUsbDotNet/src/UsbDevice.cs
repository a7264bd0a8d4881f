// Replacement for the outside USB library (not to be had here), written from what
// UFEPritaRel calls: the device, its descriptors and its bulk endpoint reader/writer, all
// working on a device attached to LibUsbDotNet.StandIn.StandInUsb.
using System.Collections.Generic;
using System.Linq;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using LibUsbDotNet.StandIn;

namespace LibUsbDotNet
{
    public abstract class UsbDevice
    {
        /// <summary> One registry entry per attached device. </summary>
        public static List<UsbRegistry> AllDevices
        {
            get { return StandInUsb.Devices.Select(d => new UsbRegistry(d)).ToList(); }
        }

        /// <summary> Releases the library; nothing is held here. </summary>
        public static void Exit()
        {
        }
    }

    public class UsbEndpointReader
    {
        private readonly IStandInUsbDevice m_device;
        private readonly byte m_endpoint;

        internal UsbEndpointReader(IStandInUsbDevice x_device, byte x_endpoint)
        {
            m_device = x_device;
            m_endpoint = x_endpoint;
        }

        /// <summary> A read that gets nothing within the timeout fails with IoTimedOut. </summary>
        public ErrorCode Read(byte[] x_buffer, int x_offset, int x_count, int x_timeout, out int x_transferLength)
        {
            x_transferLength = 0;
            if (!StandInUsb.IsAttached(m_device)) return ErrorCode.IoFailed;
            int l_read = m_device.Read(m_endpoint, x_buffer, x_offset, x_count, x_timeout);
            if (l_read < 0) return ErrorCode.IoTimedOut;
            x_transferLength = l_read;
            return ErrorCode.None;
        }
    }

    public class UsbEndpointWriter
    {
        private readonly IStandInUsbDevice m_device;
        private readonly byte m_endpoint;

        internal UsbEndpointWriter(IStandInUsbDevice x_device, byte x_endpoint)
        {
            m_device = x_device;
            m_endpoint = x_endpoint;
        }

        /// <summary>
        /// The timeout is ignored, and the transfer length is set to the full count whatever the
        /// device took, unlike LibUsbDotNet, which reports the bytes sent and fails with IoTimedOut
        /// when a write does not finish in time.
        /// </summary>
        public ErrorCode Write(byte[] x_buffer, int x_offset, int x_count, int x_timeout, out int x_transferLength)
        {
            x_transferLength = 0;
            if (!StandInUsb.IsAttached(m_device)) return ErrorCode.IoFailed;
            if (m_device.Write(m_endpoint, x_buffer, x_offset, x_count) < 0) return ErrorCode.IoFailed;
            x_transferLength = x_count;
            return ErrorCode.None;
        }
    }
}

namespace LibUsbDotNet.LudnMonoLibUsb
{
    /// <summary>
    /// An opened device. Two instances for the same attached device are equal, so a rescan of the
    /// bus finds the devices it already knows.
    /// </summary>
    public class MonoUsbDevice : UsbDevice
    {
        private readonly IStandInUsbDevice m_device;

        internal MonoUsbDevice(IStandInUsbDevice x_device)
        {
            m_device = x_device;
            Info = new UsbDeviceInfo(x_device);
            var l_endpoints = x_device.Endpoints.Select(a => new UsbEndpointInfo(a, x_device.MaxPacketSize)).ToList();
            Configs = new List<UsbConfigInfo> { new UsbConfigInfo(new List<UsbInterfaceInfo> { new UsbInterfaceInfo(l_endpoints) }) };
        }

        private bool m_open;

        public UsbDeviceInfo Info { get; }

        public List<UsbConfigInfo> Configs { get; }

        public byte DeviceAddress
        {
            get { return StandInUsb.AddressOf(m_device); }
        }

        public bool Open()
        {
            m_open = StandInUsb.IsAttached(m_device);
            return m_open;
        }

        public bool Close()
        {
            m_open = false;
            return true;
        }

        /// <summary>
        /// Nothing is reset here; the call only reports whether the device is still attached,
        /// unlike LibUsbDotNet, which resets the device on the bus.
        /// </summary>
        public bool ResetDevice()
        {
            return StandInUsb.IsAttached(m_device);
        }

        public bool ControlTransfer(ref UsbSetupPacket x_setupPacket, byte[] x_buffer, int x_bufferLength, out int x_lengthTransferred)
        {
            x_lengthTransferred = 0;
            if (!m_open || !StandInUsb.IsAttached(m_device)) return false;
            int l_moved = m_device.ControlTransfer(x_setupPacket.RequestType, x_setupPacket.Request, x_setupPacket.Value, x_setupPacket.Index, x_buffer, x_bufferLength);
            if (l_moved < 0) return false;
            x_lengthTransferred = l_moved;
            return true;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID x_endpoint, int x_readBufferSize)
        {
            return m_open ? new UsbEndpointReader(m_device, (byte)x_endpoint) : null;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID x_endpoint)
        {
            return m_open ? new UsbEndpointWriter(m_device, (byte)x_endpoint) : null;
        }

        public override bool Equals(object x_other)
        {
            return x_other is MonoUsbDevice l_other && l_other.m_device == m_device;
        }

        public override int GetHashCode()
        {
            return m_device.GetHashCode();
        }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbDeviceInfo
    {
        internal UsbDeviceInfo(IStandInUsbDevice x_device)
        {
            ProductString = x_device.Product;
            ManufacturerString = x_device.Manufacturer;
            Descriptor = new UsbDeviceDescriptor { VendorID = (short)x_device.Vid, ProductID = (short)x_device.Pid };
        }

        public string ProductString { get; }
        public string ManufacturerString { get; }
        public UsbDeviceDescriptor Descriptor { get; }
    }

    public class UsbDeviceDescriptor
    {
        public short VendorID { get; internal set; }
        public short ProductID { get; internal set; }
    }

    public class UsbConfigInfo
    {
        internal UsbConfigInfo(List<UsbInterfaceInfo> x_interfaces)
        {
            InterfaceInfoList = x_interfaces;
        }

        public List<UsbInterfaceInfo> InterfaceInfoList { get; }
    }

    public class UsbInterfaceInfo
    {
        internal UsbInterfaceInfo(List<UsbEndpointInfo> x_endpoints)
        {
            EndpointInfoList = x_endpoints;
        }

        public List<UsbEndpointInfo> EndpointInfoList { get; }
    }

    public class UsbEndpointInfo
    {
        internal UsbEndpointInfo(byte x_address, int x_maxPacketSize)
        {
            Descriptor = new UsbEndpointDescriptor { EndpointID = x_address, MaxPacketSize = x_maxPacketSize, Attributes = (byte)EndpointType.Bulk };
        }

        public UsbEndpointDescriptor Descriptor { get; }
    }

    public class UsbEndpointDescriptor
    {
        public byte EndpointID { get; internal set; }
        public int MaxPacketSize { get; internal set; }
        public byte Attributes { get; internal set; }
    }
}
