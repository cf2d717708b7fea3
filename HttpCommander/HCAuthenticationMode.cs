/*
 * Authentication mode bits that combine; Forms | Windows, for example, is 3.
 */
using System;

namespace HttpCommander
{
    [Flags]
    public enum HCAuthenticationMode
    {
        None = 0,
        Forms = 0x1,
        Windows = 0x2,
        FormsWithWindowsUsers = 0x4,
        NovellEDirectory = 0x8,
        Shibboleth = 0x10,
    }
}
