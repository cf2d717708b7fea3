/*
 * Empty flag class relying wholly on BoolDefaultTrueProp for its value.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if users can make public link to file (at menu).")]
	public class EnablePublicLinkToFileProp : BoolDefaultTrueProp { }
}
