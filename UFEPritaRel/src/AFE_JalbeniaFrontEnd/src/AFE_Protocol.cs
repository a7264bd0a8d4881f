/*
 * Fixes the base protocol to board 0 and adds a probe setter that flattens an ASIC and channel
 * pair into one code, sent through the user-set command named Probe.
 */
using System;
using System.Linq;

using UFE_PritaRel.USB; 
using UFE_PritaRel.Protocol;
using UFE_PritaRel.Protocol.UserSetList;

namespace AFE_JalbeniaFrontEnd.src
{
    /// <summary>
    /// Application specific protocol
    /// </summary>
    public class AFE_Protocol : UFE_Protocol
    {
        private const byte m_defaultBoard = 0;
        private UserSetCommand m_probeCmd;

        public AFE_Protocol(UFE_USB x_usb, Action<string> x_exceptionHandle=null, Action<ThreadCommandParam> x_endHandle=null) 
            : base(x_usb, m_defaultBoard, null, null, x_exceptionHandle, x_endHandle) 
        {
            // retrieve some command that needs special attention
            m_probeCmd = GlobalList.Commands.First(l_u => l_u.Name == "Probe");
        }

        public void setProbe(byte x_asic, byte x_ch)
        {
            if (x_asic > 2) throw new ProtocolException("Set probe error : Asic number must be set within the range [0..2]");
            if (x_ch > 223) throw new ProtocolException("Set probe error : Probe channel must be set within the range [0..223]");

            var l_probeCode = 224 * x_asic + x_ch;
            // Reverses the flat index, so ASIC 0 channel 0 gives 671 and ASIC 2 channel 223 gives
            // 0. For example, ASIC 1 channel 10 gives 234, which becomes 437.
            l_probeCode = 671 - l_probeCode;
            userSet(m_probeCmd, (UInt16)l_probeCode);
        }
    }
}
