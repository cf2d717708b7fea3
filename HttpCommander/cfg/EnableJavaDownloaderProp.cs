/*
 * Flag whose boolean storage comes entirely from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("The key defines if Java multiple files and folders downloader is enabled.")]
	public class EnableJavaDownloaderProp : BoolDefaultTrueProp { }
}
