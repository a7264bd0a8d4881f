/*
 * Thin wrapper exposing a CyUSB endpoint's address, packet size, burst setting, status codes,
 * timeout and transfer size, and forwarding transfers to it.
 */
using System;
using CyUSB;

namespace UFE_PritaRel.USB.Win
{
    public class UFE_CyUSBEndPoint : UFE_ICyUsbEndPoint
    {
        public Byte Address
        {
            get { return CyUSBEndPoint.Address; }
        }

        public Int32 MaxPacketSize
        {
            get { return CyUSBEndPoint.MaxPktSize; }
        }

        public int Usb3PacketSizeLimit
        {
            get { return 0x4000; }
        }

        /// <summary>
        /// MaxPacketSize covers a full burst; callers recover one packet's size as MaxPacketSize /
        /// (SSMaxBurst + 1), e.g. 4096 / (3 + 1) = 1024.
        /// </summary>
        public Byte SSMaxBurst
        {
            get { return CyUSBEndPoint.SSMaxBurst; }
        }

        public UInt32 LastError
        {
            get { return CyUSBEndPoint.LastError; }
        }

        public UInt32 NtStatus
        {
            get { return CyUSBEndPoint.NtStatus; }
        }

        public UInt32 UsbdStatus
        {
            get { return CyUSBEndPoint.UsbdStatus; }
        }

        public UInt32 TimeOut
        {
            get { return CyUSBEndPoint.TimeOut; }
            set { CyUSBEndPoint.TimeOut = value; }
        }

        public Int32 XferSize
        {
            get { return CyUSBEndPoint.XferSize; }
            set { CyUSBEndPoint.XferSize = value; }
        }

        internal CyUSBEndPoint CyUSBEndPoint { get; }
        /// <summary>
        /// A null endpoint is rejected with NullReferenceException here, so the properties
        /// dereference it without checks.
        /// </summary>
        internal UFE_CyUSBEndPoint(CyUSBEndPoint x_cyUsbEndPt)
        {
            if (x_cyUsbEndPt == null)
            {
                throw new NullReferenceException("The CyUSBEndPoint 'x_cyUsbEndPt' in UFE_CyUSBEndPoint is null");
            }
            CyUSBEndPoint = x_cyUsbEndPt;
        }

        /// <summary>
        /// Virtual so the control endpoint subclass can log around the transfer.
        /// </summary>
        public virtual bool XferData(byte[] x_buff, ref int x_len)
        {
            return CyUSBEndPoint.XferData(ref x_buff, ref x_len);
        }
    }
}
