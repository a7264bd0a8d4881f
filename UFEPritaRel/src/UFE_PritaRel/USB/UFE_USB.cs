/*
 * Selects one USB device from a platform-specific device list, binds its readout, serial and
 * control endpoints, and talks to the firmware through class requests on the control endpoint. The
 * constructor subscribes the attach and remove handlers. selectDevice then resets the selection
 * state and walks the device's USB tree to fill the endpoint properties. For the application
 * product ID it reads the firmware version before the DMA layout, because getDmaInfo asks for the
 * UART part only when that version is above 0.1. The layout is cached in m_DMAinfo and rendered as
 * text by getDmaSize, while setNull and Dispose drop the references taken during selection.
 */
using System;
using UFE_PritaRel.USB.Win;
using PritaRel.Config;

namespace UFE_PritaRel.USB
{
    public class UFE_USB : IDisposable
    {
        public enum SetDevice : int
        {
            ATTACH  = 0,
            REMOVE  = 1,
            SELECT  = 2
        }

        /// <summary>
        /// DMA buffer layout of one endpoint as reported by the firmware: m_bufferUSBPacketMultiple
        /// is the buffer length counted in packets, m_bufferNb is the number of buffers, and
        /// m_bufferSize is the byte length the host computes as packet size times that multiple.
        /// </summary>
        public struct DMAInfo
        {
            public byte     m_bufferUSBPacketMultiple;
            public UInt32   m_bufferSize ;
            public Byte     m_bufferNb;
        }

        /// <summary>
        /// One DMAInfo per endpoint; the two serial entries are zeroed whenever the firmware is not
        /// asked for UART DMA data.
        /// </summary>
        public struct FX3DMAInfo
        {
            public DMAInfo m_readoutEPIn;
            public DMAInfo m_readoutEPOut;
            public DMAInfo m_serialComEPIn;
            public DMAInfo m_serialComEPOut;
        }

        /// <summary>
        /// Created only by selectDevice when the firmware reports UART DMA and OnSerial is set;
        /// selectDevice and setNull set it back to null.
        /// </summary>
        public UFE_SerialCom    m_serial;
        /// <summary>
        /// The caller's request to use the serial channel, fixed at construction; OnSerialDetected
        /// tells whether the selected device actually provided it.
        /// </summary>
        public bool             OnSerial                { get; private set; }
        public bool             OnSerialDetected        { get; private set; }
        /// <summary>
        /// Optional callback invoked at the end of a successful selectDevice with the
        /// application-PID flag and the requested index.
        /// </summary>
        private Action<Boolean, Byte> m_FEBselected;
        public bool             IsApplicationPIDrunning { get; private set; }
        private FX3DMAInfo m_DMAinfo;
        public FX3DMAInfo DMAinfo { get { return this.m_DMAinfo; } }
        /// <summary>
        /// Refreshes the DMA layout from the device first, then builds the report; returns false
        /// with an empty string when the request fails. Each section derives packet size as
        /// MaxPacketSize / (SSMaxBurst + 1) and the total DMA size as buffer count times buffer
        /// size, e.g. 4 buffers of 4096 bytes give 16384.
        /// </summary>
        public bool getDmaSize(out String x_str)
        {
            Boolean dma_uart;
            Boolean res = getDmaInfo(out dma_uart);
            x_str = "";
            if (res)
            {
                if (LibUsbDotNet.Main.Helper.IsLinux)
                {
                    x_str += "Warning: Linux Burst Len not got from dynamic request\n\n";
                }
                // IN dma infos
                x_str += "GPIF to USB :\n";
                x_str += "  - EP = 0x"+ this.ReadoutEPIn.Address.ToString("X") + "\n";
                x_str += "  - Packet Size = " + ReadoutEPInPacketSize + "\n";
                x_str += "  - Burst Len = "+ (this.ReadoutEPIn.SSMaxBurst + 1) + "\n";
                x_str += "  - Max Packet Size = " + ((this.ReadoutEPIn.SSMaxBurst + 1) * ReadoutEPInPacketSize) + "\n";
                x_str += "  - Dma buffer size = " + this.DMAinfo.m_readoutEPIn.m_bufferUSBPacketMultiple + " x PacketSize = " + this.DMAinfo.m_readoutEPIn.m_bufferSize + "\n";
                x_str += "  - Dma buffers nb = " + this.DMAinfo.m_readoutEPIn.m_bufferNb + "\n";
                x_str += "  - All Dma size = " + (this.DMAinfo.m_readoutEPIn.m_bufferNb * this.DMAinfo.m_readoutEPIn.m_bufferSize ) + "\n";
                
                // OUT dma infos
                x_str += "\nUSB to GPIF:\n";
                x_str += "  - EP = 0x" + this.ReadoutEPOut.Address.ToString("X") + "\n";
                x_str += "  - Packet Size = " + ReadoutEPOutPacketSize + "\n";
                x_str += "  - Burst Len = " + (this.ReadoutEPOut.SSMaxBurst + 1) + "\n";
                x_str += "  - Max Packet Size = " + ((this.ReadoutEPOut.SSMaxBurst+1) * ReadoutEPOutPacketSize) + "\n";
                x_str += "  - Dma buffer size = " + this.DMAinfo.m_readoutEPOut.m_bufferUSBPacketMultiple + " x PacketSize = " + this.DMAinfo.m_readoutEPOut.m_bufferSize + "\n";
                x_str += "  - Dma buffers nb = " + this.DMAinfo.m_readoutEPOut.m_bufferNb + "\n";
                x_str += "  - All Dma size = " + (this.DMAinfo.m_readoutEPOut.m_bufferNb * this.DMAinfo.m_readoutEPOut.m_bufferSize) + "\n";
                // UART sections appear only when getDmaInfo requested the 8-byte reply, which
                // depends on the firmware version.
                if (dma_uart)
                {
                    // UART dma info
                    Int32 uartPacketSize;
                    // IN dma infos
                    x_str += "\nUART to USB :\n";
                    uartPacketSize = this.SerialComEPIn.MaxPacketSize / (this.SerialComEPIn.SSMaxBurst + 1);
                    x_str += "  - EP = 0x" + this.SerialComEPIn.Address.ToString("X") + "\n";
                    x_str += "  - Packet Size = " + uartPacketSize + "\n";
                    x_str += "  - Burst Len = " + (this.SerialComEPIn.SSMaxBurst + 1) + "\n";
                    x_str += "  - Max Packet Size = " + ((this.SerialComEPIn.SSMaxBurst + 1) * uartPacketSize) + "\n";
                    x_str += "  - Dma buffer size = " + this.DMAinfo.m_serialComEPIn.m_bufferUSBPacketMultiple + " x PacketSize = " + this.DMAinfo.m_serialComEPIn.m_bufferSize + "\n";
                    x_str += "  - Dma buffers nb = " + this.DMAinfo.m_serialComEPIn.m_bufferNb + "\n";
                    x_str += "  - All Dma size = " + (this.DMAinfo.m_serialComEPIn.m_bufferNb * this.DMAinfo.m_serialComEPIn.m_bufferSize) + "\n";

                    // OUT dma infos
                    x_str += "\nUSB to UART:\n";
                    uartPacketSize = this.SerialComEPOut.MaxPacketSize / (this.SerialComEPOut.SSMaxBurst + 1);
                    x_str += "  - EP = 0x" + this.SerialComEPOut.Address.ToString("X") + "\n";
                    x_str += "  - Packet Size = " + uartPacketSize + "\n";
                    x_str += "  - Burst Len = " + (this.SerialComEPOut.SSMaxBurst + 1) + "\n";
                    x_str += "  - Max Packet Size = " + ((this.SerialComEPOut.SSMaxBurst + 1) * uartPacketSize) + "\n";
                    x_str += "  - Dma buffer size = " + this.DMAinfo.m_serialComEPOut.m_bufferUSBPacketMultiple + " x PacketSize = " + this.DMAinfo.m_serialComEPOut.m_bufferSize + "\n";
                    x_str += "  - Dma buffers nb = " + this.DMAinfo.m_serialComEPOut.m_bufferNb + "\n";
                    x_str += "  - All Dma size = " + (this.DMAinfo.m_serialComEPOut.m_bufferNb * this.DMAinfo.m_serialComEPOut.m_bufferSize) + "\n";
                }
                res = true;
            }
            return res;
        }
        /// <summary>
        /// Set by selectDevice for the application product ID; null when the version request failed
        /// or another device was selected, which makes enableLed return false and getDmaInfo skip
        /// the UART bytes.
        /// </summary>
        public VersionNumber    FX3FwVersion            { get; private set; }

        /// <summary>
        /// Stays -1 after selectDevice unless the serial channel was detected; setNull puts it back
        /// to -1.
        /// </summary>
        public int      DeviceIndex { get; private set; } = -1;
        public UFE_IUsbDeviceList Devices { get; private set; }
        public UFE_ICyUsbDevice   Device { get; private set; }
        public UFE_ICyControlEndPoint EndPointCtrl { get; private set; }
        public UFE_ICyUsbEndPoint ReadoutEPOut        { get; private set; }
        public UFE_ICyUsbEndPoint ReadoutEPIn         { get; private set; }
        public UFE_ICyUsbEndPoint SerialComEPOut        { get; private set; }
        public UFE_ICyUsbEndPoint SerialComEPIn         { get; private set; }

        /// <summary>
        /// MaxPacketSize covers a whole burst, so dividing by the burst length gives one packet,
        /// e.g. 16384 / (15 + 1) = 1024; throws NullReferenceException if ReadoutEPIn is null.
        /// </summary>
        public int ReadoutEPInPacketSize {
            get { return ReadoutEPIn.MaxPacketSize / (ReadoutEPIn.SSMaxBurst + 1); }
        }
        public int ReadoutEPOutPacketSize {
            get { return ReadoutEPOut.MaxPacketSize / (ReadoutEPOut.SSMaxBurst + 1); }
        }

        /// <summary>
        /// Vendor IDs used as the device-list filter and tested in selectDevice; the first vendor
        /// ID together with the product ID marks the application firmware.
        /// </summary>
        private const short m_dramedorVendorID = 0x206B;
        private const short m_dramedorProductID = 0x0C00;
        private const short m_cypressVendorID = 0x04B4;
        
        /// <summary>
        /// Both add/remove handlers are required and throw NullReferenceException when null; the
        /// selection callback and serial flag are optional.
        /// </summary>
        public UFE_USB(UsbAddRemoveHandler x_deviceAttached, UsbAddRemoveHandler x_deviceRemoved, Action<Boolean, Byte> x_FEBselected = null, Boolean x_onSerial  = false)
        {
            if (x_deviceAttached == null)
            {
                throw new NullReferenceException("The UsbAddRemoveHandler 'x_deviceAttached' in UFE_USB is null");
            }
            if (x_deviceRemoved == null)
            {
                throw new NullReferenceException("The UsbAddRemoveHandler 'x_deviceRemoved' in UFE_USB is null");
            }
            // The vendor filter only reaches the Linux list; the factory builds the Windows list
            // without it.
            var vendorsIds = new short[] { m_dramedorVendorID, m_cypressVendorID };
            
            this.Devices = UFE_USBDeviceListFactory.CreateDeviceList(vendorsIds);
            Devices.DeviceAttached += x_deviceAttached;
            Devices.DeviceRemoved += x_deviceRemoved;
            this.OnSerial = x_onSerial;
            this.OnSerialDetected = false;
            m_FEBselected = x_FEBselected;
        }
        

        #region Dispose -------------------------
        /// <summary>
        /// Disposes the device list once and clears the device and endpoint references; a second
        /// call skips the list because it is already null.
        /// </summary>
        public void Dispose()
        {
            if(Devices != null)
            {
                Devices.Dispose();
                Devices = null;
            }
            Device = null;
            EndPointCtrl = null;
            ReadoutEPOut = null;
            ReadoutEPIn = null;
            SerialComEPOut = null;
            SerialComEPIn = null;
        }
        #endregion

        #region Init EndPoints
        /// <summary>
        /// Any endpoint may be absent (the Cypress bootloader has no bulk endpoint), so each one
        /// is checked.
        /// </summary>
        public void setEndPoint(UInt32 x_msReadoutTimeout = 1000)
        {
            // Addresses follow the USB convention where bit 7 marks IN: 1 and 2 are OUT endpoints,
            // 129 (0x80 + 1) and 130 (0x80 + 2) are IN endpoints. Readout endpoints take the
            // caller's timeout, serial ones a fixed 2000 and the control endpoint 1000.
            this.ReadoutEPOut = Device.EndPointOf((Byte)1);
            if (this.ReadoutEPOut != null)
            {
                this.ReadoutEPOut.TimeOut = x_msReadoutTimeout;
            }

            this.ReadoutEPIn = Device.EndPointOf((Byte)129);
            if (this.ReadoutEPIn != null)
            {
                this.ReadoutEPIn.TimeOut = x_msReadoutTimeout;
            }

            this.SerialComEPIn = Device.EndPointOf((Byte)130);
            if (this.SerialComEPIn != null)
            {
                this.SerialComEPIn.TimeOut = 2000;
            }

            this.SerialComEPOut = Device.EndPointOf((Byte)2);
            if (this.SerialComEPOut != null)
            {
                this.SerialComEPOut.TimeOut = 2000;
            }

            this.EndPointCtrl = Device.ControlEndPt;
            this.EndPointCtrl.TimeOut = 1000;
        }
        /// <summary>
        /// Returns the object to the no-device state, zeroing all DMA info, without touching the
        /// device list or its handlers.
        /// </summary>
        public void setNull()
        {
            this.DeviceIndex = -1;
            this.m_serial = null;
            this.Device = null;
            this.ReadoutEPIn = null;
            this.ReadoutEPOut = null;
            this.SerialComEPIn = null;
            this.SerialComEPOut = null;
            this.EndPointCtrl = null;
            clearDMAinfo();
            this.OnSerialDetected = false;
        }
        /// <summary>
        /// Parses the number before the first ':' of a device string such as the Windows wrapper's
        /// ToString, e.g. "5:1234-00AB" gives 5; Convert.ToByte throws on a non-numeric part or a
        /// value above 255.
        /// </summary>
        public static byte getBusId(String x_devNameText)
        {
            return Convert.ToByte(x_devNameText.Split(':')[0]);
        }

        /// <summary>
        /// True only for a non-null device matching both the vendor and the product constant.
        /// </summary>
        public static bool IsApplicationPID(UFE_IUsbDevice x_device)
        {
            return x_device != null && x_device.VendorID == m_dramedorVendorID && x_device.ProductID == m_dramedorProductID;
        }

        /// <summary>
        /// Resets serial, version and application flags first, so a failed or partial selection
        /// does not keep the previous device's values for them. An index past the end returns false
        /// and clears Device only when the list is empty. Otherwise true is returned even when the
        /// entry is null or has another vendor ID, in which case Device keeps its previous value.
        /// </summary>
        public bool selectDevice(Byte x_deviceIndex, Boolean x_febSelectedInvoke = true)
        {
            this.DeviceIndex = -1;
            this.m_serial = null;
            this.IsApplicationPIDrunning = false;
            this.OnSerialDetected = false;
            this.FX3FwVersion = null;
            
            if (x_deviceIndex >= Devices.Count)
            {
                if (Devices.Count == 0)
                {
                    this.Device = null;
                }
                return false;
            }
            
            UFE_IUsbDevice myUsbDevice = Devices[x_deviceIndex];
            
            if (myUsbDevice != null)
            {
                if (myUsbDevice.VendorID == m_dramedorVendorID)
                {
                    // The cast throws InvalidCastException if the list produced a plain device
                    // wrapper rather than a Cy one.
                    this.Device = (UFE_ICyUsbDevice)myUsbDevice;
                    // Endpoints are bound before getDmaInfo, which needs the readout and serial
                    // endpoints to compute buffer sizes.
                    this.getEndpointsOfNode(this.Device.UsbTree);
                    this.IsApplicationPIDrunning = myUsbDevice.ProductID == m_dramedorProductID;

                    if (this.IsApplicationPIDrunning)
                    {
                        // App device, but not the bootloader
                        this.FX3FwVersion = this.getVersion();

                        // The version must be read first: getDmaInfo decides from it whether to
                        // request the UART bytes.
                        Boolean uart;
                        this.getDmaInfo(out uart);

                        // The serial channel opens only when the firmware reports UART DMA and the
                        // caller asked for serial at construction.
                        if(uart && this.OnSerial)
                        {
                            this.m_serial = new UFE_SerialCom(this);
                            this.OnSerialDetected = true;
                            DeviceIndex = x_deviceIndex;
                        }
                    }
                }
                else if (myUsbDevice.VendorID == m_cypressVendorID)
                {
                    // For this vendor the endpoints are bound, but version, DMA info and serial
                    // stay unset and IsApplicationPIDrunning stays false.
                    this.Device = (UFE_ICyUsbDevice)myUsbDevice;
                    this.getEndpointsOfNode(this.Device.UsbTree);
                }
            }
            // The callback gets the requested index even when DeviceIndex stayed -1.
            if(x_febSelectedInvoke)
            {
                m_FEBselected?.Invoke(this.IsApplicationPIDrunning, x_deviceIndex);
            }
            
            return true;
        }

        /// <summary>
        /// Depth-first walk of the device tree; each leaf that has an endpoint and whose name lacks
        /// "Control" triggers setEndPoint with the default timeout, which re-queries all four
        /// endpoints, so several matching leaves just repeat the same lookup.
        /// </summary>
        private void getEndpointsOfNode(UFE_IUsbTreeNode x_devTree)
        {
            if (x_devTree.Nodes.Count > 0)
            {
                foreach (UFE_IUsbTreeNode node in x_devTree.Nodes)
                {
                    getEndpointsOfNode(node);
                }
            }
            else
            {
                if (x_devTree.EndPoint != null && !x_devTree.FriendlyName.Contains("Control"))
                {
                    this.setEndPoint();
                }
            }
        }
        /// <summary>
        /// The command travels in the setup fields (class request 0x23, Value 2); the one-byte data
        /// stage is read from the device and its outcome is discarded.
        /// </summary>
        public void wrappupEP2InDMA()
        {
            this.Device.ControlEndPt.ReqType = Const.REQ_CLASS;
            this.Device.ControlEndPt.Target = Const.TGT_ENDPT;
            this.Device.ControlEndPt.ReqCode = 0x23; //CMD
            this.Device.ControlEndPt.Value = 0x02;
            this.Device.ControlEndPt.Index = 0x0;
            Byte[] buffer = new Byte[1];
            Int32 count = 1;
            this.Device.ControlEndPt.Read(buffer, ref count);
        }

        /// <summary>
        /// Same request shape as wrappupEP2InDMA with request code 0x30 and Value 1; the transfer
        /// result is ignored.
        /// </summary>
        public void Reconnect()
        {
            this.Device.ControlEndPt.ReqType = Const.REQ_CLASS;
            this.Device.ControlEndPt.Target = Const.TGT_ENDPT;
            this.Device.ControlEndPt.ReqCode = 0x30; //CMD
            this.Device.ControlEndPt.Value = 0x01;
            this.Device.ControlEndPt.Index = 0x0;
            Byte[] buffer = new Byte[1];
            Int32 count = 1;
            this.Device.ControlEndPt.Read(buffer, ref count);
        }
        /// <summary>
        /// Only endpoint numbers 1 and 2 are accepted; 0 or anything above 2 throws before any
        /// transfer, and the number is sent as the request Value.
        /// </summary>
        public void resetEPxInDMA(Byte x_ep)
        {
            if (x_ep == 0 || x_ep > 2)
            {
                throw new IndexOutOfRangeException("Reset EPIN DMA : EP must be set between 1 and 2");
            }

            this.Device.ControlEndPt.ReqType = Const.REQ_CLASS;
            this.Device.ControlEndPt.Target = Const.TGT_ENDPT;
            this.Device.ControlEndPt.ReqCode = 0x24; //CMD
            this.Device.ControlEndPt.Value = x_ep;
            this.Device.ControlEndPt.Index = 0x0;
            Byte[] buffer = new Byte[1];
            Int32 count = 1;
            this.Device.ControlEndPt.Read(buffer, ref count);
        }
        /// <summary>
        /// Returns null when the two-byte read fails; otherwise the second byte is the first
        /// VersionNumber argument and the first byte the second, e.g. reply {0x02, 0x01} gives
        /// VersionNumber(1, 2).
        /// </summary>
        private VersionNumber getVersion()
        {
            VersionNumber hwVersion = null;
            this.Device.ControlEndPt.ReqType = Const.REQ_CLASS;
            this.Device.ControlEndPt.Target = Const.TGT_ENDPT;
            this.Device.ControlEndPt.ReqCode = 0x20; //CMD
            this.Device.ControlEndPt.Value = 0x0;
            this.Device.ControlEndPt.Index = 0x0;
            Byte[] buffer = new Byte[2];
            Int32 count = 2;
            if (this.Device.ControlEndPt.Read(buffer, ref count))
            {
                hwVersion = new VersionNumber((UInt16)buffer[1], (UInt16)buffer[0]);
            }
            return hwVersion;
        }

        /// <summary>
        /// Requires a firmware version above 0.1, otherwise returns false without sending anything.
        /// The Value is inverted: enabling sends 0, disabling sends 1; true only when the read
        /// succeeds.
        /// </summary>
        public Boolean enableLed(Boolean x_enable)
        {
            Boolean res = false;
            if (this.FX3FwVersion != null && this.FX3FwVersion > new VersionNumber(0,1))
            {
                this.Device.ControlEndPt.ReqType = Const.REQ_CLASS;
                this.Device.ControlEndPt.Target = Const.TGT_ENDPT;
                this.Device.ControlEndPt.ReqCode = 0x22; //CMD
                this.Device.ControlEndPt.Value = (UInt16)(x_enable ? 0x0 : 0x1);
                this.Device.ControlEndPt.Index = 0x0;
                Byte[] buffer = new Byte[1];
                Int32 count = 1;
                if (this.Device.ControlEndPt.Read(buffer, ref count))
                {
                    res = true;
                }
            }
            return res;
        }
        /// <summary>
        /// Reads the firmware's DMA layout into m_DMAinfo. Firmware above 0.1 is asked for 8 bytes
        /// (readout IN, readout OUT, UART IN, UART OUT, each as packet multiple then buffer count),
        /// older firmware for 4 bytes covering the readout pair; x_uart reports which. Byte sizes
        /// are packet size times multiple, e.g. multiple 4 with 1024-byte packets gives 4096.
        /// </summary>
        private Boolean getDmaInfo(out Boolean x_uart)
        {
            Boolean res = false;
            this.Device.ControlEndPt.ReqType = Const.REQ_CLASS;
            this.Device.ControlEndPt.Target = Const.TGT_ENDPT;
            this.Device.ControlEndPt.ReqCode = 0x21; //CMD
            this.Device.ControlEndPt.Value = 0x0;
            this.Device.ControlEndPt.Index = 0x0;
            x_uart = (this.FX3FwVersion != null && this.FX3FwVersion > new VersionNumber(0, 1));
            Int32 dataLen = x_uart ? 8 : 4;
            Byte[] buffer = new Byte[dataLen];

            if (this.Device.ControlEndPt.Read(buffer, ref dataLen))
            {
                // EP readout
                m_DMAinfo.m_readoutEPIn.m_bufferUSBPacketMultiple = buffer[0];
                m_DMAinfo.m_readoutEPIn.m_bufferNb = buffer[1];
                m_DMAinfo.m_readoutEPIn.m_bufferSize = (UInt32)(this.ReadoutEPInPacketSize * buffer[0]);
                
                // UPLOAD (out) readout
                m_DMAinfo.m_readoutEPOut.m_bufferUSBPacketMultiple = buffer[2];
                m_DMAinfo.m_readoutEPOut.m_bufferNb = buffer[3];
                m_DMAinfo.m_readoutEPOut.m_bufferSize = (UInt32)(this.ReadoutEPOutPacketSize * buffer[2]);

                // UART //
                if(x_uart)
                {
                    Int32 uartPacketSize;
                    
                    // EP UART IN
                    uartPacketSize = this.SerialComEPIn.MaxPacketSize / (this.SerialComEPIn.SSMaxBurst + 1);
                    
                    m_DMAinfo.m_serialComEPIn.m_bufferUSBPacketMultiple = buffer[4];
                    m_DMAinfo.m_serialComEPIn.m_bufferNb = buffer[5];
                    m_DMAinfo.m_serialComEPIn.m_bufferSize = (UInt32)(uartPacketSize * buffer[4]);

                    // UPLOAD (out) UART
                    uartPacketSize = this.SerialComEPOut.MaxPacketSize / (this.SerialComEPOut.SSMaxBurst + 1);

                    m_DMAinfo.m_serialComEPOut.m_bufferUSBPacketMultiple = buffer[6];
                    m_DMAinfo.m_serialComEPOut.m_bufferNb = buffer[7];
                    m_DMAinfo.m_serialComEPOut.m_bufferSize = (UInt32)(uartPacketSize * buffer[6]);
                }
                else
                {
                    // Without UART data only the serial entries are cleared, keeping the readout
                    // values just stored.
                    this.clearDMAinfo(true);
                }

                res = true;
            }
            else
            {
                //if timeout error, clear for partial detection
                this.clearDMAinfo();
            }
            return res;
        }
        /// <summary>
        /// With x_uartOnly the readout entries are kept and only the serial ones zeroed; the
        /// default zeroes all four.
        /// </summary>
        private void clearDMAinfo(Boolean x_uartOnly = false)
        {
            if(!x_uartOnly)
            {
                m_DMAinfo.m_readoutEPIn.m_bufferUSBPacketMultiple = 0;
                m_DMAinfo.m_readoutEPIn.m_bufferNb = 0;
                m_DMAinfo.m_readoutEPIn.m_bufferSize = 0;

                m_DMAinfo.m_readoutEPOut.m_bufferUSBPacketMultiple = 0;
                m_DMAinfo.m_readoutEPOut.m_bufferNb = 0;
                m_DMAinfo.m_readoutEPOut.m_bufferSize = 0;
            }
            

            m_DMAinfo.m_serialComEPIn.m_bufferUSBPacketMultiple = 0;
            m_DMAinfo.m_serialComEPIn.m_bufferNb = 0;
            m_DMAinfo.m_serialComEPIn.m_bufferSize = 0;

            m_DMAinfo.m_serialComEPOut.m_bufferUSBPacketMultiple = 0;
            m_DMAinfo.m_serialComEPOut.m_bufferNb = 0;
            m_DMAinfo.m_serialComEPOut.m_bufferSize = 0;
        }
        #endregion
    }
}
