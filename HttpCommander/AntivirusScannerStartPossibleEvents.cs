/*
 * Bit flags Upload 1 and Modify 2; both together give 3.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum AntivirusScannerStartPossibleEvents
    {
        None = 0,
        Upload = 1,
        Modify = 2,
    }
}
