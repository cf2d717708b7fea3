/*
 * Mutable value type holding 64-bit Size, Files and Folders totals.
 */
namespace HttpCommander
{
    public struct FolderInfo
    {
        public long Size;
        public long Files;
        public long Folders;
    }
}
