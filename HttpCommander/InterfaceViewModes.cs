/*
 * Two view modes; FullScreen is 0, the default, and InsideDiv is 1.
 */
namespace HttpCommander
{
    public enum InterfaceViewModes
    {
        FullScreen = 0x0,
        InsideDiv = 0x1
    }
}
