/*
 * Builds the board control tab on a board link and keeps it in step with that link. Initialize
 * stores the link and settings, builds widgets from the link's data tree and subscribes to link
 * events. It also attaches button handlers that call into the link. Events raised by the link
 * reach widgets only through MainThread.RunOnMainThread. USB and Ethernet links diverge: USB
 * selects a device when the combo changes, while Ethernet connects or disconnects depending on the
 * reconnect button's label. While an acquisition runs, a 100 ms GLib timer refreshes transfer
 * statistics through getXferRateAndNb until OnDaqEnded removes it.
 */
namespace PritaRel.Graphics
{
	using System;
	using PritaRel.Board;
	using PritaRel.Config;
	using Gtk;
	using System.Threading;
	using System.IO;
	using PritaRel.GuiTools;
	using System.Collections.Generic;
	using PritaRel.Tools;
	using UFE_PritaRel.ThreadSync;


	[System.ComponentModel.ToolboxItem(true)]
	public partial class BoardTab : Bin
	{
		/// <summary>
		/// Static images shared by every BoardTab instance, loaded from embedded resources once,
		/// when the type is first used.
		/// </summary>
		public static readonly Gdk.Pixbuf LibIcon = Gdk.Pixbuf.LoadFromResource("PritaRel.Graphics.Images.Dramedor3.ico");
		public static readonly Gdk.Pixbuf LibImageDramedor = Gdk.Pixbuf.LoadFromResource("PritaRel.Graphics.Images.DramedorHeaderSmall.png");
		public static readonly Gdk.Pixbuf LibImageUsb = Gdk.Pixbuf.LoadFromResource("PritaRel.Graphics.Images.USB_Icon.png");

		/// <summary>
		/// GLib source id of the running statistics timer; set in OnDaqStarted and reset to 0 in
		/// OnDaqEnded after the source is removed.
		/// </summary>
		private uint m_timer;
		private BoardLink m_boardLink;
		/// <summary>
		/// One-shot flag: while true, the next Changed event of cbbDevices skips SelectUsbDevice,
		/// and the handler clears it after every Changed event.
		/// </summary>
		private bool m_cbbCancelActiveEvent;
		private ILibSettings m_libSettings;

		/// <summary>
		/// Raised on every firmware version display with the warning text the link returned,
		/// whether or not that text is empty.
		/// </summary>
		public event Action<string> OnMismatchFwVersionDetected;
		/// <summary>
		/// Raised on each timer tick with true during the second half of the current wall-clock
		/// second, giving roughly a one-second blink.
		/// </summary>
		public event Action<bool> OnDaqBlink;
		
		/// <summary>
		/// The path has no backing field: the label text is the store, and StartDaq passes this
		/// text to StartAsyncAcquisition.
		/// </summary>
		public string DaqFilename
		{
			get { return this.lblDAQFilename.Text; }
			set
			{
				this.lblDAQFilename.Text = value;
			}
		}

		public bool AutoBoardIdEnabled
		{
			get { return this.chkAutoBoardIdEnabled.Active; }
			set { this.chkAutoBoardIdEnabled.Active = value; }
		}

		public VBox VboxApplication
		{
			get { return this.vboxApplication; }
		}

		public BoardTab()
		{
			this.Build();
			// Replaces the "?" placeholder that Build puts in the filename label.
			this.DaqFilename = "";
		}

		/// <summary>
		/// Both the link and the settings are required despite their null defaults; each is checked
		/// and rejected with NullReferenceException. Handlers attached here read m_boardLink and
		/// m_libSettings, so nothing else on the tab works before this call. x_daqFilename may be
		/// null, which is stored as the label text.
		/// </summary>
		public void Initialize(BoardLink x_boardLink = null, ILibSettings x_libSettings = null, string x_daqFilename = null)
		{
			if (x_boardLink == null)
				throw new NullReferenceException("The BoardLink 'x_boardLink' in BoardTab.Initialize is null");
			
			if (x_libSettings == null)
				throw new NullReferenceException("The ILibSettings 'x_libSettings' in BoardTab.Initialize is null");

			this.m_boardLink = x_boardLink;
			this.m_libSettings = x_libSettings;
			// A static handle, so the link of the last Initialize call is the one
			// FlexibleMessageBox uses.
			FlexibleMessageBox.MainThreadHandle = x_boardLink.MainThread;

			// GenerateGUI clears the filename label, so the caller's file name is assigned after
			// it.
			this.GenerateGUI(m_boardLink);

			this.SetupLink();
			this.DaqFilename = x_daqFilename;

			if (m_boardLink is USBBoardLink)
			{
				this.cbbDevices.Changed += delegate
				{
					// Changed also fires when OnRefreshDeviceList repopulates the combo; the flag
					// stops that refill from reselecting a device, and -1 (no row) is ignored.
					if (this.cbbDevices.Active != -1 && !m_cbbCancelActiveEvent)
						((USBBoardLink)m_boardLink).SelectUsbDevice((byte)this.cbbDevices.Active, false);
					
					m_cbbCancelActiveEvent = false;
				};

				this.btnReconnect.Clicked += delegate
				{
					((USBBoardLink)m_boardLink).ReConnect();
				};

				this.btnGetAllDevicesBoardId.Clicked += delegate
				{
					((USBBoardLink)m_boardLink).GetAllDevicesBoardId();
					// Refreshes with the cancel flag set, so refilling the combo after reading IDs
					// does not trigger SelectUsbDevice.
					this.OnRefreshDeviceList(true);
				};
			}
			else
			{
				this.lblUSBParams.LabelProp = "<b>Ethernet Parameters</b>";
				this.btnReconnect.Label = "Connect";
				this.lblDeviceConn.LabelProp = "Device To Connect:";
				this.btnGetAllDevicesBoardId.Sensitive = false;

				this.btnReconnect.Clicked += delegate
				{
					if (this.btnReconnect.Label == "Connect")
					{
						if (this.cbbDevices.Active != -1)
						{
							string connectionState = ((EthBoardLink)m_boardLink).SelectAndConnectEthDevice((byte)this.cbbDevices.Active, false);
							// "None" marks a failed connection. Otherwise the text is "L" or
							// "L:R"; "L:R" splits into two parts and shows both the local and the
							// remote address.
							if (connectionState != "None")
							{
								string[] l_ips = connectionState.Split(':');

								if (l_ips.Length == 1)
									this.lblDeviceConn.LabelProp = "Device Connected to Local IP (" + l_ips[0] + "):";
								else
									this.lblDeviceConn.LabelProp = "Device Connected to Local IP (" + l_ips[0] + ") / remote DAQ PC IP (" + l_ips[1] + "):";

								this.btnReconnect.Label = "Disconnect";
								this.cbbDevices.Sensitive = false;
							}
						}
					}
					else
					{
						((EthBoardLink)m_boardLink).DisconnectEthDevice();
						this.btnReconnect.Label = "Connect";
						this.lblDeviceConn.LabelProp = "Device To Connect:";
						this.cbbDevices.Sensitive = true;
					}
				};
			}

			this.btnGetFwVer.Clicked += delegate
			{
				string warning;
				DisplayFirmwareVersion(m_boardLink.GetFirmwareVersion(out warning, false), warning);
			};

			// Drops a single typed non-digit. After insertion, Position points past the new
			// character, hence Position - 1. Multi-character pastes are not filtered, but TryParse
			// then rejects them; only text parsing as 0..255 reaches SetBoardId, so "256" is
			// ignored.
			this.fldBoardId.TextInserted += delegate (object o, TextInsertedArgs args)
			{
				if (args.Length == 1 && !char.IsDigit(args.Text[0]))
				{
					this.fldBoardId.Text = this.fldBoardId.Text.Remove(args.Position - 1, 1);
				}
				byte l_boardId;
				if (byte.TryParse(fldBoardId.Text, out l_boardId))
					m_boardLink.SetBoardId(l_boardId, false);
			};

			this.btnGetStatus.Clicked += delegate
			{
				m_boardLink.ReadStatus();
			};

			this.btnSetDirectParams.Clicked += delegate
			{
				m_boardLink.SetDirectParameters(false, false);
			};

			this.btnSend.Clicked += delegate
			{
				// Stays 0 if no radio button is active; Build makes rdbSendVerifyApply active at
				// start.
				ConfigureMode l_mode = 0;
				if (this.rdbSendVerifyApply.Active)
					l_mode = ConfigureMode.SEND_VERIFY_APPLY;
				else if (this.rdbSend.Active)
					l_mode = ConfigureMode.SEND;
				else if (this.rdbValidWord.Active)
					l_mode = ConfigureMode.SET_VALID_WORD;
				else if (this.rdbApply.Active)
					l_mode = ConfigureMode.APPLY;

				m_boardLink.BoardConfigure(l_mode);
			};

			this.btnRead.Clicked += delegate
			{
				m_boardLink.ReadActiveDevicesConfig();
			};

			this.btnVerify.Clicked += delegate
			{
				m_boardLink.VerifyActiveDevicesConfig();
			};

			this.btnDAQFile.Clicked += delegate
			{
				string lastDir = m_libSettings.GetLastDirectory(DirectoryCategory.DataFile);
				string fileName = GuiHelpers.PickFileToWrite("Choose a file to save an acquisition", new string[] { "DAQ file", "*.daq" }, System.IO.Path.GetFileName(this.DaqFilename), null, lastDir);
				if (fileName != null)
				{
					m_libSettings.SetLastDirectory(DirectoryCategory.DataFile, System.IO.Path.GetDirectoryName(fileName));
					this.DaqFilename = fileName;
				}
			};

			// DAQ
			this.btnStartDaq.Clicked += delegate
			{
				StartDaq(m_boardLink);
			};

			this.btnStopDaq.Clicked += delegate
			{
				m_boardLink.StopAcquisition();
			};

			if (m_boardLink is USBBoardLink)
			{
				((USBBoardLink)m_boardLink).OnUsbDeviceSelect += (x_index, x_invoke) =>
				{
					// Only updates the combo when the link asks for it; the index comes straight
					// from the link.
					if (x_invoke)
					{
						m_boardLink.MainThread.RunOnMainThread(delegate
						{
							this.cbbDevices.Active = x_index;
						}, false);
					}
				};

				this.m_boardLink.OnBoardIdModified += (x_id) =>
				{
					this.m_boardLink.MainThread.RunOnMainThread(delegate
					{
						this.fldBoardId.Text = x_id.ToString();
					}, false);
				};

				// Reads the setting, not chkAutoBoardIdEnabled, to decide whether to fetch all
				// board IDs at start.
				if (m_libSettings.BoardLibSettings.BoardId.AutoBoardId)
					((USBBoardLink)m_boardLink).GetAllDevicesBoardId();
			}
			else
			{
				((EthBoardLink)m_boardLink).OnEthDeviceSelect += (x_index, x_invoke, x_lip) =>
				{
					if (x_invoke)
					{
						m_boardLink.MainThread.RunOnMainThread(delegate
						{
							this.cbbDevices.Active = x_index;
							string[] l_ips = x_lip.Split(':');

							if (l_ips.Length == 1)
								this.lblDeviceConn.LabelProp = "Device Connected to Local IP (" + l_ips[0] + "):";
							else
								this.lblDeviceConn.LabelProp = "Device Connected to Local IP (" + l_ips[0] + ") / remote DAQ PC IP (" + l_ips[1] + "):";

							this.btnReconnect.Label = "Disconnect";
							this.cbbDevices.Sensitive = false;
						}, false);
					}
				};

				this.m_boardLink.OnBoardIdModified += (x_id) =>
				{
					this.m_boardLink.MainThread.RunOnMainThread(delegate
					{
						this.fldBoardId.Text = x_id.ToString();
					}, false);
				};
			}

			// First population of the device combo; index -1 becomes 0.
			this.OnRefreshDeviceList();
		}

		public void SetGuiEnable(GuiEnable x_en)
		{
			// Only the default case disables widgets. BoardThreadsRunning enables a subset and
			// leaves Send, Reconnect, file and start controls as they were, and
			// DaqSynchronizationSlave enables only the board ID field.
			switch (x_en)
			{
				//enable during daq threads
				case GuiEnable.BoardThreadsRunning:
					{
						btnGetFwVer.Sensitive =
						btnGetStatus.Sensitive =
						btnSetDirectParams.Sensitive =
						btnRead.Sensitive =
						btnVerify.Sensitive =
						btnStopDaq.Sensitive = true;
					}
					break;
					//enable no threads running
				case GuiEnable.BoardThreadsNotRunning:
					{
						btnGetFwVer.Sensitive =
						btnGetStatus.Sensitive =
						btnSetDirectParams.Sensitive =
						btnSend.Sensitive =
						btnRead.Sensitive =
						btnVerify.Sensitive =
						btnReconnect.Sensitive =
						btnGetAllDevicesBoardId.Sensitive =
						cbbDevices.Sensitive =
						fldBoardId.Sensitive =
						btnDAQFile.Sensitive =
						btnStartDaq.Sensitive =
						btnStopDaq.Sensitive = true;
					}
					break;
				//enable for daq synchronization slave
				case GuiEnable.DaqSynchronizationSlave:
					{
						fldBoardId.Sensitive = true;
					}
					break;
				default:
					{
						btnGetFwVer.Sensitive =
						btnGetStatus.Sensitive =
						btnSetDirectParams.Sensitive =
						btnSend.Sensitive =
						btnRead.Sensitive =
						btnVerify.Sensitive =
						btnReconnect.Sensitive =
						btnGetAllDevicesBoardId.Sensitive =
						fldBoardId.Sensitive =
						btnDAQFile.Sensitive =
						btnStartDaq.Sensitive =
						btnStopDaq.Sensitive = false;
						// The device combo stays usable in the default state even though every
						// other control is disabled.
						cbbDevices.Sensitive = true;
					}
					break;
			}
		}

		#region Private Methods

		/// <summary>
		/// Returns true with DaqFilename set when a path exists and is either new or confirmed for
		/// overwrite. Cancelling the picker or answering No returns false and leaves the label
		/// unchanged.
		/// </summary>
		private bool CheckDaqFile()
		{
			bool continu = true;
			string destinationFile = "";
			// If no file name is set yet, ask for a new file name
			if (string.IsNullOrWhiteSpace(this.DaqFilename))
			{
				string lastDir = m_libSettings.GetLastDirectory(DirectoryCategory.DataFile);
				destinationFile = GuiHelpers.PickFileToWrite("Choose a file to save an acquisition", new string[] { "DAQ file", "*.daq" }, null, null, lastDir);
				if (destinationFile != null)
				{
					m_libSettings.SetLastDirectory(DirectoryCategory.DataFile, System.IO.Path.GetDirectoryName(destinationFile));
					continu = true;
				}
				else
				{
					continu = false;
				}
			}
			else
				destinationFile = this.DaqFilename;

			if (continu && File.Exists(destinationFile))
			{
				continu = m_boardLink.UserInput.Show("File already exists, do you want to rewrite it?", "DAQ File", UserInputChoices.YesNo, UserInputResponse.Yes, MessageSeverity.Warn, null) == UserInputResponse.Yes;
			}

			if (continu)
			{
				this.DaqFilename = destinationFile;
			}
			return continu;
		}

		private void StartDaq(BoardLink x_boardLink)
		{
			// When StartRequestOnly is nonzero the file check is skipped and the current, possibly
			// empty, DaqFilename is passed as is.
			if (!Convert.ToBoolean(x_boardLink.Board.UsbEthSettings.StartRequestOnly.Value))
				if (!CheckDaqFile())
					return;

			DaqOptions l_options = DaqOptions.None;
			if (this.chkTimeoutErr.Active)
				l_options |= DaqOptions.TimeoutErrorsCheck;
			if (this.chkRAMCheck.Active)
				l_options |= DaqOptions.RAMCheckOnly;
			if (this.chkMonitoringQueue.Active)
				l_options |= DaqOptions.MonitoringQueue;
			if (this.chkUDPReadout.Active)
				l_options |= DaqOptions.UDPReadout;

			x_boardLink.StartAsyncAcquisition(this.DaqFilename, l_options);
		}

		private void GenerateGUI(BoardLink x_boardLink)
		{
			DataTreeBoard l_dtb = x_boardLink.DataTree.Board;

			lblDAQFilename.Text = "";
			this.chkRAMCheck.Sensitive = m_libSettings.BoardLibSettings.Readout.RamTestEnable;
			// UDP readout is offered only when enabled in settings and the board is not on
			// Ethernet.
			this.chkUDPReadout.Sensitive = m_libSettings.BoardLibSettings.Readout.UDPReadout & ! m_libSettings.BoardLibSettings.Configuration.BoardOnEthernet.Enabled;
			this.chkUDPReadout.Label = "UDP Readout";
			if (m_libSettings.BoardLibSettings.Readout.UDPReadout & !m_libSettings.BoardLibSettings.Configuration.BoardOnEthernet.Enabled)
			{
				this.chkUDPReadout.Label += " (";
				// Label becomes "UDP Readout (a.b.c.d:port)": the first three address bytes each
				// take a trailing dot, and the fourth is followed by the port.
				for (int i = 0; i < 3; i++)
					this.chkUDPReadout.Label += string.Format("{0}.", m_libSettings.BoardLibSettings.Readout.UDPsettings.IPaddress[i]);
				this.chkUDPReadout.Label += string.Format("{0}:{1})", m_libSettings.BoardLibSettings.Readout.UDPsettings.IPaddress[3],
					 m_libSettings.BoardLibSettings.Readout.UDPsettings.Port);
			}

			this.chkMonitoringQueue.Sensitive = m_libSettings.BoardLibSettings.Readout.MonitoringQueue;

			if (m_libSettings.BoardLibSettings.Readout.EventDisplay && m_libSettings.BoardLibSettings.Readout.BytesPerEvent > 0)
			{
				this.lblTransfNb.LabelProp = "Total Transfered (Events):";
				this.lblTransfRate.LabelProp = "Transfer Rate (Events/s):";
				this.lblDAQ.LabelProp = string.Format("<b>DAQ</b> ({0} bytes per event)", m_libSettings.BoardLibSettings.Readout.BytesPerEvent);
			}

			#region ___ Fill Tables

			// USB/Ethernet

			Alignment l_align;
			Table l_table;

			l_align = new Alignment(0.3f, 0.1f, 0.8f, 0.2f);
			// Two columns with half the settings per column, rounded up: 5 settings give ceil(2.5)
			// = 3 rows. The loop fills column-major, so items 0-2 go to column 0 and items 3-4 to
			// column 1.
			l_table = new Table((uint)Math.Ceiling(l_dtb.UsbEthSettings.Settings.Count / 2.0), 2, false);
			l_align.Add(l_table);
			this.frame6.Add(l_align);

			uint l_col = 0;
			uint l_row = 0;

			foreach (DataTreeVar l_dataVar in l_dtb.UsbEthSettings.Settings)
			{
				Widget l_widget = GuiGenerator.GenerateForConfig(l_dataVar);

				if (m_libSettings.BoardLibSettings.Readout.EventDisplay && m_libSettings.BoardLibSettings.Readout.BytesPerEvent > 0)
				{
					if (l_dataVar.Name == "FileLimit")
					{
						// Child 1 of the generated HBox is taken to be its label. A FileLimit of
						// 4096 bytes with 1024 bytes per event shows "4.0 events". It is called
						// once at once so the label is right before any change.
						DataTreeVar.ValueChangedHandler updateValue = (x_newValue) =>
						{
							(((l_widget as HBox).Children[1] as Label)).Text =
								GuiGenerator.GetVarNameAndUnit(l_dataVar, ((float)Convert.ToUInt32(x_newValue) / (float)m_libSettings.BoardLibSettings.Readout.BytesPerEvent).ToString("F1") + " events");
						};
						l_dataVar.ValueChanged += updateValue;
						updateValue(l_dataVar.Value);
					}
				}

				l_table.Attach(l_widget, l_col, l_col + 1, l_row, l_row + 1);
				l_row++;

				if (l_row >= l_table.NRows)
				{
					l_row = 0;
					l_col++;
				}
			}

			// Status
			foreach (DataTreeVar l_dataVar in l_dtb.StatusParameters.Parameters)
			{
				Widget l_w = GuiGenerator.GenerateForConfig(l_dataVar);
				if (l_w != null)
				{
					// Status values are shown read-only; a null widget is skipped, unlike the
					// direct and readout loops.
					l_w.Sensitive = false;
					this.vboxStatus.PackStart(l_w, false, false, 0);
				}
			}

			// Direct
			foreach (DataTreeVar l_dataVar in l_dtb.DirectParameters.Parameters)
			{
				Widget l_w = GuiGenerator.GenerateForConfig(l_dataVar);
				this.vboxDirectParams.PackStart(l_w, false, false, 0);
			}

			// Readout
			foreach (DataTreeVar l_dataVar in l_dtb.DataReadoutParameters.Parameters)
			{
				Widget l_w = GuiGenerator.GenerateForConfig(l_dataVar);
				this.vboxReadoutParams.PackStart(l_w, false, false, 0);
			}
			#endregion

			#region ___ Fill Devices Table

			// Devices are laid out in columns of four: 10 devices give 4 rows by 3 columns, filled
			// column-major. Four or fewer use a single column with one row per device.
			uint l_nbOfTables = (uint)Math.Ceiling(x_boardLink.DataTree.Devices.Count / 4.0);

			if (l_nbOfTables > 1)
			{
				this.tableDevices.NRows = 4;
				this.tableDevices.NColumns = l_nbOfTables;
			}
			else
			{
				this.tableDevices.NRows = (uint)x_boardLink.DataTree.Devices.Count;
				this.tableDevices.NColumns = 1;
			}

			l_col = 0;
			l_row = 0;

			List<CheckButton> l_chkDevices = new List<CheckButton>();

			foreach (DataTreeArray l_device in x_boardLink.DataTree.Devices)
			{
				CheckButton l_chk = new CheckButton(l_device.Name);
				l_chkDevices.Add(l_chk);

				// Checked when the device's flag bit is set in the DefaultSelDevices mask. This is
				// set before Toggled is attached, so the initial state does not call
				// AddActiveConfigDevice.
				l_chk.Active = (m_libSettings.BoardLibSettings.Configuration.DefaultSelDevices & (l_device.Desc.MemoryLayout.DeviceIndexes[l_device.InstanceIndex].Flag)) > 0;

				l_chk.Toggled += delegate
				{
					if (l_chk.Active)
						x_boardLink.AddActiveConfigDevice(l_device);
					else
						x_boardLink.RemoveActiveConfigDevice(l_device);
				};

				tableDevices.Attach(l_chk, l_col, l_col + 1, l_row, l_row + 1);
				l_row++;

				if (l_row >= tableDevices.NRows)
				{
					l_row = 0;
					l_col++;
				}
			}

			// In case of device selection with auto-boardId
			x_boardLink.OnDeviceActivated += (x_index, x_activated) =>
			{
				x_boardLink.MainThread.RunOnMainThread(delegate
				{
					l_chkDevices[x_index].Active = x_activated;
				}, false);
			};
			#endregion
		}

		/// <summary>
		/// x_bytesPerEvent is the divisor of the values. When it is 0, the values are in
		/// KBytes (divided by 1024). Otherwise they are in events. Rates are scaled by 1000 before
		/// dividing. For example, XferRate 2048 with divisor 1024 gives "avg: 2000". Index 0 holds
		/// the volume. Index 1 holds "avg: A / max: M" at the end, or "avg: A / rt: R" while
		/// running. A null thread yields "-" placeholders.
		/// </summary>
		public static string[] getXferRateAndNb(UFE_ThreadSync x_thread, bool x_end, uint x_bytesPerEvent = 0)
		{
			string[] l_stringToReturn = new string[2];

			if (x_thread != null)
			{
				uint l_avgRate = 0;
				ulong l_XferVol = 0;
				uint l_MaxRate = 0, l_rt_rate = 0;

				if (x_bytesPerEvent != 0)
				{
					// Rates are scaled by 1000 before the integer divide, so 512 with 64 bytes per
					// event gives 8000.
					l_avgRate = x_thread.XferRate * 1000 / x_bytesPerEvent;
					l_XferVol = x_thread.XferBytes / x_bytesPerEvent;
				}
				else
				{
					l_avgRate = x_thread.XferRate * 1000 / 1024;
					l_XferVol = x_thread.XferBytes / 1024u;
				}

				if (x_end)
				{
					if (x_bytesPerEvent != 0)
						l_MaxRate = x_thread.MaxXferRate * 1000 / x_bytesPerEvent;
					else
						l_MaxRate = x_thread.MaxXferRate * 1000 / (1024);
				}
				else
				{
					if (x_bytesPerEvent != 0)
						l_rt_rate = x_thread.RealTimeXferRate * 1000 / x_bytesPerEvent;
					else
						l_rt_rate = x_thread.RealTimeXferRate * 1000 / (1024);
				}

				l_stringToReturn[0] = l_XferVol.ToString();
				l_stringToReturn[1] = "avg: " + l_avgRate.ToString();

				if (x_end)
					l_stringToReturn[1] += " / max: " + l_MaxRate.ToString();
				else
					l_stringToReturn[1] += " / rt: " + l_rt_rate.ToString();
			}
			else
			{
				l_stringToReturn[0] = "-";
				l_stringToReturn[1] = "avg: -";

				if (x_end)
					l_stringToReturn[1] += " / max: -";
				else
					l_stringToReturn[1] += " / rt: -";
			}

			return l_stringToReturn;
		}

		#endregion
		#region Link Setup

		private void SetupLink()
		{
			if (m_boardLink is USBBoardLink)
			{
				((USBBoardLink)m_boardLink).OnDeviceAttached += delegate
				{
					this.OnRefreshDeviceList();
				};

				((USBBoardLink)m_boardLink).OnDeviceDetached += delegate
				{
					this.OnRefreshDeviceList();
				};
			}

			// Captured once: 0 keeps KBytes units, matching the labels GenerateGUI leaves when
			// event display is off.
			uint l_bytesPerEvent = 0;
			if (m_libSettings.BoardLibSettings.Readout.EventDisplay)
				l_bytesPerEvent = m_libSettings.BoardLibSettings.Readout.BytesPerEvent;

			this.m_boardLink.OnDaqEnded += delegate ()
			{
				this.m_boardLink.MainThread.RunOnMainThread(delegate ()
				{
					// Stops the statistics refresh before the final figures are written, so the
					// timer cannot overwrite them.
					GLib.Source.Remove(m_timer);
					m_timer = 0;

					// Final pass uses end mode, so the rate cell shows the maximum instead of the
					// real-time rate.
					string[] l_transferRateAndNb = getXferRateAndNb(this.m_boardLink.ReadoutSyncThread, true, l_bytesPerEvent);

					this.fldTransfNb.Text = l_transferRateAndNb[0];
					this.fldTransfRate.Text = l_transferRateAndNb[1];
					this.fldTransfTime.Text = this.m_boardLink.ElapsedTime.ToString(@"hh\:mm\:ss");
					this.fldErrorsNb.Text = this.m_boardLink.ReadoutSyncThread?.Errors.ToString() ?? "-";
				}, false);
			};

			this.m_boardLink.OnDaqStarted += delegate ()
			{
				this.m_boardLink.MainThread.RunOnMainThread(delegate ()
				{
					// In StartRequestOnly mode no timer is started and the fields keep their
					// previous values until the acquisition ends.
					if (!Convert.ToBoolean(this.m_boardLink.Board.UsbEthSettings.StartRequestOnly.Value))
						this.m_timer = GLib.Timeout.Add(100, delegate
						{
							string[] l_transferRateAndNb = getXferRateAndNb(this.m_boardLink.ReadoutSyncThread, false, l_bytesPerEvent);

							this.fldTransfNb.Text = l_transferRateAndNb[0];
							this.fldTransfRate.Text = l_transferRateAndNb[1];
							this.fldTransfTime.Text = this.m_boardLink.ElapsedTime.ToString(@"hh\:mm\:ss");
							this.fldErrorsNb.Text = this.m_boardLink.ReadoutSyncThread?.Errors.ToString() ?? "-";

							this.OnDaqBlink?.Invoke(DateTime.Now.Millisecond > 500);

							// Returning true keeps the GLib timeout repeating every 100 ms until
							// it is removed.
							return true;
						});
				}, false);
			};

			this.m_boardLink.OnFirmwareVersionGot += (x_version, x_warning) => { this.DisplayFirmwareVersion(x_version, x_warning); };
		}
		#endregion
		#region Gui Methods

		private void DisplayFirmwareVersion(string x_version, string x_warning)
		{
			this.lblFwVer.Text = x_version;

			OnMismatchFwVersionDetected?.Invoke(x_warning);
		}

		/// <summary>
		/// Runs on the main thread. It saves the selected index, refills the combo and clamps an
		/// out-of-range index to 0. Clear can raise Changed, whose handler resets the flag, so the
		/// flag is set again before Active is restored. With an empty list, index 0 is still
		/// assigned.
		/// </summary>
		private void OnRefreshDeviceList(bool x_cancelActiveEvent = false)
		{
			m_boardLink.MainThread.RunOnMainThread(delegate
			{
				int l_activeDeviceIndex = this.cbbDevices.Active;
				this.m_cbbCancelActiveEvent = x_cancelActiveEvent;
				((ListStore)this.cbbDevices.Model).Clear();
				string[] usb_boards = m_boardLink.GetDevicesList();

				foreach (string l_board in usb_boards)
					this.cbbDevices.AppendText(l_board);

				if (l_activeDeviceIndex < 0 || l_activeDeviceIndex >= usb_boards.Length)
					l_activeDeviceIndex = 0;

				this.m_cbbCancelActiveEvent = x_cancelActiveEvent;
				this.cbbDevices.Active = l_activeDeviceIndex;
				this.cbbDevices.ShowAll();
			}, true);
		}

		#endregion
	}
}
