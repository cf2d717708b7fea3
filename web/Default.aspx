<%@ Page Language="C#" %>
<%@ Register TagPrefix="hc" Namespace="HttpCommander" Assembly="HttpCommander" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>HTTP Commander</title>
</head>
<body>
    <hc:HttpCommanderControl ID="fileManager" runat="server" ResizeToScreen="true" UsedByIndirectSite="false" />
</body>
</html>
