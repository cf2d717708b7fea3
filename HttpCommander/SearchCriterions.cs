/*
 * Criteria bits; Name is 0, the value when no bit is set.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum SearchCriterions
    {
        Name = 0x0,
        Details = 0x1,
        Content = 0x2,
        Date = 0x4
    }
}
