/*
 * Switch class whose storage and default come from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Set true if HTTP Commander is placed to IFRAME.")]
	public class IsEmbeddedtoIFRAMEProp : BoolDefaultFalseProp { }
}
