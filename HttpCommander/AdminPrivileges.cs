/*
 * Eight admin privilege values, from ModifySettings at 0 to ViewDiagnostics at 7.
 */
namespace HttpCommander {
    public enum AdminPrivileges {
        ModifySettings,
        ModifyFolders,
        ModifyAnonymFolders,
        ModifyAccounts,
        ViewLog,
        ViewErrorsLog,
        ModifyLocalizations,
        ViewDiagnostics
    }
}
