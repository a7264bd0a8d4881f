/*
 * Flag values for send, verify and apply steps, combined bitwise.
 */
using System;

namespace PritaRel.Board
{
    [Flags]
    public enum SendMode
    {
        None    = 0,
        Send    = 1,
        Verify  = 2,
        Apply   = 4,
        SendVerifyApply = Send | Verify | Apply
    }
}
