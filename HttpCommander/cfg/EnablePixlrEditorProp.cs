/*
 * Switch whose boolean storage and default come from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if users can edit image files or create new via Pixlr.com service.")]
	public class EnablePixlrEditorProp : BoolDefaultTrueProp { }
}
