/*
 * Hidden string setting holding a viewer URL prefix; URLServerNameConverter converts the "value"
 * attribute, and the setter stores input as given with no path normalisation. The default ends
 * with an empty url= query parameter.
 */
using System.Configuration;
using System.ComponentModel;

namespace HttpCommander.cfg
{
	[Comment("Google Documents Viewer service url with params for embedded view (in frame).")]
	[HiddenAttribute]
	public class GoogleDocumentsViewerEmbeddedUrlProp : CommonElement
	{
		[TypeConverter(typeof(URLServerNameConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://docs.google.com/viewer?embedded=true&url=")]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
