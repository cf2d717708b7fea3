/*
 * Draws the session's CaptchaImageText value into a 200×50 JPEG that replaces the whole response,
 * clearing any buffered page output first.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace HttpCommander
{
	public class Captcha : Page
	{
		protected System.Web.UI.HtmlControls.HtmlHead Head1;
		protected System.Web.UI.HtmlControls.HtmlForm formCaptcha;
    
		protected void Page_Load(object sender, EventArgs e)
		{
			string captchaImageText = "";
			// With no session or no stored text, the image is built from an empty string.
			if (Session != null && Session["CaptchaImageText"] != null)
				captchaImageText = Session["CaptchaImageText"].ToString();
			CaptchaImage ci = new CaptchaImage(captchaImageText, 200, 50, "Century Schoolbook");
			Response.Clear();
			Response.ContentType = "image/jpeg";
			ci.Image.Save(Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
			ci.Dispose();
		}
	}
}
