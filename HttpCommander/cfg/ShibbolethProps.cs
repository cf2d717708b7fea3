/*
 * Declares four Shibboleth settings: the switch that enables it, the attribute holding the user
 * name, the group attributes, and the separator that splits group values. The user and separator
 * settings override Value only so their ConfigurationProperty attributes can supply the defaults
 * "remote-user" and ";".
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Set true to take the user and the groups from the Shibboleth identity provider (request headers or server variables).")]
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.Shibboleth)]
	public class EnableShibbolethAuthenticationProp : BoolDefaultFalseProp { }

	[Comment("Header or server variable with the user name.")]
	public class ShibbolethUserAttributeProp : StringProp
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "remote-user")]
		public override string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}

	[Comment("Separator of the values of the group attributes.")]
	public class ShibbolethValueSeparatorProp : StringProp
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = ";")]
		public override string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}

	[Comment("Headers or server variables with the groups of the user, comma-separated.")]
	public class ShibbolethGroupAttributeProp : WhiteSpaceTrimCommaDelimitedValueProp { }
}
