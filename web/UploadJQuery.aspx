<%@ Page Language="C#" Inherits="HttpCommander.UploadJQuery" %>
<!DOCTYPE html>
<html>
<head><title>HTTP Commander: upload</title></head>
<body id="touchBody" runat="server">
<% if (ShowCollapsableBlock) { %>
    <div id="uploadResult">
        <h3><%= HttpUtility.HtmlEncode(CollapsableHeader) %></h3>
        <p><%= HttpUtility.HtmlEncode(CollapsableResultText) %></p>
    </div>
<% } %>
    <form method="post" enctype="multipart/form-data" action="UploadJQuery.aspx">
        <input type="hidden" name="path" value="<%= HttpUtility.HtmlAttributeEncode(Request["path"]) %>" />
        <input type="file" name="file" multiple="multiple" />
        <input type="submit" value="Upload" />
    </form>
</body>
</html>
