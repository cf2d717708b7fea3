/*
 * Member-less switch whose value handling is built on BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Enable folder upload in Java applet uploader.")]
	public class EnableJavaFoldersUploadProp : BoolDefaultTrueProp
	{}
}
