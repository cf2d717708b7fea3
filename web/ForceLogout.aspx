<%@ Page Language="C#" Inherits="HttpCommander.ForceLogout" %>
<script runat="server">
    // The page answers 401 to reset the browser's Basic credentials: the Forms module must not turn it into a redirect.
    protected override void OnInit(EventArgs e)
    {
        Response.SuppressFormsAuthenticationRedirect = true;
        base.OnInit(e);
    }
</script>
