/*
 * Viewing option bits; Disabled is 0, and ViewInBrowser | ViewInOWA gives 5.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum HowToViewPublicLinks
    {
        Disabled = 0,
        ViewInBrowser = 0x1,
        ViewInGoogleDocs = 0x2,
        ViewInOWA = 0x4
    }
}
