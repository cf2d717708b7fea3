/*
 * Holds the single process-wide link collection and persists it as Links.xml in the configured
 * data folder. The private constructor loads the file, then starts an hourly timer that purges
 * stale links and saves when anything changed. It also hooks domain unload for a final forced
 * save. Each public method locks this object and sets dirty, reads included, because lookups can
 * move, convert or remove entries. Locks nest with this object first and then the collection's
 * dictionary, and a failed load disables every later save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;


namespace HttpCommander
{
    /// <summary>
    /// Manages anonymous links for download and public folder
    /// </summary>
    public sealed class AnonymousLinks
    {
        /// <summary>
        /// XmlSerializer needs the derived link types listed to read and write them through the
        /// base type.
        /// </summary>
        private static readonly Type[] extraTypes = new Type[] { typeof(DownloadLink), typeof(PublicFolder) };
        /// <summary>
        /// Created when the type is first used, so the file is loaded at that moment.
        /// </summary>
        private static readonly AnonymousLinks instance = new AnonymousLinks();
        /// <summary>
        /// In seconds; multiplied by 1000 for the timer's millisecond interval, giving one hour.
        /// </summary>
        private const int cleanupInterval = 3600;

        private AnonymousLinkCollection collection;
        private string dataFile;
        private readonly System.Timers.Timer aTimer;
        /// <summary>
        /// Set by every public call and cleared after a successful load or save. A tick saves only
        /// when this is set or Clean removed something.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Set on domain unload after the final save, so later timer callbacks do nothing.
        /// </summary>
        private bool domainUnloaded;
        /// <summary>
        /// Set when Links.xml could not be read; Save then returns without writing, so the file is
        /// not replaced by the empty collection.
        /// </summary>
        private bool loadFailed;

        private AnonymousLinks()
        {
            collection = new AnonymousLinkCollection();
            dataFile = Path.Combine(Utils.UserSettings.Main.DataFolderPath.MappedPath, "Links.xml");
            // Load runs before the timer starts, so no cleanup can save before the data is read.
            Load();

            this.aTimer = new System.Timers.Timer();
            // Hook up the Elapsed event for the timer.
            this.aTimer.Elapsed += new ElapsedEventHandler(AnonymousLinks.OnCleanLinkCollection);
            this.aTimer.Interval = cleanupInterval * 1000;
            this.aTimer.AutoReset = true;
            this.aTimer.Enabled = true;

            // Writes pending changes when the domain unloads, even between timer ticks.
            AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
        }

        #region Public API
        /// <summary>
        /// Marked dirty because FindLinks may replace Upload links in the collection; GetAllLinks
        /// below does the same.
        /// </summary>
        public List<AnonymousLink> FindLinksByUser(string userName)
        {
            lock (this)
            {
                dirty = true;

                return collection.FindLinks(userName);
            }
        }
        public List<AnonymousLink> GetAllLinks()
        {
            lock (this)
            {
                dirty = true;

                return collection.GetAllLinks();
            }
        }
        #endregion

        #region Properties

        public static AnonymousLinks Instance
        {
            get
            {
                return instance;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Sets dirty even when nothing matched, so the next tick rewrites the file.
        /// </summary>
        public void DeleteLink(string keyStringOrHash)
        {
            lock (this)
            {
                collection.DeleteLink(keyStringOrHash);
                dirty = true;
            }
        }

        /// <summary>
        /// Serializes key generation with all other access to this object; the collection assigns
        /// keyString inside the lock.
        /// </summary>
        private AnonymousLink AddLink(string path, AnonymousLinkTypes linkType, out string keyString, AnonymousPermission acl, Permission permission)
        {
            lock (this)
            {
                dirty = true;

                return collection.AddLink(path, linkType, out keyString, acl, permission);
            }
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
        /// Marked dirty because a lookup may move a decimal entry to its hash, convert an Upload
        /// link or drop a stale one.
        /// </summary>
        public AnonymousLink GetLink(string keyString)
        {
            lock (this)
            {
                dirty = true;

                return collection.GetLink(keyString);
            }
        }
        public AnonymousLink GetLinkByHash(string keyHashString)
        {
            lock (this)
            {
                dirty = true;

                return collection.GetLinkByHash(keyHashString);
            }
        }
        public void SaveLink(AnonymousLink link)
        {
            if (link != null)
            {
                lock (this)
                {
                    dirty = true;

                    collection.SaveLink(link);
                }
            }
        }

        /// <summary>
        /// This is cleanup procedure which checks if any link is expired and remove it
        /// </summary>
        private static void OnCleanLinkCollection(Object source, ElapsedEventArgs e)
        {
            // The handler is static, so it reaches the object through Instance.
            AnonymousLinks links = AnonymousLinks.Instance;
            
            if (links.domainUnloaded)
            {
                return;
            }
            lock (links)
            {
                // Checked again inside the lock because unload may finish while this callback
                // waits for it.
                if (links.domainUnloaded)
                {
                    return;
                }
                AnonymousLinkCollection linkCollection = links.collection;
                if ( linkCollection == null )
                {
                    return;
                }
                // Clean runs on every tick, and either its result or an earlier change makes the
                // tick save. dirty is set so that Save's own check passes.
                if (linkCollection.Clean() || links.dirty)
                {
                    links.dirty = true;

                    links.Save();
                }
            }
        }

        /// <summary>
        /// Stops further ticks, then forces a save regardless of dirty; the lock waits for any tick
        /// already running.
        /// </summary>
        private void OnDomainUnload(object sender, EventArgs e)
        {
            aTimer.Stop();
            lock (this)
            {
                Save(true);
                domainUnloaded = true;
            }
        }

        /// <summary>
        /// Replaces the collection with the deserialized one when the file exists; otherwise the
        /// empty collection from the constructor stays. Reading runs under the process identity,
        /// with DTD processing prohibited and no resolver, so no DTD or external entity is
        /// processed. Any exception is logged and sets loadFailed.
        /// </summary>
        private void Load()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AnonymousLinkCollection), extraTypes);
                lock (this)
                {
                    Token.ExecuteAsProcessIdentity(delegate
                    {
                        if (File.Exists(dataFile))
                        {
                            using (XmlTextReader xmlTextReader = new XmlTextReader(dataFile))
                            {
                                xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                                xmlTextReader.XmlResolver = null;
                                collection = (AnonymousLinkCollection)serializer.Deserialize(xmlTextReader);
                            }
                        }
                    });
                    dirty = false;
                }
            }
            catch (Exception e)
            {
                loadFailed = true;
                ErrorLog.Add(e);
            }
        }

        private void Save()
        {
            Save(false);
        }
        /// <summary>
        /// force bypasses dirty but not loadFailed. The collection is serialized to memory first,
        /// so a serialization error is thrown before the file is opened and the existing file stays
        /// as it was. Only then is the file truncated and rewritten under the process identity.
        /// </summary>
        private void Save(bool force)
        {
            if (loadFailed || (!force && !dirty))
            {
                return;
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AnonymousLinkCollection), extraTypes);
                XmlSerializerNamespaces ns;
                lock (this)
                {
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        ns = new XmlSerializerNamespaces();
                        // Mapping the empty prefix to the empty namespace stops the serializer
                        // adding the default xsi and xsd declarations.
                        ns.Add(string.Empty, string.Empty);
                        serializer.Serialize(memStream, collection, ns);
                        Token.ExecuteAsProcessIdentity(delegate
                        {
                            using (FileStream file = new FileStream(dataFile, FileMode.Create))
                            {
                                // GetBuffer can be longer than the data, so only Length bytes are
                                // written.
                                file.Write(memStream.GetBuffer(), 0, (int)memStream.Length);
                            }
                        });
                    }
                    // Cleared only after the write succeeds; on failure dirty stays set and the
                    // next tick tries again.
                    dirty = false;
                }
            }
            catch (Exception e)
            {
                ErrorLog.Add(e);
            }
        }

        #endregion
    }
}
