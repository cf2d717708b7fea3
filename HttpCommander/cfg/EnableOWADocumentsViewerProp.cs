/*
 * Flag inheriting its entire value handling from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if Microsoft Office Web Apps online viewer may view some kinds of files.")]
	public class EnableOWADocumentsViewerProp : BoolDefaultTrueProp { }
}
