/*
 * Fills two page labels with default sign-in hints, but only when the application runs under Forms
 * authentication; otherwise both labels keep their markup values.
 */
using System;

namespace HttpCommander
{
    public partial class AdminStart : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Utils.UserSettings.Runtime.AuthMode == System.Web.Configuration.AuthenticationMode.Forms)
            {
                adminPanelExtra.Text = "<br>By default Administrator name <b>\"admin\"</b> and password <b>\"admin\"</b>.";
                defaultLinkExtra.Text = "<br>By default you can login as <b>admin/admin</b> or <b>demo/demo</b> users.";
            } 
        }
    }
}
