// Replacement for the outside USB library (not to be had here), written from what
// UFEPritaRel calls. This file is the plug-in point: a board stand-in implements
// IStandInUsbDevice and is attached to StandInUsb; UsbDevice.AllDevices, MonoUsbDevice, its
// endpoints and DeviceNotifier all work on the devices attached here. The list starts with the
// boards of the board stand-in (stubs/BoardStandIn).
using System;
using System.Collections.Generic;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Linux;

namespace LibUsbDotNet.StandIn
{
    /// <summary>
    /// A USB device as the library sees it: identity, endpoints, control and bulk transfers.
    /// </summary>
    public interface IStandInUsbDevice
    {
        ushort Vid { get; }
        ushort Pid { get; }
        string Product { get; }
        string Manufacturer { get; }
        /// <summary> Bulk endpoint addresses (bit 7 set for IN), e.g. 0x01, 0x81, 0x02, 0x82. </summary>
        byte[] Endpoints { get; }
        /// <summary> Packet size of the bulk endpoints. </summary>
        int MaxPacketSize { get; }
        /// <summary> Bit 7 of requestType set reads into buffer, clear writes from it; returns the bytes moved, negative on failure. </summary>
        int ControlTransfer(byte requestType, byte request, short value, short index, byte[] buffer, int length);
        /// <summary> Returns the bytes taken, negative for an endpoint the device does not have. </summary>
        int Write(byte endpoint, byte[] data, int offset, int length);
        /// <summary> Returns the bytes read (0 for a zero-length packet), negative when nothing came within timeoutMs. </summary>
        int Read(byte endpoint, byte[] buffer, int offset, int length, int timeoutMs);
        /// <summary> Raised when the device has left the bus and come back (re-enumeration). </summary>
        event Action Reconnected;
    }

    /// <summary>
    /// The bus: devices attached here are listed, opened and notified as plugged in or out.
    /// </summary>
    public static class StandInUsb
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<IStandInUsbDevice, byte> s_addresses = new Dictionary<IStandInUsbDevice, byte>();
        private static readonly List<IStandInUsbDevice> s_devices = new List<IStandInUsbDevice>();
        private static byte s_nextAddress = 1;
        internal static event EventHandler<DeviceNotifyEventArgs> DeviceNotify;

        static StandInUsb()
        {
            foreach (var l_board in BoardStandIn.StandInBoard.Boards) Attach(new StandInBoardDevice(l_board));
        }

        /// <summary> The attached devices, in attach order. </summary>
        public static IList<IStandInUsbDevice> Devices
        {
            get { lock (s_lock) return s_devices.ToArray(); }
        }

        public static void Attach(IStandInUsbDevice x_device)
        {
            lock (s_lock)
            {
                if (s_devices.Contains(x_device)) return;
                s_devices.Add(x_device);
                s_addresses[x_device] = s_nextAddress++;
                Action l_reconnected = () => { Notify(x_device, EventType.DeviceRemoveComplete); Notify(x_device, EventType.DeviceArrival); };
                x_device.Reconnected += l_reconnected;
            }
            Notify(x_device, EventType.DeviceArrival);
        }

        internal static bool IsAttached(IStandInUsbDevice x_device)
        {
            lock (s_lock) return s_devices.Contains(x_device);
        }

        internal static byte AddressOf(IStandInUsbDevice x_device)
        {
            lock (s_lock) return s_addresses.TryGetValue(x_device, out byte l_address) ? l_address : (byte)0;
        }

        private static void Notify(IStandInUsbDevice x_device, EventType x_type)
        {
            DeviceNotify?.Invoke(null, new DeviceNotifyEventArgs(new LinuxUsbDeviceNotifyInfo(AddressOf(x_device)), x_type));
        }
    }
}

namespace LibUsbDotNet.StandIn
{
    /// <summary> A board of the board stand-in as an attached device. </summary>
    public class StandInBoardDevice : IStandInUsbDevice
    {
        public BoardStandIn.StandInBoard Board { get; }
        public StandInBoardDevice(BoardStandIn.StandInBoard x_board) { Board = x_board; }
        public ushort Vid { get { return Board.Vid; } }
        public ushort Pid { get { return Board.Pid; } }
        public string Product { get { return Board.Product; } }
        public string Manufacturer { get { return Board.Manufacturer; } }
        public byte[] Endpoints { get { return Board.Endpoints; } }
        public int MaxPacketSize { get { return BoardStandIn.StandInBoard.MaxPacketSize; } }
        public int ControlTransfer(byte x_requestType, byte x_request, short x_value, short x_index, byte[] x_buffer, int x_length)
        {
            return Board.ControlTransfer(x_requestType, x_request, x_value, x_index, x_buffer, x_length);
        }
        public int Write(byte x_endpoint, byte[] x_data, int x_offset, int x_length) { return Board.Write(x_endpoint, x_data, x_offset, x_length); }
        public int Read(byte x_endpoint, byte[] x_buffer, int x_offset, int x_length, int x_timeoutMs)
        {
            return Board.Read(x_endpoint, x_buffer, x_offset, x_length, x_timeoutMs);
        }
        public event Action Reconnected { add { Board.Reconnected += value; } remove { Board.Reconnected -= value; } }
    }
}
