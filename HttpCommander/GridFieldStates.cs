/*
 * Field state bits 0x1 to 0x20 that combine; None, 0, has no bit set.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum GridFieldStates
    {
        None = 0,
        System = 0x1,
        Available = 0x2,
        Visible = 0x4,
        Details = 0x8,
        Custom = 0x10,
        MultiValue = 0x20
    }
}
