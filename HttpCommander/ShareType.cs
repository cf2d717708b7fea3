/*
 * Share kind values 0 to 3, plus Special in the sign bit and Temporary in bit 30.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum ShareType
    {
        Disk = 0,
        Printer = 1,
        Device = 2,
        IPC = 3,
        Special = -2147483648,
        Temporary = 1073741824
    }
}
