/*
 * Internal search target values OnlyFiles, OnlyFolders and BothFilesAndFolders, numbered 0 to 2.
 */
namespace HttpCommander
{
    internal enum SearchTypes
    {
        OnlyFiles,
        OnlyFolders,
        BothFilesAndFolders
    }
}
