/*
 * Flag with no members, taking all value handling from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Set true to make the state of folder tree panel collapsed when a user logons.")]
	public class HideTreeProp : BoolDefaultFalseProp { }
}
