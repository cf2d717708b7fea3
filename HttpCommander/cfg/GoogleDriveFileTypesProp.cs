/*
 * Hidden extension list parsed by WhiteSpaceTrimCommaDelimitedStringCollectionConverter from a
 * comma-separated attribute; the setter stores the list directly, without locking or change
 * notification. Each default entry also appears in the default of
 * GoogleDocumentsViewerFileTypesProp.
 */
using System.Configuration;
using System.ComponentModel;

namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("List of Google Drive file types (gdoc, gdraw, gform, gsheet, gslides).")]
	public class GoogleDriveFileTypesProp : WhiteSpaceTrimCommaDelimitedValueProp
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue =
			"gdoc,gdraw,gform,gsheet,gslides")]
		[TypeConverter(typeof(WhiteSpaceTrimCommaDelimitedStringCollectionConverter))]
		public override System.Collections.Generic.List<string> Value
		{
			get { return (System.Collections.Generic.List<string>)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
