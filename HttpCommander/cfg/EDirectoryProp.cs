/*
 * Flag inheriting from BoolDefaultFalseProp, tagged with the Forms and NovellEDirectory modes.
 */
namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.NovellEDirectory)]
	[Comment("Set this parameter to true if you want to use Edirectory integration.")]
	public class EDirectoryProp : BoolDefaultFalseProp { }
}
