/*
 * Sets up the board USB protocol from library settings and adds setProbe, which maps an ASIC and
 * channel onto one probe index and sends it through the user-set command named 'Probe'.
 */
using System;
using System.Linq;

using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.USB;


namespace PritaRel.App
{
    public class Protocol : UFE_USBProtocol
    {
        private DeviceIndexList.UserSetCommand m_probeCmd;

        private const byte m_defaultBoard = 0;

        public Protocol(UFE_USB x_usb, BoardLibSettings x_settings, Action<string> x_exceptionHandle = null) : base(x_usb, m_defaultBoard, x_settings.Configuration.BlockSend1Send2SleepMs, x_settings.BoardId.BroadcastEn, null, null, x_exceptionHandle)
        {
            // find User Set Command for setting Probe index

            m_probeCmd = (DeviceIndexList.UserSetCommand)(DeviceIndexList.UserSetList.Devices.First(l_u => l_u.Name == "Probe"));
        }

        public void setProbe(byte x_asic, byte x_ch)
        {
            // 3 asics (0 to 2), ch 0 to 223, probe ch for asic n ch m is (n*224)+m
            if (x_asic > 2)
                throw new ProtocolException("Set probe error : ASIC number must be set within the range [0..2]");

            if (x_ch > 223)
                throw new ProtocolException("Set probe error : Probe channel must be set within the range [0..223]");

            int probe = 224 * x_asic + x_ch;
            // The index counts down from the top: ASIC 0 channel 0 gives 671 - 0 = 671, ASIC 1
            // channel 5 gives 671 - 229 = 442, and ASIC 2 channel 223 gives 0.
            probe = 671 - probe; //reverse

            // The command index and delay come from the 'Probe' entry; the probe value lies in
            // 0..671, so it fits the ushort.
            userSet((byte)m_probeCmd.Index, (ushort)probe, m_probeCmd.DelayMs);
        }
    }
}
