/*
 * Switch with no members, inheriting everything from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if drag-n-drop uploader is available (For Firefox and Chrome browsers only).")]
	public class EnableDnDUploaderProp : BoolDefaultTrueProp { }
}
