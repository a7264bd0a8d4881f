using System;
using PritaRel.Config;

namespace UFE_PritaRel.Scripting
{
    /// <summary>
    /// Flags describing the steps to perform when sending a job
    /// </summary>
    [Flags]
    public enum SendMode
    {
        None = 0x0,
        Send = 0x1,
        Verify = 0x2,
        Apply = 0x4,
        /// <summary>
        /// Same as Send | Verify | Apply; all three steps together.
        /// </summary>
        SendVerifyApply = 0x7
    }
}
