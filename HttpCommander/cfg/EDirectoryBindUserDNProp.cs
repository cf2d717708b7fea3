/*
 * String setting with no members of its own, inheriting from StringProp and tagged with the Forms
 * and NovellEDirectory modes.
 */
namespace HttpCommander.cfg
{
	[Comment("Distinguished Name of the eDirectory user, that Http Commander will use to connect to Novell eDirectory server to read user and group objects.")]
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.NovellEDirectory)]
	public class EDirectoryBindUserDNProp : StringProp { }
}
