/*
 * Bit flags for IIS authentication modes, combinable with bitwise OR.
 */
using System;

namespace IISHelper
{
    [Flags]
    public enum IISAuth
    {
        None = 0x0,
        Anonymous = 0x01,
        Basic = 0x02,
        Windows = 0x04,
        Digest = 0x10,
        NETPassport = 0x40
    }
}
