using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace HttpCommander
{
    /// <summary>
    /// The Windows logon tokens of the users signed in with their Windows accounts, by user name: the WebDAV module
    /// keeps them, FormsWithWindowsUsersAuthModule impersonates with them (Windows only).
    /// </summary>
    public sealed class GlobalCacheTokens
    {
        /// <summary>
        /// Impersonation level requested from DuplicateToken for the stored copy.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private static readonly GlobalCacheTokens instance = new GlobalCacheTokens();
        /// <summary>
        /// User names are matched ignoring case.
        /// </summary>
        private readonly Dictionary<string, GlobalCacheTokenItem> items = new Dictionary<string, GlobalCacheTokenItem>(StringComparer.OrdinalIgnoreCase);

        public static GlobalCacheTokens Instance
        {
            get { return instance; }
        }

        /// <summary>Keeps a copy of the token (the caller's handle closes with its identity).</summary>
        public void SetToken(string userName, IntPtr token)
        {
            // If duplication fails nothing changes and any earlier token for the user stays. A
            // replaced token is disposed under the lock.
            IntPtr copy;
            if (!NativeMethods.DuplicateToken(token, SecurityImpersonation, out copy))
                return;
            lock (items)
            {
                GlobalCacheTokenItem old;
                if (items.TryGetValue(userName, out old))
                    old.Dispose();
                items[userName] = new GlobalCacheTokenItem(copy);
            }
        }

        public WindowsIdentity GetWindowsIdentity(string userName)
        {
            lock (items)
            {
                GlobalCacheTokenItem item;
                // Null when no token is stored for the user.
                return items.TryGetValue(userName, out item) ? item.Identity : null;
            }
        }
    }
}
