/*
 * Flag with no members, inheriting storage and default from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if users can use files versioning feature: Check-in, Check-out, Versions list.")]
	public class EnableVersionControlProp : BoolDefaultFalseProp { }
}
