/*
 * Button display modes: Default 0, NoIcon 1 and IconOnly 2.
 */
namespace HttpCommander
{
    public enum ToolbarButtonViewModes
    {
        Default = 0,
        NoIcon = 1,
        IconOnly = 2
    }
}
