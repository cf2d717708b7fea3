using System;
using System.DirectoryServices;
using System.Management;
using System.Security.Principal;

namespace ADManagement
{
    /// <summary>
    /// Enumerates info for loading active directory users and groups
    /// </summary>
    [Flags]
    public enum ADAccountsLoadingInfo : int
    {
        /// <summary>
        /// No account to load
        /// </summary>
        None = 0,

        /// <summary>
        /// Only users have be loaded
        /// </summary>
        UsersOnly = 0x01,
        
        /// <summary>
        /// Only groups have to be loaded
        /// </summary>
        GroupsOnly = 0x02,
        
        /// <summary>
        /// All users and groups have to be loaded
        /// </summary>
        UsersAndGroups = UsersOnly | GroupsOnly
    }
}
