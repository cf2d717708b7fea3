/*
 * Hidden BoolDefaultFalseProp flag tagged with the Windows authentication mode alone.
 */
namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("To send or not the answer with HTTP status code 401 at logout for browsers distinct from IE.")]
	[HCAuthMode(HCAuthenticationMode.Windows)]
	public class Send401AtNonIEWinAuthLogoutProp : BoolDefaultFalseProp { }
}
