/*
 * Hidden switch with no members, based on BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Enable resumable download of files.")]
	[HiddenAttribute]
	public class ResumableDownloadProp : BoolDefaultTrueProp
	{}
}
