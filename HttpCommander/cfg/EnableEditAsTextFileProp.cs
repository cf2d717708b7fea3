/*
 * Member-less switch deriving its boolean behaviour from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if users can edit any file as text file.")]
	public class EnableEditAsTextFileProp : BoolDefaultTrueProp { }
}
