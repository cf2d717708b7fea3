/*
 * Empty subclass whose boolean storage and default are inherited from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("To allow to set the password for zip archives.")]
	public class AllowSetPasswordForZipArchivesProp : BoolDefaultTrueProp { }
}
