/*
 * Runs the Upload handler during page load and turns its JSON result into text for a collapsible
 * result block on the page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json.Linq;

namespace HttpCommander
{
	public class UploadJQuery : Page
	{
		protected HtmlGenericControl touchBody;
	
		protected void Page_Load(object sender, EventArgs e)
		{
			var handler = new Upload();
			JObject obj = handler._processRequest(Context);
			if (obj != null)
			{
				ShowCollapsableBlock = true;
				bool success = false;
				try
				{
					// A missing or non-boolean "success" value is treated as failure.
					success = bool.Parse(obj["success"].ToString());
				}
				catch (Exception)
				{
				}

				if (!success)
					CollapsableResultText = obj["msg"].ToString();
				else
				{
					CollapsableResultText = string.Format(Utils.LocalizationsManager.GetString("BalloonFilesUploaded"), obj["filesSaved"]);
					// When some files were rejected, their count and the handler's message are
					// added after the saved-files count.
					if (Int32.Parse(obj["filesRejected"].ToString()) > 0)
						CollapsableResultText += string.Format(Utils.LocalizationsManager.GetString("BalloonFilesNotUploaded"), obj["filesRejected"]) + ". " + obj["msg"];
				}
			}
		}

		public bool ShowCollapsableBlock = false;
		public string CollapsableHeader = Utils.LocalizationsManager.GetString("UploadMobileResult");
		public string CollapsableResultText = null;
	}
}
