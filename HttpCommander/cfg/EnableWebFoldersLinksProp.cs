/*
 * BoolDefaultTrueProp subclass with no members, tagged with the Forms, Windows,
 * FormsWithWindowsUsers and NovellEDirectory modes.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers | HCAuthenticationMode.NovellEDirectory)]
	[Comment("Set this parameter to true if you want to allow Web folders mapping feature.")]
	public class EnableWebFoldersLinksProp : BoolDefaultTrueProp { }
}
