/*
 * Returns the CyUSB-based list unless LibUsbDotNet reports Linux, in which case the Linux list is
 * built with the vendor filter.
 */
using System.Collections.Generic;
using UFE_PritaRel.USB.Win;

namespace UFE_PritaRel.USB
{
    public static class UFE_USBDeviceListFactory
    {
        public static UFE_IUsbDeviceList CreateDeviceList(IEnumerable<short> x_vendorIdFilter)
        {
            if (!LibUsbDotNet.Main.Helper.IsLinux)
            {
                return new UFE_USBDeviceList();
            }
            return new Linux.UFE_USBDeviceList(x_vendorIdFilter);
        }
    }
}
