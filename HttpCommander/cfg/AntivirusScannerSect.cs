/*
 * Groups the antivirus scanner settings into one configuration section: the scanner path, its
 * arguments and the events that start a scan. Each child setting is its own element, fetched by
 * the configuration indexer under the same name given in its ConfigurationProperty attribute. The
 * launch-events element holds a flags enum that a converter turns to and from a list of names in
 * the file.
 */
using System.Web;
using System.Web.Security;
using System.Configuration;
using System.ComponentModel;
using System.Web.UI;
using HttpCommander.cfg;

namespace HttpCommander.cfg
{
    [Comment("Key defines list of events that Antivirus Scanner started. Set empty value for enable all events.")]
    [HiddenAttribute]
    public class AntivirusScannerLaunchEventsProp : ValueCollectionElementBase
    {
        /// <summary>
        /// The default combines two flags, so an element with no value attribute behaves as if
        /// Upload and Modify were both listed.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = AntivirusScannerStartPossibleEvents.Upload | AntivirusScannerStartPossibleEvents.Modify)]
        [TypeConverter(typeof(BitFieldEnumListConverter<AntivirusScannerStartPossibleEvents>))]
        public AntivirusScannerStartPossibleEvents Value
        {
            get { return (AntivirusScannerStartPossibleEvents)GetPropertySafe("value"); }
            // Assigning zero, meaning no flag set, stores the attribute default (Upload | Modify)
            // instead, so this setter never stores zero.
            set { this["value"] = (value == 0 ? (AntivirusScannerStartPossibleEvents)GetDefaultValue() : value); }
        }
    }

    /// <summary>
    /// Each getter below casts the element kept under its property name, so the indexer string must
    /// match the ConfigurationProperty name exactly.
    /// </summary>
    [HiddenAttribute]
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class AntivirusScannerSect : ConfigElementDeepCopy
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("AntivirusScannerPath", IsRequired = false)]
        public AntivirusScannerPathProp AntivirusScannerPath
        {
            get { return (AntivirusScannerPathProp)this["AntivirusScannerPath"]; }
        }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("AntivirusScannerArgs", IsRequired = false)]
        public AntivirusScannerArgsProp AntivirusScannerArgs
        {
            get { return (AntivirusScannerArgsProp)this["AntivirusScannerArgs"]; }
        }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("AntivirusScannerLaunchEvents", IsRequired = false)]
        public AntivirusScannerLaunchEventsProp AntivirusScannerLaunchEvents
        {
            get { return (AntivirusScannerLaunchEventsProp)this["AntivirusScannerLaunchEvents"]; }
        }
    }
}
