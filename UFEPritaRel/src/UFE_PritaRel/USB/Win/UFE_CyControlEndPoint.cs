/*
 * Wraps a CyUSB control endpoint behind UFE_ICyControlEndPoint: setup fields pass straight through
 * to the library object, Read and Write set the transfer direction before transferring, and each
 * transfer is logged through UsbDebug. Callers set ReqType, Target, ReqCode, Value and Index
 * first, then call Read or Write.
 */
using System;

namespace UFE_PritaRel.USB.Win
{
    public class UFE_CyControlEndPoint : UFE_CyUSBEndPoint, UFE_ICyControlEndPoint
    {
        private Byte Direction { get { return CyControlEndPoint.Direction; } set { CyControlEndPoint.Direction = value; } }
        public UInt16 Index { get { return CyControlEndPoint.Index; } set { CyControlEndPoint.Index = value; } }
        public Byte ReqCode { get { return CyControlEndPoint.ReqCode; } set { CyControlEndPoint.ReqCode = value; } }
        public Byte ReqType { get { return CyControlEndPoint.ReqType; } set { CyControlEndPoint.ReqType = value; } }
        public Byte Target { get { return CyControlEndPoint.Target; } set { CyControlEndPoint.Target = value; } }
        public UInt16 Value { get { return CyControlEndPoint.Value; } set { CyControlEndPoint.Value = value; } }
        
        /// <summary>
        /// The base class holds the endpoint; the constructor only takes a control endpoint, so
        /// this cast yields it.
        /// </summary>
        internal CyUSB.CyControlEndPoint CyControlEndPoint { get { return CyUSBEndPoint as CyUSB.CyControlEndPoint;} }

        internal UFE_CyControlEndPoint(CyUSB.CyControlEndPoint x_cyCtrlEndPt)
            :base(x_cyCtrlEndPt)
        {
            Direction = x_cyCtrlEndPt.bIn ? Const.DIR_FROM_DEVICE : Const.DIR_TO_DEVICE;
        }

        /// <summary>
        /// Direction is set on each call because the one endpoint object serves both directions and
        /// keeps the last value.
        /// </summary>
        public bool Read(byte[] x_buff, ref int x_len)
        {
            Direction = Const.DIR_FROM_DEVICE;
            return XferData(x_buff, ref x_len);
        }
        public bool Write(byte[] x_buff, ref int x_len)
        {
            Direction = Const.DIR_TO_DEVICE;
            return XferData(x_buff, ref x_len);
        }

        public override bool XferData(byte[] x_buff, ref int x_len)
        {
            // The library takes the buffer by ref, so the logged buffer and length are those left
            // after the transfer.
            bool res = CyControlEndPoint.XferData(ref x_buff, ref x_len);
            UsbDebug.DebugWrite(this, x_buff, x_len, res);
            return res;
        }
    }
}
