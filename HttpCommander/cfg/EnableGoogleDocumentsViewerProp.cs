/*
 * Switch inheriting storage and default entirely from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if Google Doc online viewer may view some kinds of files.")]
	public class EnableGoogleDocumentsViewerProp : BoolDefaultTrueProp { }
}
