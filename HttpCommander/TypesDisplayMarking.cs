/*
 * Marking display modes: Default 0, ExpandedAll 1 and ExpandedOnlyRoot 2.
 */
namespace HttpCommander
{
    public enum TypesDisplayMarking
    {
        Default = 0,
        ExpandedAll = 1,
        ExpandedOnlyRoot = 2
    }
}
