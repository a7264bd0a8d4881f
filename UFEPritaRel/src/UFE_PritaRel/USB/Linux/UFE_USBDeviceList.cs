/*
 * Keeps the opened device wrappers for USB devices whose vendor ID is in the filter. The list is
 * built by a full rescan at construction and on each arrival notification, and a removal
 * notification drops the wrapper whose USB address matches. m_lock guards the list and map between
 * the notifier's callbacks and Count, the indexer and Dispose. DeviceAttached or DeviceRemoved is
 * raised only after the lock is released, and only when the list changed. Dispose unhooks the
 * notifier, disposes every wrapper and shuts the USB library down with UsbDevice.Exit.
 */
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Linux;
using LibUsbDotNet.LudnMonoLibUsb;
using LibUsbDotNet.Main;
using System.Collections.Generic;
using System.Linq;

namespace UFE_PritaRel.USB.Linux
{
    public class UFE_USBDeviceList : UFE_IUsbDeviceList
    {
        private List<UFE_CyUSBDevice> m_devices = new List<UFE_CyUSBDevice>();
        /// <summary>
        /// Keyed by the library device object, and holds the instance each wrapper was opened with;
        /// a rescan finds an existing wrapper through key equality.
        /// </summary>
        private Dictionary<MonoUsbDevice, UFE_CyUSBDevice> m_deviceMap = new Dictionary<MonoUsbDevice, UFE_CyUSBDevice>();
        private short[] m_vendorIdFilter;
        private IDeviceNotifier m_usbDeviceNotifier;
        private readonly object m_lock = new object();
        #region Constructors / destructor / dispose

        public UFE_USBDeviceList(IEnumerable<short> x_vendorIdFilter)
        {
            m_vendorIdFilter = x_vendorIdFilter.ToArray();

            // The first scan runs before the notifier is subscribed, so no callback can run
            // alongside it.
            UpdateDeviceList();

            m_usbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
            m_usbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
        }

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue is tested under the same lock the notify handler uses, so a callback
            // arriving during or after disposal leaves the collections alone.
            lock (m_lock)
            if (!disposedValue)
            {
                if (disposing)
                {
                    DeviceAttached = null;
                    DeviceRemoved = null;

                    m_usbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;

                    foreach (var l_dev in m_devices)
                        l_dev.Dispose();
                    m_devices.Clear();
                    m_deviceMap.Clear();
                }

                // Runs whether or not disposing is true, but only on the first call.
                UsbDevice.Exit();
                disposedValue = true;
            }
            // These fields are cleared on every call, outside the lock, including repeated calls.
            m_devices = null;
            m_deviceMap = null;
            m_usbDeviceNotifier = null;
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion Constructors / destructor / dispose

        #region Properties

        public event UsbAddRemoveHandler DeviceAttached;

        public event UsbAddRemoveHandler DeviceRemoved;

        public int Count
        {
            get
            {
                lock (m_lock)
                    return m_devices.Count;
            }
        }

        public UFE_IUsbDevice this[int x_index] { get { lock (m_lock) return m_devices[x_index]; } }

        #endregion Properties

        #region Private methods

        private void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs x_ev)
        {
            if (x_ev.Device != null)
            {
                LinuxUsbDeviceNotifyInfo l_info;
                switch (x_ev.EventType)
                {
                    // Add
                    case EventType.DeviceArrival:
                        bool l_changed;
                        // The rescan is skipped once disposed, and the event fires outside the
                        // lock so subscriber code never runs while m_lock is held.
                        lock (m_lock)
                            l_changed = !disposedValue && UpdateDeviceList();
                        if (l_changed)
                            DeviceAttached?.Invoke();
                        break;

                    // Remove
                    case EventType.DeviceRemoveComplete:
                        l_info = x_ev.Device as LinuxUsbDeviceNotifyInfo;

                        var l_removed = false;
                        lock (m_lock)
                        if (!disposedValue)
                        foreach (var l_childDev in m_deviceMap)
                        {
                            // Devices are matched by bus address only. The loop stops at the first
                            // match, which also keeps the dictionary from being enumerated after
                            // it has been modified.
                            if (l_childDev.Value.UsbAddress == l_info.DeviceAddress)
                            {
                                m_devices.Remove(l_childDev.Value);
                                m_deviceMap.Remove(l_childDev.Key);

                                l_childDev.Value.Dispose();

                                l_removed = true;

                                break;
                            }
                        }
                        if (l_removed)
                            DeviceRemoved?.Invoke();
                        break;
                }
            }
        }

        /// <summary>
        /// Searches for connected USB devices and process the new device list if
        /// there is any change by updating the new device list.
        /// </summary>
        /// <returns>true if there is any change in the device list</returns>
        private bool UpdateDeviceList()
        {
            var l_changed = false;
            // Devices seen in this scan move into a fresh map, so whatever is left in m_deviceMap
            // afterwards is a device that vanished or could not be opened.
            var l_newDeviceMap = new Dictionary<MonoUsbDevice, UFE_CyUSBDevice>();

            // Find devices will matching Vendor IDs
            foreach (UsbRegistry l_devReg in UsbDevice.AllDevices)
                if (m_vendorIdFilter.Contains((short)l_devReg.Vid))
                {
                    UsbDevice l_dev;
                    UFE_CyUSBDevice l_cyUsbDev = null;

                    // First open to check device state
                    if (l_devReg.Open(out l_dev))
                    {
                        var l_monoUsbDev = (MonoUsbDevice)l_dev;

                        // Create or Update found device
                        if (m_deviceMap.TryGetValue(l_monoUsbDev, out l_cyUsbDev))
                        {
                            // For a device already wrapped, the newly opened handle is closed and
                            // the original key, the one the wrapper uses, is carried over.
                            // Removing it from the old map keeps it out of the disposal loop
                            // below.
                            var l_oldKey = m_deviceMap.Keys.First(k => k.Equals(l_monoUsbDev));
                            m_deviceMap.Remove(l_monoUsbDev);
                            l_monoUsbDev.Close();
                            l_monoUsbDev = l_oldKey;
                        }
                        else
                        {
                            // Opening the wrapper creates its control endpoint and tree node. Only
                            // new devices count as a change; devices found again do not.
                            l_cyUsbDev = new UFE_CyUSBDevice(l_monoUsbDev);
                            l_cyUsbDev.Open();
                            m_devices.Add(l_cyUsbDev);

                            l_changed = true;
                        }
                        l_newDeviceMap.Add(l_monoUsbDev, l_cyUsbDev);
                    }
                }

            // Remaining old device map entries are removed
            foreach (var l_lostDev in m_deviceMap.Values)
            {
                // Example: with an old map of {A, B} and a scan that finds A and C, A is carried
                // over and C is created. B is left here and disposed, and true is returned.
                m_devices.Remove(l_lostDev);
                l_lostDev.Dispose();
                l_changed = true;
            }

            // Replacing the map completes the swap; every caller except the constructor holds
            // m_lock here.
            m_deviceMap = l_newDeviceMap;
            return l_changed;
        }
        #endregion Private methods
    }
}
