using System;
using System.Runtime.CompilerServices;

namespace UFE_PritaRel.USB
{
    public delegate  void UsbAddRemoveHandler();
    /// <summary>
    /// A disposable, indexed list of USB devices. Its events take no arguments, so they signal a
    /// change but not which device.
    /// </summary>
    public interface UFE_IUsbDeviceList : IDisposable
    {
        event UsbAddRemoveHandler DeviceAttached;
        event UsbAddRemoveHandler DeviceRemoved;
        int Count { get; }
        UFE_IUsbDevice this[int x_index] { get; }
    };
}
