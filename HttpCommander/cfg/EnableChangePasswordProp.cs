/*
 * BoolDefaultTrueProp subclass with no members, tagged with the Forms, Windows and
 * FormsWithWindowsUsers modes.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers)]
	[Comment("The key defines if users can change their own password.")]
	public class EnableChangePasswordProp : BoolDefaultTrueProp { }
}
