/*
 * Four bulk mail list view settings, 0 to 3; Disabled is 0, the default.
 */
namespace HttpCommander
{
    public enum BulkMailListView
    {
        Disabled = 0,
        DoNotShowUsers = 1,
        ShowUsersWithoutEmails = 2,
        ShowUsersWithEmails = 3
    }
}
