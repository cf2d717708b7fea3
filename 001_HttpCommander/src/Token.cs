using System;
using System.Security.Principal;

namespace HttpCommander
{
    /// <summary>Helpers for the Windows access token of the current thread and process.</summary>
    public static class Token
    {
        /// <summary>Runs the action as the identity of the process (the impersonation of the thread is reverted meanwhile).</summary>
        public static void ExecuteAsProcessIdentity(Action action)
        {
            using (WindowsIdentity.Impersonate(IntPtr.Zero))
                action();
        }

        /// <summary>True when the thread impersonates a user (Mono has no impersonation: false).</summary>
        public static bool IsImpersonated()
        {
            try
            {
                return WindowsIdentity.GetCurrent(true) != null;
            }
            catch (NotImplementedException)
            {
                return false;
            }
        }

        /// <summary>The SID of this machine, the account domain of its local accounts.</summary>
        public static SecurityIdentifier GetMachineSid()
        {
            return (SecurityIdentifier)new NTAccount(Environment.MachineName).Translate(typeof(SecurityIdentifier));
        }
    }
}
