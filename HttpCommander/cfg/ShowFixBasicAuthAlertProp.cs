/*
 * Switch deriving its entire behaviour from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Show fix Basic authentication alert on open document in MS Office.")]
	public class ShowFixBasicAuthAlertProp : BoolDefaultTrueProp { }
}
