<%@ Application Language="C#" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        HttpCommander.Application.OnApplicationStart();
    }

    void Session_End(object sender, EventArgs e)
    {
        HttpCommander.EmailNotifs.Send(Session);
        HttpCommander.GlobalCache.Instance.OnSessionEnd(Session);
    }

    void Application_AuthenticateRequest(object sender, EventArgs e)
    {
        HttpCommander.AndroidBasicAuth.OnAuthenticateRequest(this);
    }

    void Application_PostAuthorizeRequest(object sender, EventArgs e)
    {
        HttpCommander.AndroidBasicAuth.OnPostAuthorizeUser(this);
    }
</script>
