/*
 * Names the directory-service operations as enum cases: checking or deleting an entry, adding a
 * virtual directory, and looking up home directories, groups, members and full names.
 */
namespace HttpCommander
{
    // ADSI Operation Type
    public enum ADSIOperationType
    {
        ENTRY_EXIST,
        DELETE_ENTRY,
        ADD_VIRTUAL_DIR,
        GET_HOME_DIR,
        GET_GROUPS_OF_THE_DOMAIN,
        GET_MEMBERS_OF_THE_DOMAIN,
        GET_GROUPS_OF_THE_USER,
        GET_FULL_NAME
    }
}
