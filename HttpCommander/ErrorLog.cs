/*
 * Keeps an XML error log file in the data folder, plus a cached "allowed users count" taken from
 * the latest users-count-exceeded entry. Add filters out some requests, loads the file, trims old
 * entries below the configured maximum, refreshes the cache, appends the new exception and saves,
 * all under one static lock and swallowing every failure. Load reads the file and refreshes the
 * cache, while Clear and ClearUsersCountExceededErrors rewrite the file and reset the cache to -1.
 * The count getter loads the file on first use so the cache reflects entries already stored.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Xml.Linq;
using static HttpCommander.Utils;
using System.Security.Principal;
using System.Linq;

namespace HttpCommander
{
    public class ErrorLog
    {
        /// <summary>
        /// Guards every read and write of the log file within this process, so Add's load, trim,
        /// append and save run as one step.
        /// </summary>
        private static object lockErrorFile = new object();
        /// <summary>
        /// Full type name of the users-count exception; log entries are treated as that exception
        /// when their element local name equals this string.
        /// </summary>
        private static readonly string uniqueUsersCountExceededExceptionName = typeof(UniqueUsersCountExceededException).ToString(); 

        /// <summary>
        /// Cached limit; -1 means no users-count-exceeded entry has supplied one, and it is also
        /// the value after Clear.
        /// </summary>
        private static int allowedUsersCountWhenThrownLastExceededException = -1;
        /// <summary>
        /// Set once the file has been read or rewritten, so the count getter only loads lazily the
        /// first time.
        /// </summary>
        private static bool docWasLoaded = false;

        /// <summary>
        /// Add skips logging an HttpException when the request URL ends with any of these strings,
        /// compared case-insensitively.
        /// </summary>
        private static readonly string[] excludedUrls = new string[] { "/Handlers/AnonymousDownload.ashx/a+b", "/Handlers/AnonymousDownload.ashx/a%2Bb",
            "/Handlers/AnonymousDownload.ashx/a b", "/Handlers/AnonymousDownload.ashx/a%20b",
            "/Handlers/AnonymousDownload.ashx/a&b%c", "/Handlers/AnonymousDownload.ashx/a&b%25c",
            "/Handlers/AnonymousDownload.ashx/a%26b%c", "/Handlers/AnonymousDownload.ashx/a%26b%25c"
        };

        public static string UniqueUsersCountExceededExceptionName
        {
            get { return uniqueUsersCountExceededExceptionName; }
        }

        public static string LogFilePath
        {
            get
            {
                return Path.Combine(UserSettings.Main.DataFolderPath.MappedPath, "Errors.xml");
            }
        }

        public static int AllowedUsersCountWhenThrownLastExceededException
        {
            get
            {
                // Load lets a missing or unreadable file's exception reach the caller, so this
                // getter can throw on first use.
                if (!docWasLoaded)
                {
                    ErrorLog.Load();
                }
                return allowedUsersCountWhenThrownLastExceededException;
            }
        }

        public static void Add(Exception ex)
        {
            try
            {
                // Each HttpContext member is checked because Add may run with no current request.
                if (ex is HttpException && HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request.Url != null)
                {
                    string url = HttpContext.Current.Request.Url.ToString();

                    if (url != null && excludedUrls.Any(s => url.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
                        return;
                }

                if (ex is RootFolderForPathNotFoundException && HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request.UserAgent != null) //do not log NotFound error for MiniRedir & Darwin clients, because they check folders in user "My documents" as real WebDAV folders 
                {
                    string ua = HttpContext.Current.Request.UserAgent;
                    if (ua.IndexOf("Microsoft-WebDAV-MiniRedir", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       (ua.IndexOf("WebDAVFS", StringComparison.OrdinalIgnoreCase) >= 0 && ua.IndexOf("Darwin", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        string path = (ex as RootFolderForPathNotFoundException).Path;
                        if (path != null && path.IndexOfAny(Utils.PhysicalPathSeparatorChars) < 0) //do not log errors for request like: //url:80/share/Users
                            return;
                    }
                }

                string fileName = LogFilePath;

                lock (lockErrorFile)
                {
                    XDocument doc = null;

                    try
                    {
                        Token.ExecuteAsProcessIdentity(() =>
                        {
                            doc = XDocument.Load(fileName);
                        });

                        // Only elements count toward the limit; other node kinds under the root
                        // don't.
                        int errorsCount = doc.Root.Elements().Count();
                        int maxErrorsCount = UserSettings.Main.ErrorsMaxCount.Value;
                        // Example: max 100 with 102 stored elements; the loop removes elements
                        // while the count is still at or above 100 (102, 101, 100), leaving 99, so
                        // the file holds 100 after the new entry. At exactly 100 nothing is
                        // trimmed and the file grows to 101 until the next call.
                        if (errorsCount > maxErrorsCount)
                        {
                            // Nodes are collected first and removed after the loop so the tree
                            // isn't changed while Nodes() is being enumerated.
                            List<XNode> nodesToRemove = new List<XNode>();
                            foreach (XNode idom in doc.Root.Nodes())
                            {
                                if (errorsCount < maxErrorsCount)
                                    break;

                                nodesToRemove.Add(idom);

                                if (idom is XElement)
                                {
                                    // A users-count entry that is trimmed away has its limit
                                    // copied into the cache first, so the value survives even if
                                    // no later such entry remains. This is skipped when the new
                                    // exception is itself that type, since its own MaxCount is
                                    // used below.
                                    if (!(ex is UniqueUsersCountExceededException) && idom != null && (idom as XElement).Name.LocalName.Equals(uniqueUsersCountExceededExceptionName))
                                    {
                                        int? allowedUsersCount = GetAllowedUsersCountFromXNode(idom);
                                        if (allowedUsersCount != null)
                                            allowedUsersCountWhenThrownLastExceededException = allowedUsersCount.Value;
                                    }

                                    errorsCount--;
                                }
                            }
                            foreach (XNode n in nodesToRemove)
                                n.Remove();
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure to load or trim, such as a missing or malformed file, starts
                        // a fresh log with an empty root, so earlier entries are dropped when it
                        // is saved.
                        doc = new XDocument(new XElement("Exceptions"));
                    }
                    docWasLoaded = true;

                    try
                    {
                        // Passing null nodes for a users-count exception makes the check take
                        // MaxCount from the exception itself; otherwise it scans the entries left
                        // after trimming. A failure here doesn't stop the entry from being
                        // written.
                        CheckUniqueUsersCountExceededException(ex, (!(ex is UniqueUsersCountExceededException) && doc != null && doc.Root != null) ? doc.Root.Nodes() : null);
                    }
                    catch { }

                    XElement newException = new ExceptionXElement(ex, false);
                    doc.Root.Add(newException);

                    Token.ExecuteAsProcessIdentity(() =>
                    {
                        doc.Save(fileName);
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the cache from the added exception's MaxCount when it is a users-count exception;
        /// otherwise it uses the last matching entry in document order. If none is found, or it has
        /// no usable count, the cache keeps its value.
        /// </summary>
        static void CheckUniqueUsersCountExceededException(Exception addedException, IEnumerable<XNode> nodes)
        {
            if (addedException != null && addedException is UniqueUsersCountExceededException)
                allowedUsersCountWhenThrownLastExceededException = (addedException as UniqueUsersCountExceededException).MaxCount;
            else if (nodes != null)
            {
                XNode node = null;
                try
                {
                    node = nodes.LastOrDefault(n => n is XElement && (n as XElement).Name.LocalName.Equals(uniqueUsersCountExceededExceptionName));
                }
                catch { }

                int? allowedUsersCount = GetAllowedUsersCountFromXNode(node);
                if (allowedUsersCount != null)
                    allowedUsersCountWhenThrownLastExceededException = allowedUsersCount.Value;
            }
        }

        /// <summary>
        /// Reads the AllowedUsersCount child of an entry. Returns null for a non-element, a missing
        /// child or an empty value. Otherwise "12" gives 12, "-5" is clamped to -1, and an
        /// unparseable "abc" gives 0 because TryParse sets its out value to 0 on failure.
        /// </summary>
        static int? GetAllowedUsersCountFromXNode(XNode node)
        {
            if (node != null && node is XElement)
            {
                try
                {
                    XElement amount = (node as XElement).Element("AllowedUsersCount");
                    if (amount != null && !String.IsNullOrEmpty(amount.Value))
                    {
                        int allowedUsersCount = -1;
                        if (Int32.TryParse(amount.Value, out allowedUsersCount) && allowedUsersCount < 0)
                            allowedUsersCount = -1;
                        return allowedUsersCount;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Reads the whole log and refreshes the cached count from its entries. Only the file read
        /// is under the lock. A missing or malformed file throws to the caller, while a failure in
        /// the cache refresh is ignored.
        /// </summary>
        public static XDocument Load()
        {
            string filePath = LogFilePath;

            XDocument doc = null;
            lock (lockErrorFile)
            {
                Token.ExecuteAsProcessIdentity(() =>
                {
                    doc = XDocument.Load(filePath);
                });
            }
            docWasLoaded = true;

            try
            {
                CheckUniqueUsersCountExceededException(null, doc.Root.Nodes());
            }
            catch { }

            return doc;
        }

        /// <summary>
        /// Overwrites the log with an empty root element and resets the cached count to -1.
        /// </summary>
        public static void Clear()
        {
            string filePath = LogFilePath;

            lock (lockErrorFile)
            {
                XDocument doc = new XDocument(new XElement("Exceptions"));
                Token.ExecuteAsProcessIdentity(() =>
                {
                    doc.Save(filePath);
                });
            }
            docWasLoaded = true;
            allowedUsersCountWhenThrownLastExceededException = -1;
        }

        /// <summary>
        /// Removes only users-count-exceeded entries and saves, leaving other errors in place.
        /// Unlike Add, a load failure propagates to the caller. The cache is reset to -1 because no
        /// such entry remains.
        /// </summary>
        public static void ClearUsersCountExceededErrors()
        {
            string filePath = LogFilePath;

            lock (lockErrorFile)
            {
                XDocument doc = null;
                Token.ExecuteAsProcessIdentity(() =>
                {
                    doc = XDocument.Load(filePath);
                });
                docWasLoaded = true;

                List<XNode> nodesToRemove = new List<XNode>();
                foreach (XNode idom in doc.Root.Nodes())
                    if (idom != null && idom is XElement && (idom as XElement).Name.LocalName.Equals(uniqueUsersCountExceededExceptionName))
                        nodesToRemove.Add(idom);

                foreach (XNode n in nodesToRemove)
                    n.Remove();

                Token.ExecuteAsProcessIdentity(() =>
                {
                    doc.Save(filePath);
                });
            }
            allowedUsersCountWhenThrownLastExceededException = -1;
        }
    }
}
