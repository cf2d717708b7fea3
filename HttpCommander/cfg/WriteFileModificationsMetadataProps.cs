/*
 * Switch with an empty body, inheriting its behaviour from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Enable write file modifications to alternate NTFS stream.")]
	public class WriteFileModificationsMetadataProps : BoolDefaultTrueProp {}
}
