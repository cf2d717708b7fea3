/*
 * Member-less switch whose storage and default are supplied by BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if Silverlight based multiple files uploader is enabled (Drag-n-drop, Resumable and very large files uploading).")]
	public class EnableSilverlightUploaderProp : BoolDefaultTrueProp { }
}
