<%@ Page Language="C#" Inherits="HttpCommander.AdminStart" %>
<!DOCTYPE html>
<html>
<head id="adminStartHead" runat="server"><title>HTTP Commander</title></head>
<body>
    <form id="adminStartForm" runat="server">
        <h1>HTTP Commander</h1>
        <p><asp:HyperLink ID="defaultLink" runat="server" NavigateUrl="Default.aspx">Open the file manager</asp:HyperLink>
            <asp:Label ID="defaultLinkExtra" runat="server" /></p>
        <p><asp:HyperLink ID="adminPanelLink" runat="server" NavigateUrl="Default.aspx">Administration (the Administration button of the file manager)</asp:HyperLink>
            <asp:Label ID="adminPanelExtra" runat="server" /></p>
        <p><asp:HyperLink ID="mobileLink1" runat="server" NavigateUrl="Default.aspx?Mobile=true">Mobile interface</asp:HyperLink>,
            <asp:HyperLink ID="mobileLink2" runat="server" NavigateUrl="Default.aspx?Mobile=standard">standard interface</asp:HyperLink></p>
        <p><asp:HyperLink ID="diagnosticsLink" runat="server" NavigateUrl="Diagnostics.aspx">Diagnostics</asp:HyperLink></p>
        <p><asp:HyperLink ID="manualLink" runat="server" NavigateUrl="Manual/index.html">Manual</asp:HyperLink>,
            <asp:HyperLink ID="usersmanualLink" runat="server" NavigateUrl="Manual/usersmanual.html">users' manual</asp:HyperLink>,
            <asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="Login.aspx">sign in</asp:HyperLink></p>
    </form>
</body>
</html>
