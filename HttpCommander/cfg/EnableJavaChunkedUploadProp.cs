/*
 * Empty-bodied flag; BoolDefaultFalseProp supplies all of its value handling.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if chunk upload mode is used for Java uploader.")]
	public class EnableJavaChunkedUploadProp : BoolDefaultFalseProp
	{
	}
}
