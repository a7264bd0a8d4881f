/*
 * Adapts the CyUSB device list to UFE_IUsbDeviceList. Devices are wrapped on first access by index
 * and the wrapper is cached per library device, so repeated lookups return the same object. The
 * library raises EventHandler events while callers subscribe parameterless UsbAddRemoveHandler
 * delegates. Each handler is therefore mapped to one adapter lambda plus a count, letting remove
 * detach the very delegate that add attached.
 */
using System;
using System.Collections.Generic;
using CyUSB;

namespace UFE_PritaRel.USB.Win
{
    public class UFE_USBDeviceList : IDisposable, UFE_IUsbDeviceList
    {
        public event UsbAddRemoveHandler DeviceAttached
        {
            add
            {
                // Reuses the stored adapter for a handler already added, or creates one, then
                // stores the pair with its count raised by one.
                var handlerAndCount = GetEventHandlerAndCount(value, true);
                m_cyDeviceList.DeviceAttached += handlerAndCount.Item1;
                UpdateHandlerCount(value, handlerAndCount, 1);
            }
            remove
            {
                var handlerAndCount = GetEventHandlerAndCount(value);
                if (handlerAndCount.Item1 != null)
                {
                    m_cyDeviceList.DeviceAttached -= handlerAndCount.Item1;
                    UpdateHandlerCount(value, handlerAndCount, -1);
                }
            }
        }

        public event UsbAddRemoveHandler DeviceRemoved
        {
            add
            {
                var handlerAndCount = GetEventHandlerAndCount(value, true);
                m_cyDeviceList.DeviceRemoved += handlerAndCount.Item1;
                UpdateHandlerCount(value, handlerAndCount, 1);
            }
            remove
            {
                var handlerAndCount = GetEventHandlerAndCount(value);
                if (handlerAndCount.Item1 != null)
                {
                    m_cyDeviceList.DeviceRemoved -= handlerAndCount.Item1;
                    UpdateHandlerCount(value, handlerAndCount, -1);
                }
            }
        }

        public int Count
        {
            get { return m_cyDeviceList.Count; }
        }

        public UFE_IUsbDevice this[int x_index]
        {
            get { return GetGenericDevice(m_cyDeviceList[x_index]); }
        }
        #region Private members ---------
        private readonly USBDeviceList m_cyDeviceList;
        private Dictionary<USBDevice, UFE_USBDevice> m_deviceMap = new Dictionary<USBDevice, UFE_USBDevice>();
        /// <summary>
        /// Key is the caller's handler; value is the EventHandler adapter actually subscribed on
        /// the library list and a usage count.
        /// </summary>
        private Dictionary<UsbAddRemoveHandler, Tuple<EventHandler, int>> m_activeHandlersMap = new Dictionary<UsbAddRemoveHandler, Tuple<EventHandler, int>>();
        #endregion

        public UFE_USBDeviceList()
        {
            m_cyDeviceList = new USBDeviceList((byte)0x01);
        }

        /// <summary>
        /// Picks the Cy-specific wrapper when the library device is a CyUSBDevice, so UFE_USB can
        /// cast it to UFE_ICyUsbDevice; other devices get the plain wrapper.
        /// </summary>
        private UFE_USBDevice GetGenericDevice(USBDevice x_usbDevice)
        {
            UFE_USBDevice dev = null;
            if (!m_deviceMap.TryGetValue(x_usbDevice, out dev))
            {
                if (x_usbDevice is CyUSBDevice)
                {
                    dev = new UFE_CyUSBDevice(x_usbDevice as CyUSBDevice);
                }
                else
                {
                    dev = new UFE_USBDevice(x_usbDevice);
                }
                m_deviceMap.Add(x_usbDevice, dev);
            }
            return dev;
        }

        /// <summary>
        /// Returns a copy of the stored pair for a known handler. For an unknown one it builds,
        /// only when x_allowCreate is set, a new adapter that ignores sender and args and calls the
        /// handler; otherwise it returns null.
        /// </summary>
        private Tuple<EventHandler, int> GetEventHandlerAndCount(UsbAddRemoveHandler x_value, bool x_allowCreate = false)
        {
            Tuple<EventHandler, int> handlerAndCount;
            if (m_activeHandlersMap.TryGetValue(x_value, out handlerAndCount))
            {
                handlerAndCount = new Tuple<EventHandler, int>(handlerAndCount.Item1, handlerAndCount.Item2);
            }
            else if (x_allowCreate)
            {
                handlerAndCount = new Tuple<EventHandler, int>((o, e) => x_value(), 1);
            }
            return handlerAndCount;
        }

        /// <summary>
        /// Drops the entry once the adjusted count reaches zero or below, so a later add creates a
        /// new adapter; otherwise stores the same adapter with the new count.
        /// </summary>
        private void UpdateHandlerCount(UsbAddRemoveHandler x_value, Tuple<EventHandler, int> x_handlerAndCount, int x_delta)
        {
            if (x_handlerAndCount.Item2 + x_delta <= 0)
            {
                m_activeHandlersMap.Remove(x_value);
            }
            else
            {
                m_activeHandlersMap[x_value] = new Tuple<EventHandler, int>(x_handlerAndCount.Item1, x_handlerAndCount.Item2 + x_delta);
            }
        }

        #region IDisposable Support
        private bool m_disposedValue = false; // Pour détecter les appels redondants

        /// <summary>
        /// Runs once; both caches are cleared and the library list disposed only when x_disposing
        /// is true.
        /// </summary>
        protected virtual void Dispose(bool x_disposing)
        {
            if (!m_disposedValue)
            {
                if (x_disposing)
                {
                    m_deviceMap.Clear();
                    m_activeHandlersMap.Clear();
                    m_cyDeviceList.Dispose();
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
