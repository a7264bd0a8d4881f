/*
 * Exposes a board link and a config loader to scripts, socket clients and an interpreter, adding
 * file-extension defaults, argument checks and text formatting around each call. Calls that change
 * board state are routed through the synchronization object's GuiCall, and most are followed by a
 * short fixed Sleep when they succeed; reads and simple setters go straight to the link. Every
 * StartAcquisition overload funnels into StartAcquisitionWithStopAction, which either returns once
 * the transfer has started or waits for IsTransferingData to turn false. The interpreter overloads
 * of SetDirectParameters and BoardConfigure first load a config file with OpenConfigFile, so the
 * device list they then use comes from that file.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;

using PritaRel.Tools;
using PritaRel.Config;
using PritaRel.Board;
using UFE_PritaRel.Scripting;

namespace PritaRel.Scripting
{
    /// <summary>
    /// Thin facade whose members mostly delegate one-to-one to the BoardLink, differing only in
    /// which caller attributes they carry and whether they run through Sync.
    /// </summary>
    public class BoardLinkScripting
    {
        /// <summary>
        /// Link whose state (data tree, board parameters, transfer flags) every member reads or
        /// drives.
        /// </summary>
        private readonly BoardLink m_link;
        /// <summary>
        /// Loader used by the config methods and indirectly by the interpreter overloads that open
        /// a file before configuring.
        /// </summary>
        private readonly IConfigLoader m_configLoader;
        public MainThread MainThread { get { return m_link.MainThread; } }
        public UserInput UserInput { get { return m_link.UserInput; } }

        /// <summary>
        /// Used to marshal board calls onto the GUI thread and to pause or poll without blocking it
        /// directly.
        /// </summary>
        public UFE_IGenericSynchronization Sync { get; }

        public BoardLink Link
        {
            get { return m_link; }
        }

        /// <summary>
        /// Each dependency is checked here, so the other members dereference the fields without
        /// further null checks.
        /// </summary>
        public BoardLinkScripting(BoardLink x_link, IConfigLoader x_configLoader, UFE_IGenericSynchronization x_sync)
        {
            if (x_link == null) throw new NullReferenceException("The BoardLink 'x_link' in BoardLinkScripting is null");
            if (x_configLoader == null) throw new NullReferenceException("The IConfigLoader 'x_configLoader' in BoardLinkScripting is null");
            if (x_sync == null) throw new NullReferenceException("The UFE_IGenericSynchronization 'x_sync' in BoardLinkScripting is null");

            m_link = x_link;
            m_configLoader = x_configLoader;
            Sync = x_sync;
        }

        // Loading config and Write to parameter flash memory
        // Scriptable functions
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void NewConfig()
        {
            m_configLoader.NewConfig();
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public bool OpenConfigFile(string x_filename)
        {
            // GetExtension returns an empty string when the name has none, so "setup" becomes
            // "setup.xml" while "setup.cfg" is kept as given.
            if (string.IsNullOrEmpty(Path.GetExtension(x_filename)))
            {
                x_filename += ".xml";
            }
            return m_configLoader.OpenConfigFile(x_filename);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public bool SaveConfigFile(string x_filename = null)
        {
            // A null or empty name is handed to the loader untouched rather than being turned into
            // ".xml".
            if (!string.IsNullOrEmpty(x_filename) && string.IsNullOrEmpty(Path.GetExtension(x_filename)))
            {
                x_filename += ".xml";
            }
            return m_configLoader.SaveConfigFile(x_filename);
        }

        // Board Link properties and functions
        // Scriptable properties
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public bool IsTransferingData { get { return m_link.IsTransferingData; } }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public string ElapsedTime { get { return m_link.ElapsedTime.ToString(@"hh\:mm\:ss"); } }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public string MaxXferRate { get { return (m_link.MaxXferRate * 1000 / 1024).ToString(); } } // KB/S

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public string AvgXferRate { get { return (m_link.AvgXferRate * 1000 / 1024).ToString(); } } // KB/S

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public string XferKBytes { get { return (m_link.XferBytes / 1024).ToString(); } }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public bool HasDevice { get { return m_link?.HasDevice ?? false; } }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public bool HasAllBoardId { get { return m_link?.HasAllBoardId ?? false; } }

        // Scriptable functions
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void SetBoardId(byte x_id)
        {
            m_link.SetBoardId(x_id);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void ActivateConfigDevice(byte x_index, bool x_activate)
        {
            // A single entry point lets callers toggle one device index in the link's active
            // configuration set.
            if (x_activate)
                m_link.AddActiveConfigDevice(x_index);
            else
                m_link.RemoveActiveConfigDevice(x_index);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void SelectUsbDevice(byte x_deviceListIndex)
        {
            m_link.SelectUsbDevice(x_deviceListIndex);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void SelectUsbDeviceFromBoardId(byte x_boardId)
        {
            m_link.SelectUsbDeviceFromBoardId(x_boardId);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public string GetUsbDevices()
        {
            return m_link.GetUsbDevices();
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        [VisibleFromInterpreter]
        public void Reconnect()
        {
            // The reconnect runs on the GUI thread; the fixed pause gives the device time to drop
            // before polling starts.
            Sync.GuiCall(() => m_link.ReConnect());
            Sync.Sleep(1000);
            // Blocks the script until the link reports a device again.
            Sync.SleepUntil(() => HasDevice);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public bool ReadStatus()
        {
            return m_link.ReadStatus();
        }

        [VisibleFromInterpreter]
        public string GetStatus()
        {
           // Reads the status first; on failure the caller gets an empty string instead of stale
           // parameter values.
           if (m_link.ReadStatus())
                  return m_link.Board.StatusParameters.GetValues();
             return "";
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public string GetFirmwareVersion(bool x_fullDescription = false)
        {
            string l_desc;
            // The description is appended with no separator whenever the link returns one.
            string l_firmwareVersion = m_link.GetFirmwareVersion(out l_desc, x_fullDescription);
            if (l_desc != "") l_firmwareVersion += l_desc;
            return l_firmwareVersion;
        }
       
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        [VisibleFromInterpreter]
        public bool CheckVersion()
        {
            return m_link.CheckVersion();
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public bool SetDirectParameters()
        {
            // The 50 ms pause happens only after a successful write, so a failure returns
            // immediately.
            bool l_return = Sync.GuiCall(() => m_link.SetDirectParameters());
            if (l_return) Sync.Sleep(50);
            return l_return;
        }

        [VisibleFromInterpreter]
        public string SetDirectParameters(string x_configFileName, bool x_display = false)
        {
            // Returns text rather than bool because the interpreter displays the result; an
            // unopenable file yields "False" before the board is touched.
            if (!OpenConfigFile(x_configFileName)) return "False";
            bool l_return = Sync.GuiCall(() => m_link.SetDirectParameters());
            if (l_return) Sync.Sleep(50);
            string l_result = "";
            // With x_display the parameter values just written are listed before the True/False
            // outcome.
            if (x_display) l_result = m_link.Board.DirectParameters.GetValues() + "\nDirect Parameters set: ";
            return l_result + (l_return ? "True" : "False");
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public bool UpdateUserParameters(string x_qualifiedName)
        {
            // Both checks throw before any GUI call, so an unknown name or an array without an
            // update memory layout never reaches the board.
            DataTreeArray l_array = m_link.FindTreeArray(x_qualifiedName);
            if (l_array == null) throw new ArgumentException(x_qualifiedName + " not found");
            if (!l_array.Desc.MemoryLayout.IsUpdate) throw new ArgumentException(x_qualifiedName + " is not an Update User Set/Get connected to the board");

            bool l_return = Sync.GuiCall(() => m_link.UpdateUserParameters(l_array));
            if (l_return) Sync.Sleep(50);
            return l_return;
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public bool DeviceConfigure(byte x_deviceIndex, ConfigureMode x_mode = ConfigureMode.Value)
        {
            // Quick reject: an index not below the number of devices gives false, for example
            // index 3 when only two devices exist.
            if (x_deviceIndex >= m_link.DataTree.Devices.Count)
            {
                Console.WriteLine(string.Format("Device Index [{0}] is not found in devices array", x_deviceIndex));
                return false;
            }

            // BoardConfigure accepts an array of devices, so the single match is wrapped in a
            // one-element array.
            DataTreeArray[] l_selDevice = new DataTreeArray[1];
            foreach (DataTreeArray l_iter in m_link.DataTree.Devices)
            {
                // Device indexes come from each array's memory layout and need not equal list
                // positions, hence the scan instead of direct indexing.
                byte l_index = l_iter.Desc.MemoryLayout.DeviceIndexes[l_iter.InstanceIndex].Index;
                if (x_deviceIndex == l_index)
                {
                    l_selDevice[0] = l_iter;
                    break;
                }
            }
            // Reached when no device's layout index matches even though the index passed the count
            // check.
            if (l_selDevice[0] == null)
            {
                Console.WriteLine(string.Format("Device Index [{0}] is not found in devices array", x_deviceIndex));
                return false;
            }
            Console.WriteLine(string.Format("Device Index [{0}] selected is {1}", x_deviceIndex, l_selDevice[0].TreeName));

            // Configures only the selected device on the GUI thread, then waits 100 ms on success.
            bool l_return = Sync.GuiCall(() => m_link.BoardConfigure(x_mode, l_selDevice));
            if (l_return) Sync.Sleep(100);
            return l_return;
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public bool BoardConfigure(ConfigureMode x_mode = ConfigureMode.Value)
        {
            // Configures using the link's current active-device set with the given mode.
            bool l_return = Sync.GuiCall(() => m_link.BoardConfigure(x_mode));
            if (l_return) Sync.Sleep(100);
            return l_return;
        }

        [VisibleFromInterpreter]
        public bool BoardConfigure(string x_configFileName, int x_devices = -1)
        {
            if (!OpenConfigFile(x_configFileName)) return false;

            foreach (DataTreeArray l_device in m_link.DataTree.Devices)
            {
                byte l_index = l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex].Index;
                // x_devices is a bitmask where bit n selects device index n; for example 5 (binary
                // 101) activates indexes 0 and 2 and deactivates all others, while -1 activates
                // every device.
                int l_device_bit = 1 << l_index;
                if (x_devices == -1 || ((x_devices & l_device_bit) == l_device_bit))
                    m_link.AddActiveConfigDevice(l_index);
                else
                    m_link.RemoveActiveConfigDevice(l_index);
            }

            // Called without a mode, so the link's own default mode applies here.
            bool l_return = Sync.GuiCall(() => m_link.BoardConfigure());
            if (l_return) Sync.Sleep(100);
            return l_return;
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public bool VerifyConfig()
        {
            // Checks only the devices currently marked active on the link.
            return m_link.VerifyActiveDevicesConfig();
        }

        // DAQ operations
        // Scriptable functions
        public bool StartAcquisitionWithStopAction(string x_filename, bool x_async = false, bool x_monitoring = false, bool x_UDPreadout = false, Action x_onStopDaq = null)
        {
            // Appends ".daq" when no extension is given, so "run1" is written as "run1.daq".
            if (string.IsNullOrEmpty(Path.GetExtension(x_filename)))
            {
                x_filename += ".daq";
            }

            // Monitoring and UDP readout are combined as flags; with both set the options are
            // MonitoringFile | UdpReadout.
            DaqOptions l_opt = x_monitoring ? DaqOptions.MonitoringFile : DaqOptions.Normal;
            if (x_UDPreadout) l_opt |= DaqOptions.UdpReadout;

            // The stop callback is passed through to the link, which decides when to invoke it.
            bool l_return = Sync.GuiCall(() => m_link.StartAsyncAcquisition(x_filename, l_opt, x_onStopDaq));
            if (l_return)
            {
                Console.WriteLine("Writing to DAQ file: " + x_filename);

                // synchronous operation
                if (!x_async)
                {
                    // Synchronous mode blocks until the transfer ends, then pauses 5 ms before
                    // returning.
                    WaitForEndOfTransfer();
                    Sync.Sleep(5);
                }
            }
            return l_return;
        }


        /// <summary>
        /// Script overload keeps the async and monitoring choices but passes no stop action.
        /// </summary>
        [VisibleFromScriptNoInvoke]
        public bool StartAcquisition(string x_filename, bool x_async = false, bool x_monitoring = false, bool x_UDPreadout = false)
        {
            return StartAcquisitionWithStopAction(x_filename, x_async, x_monitoring, x_UDPreadout, null);
        }

        /// <summary>
        /// Socket overload never enables monitoring.
        /// </summary>
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public bool StartAcquisition(string x_filename, bool x_async = false, bool x_UDPreadout = false)
        {
            return StartAcquisitionWithStopAction(x_filename, x_async, false, x_UDPreadout, null);
        }

     
        /// <summary>
        /// Interpreter overload always runs synchronously, so it returns only after the transfer
        /// has finished.
        /// </summary>
        [VisibleFromInterpreter]
        public bool StartAcquisition(string x_filename, bool x_UDPreadout = false)
        {
            return StartAcquisitionWithStopAction(x_filename, false, false, x_UDPreadout, null);
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void WaitForEndOfTransfer(bool x_verbose = false)
        {
            if (x_verbose)
            {
                Console.WriteLine("Waiting for end of DAQ transfer...");
            }

            // Polls through Sync until IsTransferingData becomes false.
            Sync.SleepUntil(() => !IsTransferingData);
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void StopAcquisition()
        {
            Sync.GuiCall(() => m_link.StopAcquisition());
            Sync.Sleep(10); // to allow time for the data to be stored in the file, CheckThreadDone needs at least 5 and 10 is working
        }

        public void AbortAcquisition()
        {
            // Unlike StopAcquisition this calls the link directly, without GuiCall, and blocks the
            // current thread with Thread.Sleep.
            m_link.StopAcquisition();
            // Polls every 50 ms for as long as the link reports a transfer, with no time limit.
            while (m_link.IsTransferingData)
            {
                Thread.Sleep(50);
            }
            // Extra 100 ms after the transfer flag clears, before returning to the caller.
            Thread.Sleep(100);
        }


        // Get/Set variable by qualified name
        // Scriptable functions
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public bool GetBoolVariable(string x_qualifiedName)
        {
            // The typed getters resolve the qualified name inside the link and return its value
            // unchanged.
            return m_link.GetBoolVariable(x_qualifiedName);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public byte GetByteVariable(string x_qualifiedName)
        {
            return m_link.GetByteVariable(x_qualifiedName);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public ushort GetUInt16Variable(string x_qualifiedName)
        {
            return m_link.GetUInt16Variable(x_qualifiedName);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public uint GetUInt32Variable(string x_qualifiedName)
        {
            return m_link.GetUInt32Variable(x_qualifiedName);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public string GetEnumVariable(string x_qualifiedName)
        {
            return m_link.GetEnumVariable(x_qualifiedName);
        }

        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void SetVariable(string x_qualifiedName, object x_value)
        {
            // The value is passed as an object, leaving conversion to the variable's type to the
            // link.
            m_link.SetVariable(x_qualifiedName, x_value);
        }
    }
}
