/*
 * Flag with no members of its own, inheriting storage and default from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if /diagnostics.aspx page is available to all authenticated users or only administrators. Set true to make available for administrators only (\"Administrators\" parameter)")]
	public class ShowDiagnosticsASPXOnlyForAdminsProp : BoolDefaultFalseProp { }
}
