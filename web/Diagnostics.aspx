<%@ Page Language="C#" Inherits="HttpCommander.Diagnostics" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>HTTP Commander: diagnostics</title></head>
<body>
    <form id="form1" runat="server">
        <table>
            <tr><td>LabelScriptsAccess</td><td><asp:Label ID="LabelScriptsAccess" runat="server" /></td></tr>
            <tr><td>LabelLocalization</td><td><asp:Label ID="LabelLocalization" runat="server" /></td></tr>
            <tr><td>lblProductName</td><td><asp:Label ID="lblProductName" runat="server" /></td></tr>
            <tr><td>lblProductVersion</td><td><asp:Label ID="lblProductVersion" runat="server" /></td></tr>
            <tr><td>lblCLRVersion</td><td><asp:Label ID="lblCLRVersion" runat="server" /></td></tr>
            <tr><td>lblFrameworks</td><td><asp:Label ID="lblFrameworks" runat="server" /></td></tr>
            <tr><td>lblWindowsVersion</td><td><asp:Label ID="lblWindowsVersion" runat="server" /></td></tr>
            <tr><td>lblIISVersion</td><td><asp:Label ID="lblIISVersion" runat="server" /></td></tr>
            <tr><td>lblAppPoopIdentity</td><td><asp:Label ID="lblAppPoopIdentity" runat="server" /></td></tr>
            <tr><td>lblAspNetAccount</td><td><asp:Label ID="lblAspNetAccount" runat="server" /></td></tr>
            <tr><td>lblAnonymUser</td><td><asp:Label ID="lblAnonymUser" runat="server" /></td></tr>
            <tr><td>lblAuthMode</td><td><asp:Label ID="lblAuthMode" runat="server" /></td></tr>
            <tr><td>lblAuthType</td><td><asp:Label ID="lblAuthType" runat="server" /></td></tr>
            <tr><td>lblAuthIISMode</td><td><asp:Label ID="lblAuthIISMode" runat="server" /></td></tr>
            <tr><td>lblWebDavModule</td><td><asp:Label ID="lblWebDavModule" runat="server" /></td></tr>
            <tr><td>lblAppPoolName</td><td><asp:Label ID="lblAppPoolName" runat="server" /></td></tr>
            <tr><td>lblAppPoolMode</td><td><asp:Label ID="lblAppPoolMode" runat="server" /></td></tr>
            <tr><td>lblAppPoolProcess</td><td><asp:Label ID="lblAppPoolProcess" runat="server" /></td></tr>
            <tr><td>lblMailSettings</td><td><asp:Label ID="lblMailSettings" runat="server" /></td></tr>
            <tr><td>lblCurrentSessionCount</td><td><asp:Label ID="lblCurrentSessionCount" runat="server" /></td></tr>
            <tr><td>lblADSharedFolders</td><td><asp:Label ID="lblADSharedFolders" runat="server" /></td></tr>
            <tr><td>lblCurrentUser</td><td><asp:Label ID="lblCurrentUser" runat="server" /></td></tr>
            <tr id="GroupsFromTR" runat="server"><td>Groups read from</td><td><asp:Label ID="lblReadGroupsFrom" runat="server" /></td></tr>
            <tr id="groupsMethodTR" runat="server"><td>Groups read by</td><td><asp:Label ID="lblReadGroupsMethod" runat="server" /></td></tr>
            <tr><td>Groups of the user</td><td><asp:Label ID="lblUserGroups" runat="server" /></td></tr>
            <tr><td>Folders of the user</td><td><asp:Label ID="lblUserFolders" runat="server" /></td></tr>
            <tr><td>Errors</td><td><asp:Label ID="lblErrors" runat="server" /></td></tr>
        </table>
        <p>Send a test e-mail to <asp:TextBox ID="txtSendTestEmail" runat="server" />
            <asp:Button ID="btnSendEmail" runat="server" Text="Send" OnClick="btnSendEmail_Click" />
            <asp:Label ID="lblSendTestMail" runat="server" /></p>
        <p>Check the path <asp:TextBox ID="txtTestNTFS" runat="server" />
            <asp:Button ID="btnCheckNTFS" runat="server" Text="Check" OnClick="btnTestNTFS_Click" />
            <asp:Label ID="lblTestNTFS" runat="server" /></p>
    </form>
</body>
</html>
