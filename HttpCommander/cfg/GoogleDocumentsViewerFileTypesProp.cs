/*
 * Hidden list of file extensions, converted from the comma-delimited attribute by
 * WhiteSpaceTrimCommaDelimitedStringCollectionConverter. Its default already contains all five
 * g-prefixed types held by GoogleDriveFileTypesProp, so the two lists overlap. Unlike
 * AdministratorsProp, the setter neither locks nor calls OnValueChanged.
 */
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("List of file types supported by a Google Docs Viewer.")]
	public class GoogleDocumentsViewerFileTypesProp : WhiteSpaceTrimCommaDelimitedValueProp
	{
		[TypeConverter(typeof(WhiteSpaceTrimCommaDelimitedStringCollectionConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = 
			"pdf,doc,docx,ppt,pptx,tif,tiff,xls,xlsx,pages,ai,psd,svg,eps,ps,xps,ttf,zip,rar,dxf,txt,css,html,htm,php,c,cpp,h,hpp,js,gdoc,gsheet,gslides,gdraw,gform")]
		public override System.Collections.Generic.List<string> Value
		{
			get { return (System.Collections.Generic.List<string>)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
