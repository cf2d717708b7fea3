/*
 * Overrides the StringProp value with a non-empty default and rejects blank input in two places:
 * the StringValidator demands at least one character, and the setter throws ArgumentException for
 * null, empty or whitespace-only text.
 */
using System;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Name for substitution in the field \"From\" at sending of emails.")]
	public class EMailFromNameProps : StringProp
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "Web files manager")]
		[StringValidator(MinLength = 1)]
		public override string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					throw new ArgumentException("Value shouldn't be empty.", "EMailFromName");
				}
				this["value"] = value;
			}
		}

	}
}
