/*
 * Authenticates each ASP.NET request from identity attributes that Shibboleth places in request
 * headers or server variables. In Shibboleth mode, Init hooks AuthenticateRequest. The handler
 * reads the user name and group names, sets a GenericPrincipal with the groups as roles, and
 * records the user and memberships in ShibbolethAccountManager. A request without a user name ends
 * with status 401. Each attribute is looked up as given, without '-' and '_', and as an HTTP_
 * server variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Security.Principal;

namespace HttpCommander
{
    sealed class ShibbolethAuthenticationModule : IHttpModule, System.Web.SessionState.IRequiresSessionState
    {
        static readonly string moduleName = "ShibbolethAuthenticationModule";
        /// <summary>
        /// Fallback server variables, tried only when a configured, non-default user attribute
        /// produced nothing.
        /// </summary>
        static readonly string defaultUserAttribute1 = "HTTP_REMOTE_USER";
        static readonly string defaultUserAttribute2 = "HTTP_REMOTEUSER";

        private ShibbolethAuthenticationModule()
        {
        }

        /// <summary>
        /// Name of the module.
        /// </summary>
        public string ModuleName
        {
            get
            {
                return ShibbolethAuthenticationModule.moduleName;
            }
        }

        public void Init(HttpApplication application)
        {
            // Outside Shibboleth mode no handler is attached, and the module does nothing.
            if (HCSettings.Instance.Runtime.HCAuth == HCAuthenticationMode.Shibboleth)
            {
                application.AuthenticateRequest += new EventHandler(this.Application_AuthenticateRequest);
            }
        }

        public void Dispose() { }

        void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            string email;
            string username = this.GetUserName(application.Request, out email);
            if (String.IsNullOrEmpty(username))
            {
                // CompleteRequest skips the remaining pipeline stages, so the 401 is sent without
                // reaching the request handlers.
                application.Response.StatusCode = 401;
                application.Context.ApplicationInstance.CompleteRequest();
                return;
            }

            var groupsNames = this.GetGroupsNames(application.Request);
            // The ticket, persistent with a 60-minute timeout, only supplies the identity name for
            // this request; no cookie is issued here. The group names become the principal's
            // roles.
            application.Context.User = new GenericPrincipal(new FormsIdentity(new FormsAuthenticationTicket(username, true, 60)), groupsNames.ToArray());

            var manager = (ShibbolethAccountManager)Utils.AccountsManager;
            // This runs on every request. AddUser skips users already stored, so the email from
            // the first request is the one kept.
            var user = new User(AccountUtils.GetUserIdentity(username));
            if (!string.IsNullOrEmpty(email))
            {
                user.Email = email;
            }
            manager.AddUser(user);
            if(groupsNames.Count > 0)
            {
                foreach (string gr in groupsNames)
                {
                    // Each group is added with this user as its only member; AddGroup merges that
                    // member into a group that already exists.
                    manager.AddGroup(new Group(AccountUtils.GetGroupIdentity(gr), new IUserIdentity[]{ user.Identity }));
                }
            }
        }

        /// <summary>
        /// Drops '-' and '_': "remote-user" becomes "remoteuser". Null or empty input gives an
        /// empty string.
        /// </summary>
        string GetAttributeNameWithotSeparators(string attribute)
        {
            if (String.IsNullOrEmpty(attribute))
            {
                return string.Empty;
            }
            return attribute.Replace("-", "").Replace("_", "");
        }
        
        /// <summary>
        /// With the default "remote-user", the lookups are: header "remote-user", header
        /// "remoteuser", server variable HTTP_REMOTE_USER, then HTTP_REMOTEUSER. The first
        /// non-empty value wins.
        /// </summary>
        string GetUserName(HttpRequest req, out string email)
        {
            email = null;
            var isDefaultAttr = false;
            var userAttr = Utils.UserSettings.Shibboleth.ShibbolethUserAttribute.Value;
            if (String.IsNullOrEmpty(userAttr) || userAttr.Trim().Length == 0)
            {
                userAttr = "remote-user";
                isDefaultAttr = true;
            }
            else
            {
                userAttr = userAttr.Trim();
            }
            
            string username = null;
            if (req.Headers.AllKeys.Contains(userAttr, StringComparer.OrdinalIgnoreCase))
            {
                username = req.Headers[userAttr];
            }
            else
            {
                var attrNoSep = this.GetAttributeNameWithotSeparators(userAttr);
                if (req.Headers.AllKeys.Contains(attrNoSep, StringComparer.OrdinalIgnoreCase))
                {
                    username = req.Headers[attrNoSep];
                }
            }

            if (String.IsNullOrEmpty(username))
            {
                var serverVariableName = ("http_" + userAttr.Replace('-', '_')).ToUpper();
                if (req.ServerVariables.AllKeys.Contains(serverVariableName, StringComparer.OrdinalIgnoreCase))
                {
                    username = req.ServerVariables[serverVariableName];
                }
                else
                {
                    serverVariableName = ("http_" + GetAttributeNameWithotSeparators(userAttr)).ToUpper();
                    if (req.ServerVariables.AllKeys.Contains(serverVariableName, StringComparer.OrdinalIgnoreCase))
                    {
                        username = req.ServerVariables[serverVariableName];
                    }
                }
            }
            
            // For the default attribute these two variables are exactly the names already tried,
            // so the step runs only for a configured attribute.
            if (String.IsNullOrEmpty(username) && !isDefaultAttr)
            {
                if (req.ServerVariables.AllKeys.Contains(defaultUserAttribute1, StringComparer.OrdinalIgnoreCase))
                {
                    username = req.ServerVariables[defaultUserAttribute1];
                }
                else if (req.ServerVariables.AllKeys.Contains(defaultUserAttribute2, StringComparer.OrdinalIgnoreCase))
                {
                    username = req.ServerVariables[defaultUserAttribute2];
                }
            }

            // A value containing '@' is kept whole as the email, and the user name becomes the
            // part before the first '@'.
            if (!String.IsNullOrEmpty(username) && username.Contains("@"))
            {
                email = username;
                username = username.Split('@')[0];
            }

            return username;
        }

        /// <summary>
        /// Collects group names from every configured group attribute. Values are split on the
        /// configured separators, defaulting to ';', and trimmed. Duplicates are dropped ignoring
        /// case, keeping the first spelling: "Staff; staff;;Admins" gives "Staff" and "Admins". The
        /// list is empty when no group attribute is configured.
        /// </summary>
        List<string> GetGroupsNames(HttpRequest req)
        {
            var retVal = new List<string>();
            
            if (Utils.UserSettings.Shibboleth.ShibbolethGroupAttribute.Value != null && Utils.UserSettings.Shibboleth.ShibbolethGroupAttribute.Value.Count > 0)
            {
                var separators = Utils.UserSettings.Shibboleth.ShibbolethValueSeparator.Value.ToCharArray();
                if (separators.Length == 0)
                {
                    separators = new char[]{ ';' };
                }

                foreach (var attr in Utils.UserSettings.Shibboleth.ShibbolethGroupAttribute.Value)
                {
                    // For each attribute only the first source found is used, in this order:
                    // header, HTTP_ server variable with '-' turned into '_', header without
                    // separators, then HTTP_ server variable without separators.
                    if (req.Headers.AllKeys.Contains(attr, StringComparer.OrdinalIgnoreCase))
                    {
                        foreach (var grp in req.Headers[attr].Split(separators, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!retVal.Contains(grp.Trim(), StringComparer.OrdinalIgnoreCase))
                            {
                                retVal.Add(grp.Trim());
                            }
                        }
                    }
                    else
                    {
                        var serverVariableName = ("http_" + attr.Replace('-', '_')).ToUpper();
                        if (req.ServerVariables.AllKeys.Contains(serverVariableName, StringComparer.OrdinalIgnoreCase))
                        {
                            foreach (var grp in req.ServerVariables[serverVariableName].Split(separators, StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (!retVal.Contains(grp.Trim(), StringComparer.OrdinalIgnoreCase))
                                {
                                    retVal.Add(grp.Trim());
                                }
                            }
                        }
                        else
                        {
                            var attrNoSep = GetAttributeNameWithotSeparators(attr);
                            if (req.Headers.AllKeys.Contains(attrNoSep, StringComparer.OrdinalIgnoreCase))
                            {
                                foreach (var grp in req.Headers[attrNoSep].Split(separators, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if (!retVal.Contains(grp.Trim(), StringComparer.OrdinalIgnoreCase))
                                    {
                                        retVal.Add(grp.Trim());
                                    }
                                }
                            }
                            else
                            {
                                serverVariableName = ("http_" + attrNoSep).ToUpper();
                                if (req.ServerVariables.AllKeys.Contains(serverVariableName, StringComparer.OrdinalIgnoreCase))
                                {
                                    foreach (var grp in req.ServerVariables[serverVariableName].Split(separators, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        if (!retVal.Contains(grp.Trim(), StringComparer.OrdinalIgnoreCase))
                                        {
                                            retVal.Add(grp.Trim());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retVal;
        }
    }    
}
