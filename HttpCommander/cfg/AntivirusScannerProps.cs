/*
 * Declares two hidden string settings: the scanner program's path and its arguments.
 */
namespace HttpCommander.cfg
{
	[Comment("Path to the program of the antivirus scanner (empty: no scanning).")]
	[HiddenAttribute]
	public class AntivirusScannerPathProp : StringProp { }

	[Comment("Arguments of the antivirus scanner; the path of the file to scan is added to them.")]
	[HiddenAttribute]
	public class AntivirusScannerArgsProp : StringProp { }
}
