using System;
using System.Collections.Generic;

namespace HttpCommander
{
    /// <summary>
    /// Counts wrong passwords per user name: after passwordMaxNumberAttempts failures in a row the user is blocked for
    /// passwordblockInterval seconds.
    /// </summary>
    public sealed class LoginAttempts
    {
        private static readonly LoginAttempts instance = new LoginAttempts();
        private readonly Dictionary<string, KeyValuePair<int, DateTime>> failures =
            new Dictionary<string, KeyValuePair<int, DateTime>>(StringComparer.OrdinalIgnoreCase);

        public static LoginAttempts Instance
        {
            get { return instance; }
        }

        public bool IsUserBlocked(string userName)
        {
            lock (failures)
            {
                KeyValuePair<int, DateTime> entry;
                if (userName == null || !failures.TryGetValue(userName, out entry))
                    return false;
                if (DateTime.UtcNow - entry.Value >= TimeSpan.FromSeconds(Utils.UserSettings.passwordblockInterval))
                {
                    failures.Remove(userName);
                    return false;
                }
                return entry.Key >= Utils.UserSettings.passwordMaxNumberAttempts;
            }
        }

        public void SuccessfulAttempt(string userName)
        {
            lock (failures)
                failures.Remove(userName ?? string.Empty);
        }

        public void UnsuccessfulAttempt(string userName)
        {
            lock (failures)
            {
                KeyValuePair<int, DateTime> entry;
                int count = userName != null && failures.TryGetValue(userName, out entry) ? entry.Key : 0;
                failures[userName ?? string.Empty] = new KeyValuePair<int, DateTime>(count + 1, DateTime.UtcNow);
            }
        }
    }
}
