/*
 * Flag with no code of its own beyond what BoolDefaultTrueProp supplies.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if users can upload file from Internet URL.")]
	public class EnableFromUrlUploaderProp : BoolDefaultTrueProp { }
}
