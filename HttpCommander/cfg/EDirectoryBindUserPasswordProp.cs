/*
 * Member-less StringProp subclass tagged with the Forms and NovellEDirectory authentication modes.
 */
namespace HttpCommander.cfg
{
	[Comment("Password of eDirectory user, that Http Commander will use to connect to Novell eDirectory server to read user and group objects.")]
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.NovellEDirectory)]
	public class EDirectoryBindUserPasswordProp : StringProp { }
}
