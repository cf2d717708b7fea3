/*
 * StringProp subclass with no attributes and no members of its own.
 */
namespace HttpCommander.cfg
{
	public class VersionProp : StringProp {}
}
