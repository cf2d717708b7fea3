/*
 * In FormsWithWindowsUsers mode, replaces an authenticated GenericPrincipal with a
 * WindowsPrincipal built from a cached Windows identity for the same user name, and impersonates
 * that identity. Init subscribes to AuthenticateRequest only in that mode. When no cached identity
 * exists, the request's user is cleared, so the request continues without a user.
 */
using System;
using System.Web;
using System.Security.Principal;
using System.DirectoryServices;

namespace HttpCommander
{
    public class FormsWithWindowsUsersAuthModule : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            if (HCSettings.Instance.Runtime.HCAuth != HCAuthenticationMode.FormsWithWindowsUsers)
            {
                return;
            }

            context.AuthenticateRequest += OnAuthenticateRequest;
        }

        private void OnAuthenticateRequest(object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;

            if (app == null || app.Context == null)
            {
                return;
            }

            var princ = app.Context.User;
            if (princ == null || princ.Identity == null || !princ.Identity.IsAuthenticated)
            {
                return;
            }

            // Principals of any other type are left unchanged.
            if (!(princ is System.Security.Principal.GenericPrincipal))
            {
                return;
            }

            var wid = GlobalCacheTokens.Instance.GetWindowsIdentity(princ.Identity.Name);
            if (wid != null)
            {
                var wp = new WindowsPrincipal(wid);
                // Impersonation starts on the current thread before the principal is replaced.
                wid.Impersonate();
                app.Context.User = wp;
            }
            else
            {
                app.Context.User = null;
            }
        }
    }
}
