/*
 * Empty subclass taking its boolean handling from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if users can download files to their own Google accounts (Google Docs service).")]
	public class EnableDownloadToGoogleProp : BoolDefaultTrueProp { }
}
