/*
 * Builds the Ethernet-board library menu: a Util menu with the config submenu and a NIOS entry
 * that reads and shows the board's µC firmware version, file-menu enabling by GUI state, and a
 * socket server window whose port can be shifted per device. The NIOS and socket actions cast the
 * application's link to EthBoardLink, so they need an Ethernet link.
 */
using System;
using PritaRel;
using PritaRel.Config;
using PritaRel.Tools;
using PritaRel.Scripting;
using PritaRel.GuiTools;
using PritaRel.Board;

namespace PritaRel.Graphics {
	public class EthLibMenu: LibMenu, IConfigLoader {
		private Gtk.Menu m_niosMenu;
		private Gtk.MenuItem m_niosVersionMenu;

		public EthLibMenu(IGuiApplication x_guiApp, Gtk.AccelGroup x_accelGroup, ConfigFileExtension x_defaultConfigExt = ConfigFileExtension.XML)
				: base(x_guiApp, x_accelGroup, x_defaultConfigExt) { }
		public override Gtk.MenuItem CreateUtilMenu() {
			Gtk.MenuItem util;
			Gtk.Menu utilMenu = GuiMenu.AddSubMenu("Util", out util, null);
			CreateConfigSubMenu(utilMenu);
			m_niosMenu = GuiMenu.AddSubMenu(utilMenu, "NIOS", null);
			m_niosVersionMenu = GuiMenu.AddMenuItem(m_niosMenu, "Version", OnNiosVersion);

			return util;
		} //CreateUtilMenu
		public override void SetGuiEnable(GuiEnable x_en) {
			switch(x_en) {
				case GuiEnable.Connected: m_fileMenu.Sensitive = true; break;
				case GuiEnable.Busy: m_fileMenu.Sensitive = true; break;
				case GuiEnable.BusyAbortable: m_fileMenu.Sensitive = true; break;
				// Any state other than the three above, such as disconnected, disables the file
				// menu.
				default: m_fileMenu.Sensitive = false; break;
			} //switch
		} //SetGuiEnable

		#region socket server
		public override void OnSocketServer(bool x_start = false) {
			try {
				ushort port = m_guiApp.LibSettings.BoardLibSettings.Configuration.SocketServer.IPport;
				// With the per-board option on, port 5000 and DeviceIndex 2 give 5002; index -1
				// keeps the base port.
				if(m_guiApp.LibSettings.BoardLibSettings.Configuration.SocketServer.BoardIdToIPport
						&& ((EthBoardLink)m_guiApp.Link).DeviceIndex != -1)
					port += (ushort)((EthBoardLink)m_guiApp.Link).DeviceIndex;
				new SocketWindow(m_guiApp.Link, this,
					m_guiApp.LibSettings.BoardLibSettings.Configuration.SocketServer.LocalIP,
					port, m_guiApp.AppScriptingObject, x_start, m_guiApp.LibSettings.BoardLibSettings.Configuration.LogMessageSeverityLevel);
			} catch (Exception exc) {
				ShowError("running socket server", exc, false);
			}
		} //OnSocketServer
		private void OnNiosVersion() {
			// Yields null when there is no app or link; null and -1 both lead to the error
			// message.
			int? niosVer = ((EthBoardLink)m_guiApp?.Link)?.GetNiosVersion();
			if(niosVer != null && niosVer != -1) m_guiApp?.Link?.UserInput.Show(string.Format("Nios µC version: 0x{0:X2}", niosVer), "Nios version", MessageSeverity.Information);
			else m_guiApp?.Link?.UserInput.Show("Error accessing NIOS µC firmware version", "Nios version", MessageSeverity.Error);
		} //OnNiosVersion
		#endregion
	} //class EthLibMenu
} //ns
