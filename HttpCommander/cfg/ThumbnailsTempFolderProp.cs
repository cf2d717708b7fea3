/*
 * Hidden folder path setting converted by VirtPathConverter and then passed through
 * VerifyPath.AbsolutePhysicalPath, with GetDefaultValue() alongside, on each assignment.
 * PostDeserialize repeats that call because values read from configuration never reach the Value
 * setter.
 */
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("Temporal folder on the server to store thumbnails.")]
	public class ThumbnailsTempFolderProp : CommonElement
	{

		[TypeConverter(typeof(VirtPathConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = VerifyPath.AbsolutePhysicalPath(value, (string)GetDefaultValue()); }
		}

		protected override void PostDeserialize()
		{
			base.PostDeserialize();
			this["value"] = VerifyPath.AbsolutePhysicalPath((string)this["value"], (string)GetDefaultValue());
		}
	}
}
