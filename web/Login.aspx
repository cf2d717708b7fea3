<%@ Page Language="C#" %>
<script runat="server">
    // Forms sign-in: checks the user with the account manager of the application (the login attempts counted as the
    // WebDAV module counts them) and issues the Forms authentication ticket.
    string message = string.Empty;

    void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST")
            return;
        string name = (Request.Form["userName"] ?? string.Empty).Trim(), password = Request.Form["password"] ?? string.Empty;
        // Windows users (Forms with Windows users): the logon token is kept for FormsWithWindowsUsersAuthModule.
        var windowsUsers = HttpCommander.Utils.AccountsManager as HttpCommander.WindowsAccountManager;
        IntPtr token = IntPtr.Zero;
        if (HttpCommander.LoginAttempts.Instance.IsUserBlocked(name))
            message = "Too many wrong passwords: try again later.";
        else if ((windowsUsers != null ? windowsUsers.ValidateUser(name, password, out token) : HttpCommander.Utils.AccountsManager.ValidateUser(name, password)) != HttpCommander.ValidateUserResult.Success)
            message = "Wrong user name or password.";
        else
        {
            if (token != IntPtr.Zero)
                HttpCommander.GlobalCacheTokens.Instance.SetToken(name, token);
            HttpCommander.GlobalCache.Instance.OnSessionEnd(Session);
            FormsAuthentication.SetAuthCookie(name, false);
            // The session's cache entry is made again for the user who signs in, not the request's previous one.
            Context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(name), new string[0]);
            HttpCommander.Log.OnLogin(name);
            Response.Redirect(FormsAuthentication.GetRedirectUrl(name, false));
        }
        Response.StatusCode = 403;
    }
</script>
<!DOCTYPE html>
<html>
<head><title>HTTP Commander: sign in</title></head>
<body>
    <form method="post" action="">
        <p style="color:red"><%= HttpUtility.HtmlEncode(message) %></p>
        <p>User name: <input type="text" name="userName" /></p>
        <p>Password: <input type="password" name="password" /></p>
        <p><input type="submit" value="Sign in" /></p>
    </form>
</body>
</html>
