/*
 * Type values Link 0, Standalone 0x100 and ADBlob 0x200.
 */
namespace HttpCommander
{
    public enum DFSType
    {
        Link = 0,
        Standalone = 0x100,
        ADBlob = 0x200
    }
}
