/*
 * Byte-sized bit flags; CheckedOut | Versionable, for example, is 5.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum FileVersionStates : byte
    {
        None = 0,
        CheckedOut = 1,
        AllowCheckIn = 2,
        Versionable = 4
    }
}
