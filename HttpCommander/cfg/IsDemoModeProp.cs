/*
 * Hidden flag without a Comment attribute, inheriting its behaviour from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[HiddenAttribute]
	public class IsDemoModeProp : BoolDefaultFalseProp{}
}
