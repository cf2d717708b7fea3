/*
 * BoolDefaultTrueProp subclass with no members, tagged with the Forms, Windows,
 * FormsWithWindowsUsers and NovellEDirectory modes.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers | HCAuthenticationMode.NovellEDirectory)]
	[Comment("The key defines if users can open some files to edit with desktop Microsoft office application.")]
	public class EnableMSOfficeEditProp : BoolDefaultTrueProp { }
}
