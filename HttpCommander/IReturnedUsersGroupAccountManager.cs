/*
 * Contract returning the user identities for a group name.
 */
using System.Collections.Generic;

namespace HttpCommander
{
    public interface IReturnedUsersGroupAccountManager
    {
        IEnumerable<IUserIdentity> GetGroupUserIdentities(string groupName);
    }
}
