/*
 * Flags Basic 1 and Digest 2 can be combined as 3; None is 0.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum EmulateAuth
    {
        None = 0,
        Basic = 1,
        Digest = 2
    }
}
