/*
 * Combinable notification event bits Upload 1, Modify 2 and Download 4; all three give 7.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum EmailNotifEventsEnum
    {
        Upload = 0x1,
        Modify = 0x2,
        Download = 0x4
    }
}
