/*
 * Flag adding no code to the BoolDefaultTrueProp base it inherits.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines is emages thumbnails will be shown instead of icons at the thumbnail view mode.")]
	public class EnableThumbnailViewImagesLoadingProp : BoolDefaultTrueProp { }
}
