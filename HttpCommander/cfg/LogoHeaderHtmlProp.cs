/*
 * Holds an HTML fragment for the page header, trimming surrounding whitespace both when stored and
 * when read, and mapping null or empty to string.Empty. The default contains {0} and {1}
 * placeholders that this class leaves unfilled.
 */
using System;
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Key defines HTML code for top header. Set empty string to hide top header")]
	public class LogoHeaderHtmlProp : CommonElement
	{

		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "<div style='text-align:center'><a href='http://www.yoursite.com'><img alt='' border='0' style='cursor: pointer;' src='{0}Scripts/logolarge.png' width='194' height='33' /></a><br />Welcome to the Web File Manager. Please, read <a href='#' onclick='HttpCommander.Main.FileManagers[\"{1}\"].showHelp();return false;'>User Manual</a> first.</div>")]
		public string Value
		{
			get 
			{
				string val = (string)GetPropertySafe("value");
				// Trimming on read as well covers values loaded from the config file, which never
				// pass through the setter; "  " is returned as "".
				if (!string.IsNullOrEmpty(val)) return val.Trim();
				else return string.Empty;
			}
			set { this["value"] =  string.IsNullOrEmpty(value) ? string.Empty : value.Trim(); }
		}
	}
}
