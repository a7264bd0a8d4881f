using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Bootloader;
using UFE_PritaRel.ThreadSync;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.USB;

namespace PritaRel.Board
{
    /// <summary>
    /// This class manages the BoardLink between UFE GUI and UFE firmware using the USB physical interface
    /// </summary>
    public class USBBoardLink : BoardLink, IDisposable
    {
        /// <summary>
        /// This action is triggered when a device is selected (device list index, invoke flag)
        /// </summary>
        public event Action<byte, bool> OnUsbDeviceSelect;

        /// <summary>
        /// This action is triggered when a USB device is plugged in
        /// </summary>
        public event Action OnDeviceAttached;

        /// <summary>
        /// This action is triggered when a USB device is plugged out
        /// </summary>
        public event Action OnDeviceDetached;

        /// <summary>
        /// This action is triggered at the end of a FX3 upgrade, with its result message
        /// </summary>
        public event Action<string> OnFx3UpgradeDone;

        /// <summary>
        /// This action is triggered during a FX3 upgrade, with its progress and step
        /// </summary>
        public event Action<byte, string> OnFx3UpgradeStatus;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="x_dataTree">The generic GUI settings element</param>
        /// <param name="x_settings">The setting from the 'App-Settings.json' file</param>
        /// <param name="x_protocolCreator">The protocol injection with dependancy injection (usually an application protocol built on UFE_USBProtocol)</param>
        /// <param name="x_mainThread">The parent thread</param>
        /// <param name="x_userInput">The UFE user settings</param>
        /// <param name="x_isAutoBoardIdEnabled">The function pointer to get to know if the Board ID is taken from the selected board</param>
        public USBBoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, Func<UFE_USB, UFE_Protocol> x_protocolCreator,
            MainThread x_mainThread, UserInput x_userInput, Func<bool> x_isAutoBoardIdEnabled = null) : base(x_dataTree, x_settings, x_mainThread, x_userInput)
        {
            //Check the function pointer Func<,> x_protocolCreator
            if (x_protocolCreator == null)
                throw new NullReferenceException("The protocolCreator 'x_protocolCreator' in BoardLink is null");
            //Check the function pointer Func<,> x_isAutoBoardIdEnabled
            if (x_isAutoBoardIdEnabled == null) m_isAutoBoardIdEnabled = () => { return false; };
            else m_isAutoBoardIdEnabled = x_isAutoBoardIdEnabled;

            IsUSB = true;

            //Create the USB object (the protocol goes through its serial endpoints)
            USB = new UFE_USB(handleDeviceAttached, handleDeviceRemoved, null, true);

            //Create the protocol
            Protocol = x_protocolCreator(USB);
            if (Protocol == null) throw new InvalidOperationException("Failed to create protocol");

            //Create the FPGA communication thread
            ReadoutSyncThread = new UFE_ThreadUniSyncIO(USB, handleEndReadout, StopAcquisition, x_settings.Configuration.ResetDAQTimeOn1stXferByte);

            //Create the FX3 bootloader tools
            m_fx3Tools = new Fx3Tools(this, x_message => OnFx3UpgradeDone?.Invoke(x_message), (x_value, x_message) => OnFx3UpgradeStatus?.Invoke(x_value, x_message));
        }

        //This function pointer is used in order to know if the Board ID is read from the selected board
        private readonly Func<bool> m_isAutoBoardIdEnabled;

        // flag to detect redundant calls
        private bool disposedValue = false;
        #region Private Members
        private readonly Fx3Tools m_fx3Tools;
        /// <summary>
        /// Device list index last given to SelectUsbDevice (-1 if none)
        /// </summary>
        private int m_selectedIndex = -1;
        /// <summary>
        /// True when the selected device is to leave the bus and come back (ReConnect, FX3 upgrade):
        /// the device that comes back is then selected
        /// </summary>
        private bool m_reconnectPending = false;
        /// <summary>
        /// Board ID of each device of the list, as read by GetAllDevicesBoardId (-1 if not read)
        /// </summary>
        private List<int> m_devicesBoardId = new List<int>();
        private UdpClient m_udpClient;
        #endregion

        /// <summary>
        /// Access to low level USB methods
        /// </summary>
        public UFE_USB USB { get; }

        /// <summary>
        /// Accessor for FX3 version of the specific BoardLink class
        /// </summary>
        protected override VersionNumber FX3Version { get => USB?.FX3FwVersion ?? new VersionNumber(0, 0); }

        /// <summary>
        /// FX3 firmware version of the selected device (null if none)
        /// </summary>
        public VersionNumber FX3FwVersion { get => USB?.FX3FwVersion; }

        /// <summary>
        /// Status of underlying USB board availability
        /// </summary>
        public bool HasDevice { get => DeviceIndex != -1; }

        /// <summary>
        /// Index of the connected USB device in the list (-1 if none)
        /// </summary>
        public int DeviceIndex { get => USB?.DeviceIndex ?? -1; }

        /// <summary>
        /// Board ID of the connected USB device (-1 if none)
        /// </summary>
        public int UsbDeviceBoardId { get; private set; } = -1;

        /// <summary>
        /// True when GetAllDevicesBoardId has read a Board ID on every device of the list
        /// </summary>
        public bool HasAllBoardId { get => m_devicesBoardId.Count > 0 && m_devicesBoardId.Count == USB.Devices.Count && m_devicesBoardId.All(x_id => x_id >= 0); }

        /// <summary>
        /// Interface to USB device list (inherit from BoardLink class)
        /// </summary>
        /// <returns>List of all available USB devices</returns>
        public override string[] GetDevicesList()
        {
            List<string> l_outList = new List<string>();
            for (int deviceIndex = 0; deviceIndex < USB.Devices.Count; deviceIndex++)
            {
                UFE_IUsbDevice l_device = USB.Devices[deviceIndex];
                // The Board ID is shown once GetAllDevicesBoardId has read it.
                string l_boardId = GetBoardId((byte)deviceIndex) >= 0 ? $", BoardId={GetBoardId((byte)deviceIndex)}" : "";
                l_outList.Add($"{deviceIndex}: {l_device} [{l_device.FriendlyName}]{l_boardId}");
            }
            return l_outList.ToArray();
        }

        /// <summary>
        /// Interface to single string with devices list
        /// </summary>
        /// <returns>Returns a single string containing the whole list of USB devices ("" if none)</returns>
        public string GetUsbDevices()
        {
            return string.Join("\n", GetDevicesList());
        }

        #region USB High level commands
        /// <summary>
        /// Select a device of the USB list and connect to its board
        /// </summary>
        /// <param name="x_deviceListIndex">The USB device index in the list</param>
        /// <param name="x_invokeEvent">Boolean in order to stop 'OnUsbDeviceSelect' function chain</param>
        /// <returns>True if a board is connected on the selected device</returns>
        public bool SelectUsbDevice(byte x_deviceListIndex, bool x_invokeEvent = true)
        {
            bool l_connected = false;
            bool l_inList = false;
            m_reconnectPending = false;
            UsbDeviceBoardId = -1;
            try
            {
                l_inList = USB.selectDevice(x_deviceListIndex);
            }
            catch (Exception l_e)
            {
                // The device is kept as selected: it may still be the bootloader, checked below.
                l_inList = x_deviceListIndex < USB.Devices.Count;
                UserInput.Show(l_e, "Exception during USB device select");
            }

            if (l_inList)
            {
                m_selectedIndex = x_deviceListIndex;
                if (HasDevice)
                {
                    if (m_settings.FX3.DisableLed)
                        EnableLed(false);
                    //Check BoardID
                    UsbDeviceBoardId = GetUsbBoardId();
                    if (UsbDeviceBoardId >= 0)
                    {
                        if (m_isAutoBoardIdEnabled())
                            SetBoardId((byte)UsbDeviceBoardId, true);
                        //Get connected board's status info
                        if (ReadStatus())
                        {
                            GetFirmwareVersion(out string _);//Update device's FW version
                        }
                        l_connected = true;
                    }
                    else
                    {
                        OnFirmwareVersionGotHandler("", "");
                    }
                }
                else
                {
                    // No board behind this device: either the Cypress bootloader or no application firmware.
                    OnFirmwareVersionGotHandler("", "");
                    GuiEnabled(UFE_Bootloader.checkBootLoader(USB) ? GuiEnable.Bootloader : GuiEnable.NoFEBselected);
                }
                OnUsbDeviceSelect?.Invoke(x_deviceListIndex, x_invokeEvent);
            }
            else
            {
                m_selectedIndex = -1;
                OnFirmwareVersionGotHandler("", "");
                GuiEnabled(GuiEnable.NoFEBselected);
                // The console program reports it with the device list.
                throw new ArgumentException($"The device index #{x_deviceListIndex} can not be selected from the USB list");
            }
            return l_connected;
        }

        /// <summary>
        /// Select the USB device whose board has the given Board ID (Board IDs are read first if needed)
        /// </summary>
        /// <param name="x_boardId">The Board ID</param>
        /// <returns>True if a board is connected on the selected device</returns>
        public bool SelectUsbDeviceFromBoardId(byte x_boardId)
        {
            if (!HasAllBoardId)
                GetAllDevicesBoardId();
            int l_index = m_devicesBoardId.IndexOf(x_boardId);
            if (l_index < 0)
            {
                UserInput.Show($"No USB device with Board ID #{x_boardId} is found", "Error during USB device select", MessageSeverity.ERROR);
                return false;
            }
            return SelectUsbDevice((byte)l_index, true);
        }

        /// <summary>
        /// Read the Board ID of every device of the USB list, then go back to the selected device
        /// </summary>
        public void GetAllDevicesBoardId()
        {
            GuiEnabled(GuiEnable.AllDisabled);
            List<int> l_boardIds = new List<int>();
            for (int deviceIndex = 0; deviceIndex < USB.Devices.Count; deviceIndex++)
            {
                int l_boardId = -1;
                try
                {
                    // Only a device with a board behind it (serial endpoints open) can answer.
                    if (USB.selectDevice((byte)deviceIndex, false) && USB.DeviceIndex == deviceIndex)
                        l_boardId = Protocol.getBoardId();
                }
                catch (Exception l_e)
                {
                    Trace.WriteLine($"Link:Get Board ID on USB device #{deviceIndex}: {l_e.Message}");
                }
                l_boardIds.Add(l_boardId);
            }
            m_devicesBoardId = l_boardIds;

            //Go back to the selected device
            try
            {
                if (m_selectedIndex >= 0 && USB.selectDevice((byte)m_selectedIndex, false))
                {
                    if (m_settings.FX3.DisableLed)
                        EnableLed(false);
                }
                else
                    USB.setNull();
            }
            catch (Exception l_e)
            {
                UserInput.Show(l_e, "Exception during USB device select");
            }
            GuiEnabled(IsTransferingData ? GuiEnable.DaqStarted : GuiEnable.AllEnabled);
        }

        /// <summary>
        /// Board ID of a device of the USB list, as read by GetAllDevicesBoardId
        /// </summary>
        /// <param name="x_deviceListIndex">The USB device index in the list</param>
        /// <returns>The Board ID, -1 if not known</returns>
        public int GetBoardId(byte x_deviceListIndex)
        {
            return x_deviceListIndex < m_devicesBoardId.Count ? m_devicesBoardId[x_deviceListIndex] : -1;
        }

        /// <summary>
        /// Interface to 'getBoardId' function of the protocol on the selected device
        /// </summary>
        /// <returns>Returns Board ID as numeric (-1 on error)</returns>
        private int GetUsbBoardId()
        {
            int l_returnBoardId = -1;
            GuiEnabled(GuiEnable.AllDisabled);
            //Send get board ID command
            try
            {
                l_returnBoardId = Protocol.getBoardId();
            }
            catch (Exception l_exc)
            {
                if (l_exc is ProtocolException prot)//Error of protocol checked at low level class
                {
                    UserInput.Show(prot.Message, "Error during 'Get Board ID' protocol communication", MessageSeverity.ERROR);
                }
                else
                {
                    UserInput.Show(l_exc, "Exception during 'Get Board ID' command");
                }
            }
            GuiEnabled(IsTransferingData ? GuiEnable.DaqStarted : GuiEnable.AllEnabled);

            return l_returnBoardId;
        }

        /// <summary>
        /// Ask the FX3 of the selected device to disconnect and connect again on USB; the device is
        /// selected again when it comes back.
        /// </summary>
        public void ReConnect()
        {
            if (USB.Device == null)
            {
                UserInput.Show("No USB device is selected", "Error during USB Reconnect", MessageSeverity.ERROR);
                return;
            }
            try
            {
                m_reconnectPending = true;
                USB.Reconnect();
            }
            catch (Exception l_exc)
            {
                m_reconnectPending = false;
                UserInput.Show(l_exc, "Exception during 'Reconnect' command");
            }
        }

        /// <summary>
        /// Start the FX3 upgrade (the selected device must run the Cypress bootloader); the end is
        /// given by OnFx3UpgradeDone
        /// </summary>
        /// <param name="x_filename">Filename of .img file to be used</param>
        public void Fx3Upgrade(string x_filename)
        {
            // The device leaves the bus and comes back (boot programmer) during the upgrade.
            m_reconnectPending = true;
            m_fx3Tools.Fx3Upgrade(x_filename, m_settings.FX3.BootProgrammerWait);
        }

        /// <summary>
        /// Interface to 'getDmaSize' function of USB class
        /// </summary>
        /// <param name="x_str">The DMA description</param>
        /// <returns>True if the DMA information is read</returns>
        public bool GetDmaSize(ref string x_str)
        {
            if (USB.Device == null)
                return false;
            try
            {
                return USB.getDmaSize(out x_str);
            }
            catch (Exception l_exc)
            {
                UserInput.Show(l_exc, "Exception during 'Get DMA Size' command");
            }
            return false;
        }

        /// <summary>
        /// Interface to 'enableLed' function of USB class
        /// </summary>
        /// <param name="x_enable">True to switch the LED on</param>
        /// <returns>True if the command is done</returns>
        public bool EnableLed(bool x_enable)
        {
            if (USB.Device == null)
                return false;
            try
            {
                return USB.enableLed(x_enable);
            }
            catch (Exception l_exc)
            {
                UserInput.Show(l_exc, "Exception during 'Enable LED' command");
            }
            return false;
        }

        /// <summary>
        /// A device is plugged in
        /// </summary>
        private void handleDeviceAttached()
        {
            m_devicesBoardId.Clear();
            OnDeviceAttached?.Invoke();
            // A device that comes back is added at the end of the list. It is selected on the main
            // thread, as the GUI's requests are: requests from two threads take each other's answers.
            if (m_reconnectPending && USB.Device == null && USB.Devices.Count > 0)
                MainThread.RunOnMainThread(() => SelectUsbDevice((byte)(USB.Devices.Count - 1), true));
        }

        /// <summary>
        /// A device is plugged out
        /// </summary>
        private void handleDeviceRemoved()
        {
            m_devicesBoardId.Clear();
            //Find where the selected device stands now in the list (-1 if it is the one that left)
            int l_newIndex = -1;
            for (int deviceIndex = 0; deviceIndex < USB.Devices.Count; deviceIndex++)
            {
                if (USB.Devices[deviceIndex] == USB.Device)
                    l_newIndex = deviceIndex;
            }
            if (USB.Device != null && l_newIndex < 0)
            {
                //Forget the device that left
                USB.setNull();
                m_selectedIndex = -1;
                UsbDeviceBoardId = -1;
                OnFirmwareVersionGotHandler("", "");
                GuiEnabled(GuiEnable.NoFEBselected);
            }
            else if (l_newIndex >= 0 && l_newIndex != m_selectedIndex)
            {
                //A device before it left: select it again at its new index
                m_selectedIndex = l_newIndex;
                USB.selectDevice((byte)l_newIndex, false);
            }
            OnDeviceDetached?.Invoke();
        }
        #endregion

        #region Data Acq Management stuff
        /// <summary>
        /// Start DAQ from USB device with a streaming FileWriter class
        /// </summary>
        /// <param name="x_daqFilename">The DAQ file</param>
        /// <param name="x_daqOptions">The DAQ options (see also 'DaqOptions' enumerator)</param>
        /// <param name="x_onStopDaq">Callback function for DAQ completion</param>
        /// <returns>True if the DAQ is started</returns>
        public override bool StartAsyncAcquisition(string x_daqFilename, DaqOptions x_daqOptions = DaqOptions.None, Action x_onStopDaq = null)
        {
            DaqOptions l_options = x_daqOptions;//Save local options
            //Define task to evaluate after 'on start DAQ'
            Func<bool> l_checkAndStartThread = () =>
            {
                // With StartRequestOnly, only the start request is sent and no file is written.
                if (false == Convert.ToBoolean(this.Board.UsbEthSettings.StartRequestOnly.Value))
                {
                    m_onStopDaq = x_onStopDaq;
                    ulong l_fileSizeLimit = Convert.ToUInt64(this.Board.UsbEthSettings.FileLimitKB.Value) * 1024;
                    if (!checkDaqFileStart(x_daqFilename, l_options, l_fileSizeLimit))
                    {
                        return false;
                    }

                    //UDP readout: the data also goes to the UDP address of the settings
                    m_udpClient?.Close();
                    m_udpClient = null;
                    if ((l_options & DaqOptions.UDPReadout) != 0)
                    {
                        m_udpClient = new UdpClient(new IPEndPoint(new IPAddress(m_settings.Readout.UDPsettings.LocalIP), 0));
                        m_udpClient.Connect(new IPAddress(m_settings.Readout.UDPsettings.IPaddress), m_settings.Readout.UDPsettings.Port);
                    }

                    //Invoke on DAQ start handler
                    OnDaqBeforeStartHandler();
                    //Disable all graphics on GUI
                    GuiEnabled(GuiEnable.AllDisabled);
                    //Open Write file
                    m_DAQfileStream = File.Open(x_daqFilename, FileMode.Create, FileAccess.Write, FileShare.None);
                    DeviceListEnabled(false);
                    //Readout params
                    ReadoutSyncThread.EPinPacketsPerXfer = Convert.ToInt16(this.Board.UsbEthSettings.Packets.Value);
                    ReadoutSyncThread.EPinPacketSize = Convert.ToUInt16(this.Board.UsbEthSettings.PacketSize.Value);
                    if (Convert.ToUInt32(this.Board.UsbEthSettings.Timeout.Value) == 0)
                        ReadoutSyncThread.EPinTimeout = uint.MaxValue;
                    else
                        ReadoutSyncThread.EPinTimeout = Convert.ToUInt32(this.Board.UsbEthSettings.Timeout.Value);
                    //Add termination protection timeout
                    StopDaqEndEvTimeout = Convert.ToUInt32(this.Board.UsbEthSettings.StopDaqEndTimeout.Value);
                    //Create appropriate file writer thread
                    Writer = null;
                    if ((l_options & DaqOptions.OnlyRamCheck) != 0)
                    {
                        Writer = new UFE_ThreadSyncCheckRAM(m_DAQfileStream);
                    }
                    else if ((l_options & DaqOptions.MonitoringQueue) != 0)
                    {
                        Writer = new UFE_ThreadSyncWriteFileWithQueue(m_DAQfileStream, 5000, l_fileSizeLimit, m_udpClient);
                    }
                    else if (m_udpClient != null)
                    {
                        Writer = new UFE_ThreadSyncWriteFileWithUdp(m_DAQfileStream, l_fileSizeLimit, m_udpClient);
                    }
                    else
                    {
                        Writer = new UFE_ThreadSyncWriteFile(m_DAQfileStream, l_fileSizeLimit);
                    }
                    //Enable error check checkbox
                    ReadoutSyncThread.CheckTimeoutErrors = ((l_options & DaqOptions.TimeoutErrorCheck) != 0);
                    //Timeout params
                    ReadoutSyncThread.StopOnTimeout = Convert.ToBoolean(this.Board.UsbEthSettings.StopOnTimeout.Value);
                    ReadoutSyncThread.AutoResetOnTimeout = Convert.ToBoolean(this.Board.UsbEthSettings.AutoResetOnTimeout.Value);
                    ReadoutSyncThread.start(Writer);
                }
                return true;
            };

            //Internal BoardLink start async acquisition call
            return StartAsyncAcquisitionBase(x_daqFilename, !HasDevice, l_checkAndStartThread);
        }

        /// <summary>
        /// Stop data acquisition from USB device (inherited from BoardLink class)
        /// </summary>
        public override void StopAcquisition()
        {
            //Internal BoardLink stop acquisition call
            StopAcquisitionBase(!HasDevice);
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Virtual method in order to implement the GC dispose-pattern in derived classes
        /// </summary>
        /// <param name="x_disposing">Boolean with 'true' when dispose, 'false' on GC Finaliser</param>
        protected virtual void Dispose(bool x_disposing)
        {
            if (!disposedValue)
            {
                if (x_disposing)
                {
                    //dispose managed state (managed objects)
                    m_fx3Tools?.Dispose();
                    ReadoutSyncThread?.Dispose();
                    USB?.Dispose();
                    m_DAQfileStream?.Dispose();
                    m_udpClient?.Close();
                }
                disposedValue = true;
            }
            m_DAQfileStream = null;
        }

        /// <summary>
        /// Close BoardLink with definitive autmatic dispose (inherit from IDisposable base class)
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
