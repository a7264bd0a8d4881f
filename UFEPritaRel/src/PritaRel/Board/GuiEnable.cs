namespace PritaRel.Board
{
    /// <summary>
    /// These values are exclusive states, not flags, so only one applies at a time.
    /// </summary>
    public enum GuiEnable
    {
        AllDisabled,
        DaqStarted,
        AllEnabled,
        NoFEBselected,
        Bootloader,
        // States the GUI callers switch on that have no equal above.
        BoardCommunicationError,
        FirmwareCompatibilityError,
        DaqSynchronizationSlave,
        // Names the callers use for the states above (kept last so the values above don't move).
        Disable = AllDisabled,
        Busy = AllDisabled,
        BoardThreadsRunning = DaqStarted,
        BusyAbortable = DaqStarted,
        OnlyDeviceAccessory = DaqStarted,
        BoardThreadsNotRunning = AllEnabled,
        Connected = AllEnabled,
        UsbBootloader = Bootloader
    }
}
