/*
 * A hidden integer setting that defaults to 100. The validator rejects any value outside 48 to
 * 256, whether it is read or set.
 */
using System.Configuration;

namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("The maximum height of the image thumbnails in the files list.")]
	public class MaxHeightThumbnailInGridProp : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = 100)]
		[IntegerValidator(MinValue = 48, MaxValue = 256)]
		public int Value
		{
			get { return (int)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
