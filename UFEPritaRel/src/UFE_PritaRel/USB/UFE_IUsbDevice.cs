/*
 * Identifies an attached USB device by name, product and vendor IDs, bus address and descriptor
 * tree.
 */
using System.Runtime.CompilerServices;

namespace UFE_PritaRel.USB
{
    public interface UFE_IUsbDevice
    {
        string  FriendlyName  { get;}
        ushort  ProductID     { get;}
        ushort  VendorID      { get;}
        byte    UsbAddress    { get; }
        UFE_IUsbTreeNode UsbTree { get; }
    };
}
