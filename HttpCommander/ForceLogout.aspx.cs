using System;
using System.Web.UI;
using System.Text;

namespace HttpCommander
{
    /// <summary>
    /// This page asks for 401 status code while opening.
    /// Used to reset HTTP Basic authentication state on client.
    /// Sets client status to "logged out".
    /// Opened in iframe only.
    /// </summary>
    public partial class ForceLogout : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Set 401.
            string desiredUsername = Request["id"];
            string realm = HCSettings.Instance.Main.BasicAuthenticationRealm.Value;

            string authHeaderVal = Request.Headers["Authorization"];
            // A client already sending Basic credentials of "id:id" for the requested id gets an
            // empty 200 answer and no new prompt; the whole header is compared ignoring case.
            if (!String.IsNullOrEmpty(authHeaderVal) && authHeaderVal.StartsWith("basic", StringComparison.OrdinalIgnoreCase))
            {
                byte[] authHeaderBytes = Encoding.UTF8.GetBytes(desiredUsername + ':' + desiredUsername);
                string desiredAuthHeaderVal = "basic " + Convert.ToBase64String(authHeaderBytes);
                if (String.Equals(authHeaderVal, desiredAuthHeaderVal, StringComparison.OrdinalIgnoreCase))
                {
                    // Response.End aborts the request here, so the 401 below is never sent for a
                    // match.
                    Response.End();
                }
            }

            // Any other request gets 401 with a Basic challenge for the configured realm.
            Response.StatusCode = 401;
            Response.StatusDescription = "Unauthorized";

            Response.AppendHeader("WWW-Authenticate", String.Format("basic realm=\"{0}\"", realm));
            Response.End();
        }
    }
}
