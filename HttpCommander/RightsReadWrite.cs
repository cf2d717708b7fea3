/*
 * Flags Read 1 and Write 2; both together give 3.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum RightsReadWrite
    {
        None = 0,
        Read = 1,
        Write = 2
    }
}
