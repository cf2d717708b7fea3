/*
 * Four sort fields, Path 0 to Name 3; Path is the default.
 */
namespace HttpCommander
{
    public enum FolderSortField
    {
        Path = 0,
        CustomField = 1,
        Description = 2,
        Name = 3
    }
}
