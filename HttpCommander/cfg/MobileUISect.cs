/*
 * Groups the settings of the mobile interface into one configuration section: two toolbar button
 * lists, the page size, the icon set, the tooltips switch and flags for showing existing shares,
 * favorites and cloud storages. Each setting is a separate child element class, and each property
 * only reads that element through the configuration indexer under the name given in its
 * ConfigurationProperty attribute. None of the properties is required, so a missing element is
 * still returned as an instance that carries its own defaults. The parse and persist attributes
 * make these settings map to nested inner elements in markup.
 */
using System.Configuration;
using System.Web.UI;

namespace HttpCommander.cfg
{
    /// <summary>
    /// Inner markup elements are parsed into the properties below rather than treated as child
    /// controls.
    /// </summary>
    [PersistChildren(false)]
    [ParseChildren(true)]
    public class MobileUISect : ConfigElementDeepCopy
    {
        /// <summary>
        /// The two toolbar lists are separate element types under separate names, so each list is
        /// configured and read on its own.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileToolbarButtons1", IsRequired = false)]
        public MobileToolbarButtonsList1Prop MobileToolbarButtons1
        {
            get { return (MobileToolbarButtonsList1Prop)this["MobileToolbarButtons1"]; }
        }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileToolbarButtons2", IsRequired = false)]
        public MobileToolbarButtonsList2Prop MobileToolbarButtons2
        {
            get { return (MobileToolbarButtonsList2Prop)this["MobileToolbarButtons2"]; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileItemsPerPage", IsRequired = false)]
        public MobileItemsPerPageProp MobileItemsPerPage
        {
            get { return (MobileItemsPerPageProp)this["MobileItemsPerPage"]; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileIconSet", IsRequired = false)]
        public MobileIconSetProp MobileIconSet
        {
            get { return (MobileIconSetProp)this["MobileIconSet"]; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileShowExistingShares", IsRequired = false)]
        public MobileShowExistingSharesProp MobileShowExistingShares
        {
            get { return (MobileShowExistingSharesProp)this["MobileShowExistingShares"]; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileShowFavorites", IsRequired = false)]
        public MobileShowFavoritesProp MobileShowFavorites
        {
            get { return (MobileShowFavoritesProp)this["MobileShowFavorites"]; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileShowCloudStorages", IsRequired = false)]
        public MobileShowCloudStoragesProp MobileShowCloudStorages
        {
            get { return (MobileShowCloudStoragesProp)this["MobileShowCloudStorages"]; }
        }
      

        /// <summary>
        /// As with the other getters, the indexer string must stay equal to the
        /// ConfigurationProperty name, or this lookup will not find the element.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("MobileToolTipsEnabled", IsRequired = false)]
        public MobileToolTipsEnabledProp MobileToolTipsEnabled
        {
            get { return (MobileToolTipsEnabledProp)this["MobileToolTipsEnabled"]; }
        }
    }
}
