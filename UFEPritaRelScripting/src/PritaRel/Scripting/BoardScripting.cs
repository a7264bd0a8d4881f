/*
 * Exposes a board link and its config loader to scripts, socket commands and an interpreter, with
 * attributes marking which callers can reach each member. Most members forward to BoardLink. Board
 * writes go through Sync.GuiCall and then pause a fixed time with Sync.Sleep, but only when the
 * write reports success. Interpreter overloads of SetDirectParameters and BoardConfigure open a
 * config file before writing, so the board receives that file's settings. Every StartAcquisition
 * overload funnels into the abstract StartAcquisitionWithStopAction.
 */
using System;
using System.IO;
using PritaRel.Tools;
using PritaRel.Board;
using PritaRel.Config;
using UFE_PritaRel.Scripting;

namespace PritaRel.Scripting
{
    /// <summary>
    /// Subclasses must supply StartAcquisitionWithStopAction; everything else is shared forwarding
    /// to the link.
    /// </summary>
    public abstract class BoardScripting
    {
        /// <summary>
        /// Read from m_link on every access, so callers always see the link's current thread and
        /// input objects.
        /// </summary>
        public MainThread MainThread { get { return m_link.MainThread; } }
        public UserInput UserInput { get { return m_link.UserInput; } }
        /// <summary>
        /// Used to run board writes through GuiCall, to pause after them, and to poll in
        /// WaitForEndOfTransfer.
        /// </summary>
        public UFE_IGenericSynchronization Sync { get; }
        protected readonly BoardLink m_link;
        /// <summary>
        /// Only the three config-file methods use the loader.
        /// </summary>
        readonly IConfigLoader m_configLoader;

        /// <summary>
        /// The StartAcquisition overloads call this with x_onStopDaq left null, so only direct
        /// callers can attach a stop action.
        /// </summary>
        public abstract bool StartAcquisitionWithStopAction(string x_filename, bool x_async = false, bool x_monitoring = false, bool x_UDPreadout = false, Action x_onStopDaq = null);

        public BoardLink Link { get { return m_link; } }

        /// <summary>
        /// The arguments are checked in order (link, loader, sync), and a NullReferenceException
        /// naming the first null one is thrown before any field is set.
        /// </summary>
        public BoardScripting(BoardLink x_link, IConfigLoader x_configLoader, UFE_IGenericSynchronization x_sync)
        {
            if (x_link == null)
                throw new NullReferenceException("The BoardLink 'x_link' in BoardLinkScripting is null");
            if (x_configLoader == null)
                throw new NullReferenceException("The IConfigLoader 'x_configLoader' in BoardLinkScripting is null");
            if (x_sync == null)
                throw new NullReferenceException("The UFE_IGenericSynchronization 'x_sync' in BoardLinkScripting is null");
            m_link = x_link;
            m_configLoader = x_configLoader;
            this.Sync = x_sync;
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public void NewConfig()
        {
            m_configLoader.NewConfig();
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public bool OpenConfigFile(string x_filename)
        {
            // Path.GetExtension returns an empty string when the name has no extension, so "run1"
            // becomes "run1.xml" while "run1.cfg" is left as it is.
            if (string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                x_filename += ".xml";
            return m_configLoader.OpenConfigFile(x_filename);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public bool SaveConfigFile(string x_filename = null)
        {
            // A null name skips the extension step and goes straight to the loader, which decides
            // where to save.
            if (x_filename != null && string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                x_filename += ".xml";
            return m_configLoader.SaveConfigFile(x_filename);
        }
        #region Common BoardLinkScripting
        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public bool IsTransferingData { get { return m_link.IsTransferingData; } }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public string ElapsedTime { get { return m_link.ElapsedTime.ToString("hh\\:mm\\:ss"); } }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public string MaxXferRate { get { return (m_link.MaxXferRate * 1000 / 1024).ToString(); } }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public string AvgXferRate { get { return (m_link.AvgXferRate * 1000 / 1024).ToString(); } }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public string XferKBytes { get { return (m_link.XferBytes / 1024).ToString(); } }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public void SetBoardId(byte x_id)
        {
            m_link.SetBoardId(x_id, true);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public void ActivateConfigDevice(byte x_index, bool x_activate)
        {
            // The flag picks between adding and removing the device; the index is passed to the
            // link unchanged.
            if (x_activate)
                m_link.AddActiveConfigDevice(x_index, true);
            else
                m_link.RemoveActiveConfigDevice(x_index, true);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public bool ReadStatus()
        {
            return m_link.ReadStatus();
        }

        [VisibleFromInterpreter]
        public string GetStatus()
        {
            // Reads the status first, then returns the refreshed StatusParameters values, or an
            // empty string if the read fails.
            if (m_link.ReadStatus())
                return m_link.Board.StatusParameters.GetValues();
            return "";
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket, VisibleFromInterpreter]
        public string GetFirmwareVersion(bool x_fullDescription = false)
        {
            string l_response;
            string l_firmwareVer = m_link.GetFirmwareVersion(out l_response, x_fullDescription);

            // The extra response text is appended only when it is non-empty, so a plain version
            // string comes back unchanged.
            if (l_response != "")
            {
                l_firmwareVer += l_response;
            }
            return l_firmwareVer;
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket, VisibleFromInterpreter]
        public bool CheckVersion()
        {
            return m_link.CheckVersion();
        }

        [VisibleFromScriptNoInvoke, VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public bool SetDirectParameters()
        {
            // GuiCall runs the write and returns its result to this thread; the 50 ms pause
            // follows only a successful write.
            bool l_write = Sync.GuiCall(() => m_link.SetDirectParameters(false));
            if (l_write)
                Sync.Sleep(50);
            return l_write;
        }

        [VisibleFromScriptNoInvoke, VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public void SetDirectParametersBroadcast(ushort[] x_args, int x_sleep_us = 710)
        {
            // The 710 default for x_sleep_us is passed straight to the link; no pause follows
            // here, unlike the single-board write.
            Sync.GuiCall(() => m_link.SetDirectParametersBroadcast(x_args, x_sleep_us, true));
        }

        [VisibleFromInterpreter]
        public string SetDirectParameters(string x_configFileName, bool x_display = false)
        {
            // Returns the text "False" when the file cannot be opened. Otherwise the bool is
            // appended to the string, so a successful write with x_display false returns "True".
            if (OpenConfigFile(x_configFileName))
            {
                bool l_write = Sync.GuiCall(() => m_link.SetDirectParameters(false));
                if (l_write)
                {
                    Sync.Sleep(50);
                }
                string l_retMsg = "";
                if (x_display)
                {
                    // With x_display set, the parameter dump is placed ahead of the result, e.g.
                    // "<values>\nDirect Parameters set: True".
                    l_retMsg = m_link.Board.DirectParameters.GetValues() + "\nDirect Parameters set: ";
                }
                return l_retMsg + l_write;
            }
            return "False";
        }

        [VisibleFromScriptNoInvoke, VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public bool UpdateUserParameters(string x_qualifiedName)
        {
            // Both checks run before any GUI call, so an unknown name or a non-update array throws
            // ArgumentException without touching the board.
            DataTreeArray l_array = m_link.FindTreeArray(x_qualifiedName);
            if (l_array == null)
                throw new ArgumentException(x_qualifiedName + " not found");
            if (!l_array.Desc.MemoryLayout.IsUpdate)
                throw new ArgumentException(x_qualifiedName + " is not an Update User Set/Get connected to the board");

            bool l_write = Sync.GuiCall(() => m_link.UpdateUserParameters(l_array));
            if (l_write)
                Sync.Sleep(50);
            return l_write;
        }

        [VisibleFromScriptNoInvoke, VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public bool DeviceConfigure(byte x_deviceIndex, ConfigureMode x_mode = ConfigureMode.All, bool x_verbose = true)
        {
            // This only rejects indexes at or beyond the device count. The indexes come from
            // DeviceIndexes rather than list positions, so an index below the count may still be
            // missing; the search below catches that case.
            if (x_deviceIndex >= m_link.DataTree.Devices.Count)
            {
                if (x_verbose) Console.WriteLine(string.Format("Device Index [{0}] is not found in devices array", x_deviceIndex));
                return false;
            }

            // A one-element array, because the link's BoardConfigure takes a set of devices.
            DataTreeArray[] l_selDevice = new DataTreeArray[1];
            foreach (DataTreeArray l_device in m_link.DataTree.Devices)
            {
                // Each device's board index is looked up through its InstanceIndex in the
                // descriptor's DeviceIndexes. The first device with a matching index is selected.
                byte l_index = (byte)l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex].Index;
                if (x_deviceIndex == l_index)
                {
                    l_selDevice[0] = l_device;
                    break;
                }
            }
            if (l_selDevice[0] == null)
            {
                if (x_verbose) Console.WriteLine(string.Format("Device Index [{0}] is not found in devices array", x_deviceIndex));
                return false;
            }

            if (x_verbose) Console.WriteLine(string.Format("Device Index [{0}] selected is {1}", x_deviceIndex, l_selDevice[0].TreeName));

            // Device and board configuration pause 100 ms after success, twice as long as
            // parameter writes.
            bool l_write = Sync.GuiCall(() => m_link.BoardConfigure(x_mode, l_selDevice, true, true));
            if (l_write)
                Sync.Sleep(100);
            return l_write;
        }

        [VisibleFromScriptNoInvoke, VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public bool BoardConfigure(ConfigureMode x_mode = ConfigureMode.All)
        {
            bool l_write = Sync.GuiCall(() => m_link.BoardConfigure(x_mode));
            if (l_write)
                Sync.Sleep(100);
            return l_write;
        }

        [VisibleFromInterpreter]
        public bool BoardConfigure(string x_configFileName, int x_devices = -1)
        {
            // The file is loaded first so the device list walked below belongs to the new
            // configuration.
            if (!OpenConfigFile(x_configFileName))
                return false;

            foreach (DataTreeArray l_device in m_link.DataTree.Devices)
            {
                byte index = (byte)l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex].Index;
                // With x_devices = 5 (binary 101), devices 0 and 2 are activated and every other
                // device is removed. Passing -1 activates all devices.
                int mask = 1 << index;
                if (x_devices == -1 || (x_devices & mask) == mask)
                    m_link.AddActiveConfigDevice(index, true);
                else
                    m_link.RemoveActiveConfigDevice(index, true);
            }

            // Runs a full configure using the active-device set built by the loop above.
            bool l_write = Sync.GuiCall(() => m_link.BoardConfigure(ConfigureMode.All));
            if (l_write)
                Sync.Sleep(100);
            return l_write;
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public bool VerifyConfig()
        {
            return m_link.VerifyActiveDevicesConfig();
        }

        [VisibleFromScriptNoInvoke]
        public bool StartAcquisition(string x_filename, bool x_async = false, bool x_monitoring = false, bool x_UDPreadout = false)
        {
            // This is the only overload that forwards x_monitoring; the socket overload below
            // always passes false.
            return StartAcquisitionWithStopAction(x_filename, x_async, x_monitoring, x_UDPreadout);
        }

        [VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public bool StartAcquisition(string x_filename, bool x_async = false, bool x_UDPreadout = false)
        {
            return StartAcquisitionWithStopAction(x_filename, x_async, false, x_UDPreadout);
        }

        [VisibleFromInterpreter]
        public bool StartAcquisition(string x_filename, bool x_UDPreadout = false)
        {
            // For the interpreter, both async and monitoring are passed as false.
            return StartAcquisitionWithStopAction(x_filename, false, false, x_UDPreadout);
        }

        [VisibleFromScriptNoInvoke, VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public void WaitForEndOfTransfer(bool x_verbose = false)
        {
            if (x_verbose)
                Console.WriteLine("Waiting for end of DAQ transfer...");
            // SleepUntil re-evaluates IsTransferingData until the link reports that no transfer is
            // running.
            Sync.SleepUntil(() => !IsTransferingData);
        }

        [VisibleFromScriptNoInvoke, VisibleFromSocketNoInvoke, VisibleFromScriptRunOnSocketNoInvoke]
        public void StopAcquisition()
        {
            // The 10 ms pause follows every stop, because the result of the call is not checked.
            Sync.GuiCall(() => m_link.StopAcquisition());
            Sync.Sleep(10);
        }

        /// <summary>
        /// Has no visibility attributes and bypasses Sync: it stops the link on the calling thread,
        /// checks every 50 ms until the transfer ends, then waits a further 100 ms. The caller
        /// stays blocked for that whole time.
        /// </summary>
        public void AbortAcquisition()
        {
            m_link.StopAcquisition();
            while (m_link.IsTransferingData)
            {
                System.Threading.Thread.Sleep(50);
            }
            System.Threading.Thread.Sleep(100);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public bool GetBoolVariable(string x_qualifiedName)
        {
            // The typed getters pass the qualified name straight to the link, which handles lookup
            // and type handling.
            return m_link.GetBoolVariable(x_qualifiedName);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public byte GetByteVariable(string x_qualifiedName)
        {
            return m_link.GetByteVariable(x_qualifiedName);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public UInt16 GetUInt16Variable(string x_qualifiedName)
        {
            return m_link.GetUInt16Variable(x_qualifiedName);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public UInt32 GetUInt32Variable(string x_qualifiedName)
        {
            return m_link.GetUInt32Variable(x_qualifiedName);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public string GetFormulaVariable(string x_qualifiedName)
        {
            return m_link.GetFormulaVariable(x_qualifiedName);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public string GetEnumVariable(string x_qualifiedName)
        {
            return m_link.GetEnumVariable(x_qualifiedName);
        }

        [VisibleFromScript, VisibleFromSocket, VisibleFromScriptRunOnSocket]
        public void SetVariable(string x_qualifiedName, object x_value)
        {
            // Unlike UpdateUserParameters, this runs on the caller's thread with no GuiCall and no
            // pause afterwards; converting x_value is left to the link.
            m_link.SetVariable(x_qualifiedName, x_value);
        }
        #endregion
    }
}
