/*
 * Flag with no members, inheriting storage and default from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Set true to create root folders automatically if it does not exist. Applied only for paths with %USERNAME% or %LOGONUSER% patterns.")]
	public class CreateRootFoldersIfNotExistsProp : BoolDefaultTrueProp { }
}
