/*
 * Hidden integer setting defaulting to 100, with IntegerValidator restricting it to 48 through 256
 * inclusive; the setter assigns directly and leaves range checks to the validator.
 */
using System.Configuration;

namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("The maximum width of the image thumbnails in the files list.")]
	public class MaxWidthThumbnailInGridProp : CommonElement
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
