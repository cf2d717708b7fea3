/*
 * Defines bit flags for PKT entry types. Each value is a distinct power of two, so several can be
 * combined in one field and tested with bitwise AND.
 */
namespace HttpCommander.DomainV1BasedDFS
{
    [System.Flags]
    public enum pKTEntryTypes
    {
        Undefined = 0,
        PKT_ENTRY_TYPE_DFS = 1,
        PKT_ENTRY_TYPE_OUTSIDE_MY_DOM = 16,
        PKT_ENTRY_TYPE_INSITE_ONLY = 32,
        PKT_ENTRY_TYPE_COST_BASED_SITE_SELECTION = 64,
        PKT_ENTRY_TYPE_REFERRAL_SVC = 128,
        PKT_ENTRY_TYPE_ROOT_SCALABILITY = 512,
        PKT_ENTRY_TYPE_TARGET_FAILBACK = 32768
    }
}
