/*
 * Bit flags for data-acquisition options. Each alias shares the value of a primary member, so one
 * switch statement can't list both as cases.
 */
namespace PritaRel.Board
{
    using System;
    [Flags]
    public enum DaqOptions
    {
        None                = 0,
        OnlyRamCheck        = 1,
        TimeoutErrorCheck   = 2,
        MonitoringQueue     = 4,
        UDPReadout          = 8,
        // Names the callers use for the same options.
        RAMCheckOnly        = OnlyRamCheck,
        TimeoutErrorsCheck  = TimeoutErrorCheck,
        Monitoring          = MonitoringQueue,
        MonitoringData      = MonitoringQueue,
        UDPreadout          = UDPReadout
    };
}
