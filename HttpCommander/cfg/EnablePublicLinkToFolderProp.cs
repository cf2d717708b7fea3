/*
 * Flag with no members; value handling is inherited from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if users can make public link to folder (at menu).")]
	public class EnablePublicLinkToFolderProp : BoolDefaultTrueProp { }
}
