/*
 * Keeps a process-wide set of distinct user names, stored lower-cased so that "Bob" and "bob"
 * count once, with every access serialized on one lock. Callers add and look up names, count them,
 * and join them into comma-separated lists, either HTML-encoded or plain. A separate exception
 * type carries a user list and a limit count for reporting that a licensed user limit was
 * exceeded. A warning flag compares the license's user count with a value recorded in the error
 * log.
 */
using System;
using System.Linq;
using System.Text;

namespace HttpCommander
{
    public sealed class UniqueUsersCountExceededException : Exception
    {
        public string UsersList { get; private set; }
        public int MaxCount { get; private set; }

        public UniqueUsersCountExceededException(string usersList, int maxCount)
            : base(string.Format("The product license allows simultaneous work no more than {0} users.", maxCount))
        {
            this.UsersList = usersList;
            this.MaxCount = maxCount;
        }
    }

    public static class UniqueUsers
    {
        static UniqueUsers()
        {
            users = new System.Collections.ArrayList();
            lockUsers = new object();
        }

        private static readonly System.Collections.ArrayList users;
        private static object lockUsers;

        public static void CheckAndAddName(string username)
        {
            if (string.IsNullOrEmpty(username))
                return;

            lock (lockUsers)
            {
                // Contains and Add run inside one lock, so two threads cannot both add the same
                // name.
                if (!users.Contains(username.ToLower()))
                    users.Add(username.ToLower());
            }
        }

        public static bool CheckName(string username)
        {
            // Null or empty names are treated as already known, so they never count against the
            // set.
            if (string.IsNullOrEmpty(username))
                return true;

            var res = false;
            lock (lockUsers)
            {
                res = users.Contains(username.ToLower());
            }
            return res;
        }

        public static int GetCount()
        {
            int res = 0;
            lock (lockUsers)
            {
                res = users.Count;
            }
            return res;
        }

        public static string ToHtmlString()
        {
            StringBuilder sb = new StringBuilder();

            lock (lockUsers)
            {
                foreach (string user in users)
                {
                    if (!string.IsNullOrEmpty(user))
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(System.Web.HttpUtility.HtmlEncode(user));
                    }
                }
            }

            return sb.ToString();
        }

        public static string ToString(string lastUser)
        {
            StringBuilder sb = new StringBuilder();

            lock (lockUsers)
            {
                foreach (string user in users)
                {
                    if (!string.IsNullOrEmpty(user))
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(user);
                    }
                }
            }
            // The extra name is appended after the stored ones, lower-cased, even if it is already
            // stored: with "bob" stored and lastUser "Ann", the result is "bob, ann".
            if (!string.IsNullOrEmpty(lastUser))
            {
                if (sb.Length > 0)
                    sb.Append(", ");

                sb.Append(lastUser.ToLower());
            }
            return sb.ToString();
        }

        public static bool NeedShowWarn {
            get{
                bool res = false;
                try
                {
                    LicenseInfo license = Utils.GetLicenseInfo();
                    // True only when a license is found, its user count is not negative, and that
                    // count does not exceed the allowed count recorded in the error log; any
                    // failure is logged and gives false.
                    res = license != null && license.UserCount >= 0 && license.UserCount <= ErrorLog.AllowedUsersCountWhenThrownLastExceededException;
                }
                catch (Exception exc) 
                {
                    ErrorLog.Add(exc);
                }
                return res;
            }
        }
    }
}
