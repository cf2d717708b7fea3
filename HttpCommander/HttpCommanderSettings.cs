/*
 * Loads the application's custom settings section from web.config and exposes it as typed
 * sub-sections, six of them required and five optional, plus a computed runtime part. HCSettings
 * opens the site's configuration once and hands out the live section through Instance. Callers
 * that need a stable snapshot use InstanceClone, which takes the section's read lock and
 * deep-copies every configuration property into a new object. Changes to the live section reach
 * disk only when SaveWebConfig saves the shared Configuration object; SaveHttpCommanderSettings
 * marks the section to be written even if nothing in it was detected as changed.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using System.Threading;

namespace HttpCommander
{
    public class HttpCommanderSettings : ConfigurationSection, HttpCommander.cfg.IDeepCopy
    {
        /// <summary>
        /// These six sections carry IsRequired = true, so if one is missing from the file the
        /// configuration system raises an error when the section is loaded. The string key in each
        /// getter must match its attribute name exactly, or the lookup fails.
        /// </summary>
        [ConfigurationProperty("Main",
            IsRequired = true)]
        public cfg.MainSect Main
        {
            get { return (cfg.MainSect)this["Main"]; }
        }

        [ConfigurationProperty("ActiveDirectory",
            IsRequired = true)]
        public cfg.ActiveDirectorySect ActiveDirectory
        {
            get { return (cfg.ActiveDirectorySect)this["ActiveDirectory"]; }
        }

        [ConfigurationProperty("UI",
            IsRequired = true)]
        public cfg.UISect UI
        {
            get { return (cfg.UISect)this["UI"]; }
        }

        [ConfigurationProperty("UploadDownload",
            IsRequired = true)]
        public cfg.UploadDownloadSect UploadDownload
        {
            get { return (cfg.UploadDownloadSect)this["UploadDownload"]; }
        }

        [ConfigurationProperty("Office",
            IsRequired = true)]
        public cfg.OfficeSect Office
        {
            get { return (cfg.OfficeSect)this["Office"]; }
        }

        [ConfigurationProperty("WebFolders",
            IsRequired = true)]
        public cfg.WebFoldersSect WebFolders
        {
            get { return (cfg.WebFoldersSect)this["WebFolders"]; }
        }

        /// <summary>
        /// From here on the sections are optional. When one is absent, the indexer still returns an
        /// element of that type holding its defaults, so callers get an object rather than null.
        /// </summary>
        [ConfigurationProperty("NovellEDirectory", IsRequired = false)]
        public cfg.NovellEDirectorySect NovellEDirectory
        {
            get { return (cfg.NovellEDirectorySect)this["NovellEDirectory"]; }
        }

        [ConfigurationProperty("Shibboleth", IsRequired = false)]
        public cfg.ShibbolethSect Shibboleth
        {
            get { return (cfg.ShibbolethSect)this["Shibboleth"]; }
        }

        [ConfigurationProperty("AntivirusScanner", IsRequired = false)]
        public cfg.AntivirusScannerSect AntivirusScanner
        {
            get { return (cfg.AntivirusScannerSect)this["AntivirusScanner"]; }
        }

        [ConfigurationProperty("GPOLDrives", IsRequired = false)]
        public cfg.GPOLDrivesSect GPOLDrives
        {
            get { return (cfg.GPOLDrivesSect)this["GPOLDrives"]; }
        }

        [ConfigurationProperty("EmailNotification", IsRequired = false)]
        public cfg.EmailNotifGroupCollectionSect EmailNotification
        {
            get { return (cfg.EmailNotifGroupCollectionSect)this["EmailNotification"]; }
        }

        /// <summary>
        /// This is not a configuration property, so it is never read from or written to web.config.
        /// DeepCopy walks only Properties, so a copy keeps the fresh instance it was constructed
        /// with.
        /// </summary>
        private readonly cfg.RuntimeSect runtime = new cfg.RuntimeSect();

        /// <summary>Values computed from the other sections (RuntimeSect.Initialize is called at the start).</summary>
        public cfg.RuntimeSect Runtime
        {
            get { return runtime; }
        }

        /// <summary>The standard columns of the file list.</summary>
        public static readonly System.Collections.Generic.List<string> _registeredGridColumnTitles =
            new System.Collections.Generic.List<string> { "name", "size", "type", "datemodified", "datecreated", "dateaccessed", "downloads" };

        /// <summary>Names that are not custom columns: the system column "name" and the row fields of the file list.</summary>
        public static readonly System.Collections.Generic.List<string> _forbiddenGridColumnTitles =
            new System.Collections.Generic.List<string> { "name", "path", "icon", "rowtype" };

        /// <summary>
        /// Guards concurrent access to the live section, and InstanceClone holds it for reading
        /// while it copies. Recursion is allowed, so a thread that already holds the lock can enter
        /// it again. Because it is a field and not a configuration property, it is not copied.
        /// </summary>
        public readonly ReaderWriterLockSlim syncRoot = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public HttpCommanderSettings()
        {}

        /// <summary>
        /// Builds a detached copy; see DeepCopy for the rule that every property must be copyable.
        /// </summary>
        public HttpCommanderSettings(HttpCommanderSettings other)
        {
            DeepCopy(other);
        }

        /// <summary>
        /// Copies into this object from other, one configuration property at a time, by delegating
        /// each pair of values to their own DeepCopy.
        /// </summary>
        public void DeepCopy(cfg.IDeepCopy other)
        {
            // This passes only when this object's type is other's type or derives from it; any
            // other input returns without copying anything.
            if (!other.GetType().IsAssignableFrom(GetType())) return;

            var dst = other as HttpCommanderSettings;
            if (dst == null) return;

            // The loop walks the source's property list and reads the same property from both
            // objects, so each value is copied into the matching element of this object.
            foreach (ConfigurationProperty prop in dst.Properties)
            {
                object propthis = this[prop];
                object propother = dst[prop];

                cfg.IDeepCopy icfg1 = propthis as cfg.IDeepCopy;
                cfg.IDeepCopy icfg2 = propother as cfg.IDeepCopy;

                // If either value lacks IDeepCopy, the copy stops with NotImplementedException,
                // and properties handled earlier in the loop stay copied.
                if (icfg1 != null && icfg2 != null)
                    icfg1.DeepCopy(icfg2);
                else
                    throw new NotImplementedException("Unable to create deep copy of the object.");
            }
        }
    }

    public static class HCSettings
    {
        /// <summary>
        /// The Configuration is opened once, in a static initializer, and kept for the AppDomain's
        /// life. Every caller shares this one in-memory object, and edits made through Instance
        /// stay in it until SaveWebConfig writes them.
        /// </summary>
        static readonly Configuration config = WebConfigurationManager.OpenWebConfiguration(
            HttpRuntime.AppDomainAppVirtualPath);
        public static Configuration Config { get { return config; } }

       public static HttpCommanderSettings Instance
        {
            get
            {
                // The as cast yields null when no section of this name exists or when it is
                // registered with another type.
                return config.GetSection("HttpCommanderSettings") as HttpCommanderSettings;
            }
        }

       /// <summary>Writes the HttpCommanderSettings section back to web.config.</summary>
       public static void SaveHttpCommanderSettings()
       {
           // This only sets ForceSave, which makes the section count as changed. Nothing reaches
           // disk until SaveWebConfig is called afterwards.
           Instance.SectionInformation.ForceSave = true;
       }

       public static void SaveWebConfig()
       {
           // Writes the modified parts of the shared Configuration, including sections flagged
           // with ForceSave.
           config.Save(ConfigurationSaveMode.Modified);
       }

       public static HttpCommanderSettings InstanceClone
       {
           get
           {
               var t1 = Instance;
               // The read lock stops code holding the write lock on the same syncRoot from
               // changing the section mid-copy. The finally block releases it even when DeepCopy
               // throws.
               t1.syncRoot.EnterReadLock();
               try
               {
                   return new HttpCommanderSettings(t1);
               }
               finally
               {
                   t1.syncRoot.ExitReadLock();
               }
           }
       }
    }
}
