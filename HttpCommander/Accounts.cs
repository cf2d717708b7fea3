/*
 * Holds the lists of users and groups as one container.
 */
using System.Collections.Generic;
using System.Web;

namespace HttpCommander
{
    public class Accounts
    {
        public List<User> Users = new List<User>();
        public List<Group> Groups = new List<Group>();
    }
}
