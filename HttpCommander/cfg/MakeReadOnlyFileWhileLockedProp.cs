/*
 * Hidden flag with an empty body, inheriting storage and default from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
	[Comment("Settings for set a read-only attribute when the file is locked by WebDAV clients (MS Office, OpenOffice, LibreOffice, etc.).")]
	[HiddenAttribute]
	public class MakeReadOnlyFileWhileLockedProp : BoolDefaultFalseProp
	{		
	}
}
