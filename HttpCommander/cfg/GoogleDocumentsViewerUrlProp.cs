/*
 * Hidden URL prefix setting, the non-embedded counterpart of GoogleDocumentsViewerEmbeddedUrlProp:
 * it uses the same converter and plain setter, with a default differing only in its embedded query
 * flag.
 */
using System.Configuration;
using System.ComponentModel;

namespace HttpCommander.cfg
{
	[Comment("Google Documents Viewer service url with params.")]
	[HiddenAttribute]
	public class GoogleDocumentsViewerUrlProp : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://docs.google.com/viewer?embedded=false&url=")]
		[TypeConverter(typeof(URLServerNameConverter))]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
