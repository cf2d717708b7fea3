/*
 * Hidden-tagged flag whose whole behaviour is inherited from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("Allows or forbids to change a read-only attribute of a file.")]
	public class AllowSetReadOnlyAttributeProp : BoolDefaultFalseProp
	{
	}
}
