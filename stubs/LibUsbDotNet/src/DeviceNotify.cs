// Replacement for the outside USB library (not to be had here), written from what
// UFEPritaRel calls: plug-in and plug-out notices for devices attached to or detached from
// LibUsbDotNet.StandIn.StandInUsb (a reconnect gives a removal, then an arrival).
using System;
using LibUsbDotNet.DeviceNotify.Linux;
using LibUsbDotNet.StandIn;

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public DeviceNotifyEventArgs(LinuxUsbDeviceNotifyInfo x_device, EventType x_eventType)
        {
            Device = x_device;
            EventType = x_eventType;
        }

        public LinuxUsbDeviceNotifyInfo Device { get; }
        public EventType EventType { get; }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new Notifier();
        }

        private class Notifier : IDeviceNotifier
        {
            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify
            {
                add { StandInUsb.DeviceNotify += value; }
                remove { StandInUsb.DeviceNotify -= value; }
            }
        }
    }
}

namespace LibUsbDotNet.DeviceNotify.Linux
{
    public class LinuxUsbDeviceNotifyInfo
    {
        public LinuxUsbDeviceNotifyInfo(byte x_deviceAddress)
        {
            DeviceAddress = x_deviceAddress;
        }

        public byte DeviceAddress { get; }
    }
}
