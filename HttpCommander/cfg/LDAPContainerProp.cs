/*
 * Plain string setting defaulting to empty, tagged with the Windows, FormsWithWindowsUsers and
 * NovellEDirectory modes. No converter or path check is applied, so the setter stores whatever
 * text is assigned.
 */
using System.Configuration;
using System.ComponentModel;

namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers | HCAuthenticationMode.NovellEDirectory)]
	[Comment("This is a provider that passes information about group membership info, home folder path to the application, also for password change feature.")]
	public class LDAPContainerProp : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
