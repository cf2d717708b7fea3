/*
 * Member-less flag on BoolDefaultTrueProp, carrying the same HCAuthMode tags as
 * EnableMSOfficeEditProp: Forms, Windows, FormsWithWindowsUsers and NovellEDirectory.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers | HCAuthenticationMode.NovellEDirectory)]
	[Comment("The key defines if users can open some files to edit with free desktop OpenOffice, LibreOffice applications.")]
	public class EnableOpenOfficeEditProp : BoolDefaultTrueProp { }
}
