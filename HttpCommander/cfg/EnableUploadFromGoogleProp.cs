/*
 * Switch deriving all boolean handling from BoolDefaultTrueProp, with no members.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if users can upload files from Google Docs to HTTP Commander folder.")]
	public class EnableUploadFromGoogleProp : BoolDefaultTrueProp { }
}
