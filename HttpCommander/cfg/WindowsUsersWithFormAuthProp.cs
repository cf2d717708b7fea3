/*
 * Hidden BoolDefaultFalseProp flag with no members, tagged with the Forms and
 * FormsWithWindowsUsers modes.
 */
namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("Set true if you want to use Windows or AD accounts with Form authentication instead of reading information from Accounts.xml file.")]
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.FormsWithWindowsUsers)]
	public class WindowsUsersWithFormAuthProp : BoolDefaultFalseProp { }
}
