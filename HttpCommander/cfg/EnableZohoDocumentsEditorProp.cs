/*
 * Empty switch class whose value handling comes from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if Zoho online Editor may edit some kinds of files.")]
	public class EnableZohoDocumentsEditorProp : BoolDefaultFalseProp { }
}
