/*
 * Adds the USB-specific Util menu to the library menu bar. It holds an FX3 submenu for firmware
 * upgrade, version, DMA size and LED control, followed by the shared config submenu. SetGuiEnable
 * turns these items on and off from the application state. Each handler casts the application's
 * board link to USBBoardLink before calling it. CreateUtilMenu must run before SetGuiEnable,
 * because the state switch writes to the FX3 menu fields that CreateUtilMenu creates.
 */
using System;
using System.IO;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.GuiTools;
using PritaRel.Tools;

namespace PritaRel.Graphics
{
    public class USBLibMenu : LibMenu, IConfigLoader
    {
        #region Menu fields

        // FX3
        private Gtk.Menu m_fx3LedMenu;
        private Gtk.Menu m_fx3Menu;
        private Gtk.MenuItem m_fx3UpgradeMenu;
        private Gtk.MenuItem m_fx3DmaMenu;
        private Gtk.MenuItem m_fx3VersionMenu;

        #endregion

        #region Constructor

        public USBLibMenu(IGuiApplication x_guiApp, Gtk.AccelGroup x_accelGroup, ConfigFileExtension x_defaultConfigExt = ConfigFileExtension.XML) : base(x_guiApp, x_accelGroup, x_defaultConfigExt)
        {
        }

        #endregion

        #region Methods for creating GUI menus

        public override Gtk.MenuItem CreateUtilMenu()
        {
            // Only one Util menu can be built per instance; a second call throws rather than
            // replace the FX3 fields.
            if (m_fx3Menu != null)
            {
                throw new InvalidOperationException("Util menu already created");
            }

            Gtk.MenuItem l_utilMenuTxt;
            Gtk.Menu l_utilMenu = GuiMenu.AddSubMenu("Util", out l_utilMenuTxt);
            {
                // FX3
                m_fx3Menu = GuiMenu.AddSubMenu(l_utilMenu, "FX3");
                {
                    m_fx3UpgradeMenu = GuiMenu.AddMenuItem(m_fx3Menu, "Upgrade", OnFX3Upgrade);
                    m_fx3VersionMenu = GuiMenu.AddMenuItem(m_fx3Menu, "Version", OnFx3Version);
                    m_fx3DmaMenu = GuiMenu.AddMenuItem(m_fx3Menu, "DMA Size", OnFx3DmaSize);
                    m_fx3LedMenu = GuiMenu.AddSubMenu(m_fx3Menu, "LED");
                    {
                        GuiMenu.AddMenuItem(m_fx3LedMenu, "Enable", OnFx3LedEnable);
                        GuiMenu.AddMenuItem(m_fx3LedMenu, "Disable", OnFx3LedDisable);
                    }
                }
                // The config submenu comes from the base class and is appended after FX3 in the
                // same Util menu.
                CreateConfigSubMenu(l_utilMenu);
            }

            return l_utilMenuTxt;
        }

        #endregion

        #region Menu operations

        /// <summary>
        /// x_enUpgrade covers the firmware upgrade item; x_enDramedor covers the items that need
        /// running firmware (version, DMA size, LED).
        /// </summary>
        private void enableFx3SubMenu(bool x_enUpgrade, bool x_enDramedor)
        {
            m_fx3UpgradeMenu.Sensitive = x_enUpgrade;
            m_fx3VersionMenu.Sensitive = x_enDramedor;
            m_fx3DmaMenu.Sensitive = x_enDramedor;
            m_fx3LedMenu.Sensitive = x_enDramedor;
        }
        #endregion

        #region button operations

        public override void SetGuiEnable(GuiEnable x_en)
        {
            switch (x_en)
            {
                case GuiEnable.AllEnabled:
                    m_fileMenu.Sensitive = true;
                    enableFx3SubMenu(true, true);
                    m_fx3Menu.Sensitive = true;
                    break;

                // Without a selected FEB, or after a communication error, the running-firmware
                // items stay usable but upgrade is blocked.
                case GuiEnable.NoFEBselected:
                case GuiEnable.BoardCommunicationError:
                    m_fileMenu.Sensitive = true;
                    enableFx3SubMenu(false, true);
                    m_fx3Menu.Sensitive = true;
                    break;

                // These states only grey out the parent FX3 menu. The items inside keep whatever
                // sensitivity the previous state gave them.
                case GuiEnable.DaqStarted:
                case GuiEnable.FirmwareCompatibilityError:
                    m_fileMenu.Sensitive = true;
                    m_fx3Menu.Sensitive = false;
                    break;

                // In bootloader mode only the upgrade item is enabled.
                case GuiEnable.UsbBootloader:
                    m_fileMenu.Sensitive = true;
                    enableFx3SubMenu(true, false);
                    m_fx3Menu.Sensitive = true;
                    break;

                // Any state not listed falls through to Disable, which turns off both the file and
                // FX3 menus.
                default:
                case GuiEnable.Disable:
                    m_fileMenu.Sensitive = false;
                    m_fx3Menu.Sensitive = false;
                    break;
            }
        }

        /// <summary>
        /// Open USB socket server in new window
        /// </summary>
        public override void OnSocketServer(bool x_start = false)
        {
            try
            {
                // Starts from the configured port. When BoardIdToIPport is on and a device is
                // selected (DeviceIndex not -1), the USB board id is added, so port 5000 and board
                // id 3 give 5003.
                ushort l_port = m_guiApp.LibSettings.BoardLibSettings.Configuration.SocketServer.IPport;
                if (m_guiApp.LibSettings.BoardLibSettings.Configuration.SocketServer.BoardIdToIPport)
                {
                    // The direct cast throws when the link is not a USBBoardLink; the catch below
                    // reports that through ShowError.
                    if (((USBBoardLink)m_guiApp.Link).DeviceIndex != -1)
                    {
                        l_port += (ushort)((USBBoardLink)m_guiApp.Link).UsbDeviceBoardId;
                    }
                }

                // The window is created and not kept here; x_start and the log severity level are
                // passed on to it.
                new SocketWindow(m_guiApp.Link, this, m_guiApp.LibSettings.BoardLibSettings.Configuration.SocketServer.LocalIP, l_port, m_guiApp.AppScriptingObject, x_start, m_guiApp.LibSettings.BoardLibSettings.Configuration.LogMessageSeverityLevel);
            }
            catch (Exception e)
            {
                ShowError("running socket server", e);
            }
        }

        /// <summary>
        /// Open FX3 upgrade dialog box to select file and upgrade FX3 firmware
        /// </summary>
        private void OnFX3Upgrade()
        {
            // Upgrade files are picked from the directory last used for the EEPROM category, and
            // the chosen folder is stored back for the next pick.
            string l_path = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.EEPROM);
            string l_filename = GuiHelpers.PickFileToRead("Choose file to use for FX3 upgrade", new[] { "FX3 Image File", "*.img" }, null, null, l_path);

            // Nothing happens when no file name comes back from the picker.
            if (l_filename != null)
            {
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.EEPROM, Path.GetDirectoryName(l_filename));
                ((USBBoardLink)m_guiApp?.Link)?.Fx3Upgrade(l_filename);
            }
        }

        private void OnFx3Version()
        {
            // A null version, which is also the result when there is no link, leads to the error
            // message.
            VersionNumber l_version = ((USBBoardLink)m_guiApp?.Link)?.FX3FwVersion;
            if (l_version != null)
            {
                m_guiApp?.Link?.UserInput.Show("FX3 version: " + l_version, "FX3 version");
            }
            else
            {
                m_guiApp?.Link?.UserInput.Show("Error accessing firmware version (USB read)", "FX3 version", MessageSeverity.Error);
            }
        }

        private void OnFx3DmaSize()
        {
            string l_dmaSize = null;
            // GetDmaSize fills l_dmaSize and reports success. A missing link makes the whole test
            // false through ?? false, so the error message is shown.
            if (((USBBoardLink)m_guiApp?.Link)?.GetDmaSize(ref l_dmaSize) ?? false)
            {
                m_guiApp?.Link?.UserInput.Show(l_dmaSize, "FX3 DMA Size");
            }
            else
            {
                m_guiApp?.Link?.UserInput.Show("Error during USB 'getDmaSize' command", "FX3 DMA Size", MessageSeverity.Error);
            }
        }

        /// <summary>
        /// Does nothing when there is no board link.
        /// </summary>
        private void OnFx3LedEnable()
        {
            ((USBBoardLink)m_guiApp?.Link)?.EnableLed(true);
        }

        private void OnFx3LedDisable()
        {
            ((USBBoardLink)m_guiApp?.Link)?.EnableLed(false);
        }

        #endregion
    }
}
