/*
 * Two sort directions; Ascending is 0 and the default.
 */
namespace HttpCommander
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
