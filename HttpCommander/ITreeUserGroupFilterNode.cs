/*
 * Internal node contract with IsLeaf and Calc over domain, user and group names.
 */
namespace HttpCommander
{
    interface ITreeUserGroupFilterNode
    {
        bool IsLeaf { get; }
        bool Calc(string domain, string userName, params string[] groupNames);
    }
}
