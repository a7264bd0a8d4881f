// Replacement for the outside Windows USB library (not to be had here), written from what
// UFEPritaRel calls. It only lets the Windows path compile: the device list can't be
// created (NotSupportedException), so no device, endpoint or transfer here is ever reached.
// CyConst holds the request-type bits that the bootloader also uses on Linux.
using System;

namespace CyUSB
{
    public static class CyConst
    {
        public const byte REQ_VENDOR = 0x40;
        public const byte TGT_ENDPT = 0x02;
    }

    public class USBDeviceList : IDisposable
    {
        public USBDeviceList(byte x_deviceMask)
        {
            throw new NotSupportedException("The Windows USB library is not available here");
        }

        public event EventHandler DeviceAttached;
        public event EventHandler DeviceRemoved;
        public int Count => 0;
        public USBDevice this[int x_index] => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }

    public class USBDevice : IDisposable
    {
        protected USBDevice()
        {
        }

        public string FriendlyName { get; }
        public ushort ProductID { get; }
        public ushort VendorID { get; }
        public byte USBAddress { get; }

        public void Dispose()
        {
        }
    }

    public class CyUSBDevice : USBDevice
    {
        public CyControlEndPoint ControlEndPt { get; }
        public CyUSBEndPoint EndPointOf(byte x_address) => throw new NotSupportedException();
        public void ReConnect() => throw new NotSupportedException();
        public void Reset() => throw new NotSupportedException();
    }

    public class CyUSBEndPoint
    {
        protected CyUSBEndPoint()
        {
        }

        public byte Address { get; }
        public int MaxPktSize { get; }
        public byte SSMaxBurst { get; }
        public uint LastError { get; }
        public uint NtStatus { get; }
        public uint UsbdStatus { get; }
        public uint TimeOut { get; set; }
        public int XferSize { get; set; }
        public bool XferData(ref byte[] x_buffer, ref int x_length) => throw new NotSupportedException();
    }

    public class CyControlEndPoint : CyUSBEndPoint
    {
        public bool bIn { get; }
        public byte Direction { get; set; }
        public ushort Index { get; set; }
        public byte ReqCode { get; set; }
        public byte ReqType { get; set; }
        public byte Target { get; set; }
        public ushort Value { get; set; }
    }
}
