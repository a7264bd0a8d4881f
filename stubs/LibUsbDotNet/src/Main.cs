// Replacement for the outside USB library (not to be had here), written from what
// UFEPritaRel calls: helpers, enums, setup packet and the device registry entry.
using System;
using System.Collections.Generic;
using LibUsbDotNet.LudnMonoLibUsb;
using LibUsbDotNet.StandIn;

namespace LibUsbDotNet.Main
{
    public static class Helper
    {
        /// <summary> True on a Unix-like system (Mono reports Linux as Unix). </summary>
        public static bool IsLinux
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix; }
        }
    }

    /// <summary> IN endpoint addresses. </summary>
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
        Ep02 = 0x82
    }

    /// <summary> OUT endpoint addresses. </summary>
    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01,
        Ep02 = 0x02
    }

    /// <summary> Transfer type, the low two bits of an endpoint's attributes. </summary>
    public enum EndpointType : byte
    {
        Control = 0,
        Isochronous = 1,
        Bulk = 2,
        Interrupt = 3
    }

    /// <summary> Direction bit of a control request type. </summary>
    public enum UsbCtrlFlags : byte
    {
        Direction_Out = 0x00,
        Direction_In = 0x80
    }

    public enum ErrorCode
    {
        None = 0,
        IoTimedOut,
        IoFailed
    }

    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;

        public UsbSetupPacket(byte x_requestType, byte x_request, short x_value, short x_index, short x_length)
        {
            RequestType = x_requestType;
            Request = x_request;
            Value = x_value;
            Index = x_index;
        }
    }

    /// <summary> One device found on the bus. </summary>
    public class UsbRegistry
    {
        private readonly IStandInUsbDevice m_device;

        internal UsbRegistry(IStandInUsbDevice x_device)
        {
            m_device = x_device;
        }

        public int Vid
        {
            get { return m_device.Vid; }
        }

        public bool Open(out UsbDevice x_device)
        {
            x_device = null;
            if (!StandInUsb.IsAttached(m_device)) return false;
            var l_device = new MonoUsbDevice(m_device);
            l_device.Open();
            x_device = l_device;
            return true;
        }
    }
}
