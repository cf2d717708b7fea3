/*
 * Integer setting with a default of 48 and an IntegerValidator without bounds; reading clamps
 * values below zero, so a configured -1 comes back as 0 while 72 passes through.
 */
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Key defines if recently modified files should be marked by \"updated\" icon.")]
	public class TimeIntervalMarkRecentlyModifiedFilesProp : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = 48)]
		[IntegerValidator]
		public int Value
		{
			get 
			{
				int val = (int)GetPropertySafe("value");
				return val >= 0 ? val : 0;
			}
			set { this["value"] = value; }
		}
	}
}
