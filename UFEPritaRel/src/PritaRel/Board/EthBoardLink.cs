using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Bootloader;
using UFE_PritaRel.Ethernet;
using UFE_PritaRel.ThreadSync;
using UFE_PritaRel.Protocol;

namespace PritaRel.Board
{
    /// <summary>
    /// This class manages the BoardLink between UFE GUI and UFE firmware using the Ethernet physical interface
    /// </summary>
    public class EthBoardLink : BoardLink, IDisposable
    {
        /// <summary>
        /// This action is triggered when a device is selected
        /// </summary>
        public event Action<byte, bool, string> OnEthDeviceSelect;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="x_dataTree">The generic GUI settings element</param>
        /// <param name="x_settings">The setting from the 'App-Settings.json' file</param>
        /// <param name="x_protocolCreator">The protocol injection with dependancy injection (usually, this is a  UFE_draftProtocol or UFE_fsmProtocol)</param>
        /// <param name="x_mainThread">The parent thread</param>
        /// <param name="x_userInput">The UFE user settings</param>
        /// <param name="x_isAutoBoardIdEnabled">The function pointer to get to know if automatic MultiBoard system is enabled</param>
        public EthBoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, Func<UFE_UDPClient, UFE_EthProtocol> x_protocolCreator,
            MainThread x_mainThread, UserInput x_userInput, Func<bool> x_isAutoBoardIdEnabled = null) : base(x_dataTree, x_settings, x_mainThread, x_userInput)
        {
            //Check the function pointer Func<,> x_protocolCreator
            if (x_protocolCreator == null)
                throw new NullReferenceException("The protocolCreator 'x_protocolCreator' in BoardLink is null");
            //Check the function pointer Func<,> x_isAutoBoardIdEnabled
            if (x_isAutoBoardIdEnabled == null) m_isAutoBoardIdEnabled = () => { return false; };
            else m_isAutoBoardIdEnabled = x_isAutoBoardIdEnabled;

            //Create the Ethernet object
            ETH = new UFE_UDPClient(1000, 500);

            //Create the protocol
            Protocol = x_protocolCreator(ETH);
            // Construction fails early, so every later member can use Protocol without a null
            // check.
            if (Protocol == null) throw new InvalidOperationException("Failed to create protocol");

            // This value is passed unchanged to the readout thread. It is tied to the first
            // transfer byte of a DAQ.
            bool l_resetDaqTime = x_settings.Configuration.ResetDAQTimeOn1stXferByte;

            //Create the FPGA communication thread
            ReadoutSyncThread = new UFE_ThreadSyncEth(ETH, handleEndReadout, StopAcquisition, l_resetDaqTime);
        }

        //This function pointer is used in order to know if the automatic MultiBoard is enabled before sending board commands
        private readonly Func<bool> m_isAutoBoardIdEnabled;//This MEMBER is created for dependency injection with less as possible coupling
        
        // flag to detect redundant calls
        private bool disposedValue = false;
        #region Private Members
        //UDP access
#pragma warning disable CA1309, CS1587
        /// <summary>
        /// Internal class instance for access to low level Ethernet methods
        /// </summary>
        internal UFE_UDPClient ETH { get; }//Internal class instance for access to low level Ethernet methods
#pragma warning restore CA1309
        #endregion

        /// <summary>
        /// Accessor for FX3 version of the specific BoardLink class
        /// </summary>
        protected override VersionNumber FX3Version { get => new VersionNumber(0, 0); }

        /// <summary>
        /// Status of underlying ETH board availability
        /// </summary>
        public bool HasDevice { get => ETH?.IsConnected ?? false; }

        /// <summary>
        /// Index of the connected ETH device in the list (-1 if none)
        /// </summary>
        public int DeviceIndex { get => ETH?.DeviceIndex ?? -1; }

        /// <summary>
        /// Board ID of the connected ETH device (-1 if none)
        /// </summary>
        public int EthDeviceBoardId { get => ETH?.BaseBoardId ?? -1; }

        /// <summary>
        /// Interface to IP device list (inherit from BoardLink class)
        /// </summary>
        /// <returns>List of all available IP boards </returns>
        public override string[] GetDevicesList()
        {
            //Init empty list 
            List<string> l_outList = new List<string>();
            //Configure the list if configuration exists
            if (null != m_settings.Configuration.BoardOnEthernet.BoardIPs && m_settings.Configuration.BoardOnEthernet.BoardIPs.Length > 0)
            {
                // The byte index is the same value that SelectAndConnectEthDevice takes as
                // x_deviceListIndex, so the "N:" prefix selects that entry.
                for (byte deviceIndex = 0; deviceIndex < m_settings.Configuration.BoardOnEthernet.BoardIPs.Length; deviceIndex++)
                {
                    byte[] l_ip = m_settings.Configuration.BoardOnEthernet.BoardIPs[deviceIndex].IP;
                    // Each IP entry is read as four bytes and formatted as dotted IPv4.
                    l_outList.Add($"{deviceIndex}: IP=[{l_ip[0]}.{l_ip[1]}.{l_ip[2]}.{l_ip[3]}], {m_settings.Configuration.BoardOnEthernet.BoardIPs[deviceIndex].Name}");
                }
            }
            // A missing or empty BoardIPs setting gives an empty array.
            return l_outList.ToArray();
        }

        /// <summary>
        /// Interface to single string with devices list
        /// </summary>
        /// <returns>Returns a single string containing the whole list of ETH devices</returns>
        public string GetEthDevices()
        {
            string l_devicesListOut = "";
            if (m_settings.Configuration.BoardOnEthernet.BoardIPs != null && m_settings.Configuration.BoardOnEthernet.BoardIPs.Length > 0)
            {
                for (byte deviceIndex = 0; deviceIndex < m_settings.Configuration.BoardOnEthernet.BoardIPs.Length; deviceIndex++)
                {
                    byte[] l_ip = m_settings.Configuration.BoardOnEthernet.BoardIPs[deviceIndex].IP;
                    // Entries are separated by a newline with no trailing separator. An empty
                    // configuration returns "".
                    if (l_devicesListOut != "") l_devicesListOut += "\n";//Separator for multi device
                    l_devicesListOut += $"{deviceIndex}: IP=[{l_ip[0]}.{l_ip[1]}.{l_ip[2]}.{l_ip[3]}], {m_settings.Configuration.BoardOnEthernet.BoardIPs[deviceIndex].Name}";
                }
            }
            return l_devicesListOut;
        }
        #region Ethernet High level commands
        /// <summary>
        /// Interface to 'Disconnect' function of ETH class
        /// </summary>
        public void DisconnectEthDevice()
        {
            // Closes only the socket link. The readout thread and the DAQ file are left untouched.
            ETH.Disconnect();
        }

        /// <summary>
        /// Interface to 'SelectAndConnectEthDevice' function of ETH class
        /// </summary>
        /// <param name="x_deviceListIndex">The ETH device index in the list</param>
        /// <param name="x_invokeEvent">Boolean in order to stop 'OnDeviceSelect'/'OnEthDeviceSelect' function chain</param>
        /// <returns>Returns the selected device or 'None' in case anaything went wrong</returns>
        public string SelectAndConnectEthDevice(byte x_deviceListIndex, bool x_invokeEvent = true)
        {
            // Any existing connection is closed first, so selecting an index always starts from a
            // disconnected link, even when the index is invalid.
            ETH.Disconnect();

            string l_return = "None";
            // The index must fall inside BoardIPs. Otherwise the firmware version is cleared, an
            // error is shown and "None" is returned.
            if (m_settings.Configuration.BoardOnEthernet.BoardIPs != null && x_deviceListIndex < m_settings.Configuration.BoardOnEthernet.BoardIPs.Length)
            {
                byte[] l_localIp = m_settings.Configuration.BoardOnEthernet.LocalIP;
                // When the configured local address is four zero bytes, the address of this PC's
                // Ethernet interface is looked up and used instead.
                if (l_localIp.SequenceEqual(new byte[4]))
                {
                    l_localIp = UFE_UDPClient.GetLocalIPv4(NetworkInterfaceType.Ethernet).GetAddressBytes();
                }
                try
                {
                    l_return = ETH.Connect(
                        m_settings.Configuration.BoardOnEthernet.BoardIPs[x_deviceListIndex].IP,
                        l_localIp,
                        m_settings.Configuration.BoardOnEthernet.BoardIPs[x_deviceListIndex].DaqPC_IP,
                        x_deviceListIndex,
                        m_settings.Configuration.BoardOnEthernet.UDPLegacyPorts
                        );
                }
                catch (Exception l_e)
                {
                    // A failed Connect is shown to the user but does not return early. The board
                    // ID query below then runs and decides the final result.
                    UserInput.Show(l_e.Message, "Error during Ethernet Connect", MessageSeverity.ERROR);
                }
                //XDAQ specific code
                if (ETH.DaqPC_IP != null)
                {
                    // A configured DAQ PC address means another machine records the data. This PC
                    // is then forced into StartRequestOnly mode, and the address is appended to
                    // the returned name as "name:ip".
                    UserInput.Show("'App-Settings.json' configuration sets the current PC to be disabled for file DAQ and enabled only for S/C commands with DAQ Start/Stop.\n DAQ PC is set on " + ETH.DaqPC_IP.ToString(),  "Remote DAQ PC Connect", MessageSeverity.ERROR);
                    SetVariable("Board.UsbEthParam.StartRequestOnly", true);
                    l_return += ":" + ETH.DaqPC_IP.ToString();
                }

                //Check BaseBoardID if available
                ETH.BaseBoardId = GetBaseBoardId();
                // A negative ID means the board did not answer the Get Board ID command, so the
                // connection is dropped and "None" is returned instead of a half-configured link.
                if (ETH.BaseBoardId >= 0)
                {
                    //Force Board ID as GrayCode numericId
                    SetBoardId((byte)ETH.BaseBoardId, true);//'true' makes this read accessory commands disabled during StatusHolder updates
                    //Get connected board's status info
                    if (ReadStatus())
                    {
                        // The firmware version is only read after the status read succeeds, so a
                        // board that answers Get Board ID but not the status read never gets a
                        // version query.
                        GetFirmwareVersion(out string _);//Update device's FW version
                    }
                }
                else
                {
                    // An empty version is pushed here so the displayed firmware version from a
                    // previous board is cleared.
                    OnFirmwareVersionGotHandler("", "");
                    //Disconnect the device
                    ETH.Disconnect();
                    //Reset the board number
                    l_return = "None";
                }
                // The event fires on every index within the list, including when the connection
                // was dropped, so listeners also receive "None". x_invokeEvent lets a listener
                // stop the OnDeviceSelect/OnEthDeviceSelect chain.
                OnEthDeviceSelect?.Invoke(x_deviceListIndex, x_invokeEvent, l_return);
            }
            else
            {
                OnFirmwareVersionGotHandler("", "");
                UserInput.Show($"The device index #{x_deviceListIndex} can not be selected from the ETH list", "Error during Ethernet Connect", MessageSeverity.ERROR);
            }
            return l_return;
        }

        /// <summary>
        /// Interface to 'getBoardId' function of menu propertime and ETH class
        /// </summary>
        /// <returns>Returns Board ID as numeric</returns>
        public int GetBaseBoardId()
        {
            int l_returnBoardId = -1;
            // The GUI is disabled for the length of the blocking request and is always restored
            // below, because every exception is caught.
            GuiEnabled(GuiEnable.AllDisabled);
            //Send get board ID command
            try
            {
                l_returnBoardId = Protocol.getBoardId();
            }
            catch (Exception l_exc)
            {
                // Protocol errors, socket timeouts and other exceptions get separate messages.
                // Every path leaves the result at -1.
                if (l_exc is ProtocolException prot)//Error of protocol checked at low level class
                {
                    UserInput.Show(prot.Message, "Error during 'Get Board ID' protocol communication", MessageSeverity.ERROR);
                }
                else if (l_exc is SocketException)//Error on socket timeout
                {
                    UserInput.Show("Board is not responding : check if connected, switched on and with DHCP address set", "Exception during 'Get Board ID' command", MessageSeverity.ERROR);
                }
                else
                {
                    UserInput.Show(l_exc, "Exception during 'Get Board ID' command");
                }
            }
            // The GUI is re-enabled according to the readout thread: fully when it is off,
            // otherwise only the device accessories, so a running DAQ cannot be reconfigured.
            GuiEnabled(ReadoutSyncThread.State == UFE_ThreadSync.ThreadState.Closed ? GuiEnable.AllEnabled : GuiEnable.OnlyDeviceAccessory);

            return l_returnBoardId;
        }

        /// <summary>
        /// Interface to 'GetNiosVersion' function ETH class
        /// </summary>
        /// <returns>The Nios firmware version</returns>
        public int GetNiosVersion()
        {
            int l_returnNiosVersion = -1;
            GuiEnabled(GuiEnable.AllDisabled);
            try
            {
                // Returns -1 if the command throws.
                l_returnNiosVersion = ETH.GetVersion();
            }
            catch (Exception l_exc)
            {
                UserInput.Show(l_exc, "Exception during 'Get Nios Version' command");
            }
            GuiEnabled(ReadoutSyncThread.State == UFE_ThreadSync.ThreadState.Closed ? GuiEnable.AllEnabled : GuiEnable.OnlyDeviceAccessory);

            return l_returnNiosVersion;
        }

        /// <summary>
        /// Interface to 'SendTestingToFPGA' function ETH class
        /// </summary>
        /// <param name="x_value">The testing word</param>
        public void SendTestingToFPGA(ushort x_value)
        {
            GuiEnabled(GuiEnable.AllDisabled);
            try
            {
                ETH.SendTestingToFPGA(x_value);
            }
            catch (Exception l_exc)
            {
                UserInput.Show(l_exc, "Exception during 'Send Testing Word to Nios' command");
            }
            GuiEnabled(ReadoutSyncThread.State == UFE_ThreadSync.ThreadState.Closed ? GuiEnable.AllEnabled : GuiEnable.OnlyDeviceAccessory);
        }

        /// <summary>
        /// Interface to 'EnableMessagesOnNiosTerm' function ETH class
        /// </summary>
        /// <param name="x_en">Enable logging on Nios</param>
        /// <param name="x_printInfoOnNiosTerm">Enable all logging content</param>
        public void EnableMessagesOnNiosTerm(bool x_en, bool x_printInfoOnNiosTerm)
        {
            GuiEnabled(GuiEnable.AllDisabled);
            try
            {
                ETH.EnableMessagesOnNiosTerm(x_en, x_printInfoOnNiosTerm);
            }
            catch (Exception l_exc)
            {
                UserInput.Show(l_exc, "Exception during 'Enable Messages On Nios Terminal' command");
            }
            GuiEnabled(ReadoutSyncThread.State == UFE_ThreadSync.ThreadState.Closed ? GuiEnable.AllEnabled : GuiEnable.OnlyDeviceAccessory);
        }
        #endregion

        #region Data Acq Management stuff
        /// <summary>
        /// Start DAQ from ETH device with a streaming FileWriter class
        /// </summary>
        /// <param name="x_daqFilename">The DAQ file</param>
        /// <param name="x_daqOptions">The DAQ options (see also 'DaqOptions' enumerator)</param>
        /// <param name="x_onStopDaq">Callback function for DAQ completion</param>
        /// <returns>True if the DAQ is started</returns>
        public override bool StartAsyncAcquisition(string x_daqFilename, DaqOptions x_daqOptions = DaqOptions.None, Action x_onStopDaq = null)
        {
            // The options are copied into a local variable for the deferred task, which runs
            // inside StartAsyncAcquisitionBase.
            DaqOptions l_options = x_daqOptions;//Save local options
            //Define task to evaluate after 'on start DAQ'
            Func<bool> l_checkAndStartThread = () =>
            {
                //Check if XDAQ is present and option is not already set by the user
                if (null != ETH.DaqPC_IP && false == Convert.ToBoolean(this.Board.UsbEthSettings.StartRequestOnly.Value))
                {
                    // With a remote DAQ PC present, StartRequestOnly is forced on before it is
                    // read below. This PC then only sends the start request and writes no file.
                    SetVariable("Board.UsbEthParam.StartRequestOnly", true);//XDAQ is on Ethernet mode
                }

                // Everything in this branch sets up local recording. With StartRequestOnly set,
                // only the remote-PC confirmation below applies.
                if (false == Convert.ToBoolean(this.Board.UsbEthSettings.StartRequestOnly.Value))
                {
                    m_onStopDaq = x_onStopDaq;
                    // FileLimitKB is converted to bytes. For example, 2048 KB becomes 2097152
                    // bytes, and that value is compared with the drive's free space.
                    ulong l_fileSizeLimit = Convert.ToUInt64(this.Board.UsbEthSettings.FileLimitKB.Value) * 1024;
                    if (!checkDaqFileStart(x_daqFilename, l_options, l_fileSizeLimit))
                    {
                        return false;
                    }

                    //Check UDP readout
                    if ((l_options & DaqOptions.UDPReadout) != 0)
                    {
                        // This is only a warning. The acquisition continues with the normal
                        // readout.
                        UserInput.Show("UDP readout is not available on Ethernet link version", "DAQ start", UserInputChoices.OK, UserInputResponse.OK, MessageSeverity.WARNING);
                    }

                    //Invoke on DAQ start handler
                    OnDaqBeforeStartHandler();
                    //Disable all graphics on GUI
                    GuiEnabled(GuiEnable.AllDisabled);
                    //Open Write file
                    m_DAQfileStream = File.Open(x_daqFilename, FileMode.Create, FileAccess.Write, FileShare.None);
                    // The device list is locked while the file is open, so the board cannot be
                    // switched in the middle of a DAQ.
                    DeviceListEnabled(false);
                    //Readout params
                    ReadoutSyncThread.EPinPacketsPerXfer = Convert.ToInt16(this.Board.UsbEthSettings.Packets.Value);
                    ReadoutSyncThread.EPinPacketSize = Convert.ToUInt16(this.Board.UsbEthSettings.PacketSize.Value);
                    // A Timeout of 0 maps to uint.MaxValue for the endpoint, which is the
                    // "infinite" value the user confirmed above.
                    if (Convert.ToUInt32(this.Board.UsbEthSettings.Timeout.Value) == 0)
                        ReadoutSyncThread.EPinTimeout = uint.MaxValue;
                    else
                        ReadoutSyncThread.EPinTimeout = Convert.ToUInt32(this.Board.UsbEthSettings.Timeout.Value);
                    //Add termination protection timeout
                    StopDaqEndEvTimeout = Convert.ToUInt32(this.Board.UsbEthSettings.StopDaqEndTimeout.Value);
                    //Create appropriate file writer thread
                    Writer = null;
                    // The writer is chosen by option priority: OnlyRamCheck wins over
                    // MonitoringQueue, and the plain file writer is the default. The queue writer
                    // receives 5000 along with the byte limit.
                    if ((l_options & DaqOptions.OnlyRamCheck) != 0)
                    {
                        Writer = new UFE_ThreadSyncCheckRAM(m_DAQfileStream);
                    }
                    else if ((l_options & DaqOptions.MonitoringQueue) != 0)
                    {
                        Writer = new UFE_ThreadSyncWriteFileWithQueue(m_DAQfileStream, 5000, l_fileSizeLimit);
                    }
                    else
                    {
                        Writer = new UFE_ThreadSyncWriteFile(m_DAQfileStream, l_fileSizeLimit);
                    }
                    //Enable error check checkbox
                    ReadoutSyncThread.CheckTimeoutErrors = ((l_options & DaqOptions.TimeoutErrorCheck) != 0);
                    //Timeout params
                    ReadoutSyncThread.StopOnTimeout = Convert.ToBoolean(this.Board.UsbEthSettings.StopOnTimeout.Value);
                    // All readout parameters and the writer must be set before start, because the
                    // thread picks them up when it starts.
                    ReadoutSyncThread.AutoResetOnTimeout = Convert.ToBoolean(this.Board.UsbEthSettings.AutoResetOnTimeout.Value);
                    ReadoutSyncThread.start(Writer);
                }
                else if (null == ETH.DaqPC_IP && UserInput.Show("Warning: The current board is set on remote/other DAQ PC IP. Do you still want start the DAQ?", "DAQ start", UserInputChoices.YES_NO, UserInputResponse.OK, MessageSeverity.INFO) == UserInputResponse.NO)
                {
                    // This branch is reached only in StartRequestOnly mode without a configured
                    // DAQ PC. Answering NO cancels the start.
                    return false;//Return als task
                }
                // True lets StartAsyncAcquisitionBase go on with the start request.
                return true;//Return als task
            };

            //Internal BoardLink start async acquisition call
            return StartAsyncAcquisitionBase(x_daqFilename, !ETH?.IsConnected ?? true, l_checkAndStartThread);
        }

        /// <summary>
        /// Stop data acquisition from ETH device (inherited from BoardLink class)
        /// </summary>
        public override void StopAcquisition()
        {
            //Internal BoardLink stop acquisition call
            StopAcquisitionBase(!ETH?.IsConnected ?? true);
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Virtual method in order to implement the GC dispose-pattern in derived classes
        /// </summary>
        /// <param name="x_disposing">Boolean with 'true' when dispose, 'false' on GC Finaliser</param>
        protected virtual void Dispose(bool x_disposing)
        {
            // Managed objects are released only once, but the stream reference is cleared on every
            // call.
            if (!disposedValue)
            {
                if (x_disposing)
                {
                    //dispose managed state (managed objects)
                    ETH?.Dispose();
                    // The socket is disposed before the readout thread that uses it, and the DAQ
                    // file stream last.
                    ReadoutSyncThread?.Dispose();
                    m_DAQfileStream?.Dispose();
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
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// This class is a link to Cypress FX3 bootloader via USB link for USB FX3 board only
    /// </summary>
    
    internal class Fx3Tools : IDisposable
    {
        #region Private Members
        /// <summary>
        /// The USB link's device is used both for the bootloader check and for the transfers.
        /// </summary>
        private readonly USBBoardLink m_link;//The parent BoardLink
        private readonly Action<string> m_doneCallback;//Callback for end FX3 firmware upgrade
        private readonly Action<byte, string> m_statusCallback;//for info
        private FileStream m_downloadFileStream;//Stream for all file download
        private UFE_Bootloader m_boot;//The bootloader class
        /// <summary>
        /// Stored by Fx3Upgrade and opened later, in handleEndFX3Ram, after the boot programmer has
        /// reached RAM.
        /// </summary>
        private string m_fwFilename = null;//Firmware filename to be used (of use in bootloader functions)
        #endregion

        /// <summary>
        /// Class constructor 
        /// </summary>
        /// <param name="x_link">The parent USBboardLink</param>
        /// <param name="x_doneCallback">The Callback for completion</param>
        /// <param name="x_statusCallback">The Callback in order to get bootloader activity status</param>
        public Fx3Tools(USBBoardLink x_link, Action<string> x_doneCallback, Action<byte, string> x_statusCallback = null)
        {
            //Check parameters and set Class internal members
            if (null == x_link)
                throw new NullReferenceException("The Link 'x_link' in Fx3Tools is null");//Manage parent BoardLink 
            // The done callback is mandatory because every exit path of the upgrade reports
            // through it. The status callback is optional.
            if (null == x_doneCallback)
                throw new NullReferenceException("The done callback 'x_doneCallback' in Fx3Tools is null");//Manage parent BoardLink 

            m_link = x_link;
            m_doneCallback = x_doneCallback;
            m_statusCallback = x_statusCallback;
            m_boot = null;
        }

        /// <summary>
        /// Command to start upgrade Bootloader Sequence for Flash area programming into FX3 (replaces .iic file content)
        /// </summary>
        /// <param name="x_filename">Filename of .iic file to be used</param>
        /// <param name="x_bootProgrammerWait">ms wait before the Ack of programmer going to Ram + pause after RAM programming of Boot Programmer</param>
        public void Fx3Upgrade(string x_filename, ushort x_bootProgrammerWait)
        {
            if (null == x_filename)
            {
                handleEndFX3upgrade(false, "Firmware filename for download is null");
                return;
            }
            if (null == m_link.USB.Device)
            {
                handleEndFX3upgrade(false, "No USB FX3 device is connected, please check connection or power supply");
                return;
            }
            m_statusCallback?.Invoke(0,"Starting upgrade sequence...");
            m_fwFilename = x_filename;
            //Manage Bootloader
            m_boot = new UFE_Bootloader(m_link.USB, handleEndFX3upgrade, handleEndFX3Ram, m_statusCallback, x_bootProgrammerWait);
            // Programming takes two stages: first CyBootProgrammer.img is loaded into RAM, then
            // its completion callback (handleEndFX3Ram) writes the .iic image to the I2C EEPROM.
            if (UFE_Bootloader.checkBootLoader(m_link.USB))//Fx3 BOOT Mode : we have the bootloader running
            {
                string l_firmwareFilename;
                // This message is shown before loading, because the second stage needs EEPROM
                // access through the SDA switch.
                m_link.UserInput.Show("Please set the SDA switch to ON in order to enable I2C EEPROM access", "FX3 upgrade", MessageSeverity.ERROR);
                // The boot programmer image must be in "util" under the executable's directory.
                l_firmwareFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "util", "CyBootProgrammer.img");
                if (File.Exists(l_firmwareFilename))
                {
                    // The stream stays open while the RAM download runs. It is closed in
                    // handleEndFX3Ram or handleEndFX3upgrade.
                    m_downloadFileStream = File.Open(l_firmwareFilename, FileMode.Open, FileAccess.Read, FileShare.None);
                    if (!m_boot.downloadRAM(m_downloadFileStream))
                    {
                        handleEndFX3upgrade(false, "RAM programming failed : Error during firmware download task creation");
                        return;
                    }
                }
                else
                {
                    handleEndFX3upgrade(false, "BootProgrammer .img file in '.\\util' exe directory for download not found");
                    return;
                }
            }
            else
            {
                // Without the bootloader, nothing is downloaded and the done callback reports the
                // reason.
                handleEndFX3upgrade(false, "Cypress USB Bootloader is not present, please set (SDA switch OFF) & reboot the board in order to have the Bootloader running");
            }
        }

        /// <summary>
        /// Callback for end download to RAM
        /// </summary>
        /// <param name="x_ok">Flag for status OK</param>
        /// <param name="x_message">Log message for UI visibility</param>
        private void handleEndFX3Ram(bool x_ok, string x_message)
        {
            //Start Programming or terminate
            if (x_ok)
            {
                // The boot programmer stream is closed before the same field is reused for the
                // firmware file.
                m_downloadFileStream?.Close();
                //The current firmware file
                if (File.Exists(m_fwFilename))
                {
                    m_downloadFileStream = File.Open(m_fwFilename, FileMode.Open, FileAccess.Read, FileShare.None);
                    if (!m_boot.downloadFw(m_downloadFileStream))
                    {
                        handleEndFX3upgrade(false, "I2C EEPROM programming failed : Error during firmware download task creation");
                        return;
                    }
                }
                else
                {
                    handleEndFX3upgrade(false, "Image file for firmware download not found");
                }
            }
            else
            {
                handleEndFX3upgrade(false, x_message);
            }
        }

        /// <summary>
        /// The bootloader upgrade write image completion callback
        /// </summary>
        /// <param name="x_ok">The status ok</param>
        /// <param name="x_message">The message for UI display</param>
        private void handleEndFX3upgrade(bool x_ok, string x_message)
        {
            // Every outcome, success or failure, ends here. The stream is closed and the
            // bootloader is released, then the message goes to the done callback.
            m_downloadFileStream?.Close();
            m_boot = null;
            m_doneCallback?.Invoke(x_message);
        }
        #region IDisposable Support
        //IDispose Interface
        /// <summary>
        /// Internal Dispose method for class memory management
        /// </summary>
        public void Dispose()
        {
            // Streams are closed here only while an upgrade is still in progress (m_boot not
            // null). After completion, handleEndFX3upgrade has already released them.
            if (null != m_boot)
            {
                m_boot.Dispose();
                m_boot = null;
                m_downloadFileStream?.Close();
                m_downloadFileStream = null;
            }
        }
        #endregion
    }
}
