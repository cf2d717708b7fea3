/*
 * Required string setting whose setter replaces null or empty input with GetDefaultValue(), so an
 * assigned blank name is never stored; whitespace-only text is kept as given.
 */
using System.Configuration;
using System.ComponentModel;

namespace HttpCommander.cfg
{
	[Comment("Application name for display in various messages.")]
	public class ApplicationNameProps : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = true, DefaultValue = "HTTP Commander")]
		public virtual string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set 
			{
				if (string.IsNullOrEmpty(value)) value = (string)GetDefaultValue();
				this["value"] = value; 
			}
		}
	}
}
