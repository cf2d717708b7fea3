/*
 * Hidden flag inheriting from BoolDefaultFalseProp and tagged with the Forms, Windows,
 * FormsWithWindowsUsers and NovellEDirectory authentication modes.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers | HCAuthenticationMode.NovellEDirectory)]
	[HiddenAttribute]
	[Comment("Set true for discovery of files in Office without request of authorization.")]
	public class AnonymousEditingOfficeProp : BoolDefaultFalseProp { }
}
