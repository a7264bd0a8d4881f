using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;

using PritaRel.Config;
using PritaRel.Tools;


namespace PritaRel.Board {
  /// <summary>
  ///    Base class for the board link which is responsible of all the communication 
  ///    with the PritaRel board. It is an abstract class and all the functions 
  ///    are shared for the Ethernet link or the USB link, this to ease user code even if 
  ///    the use of Ethernet or USB is only changing the link instantiation. 
  /// </summary>
  public abstract class BoardLink {
    public abstract string[] GetDevicesList();
    public abstract bool StartAsyncAcquisition(string x_daqFilename, DaqOptions x_daqOptions = DaqOptions.None, Action x_onStopDaq = null);
    public abstract void StopAcquisition();
    protected bool IsUSB { get; set; }

    /// <summary>   Array of active devices. </summary>
    /// <value> The active configuration devices. </value>
    public DataTreeArray[] ActiveConfigDevices {
      get {
        return DataTree.Devices.Where(d => m_activeDevices.Contains(d)).ToArray();
      }
    }

    /// <summary>   Data Tree containing configuration of the board. </summary>
    public DataTreeRoot DataTree { get; }

    /// <summary>   The board. </summary>
    public DataTreeBoard Board {
      get {
        return DataTree?.Board;
      }
    }

    /// <summary>   Main thread (Windows form thread required to update the GUI). </summary>
    public MainThread MainThread { get; }

    /// <summary>   User interface requester thread. </summary>
    public UserInput UserInput { get; }

    /// <summary>   Protocol thread. </summary>
    public UFE_PritaRel.Protocol.UFE_Protocol Protocol { get; protected set; }

    /// <summary>   Readout Thread. </summary>
    public UFE_PritaRel.ThreadSync.UFE_ThreadSync ReadoutSyncThread { get; protected set; }

    /// <summary>   true if the FPGA is in Data Acquisition Mode. </summary>
    /// <value> true if this object is transferring data, false if not. </value>
    public bool IsTransferingData {
      get {
        return ReadoutSyncThread.State != UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadState.Closed;
      }
    }

    /// <summary>   Gets the maximum transfer rate. </summary>
    /// <value> The maximum transfer rate. </value>
    public uint MaxXferRate {
      get {
        return ReadoutSyncThread.MaxXferRate;
      }
    }

    /// <summary>   Gets the avergae transfer rate over 1s. </summary>
    /// <value> The average transfer rate. </value>
    public uint AvgXferRate {
      get {
        return ReadoutSyncThread.XferRate;
      }
    }

    /// <summary>   Gets the number of transfer bytes. </summary>
    /// <value> The total number of transfer bytes. </value>
    public ulong XferBytes {
      get {
        return ReadoutSyncThread.XferBytes;
      }
    }

    /// <summary>   Gets the elapsed time since the DAQ started. </summary>
    /// <value> The elapsed time. </value>
    public TimeSpan ElapsedTime {
      get {
        return ReadoutSyncThread.ElapsedTime;
      }
    }

    /// <summary>   Gets the Writer thread. </summary>
    /// <value> The writer. </value>
    public UFE_PritaRel.ThreadSync.IUFE_ThreadSyncWriter Writer { get; protected set; }
    public event Action<bool> OnDeviceListEnabled;
    protected void DeviceListEnabled( bool x_en ) {
      OnDeviceListEnabled?.Invoke(x_en);
    }

    /// <summary>   Indicates an activated device in the GUI. </summary>
    public event Action<byte, bool> OnDeviceActivated;

    /// <summary>   Event that is called when the DAQ ended. </summary>
    public event Action OnDaqEnded;

    /// <summary>   Event that is called when the DAQ started. </summary>
    public event Action OnDaqStarted;

    /// <summary>   Indicates a change of the board id. </summary>
    public event Action<byte> OnBoardIdModified;

    /// <summary>   Event that indicates that the GUI should be enabled/disabled. </summary>
    public event Action<GuiEnable> OnGuiEnabled;

    /// <summary>   The firmware version that have been got. </summary>
    public event Action<string, string> OnFirmwareVersionGot;
    protected void OnFirmwareVersionGotHandler( string x_version, string x_warning ) {
      OnFirmwareVersionGot?.Invoke(x_version, x_warning);
    }

    /// <summary>   Event that is raised when the DAQ is about to start. </summary>
    public event Action OnDaqBeforeStart;
    protected void OnDaqBeforeStartHandler() {
      OnDaqBeforeStart?.Invoke();
    }

    /// <summary>   true if config sent. </summary>
    private bool m_configSent;

    /// <summary>   The board library settings. </summary>
    protected readonly BoardLibSettings m_settings;

    /// <summary>   Set of active devices. </summary>
    private readonly HashSet<DataTreeArray> m_activeDevices = new HashSet<DataTreeArray>();

    /// <summary>   DAQ file stream. </summary>
    protected FileStream m_DAQfileStream;

    /// <summary>   Event queue for all stop events. </summary>
    private readonly ManualResetEvent m_stopDaqEndEv;
    private Thread m_stopDaqThread;

    protected Action m_onStopDaq;
    private bool m_onStopDaqCalled;
    protected uint StopDaqEndEvTimeout;

    /// <summary>
    /// Checks before a DAQ that writes a file: an infinite timeout is confirmed by the user,
    /// StopDaqEndTimeout is raised above the timeout, and the file size limit must fit on the
    /// disk. False cancels the start.
    /// </summary>
    protected bool checkDaqFileStart(string x_daqFilename, DaqOptions x_options, ulong x_fileSizeLimit)
    {
      uint l_timeout = Convert.ToUInt32(this.Board.UsbEthSettings.Timeout.Value);
      // A timeout of 0 means wait forever, so the user must confirm it. The default answer is
      // NO, which cancels the start.
      if (0 == l_timeout && UserInput.Show("Timeout is set to infinite (0ms), are you sure you want to continue?", "DAQ start", UserInputChoices.YES_NO, UserInputResponse.NO, MessageSeverity.ERROR) == UserInputResponse.NO)
      {
        return false;
      }
      //Eventual warning messages
      if (l_timeout > Convert.ToUInt32(this.Board.UsbEthSettings.StopDaqEndTimeout.Value))
      {
        UserInput.Show("Timeout should be greater than StopDaqEndTimeout", "DAQ start", UserInputChoices.OK, UserInputResponse.OK, MessageSeverity.WARNING);
        SetVariable("Board.UsbEthParam.StopDaqEndTimeout", l_timeout + 100);
      }

      // The disk space check is skipped for RAM-check runs, which use a different
      // writer.
      if ((x_options & DaqOptions.OnlyRamCheck) == 0)
      {
        //Get free space on disk
        ulong l_availableFreeSpace = 0;
        string l_drive = "";
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
          // The drive is matched by its root path, e.g. "C:\". If no ready drive
          // matches, the free space stays 0, so any nonzero limit fails the
          // check unless SkipHDDSizeCheck is set.
          if (drive.IsReady && drive.Name == Path.GetPathRoot(x_daqFilename))
          {
            l_availableFreeSpace = (ulong)drive.TotalFreeSpace;
            l_drive = drive.Name;
            break;
          }
        }
        //If needed space greater then available size
        if (x_fileSizeLimit > l_availableFreeSpace && false == m_settings.Readout.SkipHDDSizeCheck)
        {
          // Free space is reported in KB, i.e. bytes / 1024.
          UserInput.Show($"The HDD '{l_drive}' has a free size of '{l_availableFreeSpace / 1024}' KB lower than the requested DAQ file limit ! DAQ is canceled",
            "DAQ start", UserInputChoices.OK, UserInputResponse.OK, MessageSeverity.ERROR);
          return false;
        }
      }
      return true;
    }

    /// <summary>   Constructor. </summary>
    /// <param name="x_dataTree">     The <see cref="DataTreeRoot"/>. </param>
    /// <param name="x_settings">     The settings. </param>
    /// <param name="x_mainThread">   The main thread. </param>
    /// <param name="x_userInput">    The user input. </param>
    protected BoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, MainThread x_mainThread, UserInput x_userInput) {
      if(x_dataTree == null) {
        throw new NullReferenceException("The DataTree 'x_dataTree' in BoardLink is null");
      }
      if(x_settings == null) {
        throw new NullReferenceException("The settings 'x_settings' in BoardLink is null");
      }
      if(x_mainThread == null) {
        throw new NullReferenceException("The MainThread 'x_mainThread' in BoardLink is null");
      }
      if(x_userInput == null) {
        throw new NullReferenceException("The UserInput 'x_userInput' in BoardLink is null");
      }

      //Link members
      MainThread = x_mainThread;
      UserInput = x_userInput;

      m_stopDaqEndEv = new ManualResetEvent(false);
      StopDaqEndEvTimeout = 5000;

      //Data tree initialization
      DataTree = x_dataTree;
      m_settings = x_settings;
      m_configSent = false;
      // Any edit in the tree marks the board as out of date, so the next DAQ start asks the user
      // whether to proceed without sending the configuration.
      DataTree.ValueChanged += delegate {
        m_configSent = false;
      };

      //Add default device(s)
      foreach(DataTreeArray device in DataTree.Devices) {
        // Each device is selected by one bit of DefaultSelDevices at its memory-layout index; e.g.
        // index 3 gives bitVal 8, so a mask of 0x0A selects indexes 1 and 3. Indexes of 31 or more
        // shift past the int and never match the intended bit.
        int bitVal = 1 << device.Desc.MemoryLayout.DeviceIndexes[device.InstanceIndex].Index;
        if((m_settings.Configuration.DefaultSelDevices & bitVal) == bitVal) {
          m_activeDevices.Add(device);
        }
      }
    }

    /// <summary>   Sets an identifier. </summary>
    /// <param name="x_id">           The identifier. </param>
    /// <param name="x_invokeEvent">  (Optional) True to invoke event. </param>
    public void SetBoardId(byte x_id, bool x_invokeEvent = true) {
      Protocol.Board = x_id;
      // A new board id targets another board, so the configuration already sent no longer counts
      // as sent.
      m_configSent = false;
      if(x_invokeEvent) {
        OnBoardIdModified?.Invoke(x_id);
      }
    }

    /// <summary>   Adds an active configuration device. </summary>
    /// <param name="x_device">       The device. </param>
    /// <param name="x_invokeEvent">  (Optional) True to invoke event. </param>
    public void AddActiveConfigDevice(DataTreeArray x_device, bool x_invokeEvent = true) {
      if(x_device == null) {
        throw new NullReferenceException("The device 'x_device' in AddActiveConfigDevice is null");
      }
      if(!DataTree.Devices.Contains(x_device)) {
        throw new ArgumentException("x_device");
      }

      m_activeDevices.Add(x_device);
      if(x_invokeEvent) {
        OnDeviceActivated?.Invoke((byte)x_device.Desc.MemoryLayout.DeviceIndexes[x_device.InstanceIndex].Index, true);
      }
    }

    /// <summary>   Adds an active configuration device given its index. </summary>
    /// <param name="x_deviceIndex">  Zero-based index of the device. </param>
    /// <param name="x_invokeEvent">  (Optional) True to invoke event. </param>
    public void AddActiveConfigDevice(byte x_deviceIndex, bool x_invokeEvent = true) {
      // First throws when no device matches rather than returning null, so the ArgumentException
      // below is never reached; callers get an InvalidOperationException for an unknown index.
      DataTreeArray device = DataTree.Devices.First( x_d => x_d.Desc.MemoryLayout.DeviceIndexes[x_d.InstanceIndex].Index == x_deviceIndex);
      if(device != null) {
        // The inner call always raises OnDeviceActivated, so with x_invokeEvent true the event is
        // raised twice for the same index.
        AddActiveConfigDevice(device, true);
        if(x_invokeEvent) {
          OnDeviceActivated?.Invoke(x_deviceIndex, true);
        }
      }
      else {
        throw new ArgumentException($"Device Index {x_deviceIndex} to be added does not exists in the Memory layout device index list");
      }
    }

    /// <summary>   Removes the active configuration device described by x_device. </summary>
    /// <param name="x_device">       The device. </param>
    /// <param name="x_invokeEvent">  (Optional) True to invoke event. </param>
    public void RemoveActiveConfigDevice(DataTreeArray x_device, bool x_invokeEvent = true) {
      if(x_device == null) {
        throw new NullReferenceException("The device 'x_device' in RemoveActiveConfigDevice is null");
      }
      if(!DataTree.Devices.Contains(x_device)) {
        throw new ArgumentException("x_device");
      }
            
      m_activeDevices.Remove(x_device);
      if(x_invokeEvent) {
        OnDeviceActivated?.Invoke((byte)x_device.Desc.MemoryLayout.DeviceIndexes[x_device.InstanceIndex].Index, false);
      }
    }

    /// <summary>   Removes the active configuration device described by x_device. </summary>
    /// <param name="x_deviceIndex">  Zero-based index of the device. </param>
    /// <param name="x_invokeEvent">  (Optional) True to invoke event. </param>
    public void RemoveActiveConfigDevice(byte x_deviceIndex, bool x_invokeEvent = true) {
      // First throws when no device matches, as in the Add overload, so the else branch below is
      // not reached.
      DataTreeArray device = DataTree.Devices.First( x_d => x_d.Desc.MemoryLayout.DeviceIndexes[x_d.InstanceIndex].Index == x_deviceIndex);
      if(device != null) {
        // The inner call always raises OnDeviceActivated(false), so with x_invokeEvent true
        // listeners receive it twice.
        RemoveActiveConfigDevice(device, true);
        if(x_invokeEvent) {
          OnDeviceActivated?.Invoke(x_deviceIndex, false);
        }
      }
      else {
        throw new ArgumentException($"Device Index {x_deviceIndex} to be removed does not exists in the Memory layout device index list");
      }
    }

    /// <summary>   Command to get the status parameters from the board. </summary>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    public bool ReadStatus() {
      bool l_read = false;

      OnGuiEnabled?.Invoke(GuiEnable.AllDisabled);
      try {
        ushort l_statusParams = Protocol.readStatus();
        //Update the status without the check of its writability
        this.Board.StatusParameters.ParamValue = l_statusParams;

        l_read = true;
      }
      catch(Exception l_e) {
        if(l_e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(l_e.Message, "Error during 'Get Status' protocol communication", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(l_e, "Exception during 'Get Status' command");
        }
      }

      // The GUI is re-enabled in DAQ mode only while the readout thread is Running; any other
      // state, including a stop in progress, re-enables everything.
      OnGuiEnabled?.Invoke(ReadoutSyncThread.State == UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadState.Running ? GuiEnable.DaqStarted : GuiEnable.AllEnabled);

      return l_read;
    }

    /// <summary>
    /// Firmware version of the USB bridge, used only when IsUSB is set to pick which FPGA library
    /// version is required.
    /// </summary>
    protected abstract VersionNumber FX3Version { get; }
    
    /// <summary>   Command to get the firmware versions of the board. </summary>
    /// <param name="x_versionType">  Type of the version. </param>
    public VersionNumber GetVersion( UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command.FirmwareVersionId x_versionType) {
      try {
        return Protocol.firmwareVersion(x_versionType);
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message, "Error during 'firmware Version' protocol communication", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, "Exception during 'firmware Version' command");
        }
      }
      // Reached only after a failure has been shown to the user; callers must handle a null
      // version.
      return null;
    }

    /// <summary>   Checks the version of the board. </summary>
    /// <returns>   True if it is the correct version.</returns>
    public bool CheckVersion() {
      try {
        //Get PID
        VersionNumber l_pid = Protocol.firmwareVersion(UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command.FirmwareVersionId.PID);

        //Get HwVersion
        VersionNumber l_hwVersion = Protocol.firmwareVersion(UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command.FirmwareVersionId.HW);

        string l_warning;
        bool l_versionIsOk = CheckVersion(l_pid, l_hwVersion, out l_warning);
        if(!l_versionIsOk) {
          UserInput.Show(l_warning, "Error during 'CheckVersion'", MessageSeverity.ERROR);
        }
        return l_versionIsOk;
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message, "Error during 'firmware Version' protocol communication", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, "Exception during 'firmware Version' command");
        }
      }
      return false;
    }

    /// <summary>   Check the FPGA version. </summary>
    /// <param name="x_pid">        Used to get the product ID. </param>
    /// <param name="x_hwVersion">  The hardware version. </param>
    /// <param name="x_warning">    [out] The warning description. </param>
    /// <returns>   False if the version doesn't match the DataTree version compatibility.</returns>
    private bool CheckVersion(VersionNumber x_pid, VersionNumber x_hwVersion, out string x_warning) {
      // Starts empty so the caller can append it without a null check; it is set only when a check
      // fails.
      x_warning = "";
      //Check HW/PID compatibility
      if(!m_settings.Configuration.SkipProductVIdCheck &&
         DataTree.Desc.CompatibleProductVId != default(VersionNumber) &&
         DataTree.Desc.CompatibleProductVId != x_pid) {
        x_warning = $"Product ID read ({x_pid.MajorVersion}) incompatible with allowed Product ID ({DataTree.Desc.CompatibleProductVId.MajorVersion}) in 'config-desc.json' file";
        return false;
      }

      if(!m_settings.Configuration.SkipHardwareVIdsCheck &&
         DataTree.Desc.HardwareVIds != null &&
         !DataTree.Desc.HardwareVIds.Exists(x_hwVersion.MajorVersion)) {
        x_warning = $"Hardware ID read ({x_hwVersion.MajorVersion}) incompatible with allowed Hardware IDs in 'config-desc.json' file";
        return false;
      }

      return true;
    }

    /// <summary>   Extract the version and display it. </summary>
    /// <param name="x_warning">  [out] The warning message (empty if no warning). </param>
    /// <param name="x_fullDescription">      (Optional) True if the full description of the 
    ///                                       versions should to be displayed. </param>
    /// <returns>   "" if it fails, else a formatted string containing the versions.</returns>
    public string GetFirmwareVersion(out string x_warning, bool x_fullDescription = false) {

      x_warning = "";
      try {
        //Get PID
        VersionNumber l_pid = Protocol.firmwareVersion(UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command.FirmwareVersionId.PID);

        //Get TopVersion
        VersionNumber l_topVersion = Protocol.firmwareVersion(UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command.FirmwareVersionId.TOP_DESIGN_FW);

        //Get LibVersion
        VersionNumber l_libVersion = Protocol.firmwareVersion(UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command.FirmwareVersionId.LIBRARY_FW);

        //Get HwVersion
        VersionNumber l_hwVersion = Protocol.firmwareVersion(UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command.FirmwareVersionId.HW);

        //Check Top-FPGA version compatibility
        if(l_topVersion < DataTree.Desc.MinFpgaVersion) {
          x_warning = "Warning: XML configuration File is not directly compatible with FPGA firmware.";
        }

        //Check HW/PID compatibility
        bool l_versionIsOk = CheckVersion(l_pid, l_hwVersion, out string l_warningVersion);
        if(!l_versionIsOk) {
          if(x_warning != "") {
            x_warning += $"\n{l_warningVersion}";
          }
          else {
            x_warning = l_warningVersion;
          }
        }

        //Check FPGA/FX3 compatibility
        if(IsUSB) {
          // The first match wins: a library below 4.0 always gets the v4 message, even when the
          // v11 rule would also apply. For example, FX3 4.1 with library 9 gives the v11 message,
          // and FX3 4.0 with library 9 gives none.
          string l_compMsg = l_libVersion < new VersionNumber(4, 0) ? "Warning: FPGA library must be >= v4 to be compatible with FX3 firmware v3.0 or higher"
            : FX3Version >= new VersionNumber(4, 1) && l_libVersion < new VersionNumber(11, 0) ? "Warning: FPGA library must be >= v11 to be compatible with FX3 firmware v4.1 or higher"
              : "";
          // When both checks pass, l_compMsg is empty but is still appended after a newline if an
          // earlier warning exists, which leaves a trailing line break.
          if(x_warning != "") {
            x_warning += $"\n{l_compMsg}";
          }
          else {
            x_warning = l_compMsg;
          }
        }
 
        //Generate the entire list or the versions
        if(x_fullDescription) {
          // Each identifier lookup uses the version numbers read above; the description lists
          // decide the display names.
          VersionIdentifierList.VersionIdentifier l_id = Board.UsbEthSettings.PIds.GetIdentifier(l_pid.MajorVersion);
          string l_strVersions = $"Product Id = {l_id.Id} [{l_id.ShortName}]\r\n  {l_id.FriendlyName}\r\n";

          l_id = DataTree.Root.Desc.FirmwareVIds.GetIdentifier(l_topVersion.MajorVersion, l_topVersion.MinorVersion);
          l_strVersions += $"\r\nFirmware Version = {l_id.MajorId}.{l_id.MinorId} [{l_id.ShortName}]\r\n  {l_id.FriendlyName}\r\n";

          l_id = DataTree.Root.Desc.HardwareVIds.GetIdentifier(l_hwVersion.MajorVersion);
          l_strVersions += $"\r\nHardware Version = {l_id.Id} [{l_id.ShortName}]\r\n  {l_id.FriendlyName}\r\n";

          l_id = Board.UsbEthSettings.LibIds.GetIdentifier(l_libVersion.MajorVersion);
          l_strVersions += $"\r\nProtocol Library Version = {l_id.Id} [{l_id.ShortName}]\r\n  {l_id.FriendlyName}\r\n";

          return l_strVersions;
        }
        else {
          //No version msg comparison
          string l_strVersions = $"Versions (PID/Top/Lib/HW): {l_pid.MajorVersion} / {l_topVersion.MajorVersion}.{l_topVersion.MinorVersion} / {l_libVersion.MajorVersion} / {l_hwVersion.MajorVersion}";
          // Only the short form raises OnFirmwareVersionGot; the full description is returned
          // without raising the event.
          OnFirmwareVersionGotHandler(l_strVersions, x_warning);
          return l_strVersions;
        }
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          string l_msg = e.Message;
          // The hint is added only for USB links with bridge firmware 4.1 or later, matching the
          // compatibility rule checked above.
          if(IsUSB && FX3Version >= new VersionNumber(4, 1)) {
            l_msg += "\n\n Check that USB lib. is min. v11 (FX3 detected version is >= v4.1)";
          }          
          UserInput.Show(l_msg, "Error during 'firmware Version' protocol communication", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, "Exception during 'firmware Version' command");
        }
      }
      // The documentation says "" on failure, but this path returns null.
      return null;
    }

    /// <summary>   Gets the versions taken form a string and then clean it. </summary>
    /// <param name="x_in">         The string. </param>
    /// <param name="x_versions">   [out] The versions. </param>
    /// <returns>   true if the versions can be extracted from the string.</returns>
    public static bool GetVersion(string x_in, out VersionNumber[] x_versions) {
      VersionNumber[] l_versions = new VersionNumber[4];
      bool l_found = false;

      // Expects the short format built by GetFirmwareVersion, "Versions (PID/Top/Lib/HW): a / b.c
      // / d / e": text after the first ':' is split on '/' into exactly four parts. With no ':' at
      // all, IndexOf gives -1 and the whole string is parsed.
      string[] l_v = x_in.Substring(x_in.IndexOf(':') + 1).Split('/');
      if(l_v.Length == 4) {
        for(int i = 0; i < 4; i++) {
          // Each part still carries its surrounding spaces; VersionNumber(string) receives it as
          // is and may throw on text it cannot parse.
          l_versions[i] = new VersionNumber(l_v[i]);
        }
        l_found = true;
      }
      else {
        // On any other part count, every version becomes 0.0 so callers always get four entries
        // alongside false.
        for(int i = 0; i < 4; i++) {
          l_versions[i] = new VersionNumber(0, 0);
        }
      }
      x_versions = l_versions;
      return l_found;
    }

    /// <summary>   Sets the direct parameters into the FPGA.  </summary>
    /// <param name="x_noGui">  (Optional) True to no gui. </param>
    /// <param name="x_noRead"> (Optional) True to no read. </param>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    public bool SetDirectParameters(bool x_noGui = false, bool x_noRead = false) {
      bool l_wrtDone = false;
      // x_noGui lets BoardConfigure call this in the middle of its own disabled-GUI section
      // without re-enabling the GUI too early.
      if(!x_noGui) {
        OnGuiEnabled?.Invoke(GuiEnable.AllDisabled);
      }
      try {
        Protocol.setDirectParam(Board.DirectParameters.ParamValue);
        //(Auto-reset is done to make sure there won't be issues with multi devices called from MATLAB interface which would prevent updating this param later)
        Board.DirectParameters.AutoResetVariables();
        //Wait
        if(!x_noRead) {
          // A short pause after writing the direct parameters, before the status word is read
          // back, so the status reflects the new settings.
          Thread.Sleep(5);
          //Update the status, too (actual frequencies and input data modes)
          ushort l_statusParams = Protocol.readStatus();
          this.Board.StatusParameters.ParamValue = l_statusParams;
        }

        l_wrtDone = true;
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message, "Error during 'Set Board Parameters' protocol communication", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, "Exception during 'Set Board Parameters' command");
        }
      }
      if(!x_noGui) {
        OnGuiEnabled?.Invoke(IsTransferingData ? GuiEnable.DaqStarted : GuiEnable.AllEnabled);
      }
      return l_wrtDone;
    }

    /// <summary>   Share the direct parameters in the link with all the other boards. </summary>
    /// <param name="x_args">     Parameters to be sent. </param>
    /// <param name="x_sleep_us"> (Optional) The sleep us. </param>
    /// <param name="x_noGui">    (Optional) True to no gui. </param>
    public void SetDirectParametersBroadcast(ushort[] x_args, int x_sleep_us = 710, bool x_noGui = false) {
      if(!x_noGui) {
        OnGuiEnabled?.Invoke(GuiEnable.AllDisabled);
      }
      try {
        Protocol.setDirectParamBroadcast(x_args, x_sleep_us);
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message, "Error during 'Set Board Parameters Broadcast' protocol communication", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, "Exception during 'Set Board Parameters Broadcast' command");
        }
      }
      if(!x_noGui) {
        OnGuiEnabled?.Invoke(IsTransferingData ? GuiEnable.DaqStarted : GuiEnable.AllEnabled);
      }
    }

    /// <summary>   Command to get/set the user parameters from/to the board. </summary>
    /// <param name="x_array">        The array containing the information. </param>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    public bool UpdateUserParameters(DataTreeArray x_array) {
      bool l_read = false;

      // The error is shown and the command ends without touching the board.
      if(!x_array.Desc.MemoryLayout.IsUpdate) {
        UserInput.Show($"The data tree array '{x_array.Name}' has no Update UserSet/Get connection", "Exception during 'UpdateUserParameters' command", MessageSeverity.ERROR);
        return false;
      }
      DeviceIndexList.UserSetConfigParams l_update = (DeviceIndexList.UserSetConfigParams)x_array.Desc.MemoryLayout.UpdateIndexes[0];

      OnGuiEnabled?.Invoke(GuiEnable.AllDisabled);

      try {
        // Set takes precedence: an index with both Set and Get attached is only written here,
        // never read back.
        if(l_update.AssociatedSet) {
          BitArray l_barray = new BitArray((int)x_array.BitSize);
          x_array.WriteToBitArray(l_barray);
          Protocol.userSetConfig(l_update, l_barray);

          //(Auto-reset is done to make sure there won't be issues with multi devices called from MATLAB interface which would prevent updating this param later)
          x_array.AutoReset();
        }
        else if(l_update.AssociatedGet) {
          BitArray l_barray = Protocol.userGetConfig(l_update);
          // The board reply may be longer than the array, so it is truncated (or padded with
          // false) to the tree's bit size before decoding.
          l_barray.Length = (int)x_array.BitSize;
          x_array.ReadFromBitArray(l_barray);
        }

        l_read = true;
      }
      catch(Exception e) {
        string l_userSetGet = l_update.AssociatedSet ? "UserSet" : "UserGet";
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message +
                         $" ('{x_array.Name}' {l_userSetGet} [name={l_update.Name}, index={l_update.Index}])",
                                                                 "Error during 'User Set/Get' protocol communication in UpdateUserParameters", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, $"Exception during 'UpdateUserParameters' command" +
                         $" ('{x_array.Name}' {l_userSetGet} [name={l_update.Name}, index={l_update.Index}])");
        }
      }
      OnGuiEnabled?.Invoke(IsTransferingData ? GuiEnable.DaqStarted : GuiEnable.AllEnabled);
      return l_read;
    }

    /// <summary>   Send configuration of selected device. </summary>
    /// <param name="x_mode">         (Optional) the configuration mode. </param>
    /// <returns>   True if the configuration goes well. </returns>
    public bool BoardConfigure(ConfigureMode x_mode = ConfigureMode.SendVerifyApply) {
      // Filtering DataTree.Devices, rather than the hash set, keeps devices in tree order whatever
      // order they were selected in.
      DataTreeArray[] l_devices = DataTree.Devices.Where(d => m_activeDevices.Contains(d)).ToArray();

      bool l_configDone = BoardConfigure(x_mode, l_devices, true);
      // m_configSent is updated only when the mode includes Apply, so a send without apply still
      // leaves the DAQ start prompt in place.
      if((x_mode & ConfigureMode.Apply) != 0) {
        m_configSent = l_configDone;
      }
      return l_configDone;
    }

    /// <summary>   Exports the configuration to bin. </summary>
    /// <param name="x_path"> Full pathname of the file. </param>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    public bool ExportConfigToBin(string x_path) {
      bool l_exportDone = true;

      DataTreeArray[] l_devices = DataTree.Devices.Where(d => m_activeDevices.Contains(d)).ToArray();
      // ToArray never returns null, so this check cannot trigger.
      if(l_devices == null) {
        throw new NullReferenceException("The devices in ExportConfig are null");
      }

      if(l_devices.Length == 0) {
        UserInput.Show("Empty Device List", "No configuration was send as no device is selected", UserInputChoices.OK, UserInputResponse.Yes, MessageSeverity.WARNING);
        return false;
      }

      if(l_devices.Any(d => d.Desc.Root != DataTree.Desc.Root)) {
        throw new InvalidOperationException("Exporting data from a different configuration is not allowed");
      }

      //Send configs
      try {
        foreach(DataTreeArray l_device in l_devices) {
          DeviceIndexList.DeviceIndex l_desc = l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex];
          if(l_desc is DeviceIndexList.DPRAMDeviceIndex) {
            if(l_device.BitSize > DataTree.Desc.DeviceMemorySize) {
              throw new InvalidOperationException($"A device has a larger bit size ({l_device.BitSize}) than the maximum DPRAM allowed size ({DataTree.Desc.DeviceMemorySize})");
            }
            BitArray l_barray = new BitArray((int)l_device.BitSize);
            l_device.WriteToBitArray(l_barray);
            // ArgLen counts 16-bit words; two fit in each int, so for example 5 words need 3 ints.
            // CopyTo throws if the bit array does not fit in that buffer.
            int[] l_data = new int[(int)Math.Ceiling(((DeviceIndexList.DPRAMDeviceIndex)l_desc).ArgLen / 2.0)];
            l_barray.CopyTo(l_data, 0);
            Protocol.exportConfigToBin((DeviceIndexList.DPRAMDeviceIndex)l_desc, l_data, x_path + "/" + l_device.Name + "_dev.cfg");
          }
          else {
            //It is the UserSetConfig
            DeviceIndexList.UserSetConfigParams l_uscDesc = (DeviceIndexList.UserSetConfigParams)l_desc;
            BitArray l_barray = new BitArray((int)l_device.BitSize);
            l_device.WriteToBitArray(l_barray);
            Protocol.exportUserSetConfigToBin(l_uscDesc, l_barray, x_path + "/" + l_device.Name + "_usc.cfg");
          }
        }
      }
      catch(Exception e) {
        l_exportDone = false;
        UserInput.Show(e, "Exception during exporting board configuration to binary files");
      }
      // The completion message is shown even after a failure reported above; the return value is
      // what tells the outcome.
      UserInput.Show($"Board configuration export completed on {l_devices.Length} selected device(s)", "Export Configuration", MessageSeverity.NOTICE);
      return l_exportDone;
    }

    /// <summary>   Boards configure. </summary>
    /// <param name="x_mode">         The configuration mode. </param>
    /// <param name="x_devices">      The list of devices to be configured. </param>
    /// <param name="x_displayMsg">   (Optional) True to display message if needed. </param>
    /// <param name="x_getStatus">    (Optional) True to get status. </param>
    /// <returns>   True if the configuration succeed, false if it fails </returns>
    public bool BoardConfigure(ConfigureMode x_mode, IList<DataTreeArray> x_devices, bool x_displayMsg = false, bool x_getStatus = true) {
      if(x_devices == null) {
        throw new NullReferenceException("The devices 'x_devices' in BoardConfigure is null");
      }

      if(x_devices.Count == 0) {
        UserInput.Show("Empty Device List", "No configuration was send as no device is selected", UserInputChoices.OK, UserInputResponse.Yes, MessageSeverity.WARNING);
        return false;
      }
      if(IsTransferingData) {
        UserInput.Show("Can't execute command as there is still an on-going acquisition", "Board Configure", UserInputChoices.OK, UserInputResponse.Yes, MessageSeverity.WARNING);
        return false;
      }

      string l_msg = "Send Configuration";
      bool l_done = false;
      bool l_okToProceed = true;
      string l_cfgStepMessage;
      // Only these exact flag values are accepted; other combinations of ConfigureMode flags are
      // rejected even though the steps below test individual bits.
      switch(x_mode) {
        case ConfigureMode.Send: l_cfgStepMessage = "Send"; break;
        case ConfigureMode.Verify: l_cfgStepMessage = "Verify"; break;
        case ConfigureMode.ValidWord: l_cfgStepMessage = "Valid Word"; break;
        case ConfigureMode.Read: l_cfgStepMessage = "Read"; break;
        case ConfigureMode.Apply: l_cfgStepMessage = "Apply"; break;
        case ConfigureMode.SendVerifyApply: l_cfgStepMessage = "Send, Verify and Apply"; break;
        default: throw new ArgumentException("The ConfigureMode passed to BoardConfigure is invalid");
      }

      // Every device must come from this link's descriptor tree, since its memory layout indexes
      // address this board's memory.
      if(x_devices.Any(d => d.Desc.Root != DataTree.Desc.Root)) {
        throw new InvalidOperationException("Sending data from a different configuration is not allowed");
      }

      OnGuiEnabled?.Invoke(GuiEnable.AllDisabled);

      try {
        //Send configs
        if((x_mode & ConfigureMode.Send) != 0) {
          // Cleared before sending so that a failure partway through never leaves the
          // configuration marked as sent.
          m_configSent = false;
          foreach(DataTreeArray l_device in x_devices) {
            DeviceIndexList.DeviceIndex l_desc = l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex];
            if(l_desc is DeviceIndexList.DPRAMDeviceIndex) {
              // The DPRAM path is limited by DeviceMemorySize; a larger device would not fit the
              // board memory, so it throws before anything is copied.
              if(l_device.BitSize > DataTree.Desc.DeviceMemorySize) {
                throw new InvalidOperationException($"A device has a larger bit size ({l_device.BitSize}) than the maximum DPRAM allowed size ({DataTree.Desc.DeviceMemorySize})");
              }
              BitArray l_barray = new BitArray((int)l_device.BitSize);
              l_device.WriteToBitArray(l_barray);
              int[] l_data = new int[(int)Math.Ceiling(((DeviceIndexList.DPRAMDeviceIndex)l_desc).ArgLen / 2.0)];
              l_barray.CopyTo(l_data, 0);
              Protocol.sendConfig((DeviceIndexList.DPRAMDeviceIndex)l_desc, l_data);
            }
            else {
              //It is the UserSetConfig
              DeviceIndexList.UserSetConfigParams l_uscDesc = (DeviceIndexList.UserSetConfigParams)l_desc;
              string l_directParamVar = "";
              // An empty AssociatedResetDirectParamVar means no direct parameter has to be held in
              // reset around this transfer.
              if(l_uscDesc.AssociatedResetDirectParamVar != "") {
                //Auto reset the relevant Direct Param just before
                l_directParamVar = "Board.DirectParam." + l_uscDesc.AssociatedResetDirectParamVar;
                // The direct parameter is set and written to the board before the user set, then
                // cleared and written again after it, so the target is reset only while it is
                // being loaded. The write skips the GUI toggle and the status read.
                SetVariable(l_directParamVar, true);
                SetDirectParameters(true, true);
              }
              BitArray l_barray = new BitArray((int)l_device.BitSize);
              l_device.WriteToBitArray(l_barray);
              Protocol.userSetConfig(l_uscDesc, l_barray);
              //Auto reset the relevant Direct Param just after
              if(l_uscDesc.AssociatedResetDirectParamVar != "") {
                SetVariable(l_directParamVar, false);
                SetDirectParameters(true, true);
              }
            }
          }
        }

        if((x_mode & (ConfigureMode.Verify | ConfigureMode.Read)) != 0) {
          bool l_isVerify = (x_mode & ConfigureMode.Verify) != 0;
          l_msg = l_isVerify ? "Verify Configuration" : "Read Configuration";
          // Readbacks go into a fresh tree built from the same descriptor, so the user's values
          // remain untouched for comparison or until the copy step below.
          DataTreeArray[] l_src = new DataTreeRoot(DataTree.Desc).Devices.Where(l_dev => x_devices.Any(l_d => l_d.TreeName == l_dev.TreeName)).ToArray();

          // The fresh tree must hold one match per requested device. The indexed pairing below
          // also assumes both lists are in the same order, which holds when x_devices is in tree
          // order.
          if(l_src.Length != x_devices.Count) {
            throw new InvalidOperationException("Error while copying devices configuration data");
          }

          //Get readbacks in new tree
          for(int i = 0; i < l_src.Length; i++) {
            DeviceIndexList.DeviceIndex l_desc = l_src[i].Desc.MemoryLayout.DeviceIndexes[l_src[i].InstanceIndex];
            if(l_desc is DeviceIndexList.DPRAMDeviceIndex) {
              BitArray l_barray = new BitArray(Protocol.getConfig((DeviceIndexList.DPRAMDeviceIndex)l_desc));
              l_barray.Length = (int)l_src[i].BitSize;
              l_src[i].ReadFromBitArray(l_barray);
            }
            else if(((DeviceIndexList.UserSetConfigParams)l_desc).AssociatedGet) {
              BitArray l_barray = Protocol.userGetConfig((DeviceIndexList.UserSetConfigParams)l_desc);
              l_barray.Length = (int)l_src[i].BitSize;
              l_src[i].ReadFromBitArray(l_barray);
            }
            else if(l_isVerify) {
              l_src[i].CopyFrom(x_devices[i]);
            }
            else {
              throw new InvalidOperationException($"Read cannot be performed on device '{l_src[i].Name}' " +
                "since no UserGetConfig is mapped with this UserSetConfig device, please uncheck the device if you want to read all the others");
            }
          }

          if(l_isVerify) {
            //Verify
            CompareDevicesConfig(x_devices, l_src);
          }
          else {
            //Copy read config back to the main Config
            for(int i = 0; i < x_devices.Count; i++) {
              DeviceIndexList.DeviceIndex l_desc = x_devices[i].Desc.MemoryLayout.DeviceIndexes[x_devices[i].InstanceIndex];
              // Devices without a readback keep their GUI values; only the DPRAM and getter-backed
              // ones are overwritten.
              if((l_desc is DeviceIndexList.DPRAMDeviceIndex) ||
                ((DeviceIndexList.UserSetConfigParams)l_desc).AssociatedGet) {
                x_devices[i].CopyFrom(l_src[i]);
              }
            }
          }
        }

        if((x_mode & ConfigureMode.ValidWord) != 0) {
          l_msg = "Valid Word Configuration";
          // The confirmation appears only when messages are enabled and Verify is not part of the
          // mode; a No skips this step and also the Apply step below, since l_okToProceed stays
          // false.
          if((x_mode & ConfigureMode.Verify) == 0 && x_displayMsg
            && UserInput.Show("Warning: The FPGA configuration has not been verified.\nDo you still want to force the validation of the FPGA configuration?",
                              "Valid Configuration", UserInputChoices.YesNo, UserInputResponse.Yes, MessageSeverity.WARNING) == UserInputResponse.No) {
            l_okToProceed = false;
          }

          if(l_okToProceed) {
            foreach(DataTreeArray l_device in x_devices) {
              DeviceIndexList.DeviceIndex l_desc = l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex];
              if(l_desc is DeviceIndexList.DPRAMDeviceIndex) {
                Protocol.validConfig((DeviceIndexList.DPRAMDeviceIndex)l_desc);
              }
            }
          }
        }

        if((x_mode & ConfigureMode.Apply) != 0) {
          l_msg = "Apply Configuration";
          if((x_mode & ConfigureMode.Verify) == 0 && x_displayMsg
            && UserInput.Show("The FPGA configuration has not been verified.\nDo you still want to apply the FPGA configuration to the ASIC and FPGA registers?",
                              "Apply Configuration", UserInputChoices.YesNo, UserInputResponse.Yes, MessageSeverity.WARNING) == UserInputResponse.No) {
            l_okToProceed = false;
          }

          if(l_okToProceed) {
            byte l_applyFlag = 0;
            foreach(DataTreeArray l_device in x_devices) {
              DeviceIndexList.DeviceIndex l_desc = l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex];
              if(l_desc is DeviceIndexList.DPRAMDeviceIndex) {
                // Several DPRAM devices can share apply bits; each bit is sent once, so the first
                // device with a new bit triggers it with its own delay. For example, fields 0x01,
                // 0x01 and 0x02 give two apply commands.
                byte l_apply = (byte)((DeviceIndexList.DPRAMDeviceIndex)l_desc).ApplyField;
                if((l_applyFlag & l_apply) == 0) {
                  l_applyFlag |= l_apply;
                  Protocol.applyConfig(l_apply, l_desc.DelayMs);
                }
              }
              else if(((DeviceIndexList.UserSetConfigParams)l_desc).AssociatedApply) {
                Protocol.userApplyConfig(((DeviceIndexList.UserSetConfigParams)l_desc).AssociatedApplyCmd, (ushort)l_desc.Flag);
              }
            }
          }
        }

        // Marked done before the status read; a failing ReadStatus reports its own error and does
        // not change the result.
        l_done = true;
        if(x_getStatus) {
          ReadStatus();
        }
        
        if(x_displayMsg) {
          UserInput.Show($"Board configuration completed on {x_devices.Count} device(s)", $"{l_cfgStepMessage} Configuration", MessageSeverity.NOTICE);
        }
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message, $"Error during '{l_msg}' protocol communication while configuring board", MessageSeverity.ERROR);
        }
        else if(e is ConfigException) {
          UserInput.Show(e.Message, $"Exception on '{l_msg}' GUI read while configuring board", MessageSeverity.ERROR);
        }
        else if(e is ConfigComparisonException) {
          UserInput.Show(e.Message, MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, $"Exception during '{l_msg}' command while configuring board");
        }
      }
      finally {
        // Runs on early failures inside the try as well, so the GUI is never left disabled.
        OnGuiEnabled?.Invoke(IsTransferingData ? GuiEnable.DaqStarted : GuiEnable.AllEnabled);
      }
      return l_done;
    }

    /// <summary>   Verify the active devices. </summary>
    /// <returns>   True if no error has been found, false if not. </returns>
    public bool VerifyActiveDevicesConfig() {
      DataTreeArray[] l_devices = DataTree.Devices.Where( d => m_activeDevices.Contains(d)).ToArray();

      bool l_configDone = BoardConfigure(ConfigureMode.Verify, l_devices);
      // Verify does not apply anything, but a successful comparison still counts as the
      // configuration being on the board.
      m_configSent = l_configDone;
      if(l_configDone) {
        UserInput.Show($"No difference found between board and GUI configuration for {l_devices.Length} selected device(s)", "Verify Configuration", MessageSeverity.NOTICE);
      }
      return l_configDone;
    }

    /// <summary>   Reads the configuration of the selected devices from the board. </summary>
    public void ReadActiveDevicesConfig() {
      DataTreeArray[] l_devices = DataTree.Devices.Where(d => m_activeDevices.Contains(d)).ToArray();

      BoardConfigure(ConfigureMode.Read, l_devices);
      // Shown even when BoardConfigure fails, since its return value is ignored.
      UserInput.Show($"Configuration of {l_devices.Length} selected device(s) read successfully", "Read Configuration", MessageSeverity.NOTICE);
    }

    /// <summary>   Configuration and DAQ starting common part for USB or Ethernet. </summary>
    /// <param name="x_daqFilename">            Filename of the daq file. </param>
    /// <param name="x_IsDeviceNull">           true to is device null. </param>
    /// <param name="x_checkAndStartThread">    The check and start thread. </param>
    /// <returns>   True if no error has been found, false if not(daq is not started). </returns>
    protected bool StartAsyncAcquisitionBase(string x_daqFilename, bool x_IsDeviceNull, Func<bool> x_checkAndStartThread) {

      if(IsTransferingData) {
        UserInput.Show("Can't execute command as there is still an on-going acquisition", "DAQ start", UserInputChoices.OK, UserInputResponse.Yes, MessageSeverity.WARNING);
        return false;
      }

      if(!m_configSent && UserInput.Show(
          "The FPGA configuration has not been sent just before.\nDo you still want start the DAQ?",
          "DAQ start", UserInputChoices.YesNo, UserInputResponse.Yes, MessageSeverity.NOTICE) == UserInputResponse.No) {
        return false;
      }

      // An empty filename is allowed only in start-request-only mode, where no file is written.
      if(x_daqFilename == null || x_daqFilename == "") {
        //When the start request only mode is used if no daq filename is mentioned, then a null string should be passed!
        if(!Convert.ToBoolean(Board.UsbEthSettings.StartRequestOnly.Value)) {
          throw new InvalidOperationException("DAQ File Name must be set");
        }
      }

      m_onStopDaqCalled = false;
      m_onStopDaq = null;
      m_stopDaqThread = null;
      m_stopDaqEndEv.Reset();
      try {
        if(x_IsDeviceNull) {
          UserInput.Show("No USB or Ethernet connection", "DAQ start", MessageSeverity.ERROR);
          return false;
        }
        else {
          // This thread is created before the start but only launched by StopAcquisitionBase. A
          // true argument runs the user's onStopDaq callback, false runs the synchronous stop. It
          // then waits up to StopDaqEndEvTimeout ms for the end event and kills the readout thread
          // if the event never comes.
          m_stopDaqThread = new Thread(x_onStopDaqInvokeReq => {
            if((bool)x_onStopDaqInvokeReq) {
              Trace.WriteLine("Link:onStopDaq Thread");
              m_onStopDaq();
            }
            else {
              Trace.WriteLine("Link:Sync Stop Thread");
              SyncStopAcquisition();
            }


            if(!m_stopDaqEndEv.WaitOne((int)StopDaqEndEvTimeout)) {
              ReadoutSyncThread?.kill();
            }

            Trace.WriteLine("Link:StopDaq Thread Ended");
          });

          // Starting the readout thread (transport specific) must succeed before the start command
          // is sent to the board, so no data arrives with nothing reading it.
          if(!x_checkAndStartThread()) {
            return false;
          };

          Protocol.startReadout(Board.DataReadoutParameters.ParamValue);
          // Self-clearing readout bits are reset after the start so they are not sent again with
          // the next start.
          Board.DataReadoutParameters.AutoResetVariables();

          OnDaqStarted?.Invoke();
        }
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message, "Error during 'Start Readout' protocol communication", MessageSeverity.ERROR);
        }
        else if(e is IOException) {
          UserInput.Show(e.Message, "Error accessing DAQ file", MessageSeverity.ERROR);
        }
        else if(e is FormatException) {
          UserInput.Show(e.Message, "Error USB/ETH parameter", MessageSeverity.ERROR);
        }
        else if(e is NullReferenceException) {
          UserInput.Show(e.Message, "Error", MessageSeverity.ERROR);
        }
        else if(e is InvalidOperationException) {
          UserInput.Show(e.Message, "Error", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, "Exception during 'Start Readout' command");
        }

        //In case of exception, reset the enableToggle
        OnDeviceListEnabled?.Invoke(true);
        OnDaqEnded?.Invoke();
        ReadoutSyncThread.kill();
        m_DAQfileStream?.Close();
        m_DAQfileStream = null;
        OnGuiEnabled?.Invoke(GuiEnable.AllEnabled);
        return false;
      }
      // Reached only after a successful start, so the GUI is put into DAQ mode and true is
      // returned.
      if(!Convert.ToBoolean(Board.UsbEthSettings.StartRequestOnly.Value)) {
        OnGuiEnabled?.Invoke(GuiEnable.DaqStarted);
      }
      return true;
    }

    /// <summary>   Stops the daq acquisition called from the GUI: USB or ETH common part. </summary>
    /// <param name="x_IsDeviceNull">   true to is device null. </param>
    protected void StopAcquisitionBase(bool x_IsDeviceNull) {
      // Any Ethernet link with a DAQ PC address set always stops synchronously, whatever the
      // readout thread state.
      bool l_isEth = (this is EthBoardLink) ? ((EthBoardLink)this).ETH.DaqPC_IP != null : false;
      if(x_IsDeviceNull || (ReadoutSyncThread.State != UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadState.Running && !l_isEth)) {
        //The DAQ is not started - no device open or a Stop request has been sent
        OnGuiEnabled?.Invoke(GuiEnable.AllEnabled);
      }
      else if(l_isEth) {
        SyncStopAcquisition();
      }
      else if(m_onStopDaq == null) {
        // A Thread can be started only once; a second stop request while it runs is ignored, and
        // starting an ended thread throws, which the empty catch swallows.
        if(m_stopDaqThread.IsAlive) {
          return;
        }
        try {
          m_stopDaqThread.Start(false);
        }
        catch {
          ;
        }
      }
      else if(m_onStopDaqCalled) {
        SyncStopAcquisition();
      }
      else {
        if(m_stopDaqThread.IsAlive) {
          return;
        }
        // Set before Start so a repeated stop request does not call the user callback twice.
        m_onStopDaqCalled = true;
        try {
          m_stopDaqThread.Start(true);
        }
        catch {
          ;
        }
      }
    }

    /// <summary>   Stops the daq acquisition called from the GUI: USB or ETH common part. </summary>
    private void SyncStopAcquisition() {
      try {
        bool l_StartReqOnly = Convert.ToBoolean(Board.UsbEthSettings.StartRequestOnly.Value);
        //If start request only mode is ON and we're to close a non-open device, don't disable the GUI.
        if(!l_StartReqOnly && ReadoutSyncThread.State != UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadState.Closed) {
          OnGuiEnabled?.Invoke(GuiEnable.AllDisabled);
        }
        //If start request only mode is ON and we're to close a non-open device, the close request is not sent as no start request was sent before.
        Protocol.stopReadout(l_StartReqOnly);
        ReadoutSyncThread.stop();
      }
      catch(Exception e) {
        if(e is UFE_PritaRel.Protocol.ProtocolException) {
          UserInput.Show(e.Message, "Error during 'Stop Readout' protocol communication", MessageSeverity.ERROR);
        }
        else {
          UserInput.Show(e, "Exception during 'Stop Readout' command");
        }
        //In case of exception, reset the enableToggle
        ReadoutSyncThread.kill();
        OnDaqEnded?.Invoke();
        m_DAQfileStream?.Close();
        m_DAQfileStream = null;
        OnDeviceListEnabled?.Invoke(true);
        OnGuiEnabled?.Invoke(GuiEnable.AllEnabled);
        m_stopDaqEndEv.Set();
      }
    }

    /// <summary>   Finds a variable node given its qualified name in the DataTree. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <param name="x_writable">       true for a variable that can be modified. </param>
    /// <returns>   The found data tree variable. </returns>
    private DataTreeVar FindVariable(string x_qualifiedName, bool x_writable) => (DataTreeVar)FindArrayNode(x_qualifiedName, true, x_writable);

    /// <summary>   Finds the tree array described by x_qualifiedName. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <returns>   The found tree array. </returns>
    public DataTreeArray FindTreeArray(string x_qualifiedName) => (DataTreeArray)FindArrayNode(x_qualifiedName, false, false);

    /// <summary>   Finds a data tree array node or a variable node given its qualified name in the DataTree. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <param name="x_variable">       true for a variable node at the end of the chain</param>
    /// <param name="x_writable">       true for a variable that can be modified</param>
    /// <returns>   The found data tree array node or variable. </returns>
    private DataTreeBitArrayNode FindArrayNode(string x_qualifiedName, bool x_variable, bool x_writable = false) {

      // Break the qualified name on the "." boundaries and navigate through the tree.
      // The parts can look like this: Board[4].VThr[1]
      // To simplify, we'll lower the case here and remove any whitespace
      string l_type = (x_variable) ? "Variable" : "Array";
      // Every error includes the full path to show where parsing stopped.
      Func<string, string, string> formatErrorFunc = (x_originalName, x_msg) => $"{l_type} '{x_originalName}' {x_msg} in configuration path: {x_qualifiedName}";
      // Comparison ignores case and all whitespace, so "Board [ 4 ]" matches "board[4]".
      Func<string, string> normalize = x_str => Regex.Replace(x_str.ToLowerInvariant(), @"\s+", string.Empty);

      // Extracts the parts of a path component: name & index
      // For instance: ToTActivation[1] returns its name and its index.
      Func<string, Tuple<string, byte?>> parsePathElem = x_originalName => {
        string l_name = x_originalName;
        byte? l_index = null;
        var l_openingIndex = x_originalName.IndexOf('[');
        // A path element needs a name before its index; "[2]" alone is rejected.
        if(l_openingIndex == 0) {
          throw new ArgumentException(formatErrorFunc(x_originalName, "starts with an opening bracket"));
        }
        if(l_openingIndex > 0) {
          l_name = x_originalName.Substring(0, l_openingIndex);
          var l_closingIndex = x_originalName.IndexOf(']', l_openingIndex + 1);
          if(l_closingIndex < 0) {
            throw new ArgumentException(formatErrorFunc(x_originalName, "has an opening bracket with no matching closing bracket"));
          }
          if(l_closingIndex == l_openingIndex + 1) {
            throw new ArgumentException(formatErrorFunc(x_originalName, "has an empty index value"));
          }
          // Only the text between the first '[' and the next ']' is used; anything after ']' is
          // ignored.
          var l_indexText = x_originalName.Substring(l_openingIndex + 1, l_closingIndex - l_openingIndex - 1);
          byte l_tmpIndex;
          // The index must parse as a byte, from 0 to 255.
          if(!byte.TryParse(l_indexText, out l_tmpIndex)) {
            throw new ArgumentException(formatErrorFunc(x_originalName, "has an invalid index value"));
          }
          l_index = l_tmpIndex;
        }
        return new Tuple<string, byte?>(l_name, l_index);
      };

      //Starting from here, the types get very confusing because of the weird Data structure 
      //where you have to go via the descriptor to find the physical data structure.

      DataTreeBitArrayNode l_returnedNode = null;
      String[] l_parentChildNames = x_qualifiedName.Split('.');
      if(l_parentChildNames.Length != 0) {
        IEnumerable<DataTreeNode> l_currentSearch = DataTree;
        for(int i = 0; i < l_parentChildNames.Length; i++) {
          var l_parsedElem = parsePathElem(normalize(l_parentChildNames[i]));
          string l_name = l_parsedElem.Item1.ToLowerInvariant();

          // Names are matched without case; when several children share a name, the first one
          // wins.
          DataTreeNode l_child = l_currentSearch.FirstOrDefault(n => n.Name.ToLowerInvariant() == l_name);

          if(l_parsedElem.Item2 != null) {
            l_currentSearch = l_child as IEnumerable<DataTreeNode>;
            // An indexed element addresses instances of the first child array whose descriptor has
            // instances; the index counts only children sharing that descriptor. For example,
            // Board[4] is the fifth such instance.
            var l_instantiatedDesc = l_currentSearch?
                          .Select(n => n.Desc as DescTreeArray)
                          .FirstOrDefault(d => d?.NumInstances > 0);

            if(l_instantiatedDesc == null) {
              throw new ArgumentException(formatErrorFunc(l_parentChildNames[i], "can't be indexed"));
            }

            int l_index = l_parsedElem.Item2.Value;

            // An index past the last instance returns null instead of throwing; the checks below
            // then report it as not found.
            l_child = l_currentSearch.Where(c => c.Desc == l_instantiatedDesc).ElementAtOrDefault(l_index);
          }

          l_currentSearch = l_child as IEnumerable<DataTreeNode>;
          if(x_variable) {
            l_returnedNode = l_child as DataTreeVar;
          }
          else {
            l_returnedNode = l_child as DataTreeArray;
          }
          // Variables under a getter block belong to read-only board parameters and cannot be
          // looked up for writing.
          if((x_writable && l_child is DataTreeGetParameters) && x_variable) {
            throw new ArgumentException(formatErrorFunc(l_parentChildNames[i], "is read-only"));
          }
          if(l_currentSearch == null && l_returnedNode == null) {
            throw new ArgumentException(formatErrorFunc(l_parentChildNames[i], $"doesn't have children and is not a {l_type}"));
          }
          // A variable found before the last path element means the path goes deeper than a leaf.
          if((l_returnedNode != null && i < l_parentChildNames.Length - 1) && x_variable) {
            throw new ArgumentException(formatErrorFunc(l_parentChildNames[i - 1], $"is a {l_type} and must not have children"));
          }
        }
        if(l_returnedNode == null) {
          throw new ArgumentException($"Given path is valid but doesn't return a {l_type}: " + x_qualifiedName);
        }
      }
      
      return l_returnedNode;
    }

    /// <summary> Sets a variable given its qaulified name in the DataTree. </summary>
    /// <remarks>If the variable doesn't exist, an exception will be thrown.</remarks>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <param name="x_value">          The value. </param>
    public void SetVariable(string x_qualifiedName, object x_value) {
      var l_var = FindVariable(x_qualifiedName, true);
      if(l_var == null) {
        throw new ArgumentException($"{x_qualifiedName} not found");
      }
      // The value is passed through its text form so that the descriptor's type and Min/Max limits
      // are enforced as for a config file.
      l_var.Value = DescTreeVar.ParseValue(x_value.ToString(), l_var.Desc.Type, l_var.Desc.Min, l_var.Desc.Max, l_var.Desc.TreeName);
    }

    private object GetVariable(string x_qualifiedName, DescTreeVar.VarType x_type) {
      var l_var = FindVariable(x_qualifiedName, false);
      if(l_var == null) {
        throw new ArgumentException($"{x_qualifiedName} not found");
      }
      // FORMULA acts as a wildcard type: any variable can be read as its converted value.
      if(l_var.Desc.Type != x_type && x_type != DescTreeVar.VarType.Formula /*not a getter of the formula*/) {
        throw new ArgumentException($"{x_qualifiedName} is not of {l_var.Desc.Type.ToString()} type, not {x_type.ToString()}");
      }
      if(l_var.Desc.HasConversionFormula) {
        // With a conversion formula, typed getters get the raw value and only FORMULA gets the
        // converted one; the cast in each typed getter must match what is returned.
        return x_type == DescTreeVar.VarType.Formula ? (object)l_var.Value : l_var.RawValue;
      }
      else {
        return l_var.Value;
      }
    }

    /// <summary>   Gets variable. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <returns>   The bool variable. </returns>
    public bool GetBoolVariable(string x_qualifiedName) => (bool)GetVariable(x_qualifiedName, DescTreeVar.VarType.Bool);

    /// <summary>   Gets byte variable. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <returns>   The byte variable. </returns>
    public byte GetByteVariable(string x_qualifiedName) => (byte)GetVariable(x_qualifiedName, DescTreeVar.VarType.Byte);

    /// <summary>   Gets uint variable. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <returns>   The unsigned    16 bit integer variable. </returns>
    public ushort GetUInt16Variable(string x_qualifiedName) => (ushort)GetVariable(x_qualifiedName, DescTreeVar.VarType.UInt16);

    /// <summary>   Gets uint variable. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <returns>   The unsigned    32 bit integer variable. </returns>
    public uint GetUInt32Variable(string x_qualifiedName) => (uint)GetVariable(x_qualifiedName, DescTreeVar.VarType.UInt32);


    /// <summary>   Gets formula variable, the raw value needs to be converted. </summary>
    /// <param name="x_qualifiedName">  Qualification of the name. </param>
    /// <returns>   The formula variable. </returns>
    public string GetFormulaVariable(string x_qualifiedName) => (string)GetVariable(x_qualifiedName, DescTreeVar.VarType.Formula);

    // <returns>   The enum variable, the raw value must be return (no enum value to 
    //             get). </returns>
    public string GetEnumVariable(string x_qualifiedName) => GetVariable(x_qualifiedName, DescTreeVar.VarType.Enum).ToString();

    /// <summary>   Open and decode configuration file. </summary>
    /// <param name="x_filename">   Filename of the file. </param>
    /// <param name="x_warning">    [out] The warning if the config file is not 100% compatible with the board. </param>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    public bool OpenConfigFile(string x_filename, out string x_warning) {
      DataTreeRoot dataTree = null;

      try {
        // A failed parse is rethrown with the filename attached; the tree is replaced only once
        // the whole file has been read.
        dataTree = ConfigUtils.OpenConfigFile(x_filename, DataTree.Desc, out x_warning);
      }
      catch(Exception e) {
        throw new Exception($"An error occurred while reading configuration file {x_filename}: {e.Message}");
      }

      if(dataTree != null) {
        DataTree.CopyFrom(dataTree);
        return true;
      }
      return false;
    }

    /// <summary>   Opens configuration file. </summary>
    /// <param name="x_filename">   Filename of the file. </param>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    public bool OpenConfigFile(string x_filename) {
      return OpenConfigFile(x_filename, out _);
    }

    /// <summary>   Initialises this object. </summary>
    public void NewConfig() {
      ConfigUtils.NewConfig(DataTree);
    }

    /// <summary>   Saves the configuration file. </summary>
    /// <param name="x_filename">   (Optional) Filename of the file. </param>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    public bool SaveConfigFile(string x_filename = null) {
      bool l_success = false;

      try {
        l_success = ConfigUtils.SaveConfigFile(x_filename, DataTree, m_settings.Configuration.DefaultConfigExtJsonCompactMode);
      }
      catch(Exception e) {
        throw new Exception($"An error occurred saving configuration file '{x_filename}':\n{e.Message}");
      }
      return l_success;
    }

    /// <summary>   Enable/disable the GUI according to the state/action of the board. </summary>
    /// <param name="x_gui">    true if the GUI should be enabled. </param>
    protected void GuiEnabled(GuiEnable x_gui) {
      OnGuiEnabled?.Invoke(x_gui);
    }

    /// <summary>   Handle the end readout type. </summary>
    /// <param name="x_stopType">   Type of the stop. </param>
    protected void handleEndReadout(UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadStopType x_stopType) {
      //Close the file.
      m_DAQfileStream.Close();
      m_stopDaqEndEv.Set();
      OnDeviceListEnabled?.Invoke(true);
      OnGuiEnabled?.Invoke(GuiEnable.AllEnabled);
      OnDaqEnded?.Invoke();

      //Read status using an external thread to avoid invoking the windows forms thread
      ManualResetEvent l_resetEv = new ManualResetEvent(false);
      Exception l_ex = null;
      Thread l_th = new Thread(() => {
        try {
          // A short pause so the board has finished stopping before its status is read.
          Thread.Sleep(100);
          MainThread.RunOnMainThread(() => ReadStatus());
        }
        catch(Exception e) {
          l_ex = e;
        }
        finally {
          l_resetEv.Set();
        }
      });
      l_th.Start();
      l_resetEv.WaitOne();

      if(l_ex != null) {
        throw new MainThreadException(l_ex);
      }

#pragma warning disable CS0618
      switch(x_stopType) {
        case UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadStopType.XferTimeout:
          UserInput.Show($"DAQ transfer completed upon USB XFer timeout ({ReadoutSyncThread.EPinTimeout} ms) !", MessageSeverity.WARNING);
          break;
        case UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadStopType.WriterFull:
          UserInput.Show("DAQ transfer completed upon file limit reached!", MessageSeverity.WARNING);
          break;
        case UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadStopType.FpgaStopAck:
          UserInput.Show("DAQ transfer completed upon user or script request", MessageSeverity.WARNING);
          break;
        case UFE_PritaRel.ThreadSync.UFE_ThreadSync.ThreadStopType.StopDaqEndEvTimeout:
          UserInput.Show($"DAQ transfer completed upon Stop End Event timeout ({StopDaqEndEvTimeout} ms) !", MessageSeverity.WARNING);
          break;
      }
#pragma warning restore CS0618 // Type or member is obsolete
    }

    /// <summary>   Compare devices configuration between descriptors. </summary>
    /// <param name="x_devices">        The devices. </param>
    /// <param name="x_otherDevices">   The other devices. </param>
    private void CompareDevicesConfig(IEnumerable<DataTreeArray> x_devices, IEnumerable<DataTreeArray> x_otherDevices) {
      if(x_devices == null) {
        throw new NullReferenceException("The devices 'x_devices' in CompareDevicesConfig is null");
      }
      if(x_otherDevices == null) {
        throw new NullReferenceException("The other devices 'x_otherDevices' in CompareDevicesConfig is null");
      }
      // Both lists must hold the same descriptors in the same order before their values are
      // compared pairwise.
      if(!x_devices.Select(d => d.Desc).SequenceEqual(x_otherDevices.Select(d => d.Desc))) {
        throw new ArgumentException("x_otherDevices");
      }

      //Now compare the values of the variables
      IEnumerator<DataTreeArray> l_devicesEnum = x_devices.GetEnumerator();
      IEnumerator<DataTreeArray> l_otherDevicesEnum = x_otherDevices.GetEnumerator();
      while(l_devicesEnum.MoveNext() && l_otherDevicesEnum.MoveNext()) {
        // CompareTo signals differences by throwing; BoardConfigure shows a
        // ConfigComparisonException's message without a title.
        l_devicesEnum.Current.CompareTo(l_otherDevicesEnum.Current);
      }
    }
  }
}
