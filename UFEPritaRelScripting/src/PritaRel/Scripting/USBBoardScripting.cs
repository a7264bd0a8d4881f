/*
 * Exposes a USB board link to scripts, sockets and the interpreter through attribute-marked
 * members that cast the base class's m_link to USBBoardLink. The two properties report device
 * state, and the methods select a device by list index or board id, list devices, reconnect, and
 * start an acquisition. Reconnect and acquisition start send the device call through Sync.GuiCall
 * so it runs on the GUI thread, then wait on the calling thread with Sync's sleep helpers.
 */
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;

namespace PritaRel.Scripting
{
    public class USBBoardScripting : BoardScripting
    {
        public USBBoardScripting(USBBoardLink x_link, IConfigLoader x_configLoader, UFE_IGenericSynchronization x_sync) : base(x_link, x_configLoader, x_sync) { }

        /// <summary>
        /// The as-cast with ?? false makes these properties read false, rather than throw, when
        /// m_link is null or is another link type; the methods below cast directly.
        /// </summary>
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public bool HasDevice => (m_link as USBBoardLink)?.HasDevice ?? false;

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public bool HasAllBoardId => (m_link as USBBoardLink)?.HasAllBoardId ?? false;

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void SelectUsbDevice(byte x_deviceListIndex)
        {
            ((USBBoardLink) m_link).SelectUsbDevice(x_deviceListIndex, true);
        }
        
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void SelectUsbDeviceFromBoardId(byte x_boardId)
        {
            ((USBBoardLink)m_link).SelectUsbDeviceFromBoardId(x_boardId);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public string GetUsbDevices()
        {
            return ((USBBoardLink)m_link).GetUsbDevices();
        }

        /// <summary>
        /// The Interpreter checks for VisibleFromSocketNoInvoke and then calls the member on the
        /// calling thread instead of marshalling it to the main thread, so the sleeps below run on
        /// that thread.
        /// </summary>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        [VisibleFromInterpreter]
        public void Reconnect()
        {
            // The reconnect runs on the GUI thread. After a fixed 1 s pause, the method waits
            // until a device is reported again.
            Sync.GuiCall(() => ((USBBoardLink)m_link).ReConnect());
            Sync.Sleep(1000);
            Sync.SleepUntil(() => HasDevice);
        }

        public override bool StartAcquisitionWithStopAction(string x_filename, bool x_async = false, bool x_monitoring = false, bool x_UDPreadout = false, System.Action x_onStopDaq = null)
        {
            // A filename with no extension gets ".daq" added.
            if (string.IsNullOrEmpty(System.IO.Path.GetExtension(x_filename)))
            {
                x_filename += ".daq";
            }
            // For example, monitoring and UDP readout both true give Monitoring | UDPreadout, and
            // both false give None.
            DaqOptions l_opt = x_monitoring ? DaqOptions.Monitoring : DaqOptions.None;
            if (x_UDPreadout) { l_opt |= DaqOptions.UDPreadout; }

            // The start call's bool result, taken back from the GUI thread, decides whether the
            // file is logged and waited on; x_onStopDaq is passed through unchanged.
            bool l_start = Sync.GuiCall(() => ((USBBoardLink)m_link).StartAsyncAcquisition(x_filename, l_opt, x_onStopDaq));
            if (l_start)
            {
                System.Console.WriteLine("Writing to DAQ file: " + x_filename);
                // A synchronous run blocks until the transfer ends.
                if (!x_async)
                {
                    WaitForEndOfTransfer(false);
                    Sync.Sleep(5);
                }
            }
            return l_start;
        }
    }
}
