/*
 * BoolDefaultFalseProp subclass with no members, tagged with the Windows and FormsWithWindowsUsers
 * authentication modes.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers)]
	[Comment("MS Office does not work with Basic authentication without SSL. If you do not want to set SSL for the entire application, you may use SSL only for edit functions in MS Office.")]
	public class UseSSLForMSOfficeProp : BoolDefaultFalseProp { }
}
