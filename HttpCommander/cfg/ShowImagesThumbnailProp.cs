/*
 * Member-less flag relying on BoolDefaultTrueProp for its storage.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if users can view images thumbnails.")]
	public class ShowImagesThumbnailProp : BoolDefaultTrueProp { }
}
