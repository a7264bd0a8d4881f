/*
 * Exposes Ethernet-board operations to scripts, socket clients and the interpreter through
 * attributes, casting the inherited m_link to EthBoardLink. Most commands that act on the link are
 * marshalled through Sync.GuiCall. Acquisition start adds a default ".daq" extension, starts an
 * asynchronous acquisition and, when called synchronously, waits for the transfer to end.
 */
using System;
using System.IO;
using PritaRel.Tools;
using PritaRel.Board;
using PritaRel.Config;
using UFE_PritaRel.Scripting;

namespace PritaRel.Scripting
{
    public class EthBoardScripting : BoardScripting
    {
        public EthBoardScripting(EthBoardLink x_link, IConfigLoader x_configLoader, UFE_IGenericSynchronization x_sync) :
            base(x_link, x_configLoader, x_sync)
        {
        }

        #region Eth
        /// <summary>
        /// A null link gives false; a link that is not an EthBoardLink makes the cast throw
        /// InvalidCastException.
        /// </summary>
        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket, VisibleFromInterpreter]
        public bool HasDevice { get { return ((EthBoardLink)m_link)?.HasDevice ?? false; } }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket, VisibleFromInterpreter]
        public void SendTestingToFPGA(UInt16 x_value)
        {
            Sync.GuiCall(() => ((EthBoardLink)m_link).SendTestingToFPGA(x_value));
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket, VisibleFromInterpreter]
        public void EnableMessagesOnNiosTerm(bool x_en, bool x_printInfoOnNiosTerm)
        {
            Sync.GuiCall(() => ((EthBoardLink)m_link).EnableMessagesOnNiosTerm(x_en, x_printInfoOnNiosTerm));
        }

        /// <summary>
        /// Returns -1 when the link is null.
        /// </summary>
        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket, VisibleFromInterpreter]
        public int GetNiosVersion { get { return ((EthBoardLink)m_link)?.GetNiosVersion() ?? -1; } }

        /// <summary>
        /// Unlike its neighbours it has no VisibleFromInterpreter attribute, so the interpreter
        /// does not expose it.
        /// </summary>
        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public string SelectEthDevice(byte x_deviceListIndex)
        {
            return ((EthBoardLink)m_link).SelectAndConnectEthDevice(x_deviceListIndex, true);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket, VisibleFromInterpreter]
        public string GetEthDevices()
        {
            return ((EthBoardLink)m_link).GetEthDevices();
        }
        #endregion

        /// <summary>
        /// "run1" becomes "run1.daq", while "run1.bin" is kept as is. When x_monitoring is set,
        /// MonitoringData is passed. If the start succeeds and x_async is false, the method waits
        /// for the end of the transfer, sleeps 5 and returns the start result.
        /// </summary>
        public override bool StartAcquisitionWithStopAction(string x_filename, bool x_async = false, bool x_monitoring = false, bool x_UDPreadout = false, Action x_onStopDaq=null)
        {
            if (string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                x_filename += ".daq";

            DaqOptions l_opt = x_monitoring ? DaqOptions.MonitoringData : DaqOptions.None;
            bool l_start = Sync.GuiCall(() => ((EthBoardLink)m_link).StartAsyncAcquisition(x_filename, l_opt, x_onStopDaq));
            if (l_start)
            {
                Console.WriteLine("Writing to DAQ file: " + x_filename);
                if (!x_async)
                {
                    WaitForEndOfTransfer();
                    Sync.Sleep(5);
                }
            }
            return l_start;
        }
    }
}
