/*
 * Hidden string setting with no members, inheriting everything from StringProp.
 */
namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("The virtual folder path with HttpCommander.")]
	public class VirtualHttpCommanderPathProp : StringProp { }
}
