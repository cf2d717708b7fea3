/*
 * Integer setting defaulting to 6, with IntegerValidator limiting it to 0 through 9 inclusive; the
 * getter and setter pass values through unchanged.
 */
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Level of Zip compression (from 0 to 9 inclusively).")]
	public class ZipLevelCompressionProp : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = 6)]
		[IntegerValidator(MinValue = 0, MaxValue = 9)]
		public int Value
		{
			get { return (int)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
