/*
 * Hidden list of extensions parsed from a comma-delimited attribute by
 * WhiteSpaceTrimCommaDelimitedStringCollectionConverter into a List<string>. The getter casts the
 * stored object back to that list type, and the setter replaces it without the lock or
 * OnValueChanged call that AdministratorsProp uses.
 */
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("List of file types supported by a Microsoft Office Web Apps online viewer.")]
	[HiddenAttribute]
	public class OWADocumentsViewerFileTypesProp : WhiteSpaceTrimCommaDelimitedValueProp
	{
		[TypeConverter(typeof(WhiteSpaceTrimCommaDelimitedStringCollectionConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue =
			"doc,docx,docm,dotm,dotx,xls,xlsx,xlsb,xlsm,pptx,ppsx,ppt,pps,pptm,potm,ppam,potx,ppsm")]
		public override System.Collections.Generic.List<string> Value
		{
			get { return (System.Collections.Generic.List<string>)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
