/*
 * Hidden URL prefix setting mirroring OWADocumentsViewerEmbeddedUrlProp, with the same converter
 * and direct setter; its default points at the view page instead of the embed page.
 */
using System.Configuration;
using System.ComponentModel;

namespace HttpCommander.cfg
{
	[Comment("Microsoft Office Web Apps online viewer service url with params.")]
	[HiddenAttribute]
	public class OWADocumentsViewerUrlProp : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "http://view.officeapps.live.com/op/view.aspx?src=")]
		[TypeConverter(typeof(URLServerNameConverter))]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
