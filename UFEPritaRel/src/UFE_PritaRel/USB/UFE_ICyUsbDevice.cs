/*
 * Extends the basic device with its control endpoint, endpoint lookup by address, and reconnect
 * and reset.
 */
using System.Collections.Generic;  using System.Runtime.CompilerServices;

namespace UFE_PritaRel.USB
{
    public interface UFE_ICyUsbDevice : UFE_IUsbDevice
    {
        UFE_ICyControlEndPoint ControlEndPt { get; }
        UFE_ICyUsbEndPoint EndPointOf(byte x_address);
        void ReConnect();
        void Reset();
    };
}
