/*
 * Integer setting defaulting to 48; any value is accepted on write, but the getter clamps
 * negatives to zero, so a stored -5 reads as 0.
 */
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Key defines if recently created files should be marked by \"new\" icon.")]
	public class TimeIntervalMarkRecentlyCreatedFilesProp : CommonElement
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
