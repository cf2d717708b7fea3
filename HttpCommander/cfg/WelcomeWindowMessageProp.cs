/*
 * HTML text setting defaulting to empty that, like LogoHeaderHtmlProp, trims on both write and
 * read and turns null or empty into string.Empty.
 */
using System;
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Key defines HTML text of welcome window that will be shown while first user logon. Set empty string to hide welcome window")]
	public class WelcomeWindowMessageProp : CommonElement
	{

		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
		public string Value
		{
			get 
			{
				string val = (string)GetPropertySafe("value");
				// Trimming here also covers text loaded from configuration, which skips the
				// setter; a value made only of spaces reads as empty.
				if (!string.IsNullOrEmpty(val)) return val.Trim();
				else return string.Empty;
			}
			set { this["value"] = string.IsNullOrEmpty(value) ? string.Empty : value.Trim(); }
		}
	}
}
