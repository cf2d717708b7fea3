/*
 * Keeps anonymous download and public-folder links in a dictionary that ignores key case. Each
 * link is stored under an MD5 hash of an eight-digit hex key, while callers receive the plain key.
 * AddLink draws a random non-negative key, hashes it and retries on a collision. GetLink hashes a
 * plain key before looking it up, and GetLinkByHash uses its input as given. Lookups also fall
 * back to each link's Keys list and to entries stored under a decimal number, which are moved to
 * their hash. Reads drop stale links and rewrite Upload links as PublicFolder links with Upload
 * permission, and every access locks the dictionary itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace HttpCommander
{
    /// <summary>
    /// Collection of anonymous links for download and public folder
    /// </summary>
    public sealed class AnonymousLinkCollection : IEnumerable<AnonymousLink>
    {
        /// <summary>
        /// Static, so all collections draw their keys from one cryptographic generator.
        /// </summary>
        private static readonly RNGCryptoServiceProvider randomGenerator = new RNGCryptoServiceProvider();

        /// <summary>
        /// Maps a stored key to its link. Keys are normally MD5 hashes, but an entry may also sit
        /// under a decimal number string, which lookups and deletes still handle. The dictionary
        /// object also serves as the lock for every method here.
        /// </summary>
        private readonly Dictionary<string, AnonymousLink> collection;
        
        public AnonymousLinkCollection()
        {
            // Link keys are compared ignoring case.
            collection = new Dictionary<string, AnonymousLink>(StringComparer.OrdinalIgnoreCase);
        }

        #region Anonymous Links
        /// <summary>
        /// Enumerates a copy of the dictionary taken under its lock, so callers can iterate while
        /// other threads add or remove links. Stale links are skipped, so enumeration can yield
        /// fewer items than are stored.
        /// </summary>
        private class GenericEnumerator : IEnumerator<AnonymousLink>
        {
            readonly IEnumerator<KeyValuePair<string, AnonymousLink>> it;
            public GenericEnumerator(Dictionary<string, AnonymousLink> collection)
            {
                lock (collection)
                {
                    // Copying under the lock separates this enumeration from later changes to the
                    // live dictionary. Iterating the live dictionary would fail if another thread
                    // changed it meanwhile.
                    it = new Dictionary<string, AnonymousLink>(collection).GetEnumerator();
                }
            }
            #region IEnumerator<AnonymousLink> Members

            public void Dispose()
            {
                it.Dispose();
            }

            #endregion

            #region IEnumerator Members

            public bool MoveNext()
            {
                // Skips every stale link and returns false only when the copy is exhausted.
                while (it.MoveNext())
                {
                    if (!it.Current.Value.IsStale())
                    {
                        return true;
                    }
                }
                return false;
            }

            public void Reset()
            {
                it.Reset();
            }

            object IEnumerator.Current
            {
                get { return it.Current.Value; }
            }

            public AnonymousLink Current
            {
                get { return it.Current.Value; }
            }

            #endregion
        }

        /// <summary>
        /// Returns the hexadecimal representation of the key. Probably it has lesser length than hash.
        /// </summary>
        private static string KeyAsString(int key)
        {
            // x8 pads to eight lowercase hex digits, e.g. 26 becomes 0000001a and int.MaxValue
            // becomes 7fffffff.
            return string.Format("{0:x8}", key);
        }

        /// <summary>
        /// Computes the stored dictionary key for a numeric key: the MD5 of its eight-digit hex
        /// string, so 26 is stored under the hash of 0000001a.
        /// </summary>
        private static string KeyAsHash(int key)
        {
            return Utils.CalculateMD5Hash(KeyAsString(key));
        }

        /// <summary>
        /// Hashes the key string exactly as given, without reformatting it to eight digits first.
        /// </summary>
        private static string KeyStringAsHash(string keyString)
        {
            return Utils.CalculateMD5Hash(keyString);
        }

        /// <summary>
        /// Removes a link given any form it may be stored under, trying each form only if the
        /// previous one removed nothing. The forms are the string as a stored hash, the hash of the
        /// string as a plain key, and then the string read as hex and written in decimal. Example:
        /// 0000001a is tried directly, then as MD5 of 0000001a, then as 26. Null or empty input
        /// does nothing.
        /// </summary>
        public void DeleteLink(string keyStringOrHash)
        {
            if (string.IsNullOrEmpty(keyStringOrHash))
            {
                return;
            }
            lock (collection)
            {
                if (!collection.Remove(keyStringOrHash))
                {
                    if (!collection.Remove(KeyStringAsHash(keyStringOrHash)))
                    {
                        int key;
                        // Input that is not valid hex skips the decimal form entirely.
                        if (int.TryParse(keyStringOrHash,
                            NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture,
                            out key))
                        {
                            collection.Remove(key.ToString());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Inserts or replaces the link under its own Key, so a changed link overwrites any entry
        /// with the same key, compared ignoring case.
        /// </summary>
        public void SaveLink(AnonymousLink link)
        {
            if (link != null)
            {
                lock (collection)
                {
                    collection[link.Key] = link;
                }
            }
        }
        /// <summary>
        /// Creates a link under a fresh random key and returns it; keyString receives the plain hex
        /// key while only its hash is stored. Returns null with an empty keyString for a public
        /// folder with no permission and for any link type other than Download or PublicFolder.
        /// </summary>
        public AnonymousLink AddLink(string path, AnonymousLinkTypes linkType, out string keyString, AnonymousPermission acl, Permission permission)
        {
            keyString = string.Empty;
            AnonymousLink link = null;

            if (linkType == AnonymousLinkTypes.PublicFolder && acl == AnonymousPermission.None)
            {
                return link;
            }

            // default folder access for anonymous download is AnonymousPermission.Download
            if (linkType == AnonymousLinkTypes.PublicFolder && acl == AnonymousPermission.Download)
            {
                // A download-only public folder is built as a DownloadLink, which is not given the
                // acl.
                linkType = AnonymousLinkTypes.Download;
            }

            lock (collection)
            {
                int key;
                string keyHashString;
                // Four bytes give one Int32 per attempt.
                byte[] randomBytes = new byte[4];
                
                // Retries until the hash is unused, so an existing link is never overwritten. The
                // check runs under the same lock as the Add below, so two callers cannot claim the
                // same key.
                do
                {
                    randomGenerator.GetBytes(randomBytes);
                    // Masking with int.MaxValue clears the sign bit, giving 0 to 2147483647; bytes
                    // that read as -5 (0xFFFFFFFB) become 0x7FFFFFFB.
                    key = BitConverter.ToInt32(randomBytes, 0) & int.MaxValue;
                    keyHashString = KeyAsHash(key);
                }
                while (collection.ContainsKey(keyHashString));
                
                switch (linkType)
                {
                    case AnonymousLinkTypes.Download:
                        link = new DownloadLink(path, keyHashString, permission);
                        break;
                    case AnonymousLinkTypes.PublicFolder:
                        link = new PublicFolder(path, keyHashString, acl, permission);
                        break;
                }

                // link stays null only for a type the switch does not build; nothing is stored
                // then and keyString stays empty.
                if (link != null)
                {
                    collection.Add(keyHashString, link);
                    keyString = KeyAsString(key);
                }
            }

            return link;
        }
        public AnonymousLink AddDownloadLink(string path, out string keyString)
        {
            return AddLink(path, AnonymousLinkTypes.Download, out keyString, AnonymousPermission.None, null);
        }
        public AnonymousLink AddDownloadLink(string path, out string keyString, Permission permission)
        {
            return AddLink(path, AnonymousLinkTypes.Download, out keyString, AnonymousPermission.None, permission);
        }
        public AnonymousLink AddPublicFolderLink(string path, out string keyString, AnonymousPermission acl)
        {
            return AddLink(path, AnonymousLinkTypes.PublicFolder, out keyString, acl, null);
        }
        public AnonymousLink AddPublicFolderLink(string path, out string keyString, AnonymousPermission acl, Permission permission)
        {
            return AddLink(path, AnonymousLinkTypes.PublicFolder, out keyString, acl, permission);
        }

        /// <summary>
        /// Hashes a plain key unless isHash is set, then tries the dictionary, then each link's
        /// Keys list, then, for plain keys only, a decimal entry. A found stale link is removed and
        /// null is returned, and a live Upload link is replaced by an equivalent PublicFolder. A
        /// lookup can therefore change the dictionary.
        /// </summary>
        private AnonymousLink GetLinkImpl(string keyString, bool isHash)
        {
            AnonymousLink link = null;

            if (string.IsNullOrEmpty(keyString))
            {
                return link;
            }
            string keyHashString = isHash ? keyString : KeyStringAsHash(keyString);

            lock (collection)
            {
                if (!collection.TryGetValue(keyHashString, out link))
                {
                    // Scans every link's Keys list with a case-insensitive comparison, so this
                    // fallback costs time in proportion to the number of links.
                    foreach (KeyValuePair<string, AnonymousLink> kv in collection)
                    {
                        if (kv.Value.Keys != null && kv.Value.Keys.Count > 0)
                        {
                            foreach (string key in kv.Value.Keys)
                            {
                                if (string.Compare(keyHashString, key, true) == 0)
                                {
                                    link = kv.Value;
                                    break;
                                }
                            }
                        }
                    }

                    // Links stored under the plain numeric key are moved to the hash key.
                    if (link == null && !isHash)
                    {
                        int key;
                        // Reads the plain key as hex, e.g. 0000001a gives 26, and looks for an
                        // entry stored under 26.
                        if (int.TryParse(keyString,
                            NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture, out key))
                        {
                            keyHashString = key.ToString();
                            if (collection.TryGetValue(keyHashString, out link))
                            {
                                // The decimal entry is removed even when stale. Only a live link
                                // is re-added under its hash, with its Key updated to match, so
                                // later lookups find it directly.
                                collection.Remove(keyHashString);
                                if (!link.IsStale())
                                {
                                    keyHashString = KeyAsHash(key);
                                    link.Key = keyHashString;
                                    collection[keyHashString] = link;
                                }
                            }
                        }
                    }
                }
                if (link != null)
                {
                    // Expired links are removed on first access instead of waiting for Clean.
                    if (link.IsStale())
                    {
                        collection.Remove(keyHashString);
                        link = null;
                    }
                    else
                    {
                        // The PublicFolder copies expiration, creation time, note, password and
                        // user permission. It is written back under the looked-up hash, so the
                        // conversion happens once per key.
                        if (link.LinkType == AnonymousLinkTypes.Upload)
                        {
                            PublicFolder folder = new PublicFolder(link.Path, keyHashString, AnonymousPermission.Upload);
                            folder.ExpirationDateTime = link.ExpirationDateTime;
                            folder.CreationDateTime = link.CreationDateTime;
                            folder.NoteForUsers = link.NoteForUsers;
                            folder.Password = link.Password;
                            folder.UserPermission = link.UserPermission;
                            collection[keyHashString] = folder;
                            link = folder;
                        }
                    }
                }
            }
            return link;
        }

        /// <summary>
        /// Uses the stored hash as given, with no hashing and no decimal-entry lookup.
        /// </summary>
        public AnonymousLink GetLinkByHash(string hash)
        {
            return GetLinkImpl(hash, /*isHash*/true);
        }
        /// <summary>
        /// Takes the plain hex key that AddLink returned through keyString.
        /// </summary>
        public AnonymousLink GetLink(string keyString)
        {
            return GetLinkImpl(keyString, /*isHash*/false);
        }
        /// <summary>
        /// Judges every link against one UtcNow taken once. Stale keys are gathered first because
        /// removing from a Dictionary inside its foreach would throw. Returns true if anything was
        /// removed, which the caller uses to decide on saving.
        /// </summary>
        public bool Clean()
        {
            bool itemRemoved = false;
            lock (collection)
            {
                DateTime utcNow = DateTime.UtcNow;
                List<string> keys = new List<string>();
                foreach (KeyValuePair<string, AnonymousLink> kv in collection)
                {
                    if (kv.Value.IsStale(utcNow))
                    {
                        keys.Add(kv.Key);
                    }
                }
                foreach (string key in keys)
                {
                    collection.Remove(key);
                }
                itemRemoved = keys.Count > 0;
            }
            return itemRemoved;
        }

        /// <summary>
        /// Adds without replacing. Stale links, links with an empty path and links whose Key is
        /// already present are dropped, so among duplicate keys the first one wins. As the public
        /// Add of an IEnumerable type, it is also what XmlSerializer calls for each item when
        /// reading the collection back.
        /// </summary>
        public void Add(AnonymousLink link)
        {
            if (link.IsStale())
            {
                return;
            }
            // This will fail when client try to delete this link, so avoid it
            if (string.IsNullOrEmpty(link.Path))
            {
                return;
            }
            lock (collection)
            {
                if (collection.ContainsKey(link.Key))
                {
                    return;
                }
                collection.Add(link.Key, link);
            }
        }

        /// <summary>
        /// Returns a new list of all live links, with Upload links converted to PublicFolder links.
        /// Replacements are gathered in uploadLinks and written after the scan because assigning
        /// into the dictionary during foreach would throw. Converted links come after all other
        /// links.
        /// </summary>
        public List<AnonymousLink> GetAllLinks()
        {
            List<AnonymousLink> links = new List<AnonymousLink>();
            lock (collection)
            {
                Dictionary<string, AnonymousLink> uploadLinks = new Dictionary<string, AnonymousLink>();
                foreach (KeyValuePair<string, AnonymousLink> kv in collection)
                {
                    if (!kv.Value.IsStale())
                    {
                        AnonymousLink link = kv.Value;
                        if (link.LinkType == AnonymousLinkTypes.Upload)
                        {
                            // Convert upload link into public folder link with required ACL
                            PublicFolder folder = new PublicFolder(link.Path, kv.Key, AnonymousPermission.Upload);
                            folder.ExpirationDateTime = link.ExpirationDateTime;
                            folder.CreationDateTime = link.CreationDateTime;
                            folder.NoteForUsers = link.NoteForUsers;
                            folder.Password = link.Password;
                            folder.UserPermission = link.UserPermission;
                            uploadLinks[kv.Key] = folder;
                        }
                        else
                        {
                            links.Add(link);
                        }
                    }
                }
                foreach (KeyValuePair<string, AnonymousLink> kv in uploadLinks)
                {
                    collection[kv.Key] = kv.Value;
                    links.Add(kv.Value);
                }
            }
            return links;
        }

        /// <summary>
        /// Returns live links whose Owner matches userName ignoring case; null or empty userName
        /// gives an empty list. Upload links are included and converted as in GetAllLinks, and
        /// other links only if created for Share or PublicFolder.
        /// </summary>
        public List<AnonymousLink> FindLinks(string userName)
        {
            List<AnonymousLink> links = new List<AnonymousLink>();

            if (string.IsNullOrEmpty(userName))
            {
                return links;
            }
            lock (collection)
            {
                Dictionary<string, AnonymousLink> uploadLinks = new Dictionary<string, AnonymousLink>();
                foreach (KeyValuePair<string, AnonymousLink> kv in collection)
                {
                    if (!string.IsNullOrEmpty(kv.Value.Owner) && !kv.Value.IsStale() &&
                         userName.Equals(kv.Value.Owner, StringComparison.OrdinalIgnoreCase))
                    {
                        AnonymousLink link = kv.Value;
                        if (link.LinkType == AnonymousLinkTypes.Upload)
                        {
                            // Convert upload link into public folder link with required ACL
                            PublicFolder folder = new PublicFolder(link.Path, kv.Key, AnonymousPermission.Upload);
                            folder.ExpirationDateTime = link.ExpirationDateTime;
                            folder.CreationDateTime = link.CreationDateTime;
                            folder.NoteForUsers = link.NoteForUsers;
                            folder.Password = link.Password;
                            folder.UserPermission = link.UserPermission;
                            uploadLinks[kv.Key] = folder;
                        }
                        else if (link.CreatedFor == AnonymServices.Share || link.CreatedFor == AnonymServices.PublicFolder)
                        {
                            links.Add(link);
                        }
                    }
                }
                foreach (KeyValuePair<string, AnonymousLink> kv in uploadLinks)
                {
                    collection[kv.Key] = kv.Value;
                    links.Add(kv.Value);
                }
            }
            return links;
        }
        #endregion

        #region IEnumerable


        /// <summary>
        /// Each call takes a new copy, so two enumerations can see different contents.
        /// </summary>
        public IEnumerator<AnonymousLink> GetEnumerator()
        {
            return new GenericEnumerator(collection);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new GenericEnumerator(collection);
        }

        #endregion
    }
}
