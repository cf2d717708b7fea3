/*
 * Hidden flag; all of its behaviour comes from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("To enable/disable daily logging.")]
	public class EnableDailyLoggingProps : BoolDefaultFalseProp {}
}
