/*
 * Anonymous permission bits that combine, e.g. ViewContent | Download gives 3.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum AnonymousPermission
    {
        None = 0,
        ViewContent = 1,
        Download = 2,
        Upload = 4,
        ZipDownload = 8
    }
}
