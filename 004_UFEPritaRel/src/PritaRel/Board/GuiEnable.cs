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
        Bootloader
    }
}
