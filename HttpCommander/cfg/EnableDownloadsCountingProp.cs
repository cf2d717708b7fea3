/*
 * Flag class; storage and default are inherited from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Enable or disable downloads counting for files.")]
	public class EnableDownloadsCountingProp : BoolDefaultTrueProp { }
}
