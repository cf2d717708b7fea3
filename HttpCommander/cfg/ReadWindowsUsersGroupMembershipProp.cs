/*
 * BoolDefaultTrueProp subclass with no members, tagged with the Windows and FormsWithWindowsUsers
 * modes.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers)]
	[Comment("The key defines if user group membership and home folder path will be read from Active Directory metabase.")]
	public class ReadWindowsUsersGroupMembershipProp : BoolDefaultTrueProp { }
}
