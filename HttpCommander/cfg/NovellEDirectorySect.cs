/*
 * Groups the settings used to connect to a Novell eDirectory server: the directory entry, the
 * distinguished name of the binding user and that user's password. Each is an optional child
 * element, read by the configuration indexer under its ConfigurationProperty name.
 */
using System.Configuration;
using System.Web.UI;

namespace HttpCommander.cfg
{
    [PersistChildren(false)]
    [ParseChildren(true)]
    public class NovellEDirectorySect : ConfigElementDeepCopy
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("EDirectory", IsRequired = false)]
        public EDirectoryProp EDirectory
        {
            get { return (EDirectoryProp)this["EDirectory"]; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("EDirectoryBindUserDN", IsRequired = false)]
        public EDirectoryBindUserDNProp EDirectoryBindUserDN
        {
            get { return (EDirectoryBindUserDNProp)this["EDirectoryBindUserDN"]; }
        }

        /// <summary>
        /// The bind password is stored as an ordinary child element, in the same way as the other
        /// two settings.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("EDirectoryBindUserPassword", IsRequired = false)]
        public EDirectoryBindUserPasswordProp EDirectoryBindUserPassword
        {
            get { return (EDirectoryBindUserPasswordProp)this["EDirectoryBindUserPassword"]; }
        }
    }
}
