/*
 * Switch with no members; BoolDefaultTrueProp provides storage and default.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if users can make link to folder (at menu).")]
	public class EnableLinkToFolderProp : BoolDefaultTrueProp { }
}
