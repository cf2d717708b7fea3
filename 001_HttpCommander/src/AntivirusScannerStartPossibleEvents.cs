using System;

namespace HttpCommander
{
    [Flags]
    public enum AntivirusScannerStartPossibleEvents
    {
        Upload = 1,
        Modify = 2,
    }
}
