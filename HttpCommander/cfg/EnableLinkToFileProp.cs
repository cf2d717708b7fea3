/*
 * Flag class adding nothing to the inherited BoolDefaultTrueProp behaviour.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if users can make link to file (at menu).")]
	public class EnableLinkToFileProp : BoolDefaultTrueProp { }
}
