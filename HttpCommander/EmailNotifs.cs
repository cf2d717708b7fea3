/*
 * Collects upload, modify and download events on files, matches each one against the configured
 * email notification groups, and mails each recipient a summary. AddFile resolves the user, the
 * settings and the localization. For each group whose events, users or groups, and path filters
 * match, it appends the path under an (event, user) key. The key goes either into the session-end
 * dictionary held by the session's cache item or into the shared imEmails dictionary, which also
 * sets needSend. A 30-second timer started by AddFile, and the unloading of the domain, both
 * trigger the immediate Send, which mails each recipient and clears that recipient's lists. The
 * public static Send overloads deliver the session-end lists. Separate helpers send a registration
 * email and send a message on a pooled thread through a delegate's BeginInvoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Mail;
using System.Web.SessionState;
using System.Text.RegularExpressions;
using System.Text;
using System.Net.Configuration;
using System.Configuration;
using System.Timers;

namespace HttpCommander
{
    public class EmailNotifs
    {
        /// <summary>
        /// Created once; the constructor is private, so every caller shares the same imEmails,
        /// timer and locMan.
        /// </summary>
        private static readonly EmailNotifs instance = new EmailNotifs();

        /// <summary>
        /// Raises OnSend every 30 seconds while enabled. It starts disabled, AddFile starts it once
        /// immediate events are queued, and each immediate Send stops it first.
        /// </summary>
        private readonly System.Timers.Timer aTimer;

        /// <summary>
        /// Maps a recipient address, compared case-insensitively, to a UserProcessedFilesDict,
        /// which maps an EventUserPair to the list of file paths. Reads and writes happen under
        /// lock(imEmails).
        /// </summary>
        private Dictionary<string, UserProcessedFilesDict> imEmails = new Dictionary<string, UserProcessedFilesDict>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set when an immediate entry is queued and reset after an immediate Send. AddFile reads
        /// it outside the imEmails lock.
        /// </summary>
        private bool needSend;
        
        /// <summary>
        /// Holds the localization manager from the most recent AddFile call. Every AddFile
        /// overwrites it, and the immediate Send uses it for all recipients.
        /// </summary>
        private LocalizationManager locMan;

        private EmailNotifs()
        {
            needSend = false;
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += OnSend;
            aTimer.Interval = 30000;
            aTimer.AutoReset = true;
            aTimer.Enabled = false;

            // Hooks domain unload so that entries still queued in imEmails are mailed by a final
            // immediate Send.
            AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
        }

        public static EmailNotifs Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// A group matches when the identity equals one of its configured users, or when any group
        /// identity of the user equals one of its configured groups. A group with no users and no
        /// groups at all matches everyone.
        /// </summary>
        private bool IsUserOrGroupMatch(HttpCommander.cfg.EmailNotifGroup group, IUserIdentity identity, HttpSessionState session)
        {
            // Group identities are looked up even when the group lists no groups.
            var identities = Utils.GetGroupIdentities(session, identity);

            var userMatch = false;
            if (group.Users != null && group.Users.Collection != null && group.Users.Collection.Count > 0)
            {
                foreach (var r in group.Users.Collection)
                {
                    if (AccountUtils.Equals(AccountUtils.GetUserIdentity(r), identity))
                    {
                        userMatch = true;
                    }
                }
            }

            var groupMatch = false;
            if (group.Groups != null && group.Groups.Collection != null && group.Groups.Collection.Count > 0)
            {
                foreach (var i in identities)
                {
                    foreach (var r in group.Groups.Collection)
                    {
                        if (AccountUtils.Equals(AccountUtils.GetGroupIdentity(r), i))
                        {
                            groupMatch = true;
                        }
                    }
                }
            }

            // The final clause is the catch-all. For example, Users set to null and Groups with an
            // empty collection make the group apply to every user.
            return userMatch || groupMatch || ((group.Users == null || group.Users.Collection == null || group.Users.Collection.Count == 0)
                && (group.Groups == null || group.Groups.Collection == null || group.Groups.Collection.Count == 0));
        }

        /// <summary>
        /// Returns false for a missing filter, an empty filter path or an empty file path. A Plain
        /// filter ending in a backslash matches as a case-insensitive prefix; any other Plain
        /// filter needs a case-insensitive exact match. For example, the filter "C:\Data\" matches
        /// "C:\Data\a.txt", while "C:\Data" matches only "C:\Data".
        /// </summary>
        private bool IsPathMatch(HttpCommander.cfg.PathFilterElement pathFilter, string filePath)
        {
            if (pathFilter == null || string.IsNullOrEmpty(pathFilter.Path) || string.IsNullOrEmpty(filePath))
            {
                return false;
            }
            
            switch (pathFilter.Type)
            {
                case HttpCommander.cfg.PathFilterElement.TypeEnum.Plain:
                    if (pathFilter.Path.EndsWith("\\"))
                    {
                        return filePath.StartsWith(pathFilter.Path, StringComparison.OrdinalIgnoreCase);
                    }
                    return filePath.Equals(pathFilter.Path, StringComparison.OrdinalIgnoreCase);
                case HttpCommander.cfg.PathFilterElement.TypeEnum.Regex:
                    try
                    {
                        // The regex is built on every call. An invalid pattern throws
                        // ArgumentException, which is treated as no match.
                        Regex r = new Regex(pathFilter.Path, RegexOptions.IgnoreCase);
                        return r.IsMatch(filePath);
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the per-session dictionary stored on the global cache item found for this
        /// session and user name. It returns null when no cache item exists, and then AddFile skips
        /// groups set to OnSessionEnd.
        /// </summary>
        public static Dictionary<string, UserProcessedFilesDict> GetSessEndEmailsWithProcessedFiles(HttpSessionState session, IUserIdentity userIdentity)
        {
            var cacheItem = GlobalCache.Instance.GetCacheItem(session, userIdentity != null ? userIdentity.Name : null);
            if (cacheItem == null)
            {
                return null;
            }
            return cacheItem.EmailsWithProcessedFiles;
        }

        /// <summary>
        /// Convenience overload that uses the current user and the current HTTP session. A failure
        /// to read the user is ignored and leaves it null.
        /// </summary>
        public void AddFile(string filePath, EmailNotifEventsEnum type)
        {
            IUserIdentity userIdentity = null;
            try
            {
                userIdentity = AccountUtils.CurrentHCUserIdentity;
            }
            catch
            {
            }
            
            // Outside a request, for example on the timer thread, there is no HttpContext, so the
            // session is null.
            HttpSessionState session = (System.Web.HttpContext.Current != null) ? System.Web.HttpContext.Current.Session : null;

            AddFile(filePath, type, userIdentity, session);
        }

        public void AddUploadedFile(string filePath)
        {
            AddFile(filePath, EmailNotifEventsEnum.Upload);
        }

        public void AddModifiedFile(string filePath)
        {
            AddFile(filePath, EmailNotifEventsEnum.Modify);

        }

        public void AddDownloadedFile(string filePath)
        {
            AddFile(filePath, EmailNotifEventsEnum.Download);
        }

        /// <summary>
        /// Needs a non-empty path and at least one of identity or session; otherwise nothing is
        /// recorded. Failures to resolve the user or the settings are logged, and the event is
        /// dropped.
        /// </summary>
        public void AddFile(string filePath, EmailNotifEventsEnum type, IUserIdentity identity, HttpSessionState session)
        {
            if (string.IsNullOrEmpty(filePath) || (identity == null && session == null))
            {
                return;
            }


            IUserIdentity userIdentity = null;
            try
            {
                // An explicit identity takes precedence; the session is used only when no identity
                // is given.
                userIdentity = identity ?? AccountUtils.GetUserIdentity(session);
            }
            catch(Exception e)
            {
                ErrorLog.Add(e);
            }
            
            if (userIdentity == null)
            {
                return;
            }
            HttpCommanderSettings settings = null;
            try
            {
                settings = HCSettings.Instance;
            }
            catch (Exception e)
            {
                ErrorLog.Add(e);
            }
            if (settings == null)
            {
                return;
            }

            // Turns forward slashes into backslashes so that Plain filters, whose prefix test
            // looks for a trailing backslash, compare against the same separator.
            filePath = filePath.Replace('/', '\\');
            try
            {
                // Writes the shared field used by the immediate Send. If the lookup throws, the
                // value from an earlier call stays.
                locMan = Utils.GetLocalizationsManager(session, userIdentity) ?? Utils.LocalizationsManager;
            }
            catch
            {
            }

            // events should not be processed in pauralell. 
            // that causes inconsistent results
            lock (this)
            {
                // The settings read lock is held while the notification groups are enumerated, and
                // the finally block always releases it.
                settings.syncRoot.EnterReadLock();
                try
                {
                    foreach (var group in settings.EmailNotification)
                    {
                        if (group == null || group.When == null)
                        {
                            continue;
                        }
                        Dictionary<string, UserProcessedFilesDict> dict = null;
                        // A session-end group needs the session's dictionary. Without a cache item
                        // this group is skipped, but later groups are still checked.
                        if (group.When.Value == EmailNotifWhenEnum.OnSessionEnd)
                        {
                            dict = EmailNotifs.GetSessEndEmailsWithProcessedFiles(session, userIdentity);
                            if (dict == null) continue;
                        }

                        // Events is a flag set tested with a bitwise AND. For example, a group
                        // with Upload|Download and a Modify event gives 0 and is skipped. A group
                        // also needs at least one recipient and a user or group match.
                        if (group.Emails != null && group.Emails.Collection != null &&
                            group.Emails.Collection.Count > 0 && group.Events != null
                            && (group.Events.Value & type) != 0
                            && IsUserOrGroupMatch(group, userIdentity, session))
                        {
                            bool pathfilterMatches = false;
                            // With no path filters every path qualifies; otherwise the first
                            // filter that matches is enough.
                            if (group.Paths != null && group.Paths.Count > 0)
                            {
                                foreach (var pathFilter in group.Paths)
                                {
                                    if (IsPathMatch(pathFilter, filePath))
                                    {
                                        pathfilterMatches = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                pathfilterMatches = true;
                            }
                            if (pathfilterMatches)
                            {
                                // Paths are grouped by event and user, so one email per recipient
                                // can hold separate sections for several users and event types.
                                var eventUserPair = new EventUserPair(type, userIdentity);
                                if (group.When.Value == EmailNotifWhenEnum.OnSessionEnd)
                                {
                                    // Locks the session dictionary, which the session-end Send
                                    // also locks while it mails and clears entries.
                                    lock (dict)
                                    {
                                        foreach (var email in group.Emails.Collection)
                                        {
                                            if (!string.IsNullOrEmpty(email))
                                            {
                                                UserProcessedFilesDict augh = null;
                                                List<string> filesDict = null;

                                                // Gets or creates the nested maps for this recipient
                                                // and key, then stores them back, which registers
                                                // any newly created map.
                                                dict.TryGetValue(email, out augh);
                                                if (augh == null)
                                                {
                                                    augh = new UserProcessedFilesDict();
                                                }
                                                augh.TryGetValue(eventUserPair, out filesDict);
                                                if (filesDict == null)
                                                {
                                                    filesDict = new List<string>();
                                                }

                                                // The list is not deduplicated, so an event repeated
                                                // on the same path adds that path again and lists it
                                                // twice.
                                                filesDict.Add(filePath);

                                                augh[eventUserPair] = filesDict;
                                                dict[email] = augh;
                                            }

                                        }
                                    }

                                }
                                else
                                {
                                    lock (imEmails)
                                    {
                                        foreach (var email in group.Emails.Collection)
                                        {
                                            if (!string.IsNullOrEmpty(email))
                                            {
                                                UserProcessedFilesDict augh = null;
                                                List<string> filesList = null;

                                                imEmails.TryGetValue(email, out augh);
                                                if (augh == null)
                                                {
                                                    augh = new UserProcessedFilesDict();
                                                }
                                                augh.TryGetValue(eventUserPair, out filesList);
                                                if (filesList == null)
                                                {
                                                    filesList = new List<string>();
                                                }

                                                filesList.Add(filePath);

                                                augh[eventUserPair] = filesList;
                                                imEmails[email] = augh;
                                                // Tells the code after the lock to start the timer.
                                                needSend = true;
                                            }
                                        }
                                    }

                                }
                            }
                        }

                    }
                }//try
                catch (Exception e)
                {
                    // An exception abandons the remaining groups for this event only; entries
                    // already added stay queued.
                    ErrorLog.Add(e);
                }
                finally
                {
                    settings.syncRoot.ExitReadLock();
                }
            }
            

            try
            {
                // The timer is started only if it is stopped, so a running countdown is not
                // restarted. Queued entries are therefore sent at most about 30 seconds after the
                // first event that started the timer.
                if (needSend)
                {
                    if (!aTimer.Enabled)
                    {
                        aTimer.Start();
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Add(e);
            }

        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread; the handler forwards to the
        /// singleton's immediate Send.
        /// </summary>
        private static void OnSend(Object source, ElapsedEventArgs e)
        {
            Instance.Send();
        }

        private void OnDomainUnload(object sender, EventArgs e)
        {
            this.Send();
        }

        /// <summary>
        /// The session-end overloads pass immediate = false, so the timer is left alone and the
        /// session cache dictionary is mailed instead of imEmails.
        /// </summary>
        public static void Send(HttpSessionState session, IUserIdentity userIdentity)
        {
            Instance.Send(false, session, userIdentity);
        }

        public static void Send(HttpSessionState session)
        {
            Instance.Send(false, session, null);
        }

        public static void Send(IUserIdentity userIdentity)
        {
            Instance.Send(false, null, userIdentity);
        }

        /// <summary>
        /// The immediate send, used by the timer and by domain unload, drains imEmails.
        /// </summary>
        private void Send()
        {
            Send(true, null, null);
        }

        /// <summary>
        /// The sender comes from the From address in the smtp mail settings and the configured
        /// display name. If the settings, the section or the From address is missing, or the
        /// address is invalid, nothing is sent and all queued entries stay. Each recipient with
        /// content gets one plain-text message. A recipient whose send fails is logged, and its
        /// entries stay for the next send.
        /// </summary>
        private void Send(bool immediate, HttpSessionState session, IUserIdentity userIdentity)
        {
            if (immediate)
            {
                // Stopping the timer first means AddFile restarts it for events that arrive after
                // this send begins.
                aTimer.Stop();
            }

            var settings = HCSettings.Instance;
            if (settings == null)
            {
                return;
            }

            var smtpSect = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
            if (smtpSect == null)
            {
                return;
            }
            var from = smtpSect.From;
            if (string.IsNullOrEmpty(from))
            {
                return;
            }

            MailAddress mailFrom;
            try
            {
                mailFrom = new MailAddress(from, Utils.UserSettings.UI.EMailFromName.Value); 
            }
            catch (ArgumentException)
            {
                // '' is not a valid email adddress
                // should not normally happen
                return;
            }
            catch (FormatException)
            {
                // '' is not a valid email adddress
                // should not normally happen
                return;
            }
            catch (Exception e)
            {
                // "The parameter is incorrect." is possible
                // i think admin should be informed
                ErrorLog.Add(e);
                return;
            }
            // One SmtpClient, configured from the application's mail settings, is reused for every
            // recipient in this pass.
            var client = new SmtpClient();

            var enumType = typeof(EmailNotifEventsEnum);

            // Immediate sends drain imEmails; the other sends use the session's dictionary, which
            // is null when the session has no cache item.
            Dictionary<string,UserProcessedFilesDict> emails = immediate ? imEmails : GetSessEndEmailsWithProcessedFiles(session, userIdentity);
            if ( emails == null || emails.Count == 0)
            {
                // there is no emails to send
                return;
            }

            // i dont want for SendImmediateFiles in EmailNotifEventsEnum, so i just clean dictionary
            lock (emails)
            {
                // Only the inner maps are cleared, never the outer dictionary, so the enumeration
                // stays valid. Recipients that were mailed keep an empty map, which the Count
                // check skips next time.
                foreach (var em in emails)
                {
                    if (em.Value == null || em.Value.Count == 0)
                    {
                        continue;
                    }

                    try
                    {

                        var mailTo = new MailAddress(em.Key);
                        var message = new MailMessage(mailFrom, mailTo);
                        message.IsBodyHtml = false;

                        // The immediate path uses locMan from the last AddFile call, and the
                        // session path looks up the session's manager. If that gives null, the
                        // manager of the first section's user is used for the remaining sections
                        // and for the subject.
                        var loc = immediate ? locMan : Utils.GetLocalizationsManager(session,userIdentity);
                        var body = new StringBuilder();
                        foreach (var bod in em.Value)
                        {
                            if (bod.Value == null || bod.Value.Count == 0)
                            {
                                continue;
                            }
                            var ev = new StringBuilder();
                            foreach (var bodEv in bod.Value)
                            {
                                ev.AppendLine(bodEv);
                            }

                            // The enum member name is used both to build the resource key and as
                            // the fallback title.
                            var eventName = Enum.GetName(enumType, bod.Key.Event);
                            if (loc == null)
                            {
                                loc = Utils.GetLocalizationsManager(session, bod.Key.User);
                            }
                            // The body format gets {0} as the title, {1} as the user name or an
                            // empty string, and {2} as the paths, one per line. For example, an
                            // Upload event looks up "ServerEmailMsgUploadFilesTitle", and "upload"
                            // is used if that lookup returns null.
                            body.AppendFormat(loc.GetString("ServerEmailMsgProcessedFilesBody"), loc.GetString(string.Format("ServerEmailMsg{0}FilesTitle", eventName)) ?? eventName.ToLower(), bod.Key.User != null ? bod.Key.User.Name : "", ev);

                        }

                        message.Subject = loc.GetString("ServerEmailMsgProcessedFilesSubject");
                        message.Body = body.ToString();

                        client.Send(message);
                        // The entries are cleared only after a successful send. If the send
                        // throws, they stay and are sent again on the next pass.
                        em.Value.Clear();
                    }
                    catch (Exception e)
                    {
                        ErrorLog.Add(e);
                    }
                }
                // needSend is reset even if some recipients failed. Their entries wait until a
                // later AddFile sets the flag and starts the timer again.
                if (immediate)
                {
                    needSend = false;
                }
            }
        }

        /// <summary>
        /// Sends the registration notice in the default localization. It returns false when the
        /// mail settings lack a section or a From address, or when any step throws (the exception
        /// is logged), and true once the SMTP send returns.
        /// </summary>
        public static bool SendEmailUserRegistered(IUserIdentity userIdentity, string email)
        {
            try
            {
                var smtpSect = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                if (smtpSect == null)
                {
                    return false;
                }
                var from = smtpSect.From;
                if (string.IsNullOrEmpty(from))
                {
                    return false;
                }

                MailAddress mailFrom = new MailAddress(from, Utils.UserSettings.UI.EMailFromName.Value);
                MailAddress mailTo = new MailAddress(email);
                MailMessage message = new MailMessage(mailFrom, mailTo);
                message.IsBodyHtml = false;

                message.Subject = Utils.LocalizationsManager.GetString("ServerEmailMsgUserRegisteredSubject");
                // {0} in the body template gets the user's name, or an empty string when no
                // identity is given.
                message.Body = string.Format(Utils.LocalizationsManager.GetString("ServerEmailMsgUserRegisteredBody"), userIdentity != null ? userIdentity.Name : "");

                SmtpClient client = new SmtpClient();
                client.Send(message);
            }
            catch(Exception e)
            {
                ErrorLog.Add(e);
                return false;
            }
            return true;
        }

        /// <summary>
        ///  Sends email in separate thread. 
        ///  Original discussion: http://forums.asp.net/t/1228461.aspx?Async+Email+sending+in+asp+net
        /// </summary>
        public static void SendThat(MailMessage message)
        {
            //Perform the asynchronous call                                    

            AsyncSendEmailCaller asyncCaller = new AsyncSendEmailCaller(SendMailInSeperateThread);

            // When the pooled call completes, the callback calls EndInvoke to finish it.
            AsyncCallback callback = new AsyncCallback(AsyncSendEmailCallback);

            // BeginInvoke runs SendMailInSeperateThread on a thread-pool thread and returns at
            // once. The worker disposes the message, so the caller must not use it afterward.
            asyncCaller.BeginInvoke(message, callback, null);
        }

        /// <summary>
        /// Sending email in a separate thread
        /// </summary>
        private static void SendMailInSeperateThread(MailMessage message)
        {
            // Send errors are caught and logged here, so the EndInvoke in the callback normally
            // has nothing to rethrow.
            try
            {
                // Disposing the message also releases its attachments once the send finishes or
                // fails.
                using (message)
                {
                    using (SmtpClient smtpClient = new SmtpClient())
                    {
                        // http://forums.asp.net/p/1266507/2127313.aspx
                        smtpClient.Timeout = 180000;

                        // The 180-second timeout set just above bounds this synchronous send on
                        // the worker thread.
                        smtpClient.Send(message);
                    }
                }
            }
            catch(Exception e)
            {
                ErrorLog.Add(e);
            }
        }

        /// <summary>
        /// Finishes the asynchronous call. EndInvoke rethrows any exception that escaped the
        /// worker, and that exception is logged here.
        /// </summary>
        private static void AsyncSendEmailCallback(IAsyncResult ar)
        {
            try
            {
                if (ar != null)
                {
                    //Call end invoke to check exception has occurred or not                        
                    System.Runtime.Remoting.Messaging.AsyncResult result = (System.Runtime.Remoting.Messaging.AsyncResult)ar;

                    // The AsyncResult of a delegate BeginInvoke holds the delegate that was
                    // invoked, which is needed to call EndInvoke.
                    AsyncSendEmailCaller caller = (AsyncSendEmailCaller)result.AsyncDelegate;

                    caller.EndInvoke(ar);
                }
            }
            catch (Exception e)
            {
                ErrorLog.Add(e);
            }
        }

        /// <summary>
        /// Its signature matches SendMailInSeperateThread, so that method can be invoked
        /// asynchronously through BeginInvoke.
        /// </summary>
        private delegate void AsyncSendEmailCaller(MailMessage message);
    }
}
