/*
 * Two icon sizes; Large is 0, the default.
 */
namespace HttpCommander
{
    public enum ToolbarIconSizes
    {
        Large,
        Small
    }
}
