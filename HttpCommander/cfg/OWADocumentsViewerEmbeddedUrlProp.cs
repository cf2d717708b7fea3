/*
 * Hidden viewer URL prefix converted by URLServerNameConverter, with a setter that stores input
 * unchanged. Its default is the embed-page variant of the default in OWADocumentsViewerUrlProp and
 * ends in an empty src= parameter.
 */
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Microsoft Office Web Apps online viewer with params for embedded view (in frame).")]
	[HiddenAttribute]
	public class OWADocumentsViewerEmbeddedUrlProp : CommonElement
	{
		[TypeConverter(typeof(URLServerNameConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "http://view.officeapps.live.com/op/embed.aspx?src=")]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
