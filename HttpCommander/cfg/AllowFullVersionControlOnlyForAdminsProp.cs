/*
 * Flag element with no members of its own; storage and default come from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Key defines if only administrators can check-in files that was checked-out by another users (for file Versioning feature).")]
	public class AllowFullVersionControlOnlyForAdminsProp : BoolDefaultFalseProp { }
}
