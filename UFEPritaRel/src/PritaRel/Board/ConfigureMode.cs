/*
 * Bit flags choosing which configuration steps run. Combined values are tested bit by bit, and
 * several aliases below share one value.
 */
using System;
using System.Runtime.CompilerServices;

namespace PritaRel.Board
{
    [Flags]
    public enum ConfigureMode
    {
        None            = 0,
        Send            = 1,
        Verify          = 2,
        ValidWord       = 4,
        Apply           = 8,
        Read            = 16,
        /// <summary>
        /// This equals 1|2|4|8 = 15. Read (16) is left out, so All, STANDARD and Fast never include
        /// a read.
        /// </summary>
        SendVerifyApply = ConfigureMode.Send | ConfigureMode.Verify | ConfigureMode.ValidWord | ConfigureMode.Apply,
        // Names the callers use for the same modes.
        SEND = Send,
        SET_VALID_WORD = ValidWord,
        APPLY = Apply,
        SEND_VERIFY_APPLY = SendVerifyApply,
        All = SendVerifyApply,
        STANDARD = SendVerifyApply,
        All_Without_Update_Variable = SendVerifyApply,
        Fast = SendVerifyApply,
    };
}
