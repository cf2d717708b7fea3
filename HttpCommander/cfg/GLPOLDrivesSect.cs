/*
 * Defines the settings that load folders from Group Policy mapped drives, all marked as applying
 * only to Windows authentication. The path setting is normalized in two places, once when assigned
 * through its setter and again after the element is read from the file, so both routes store the
 * same form. MappedPath then turns an application-relative value into a physical path when the
 * path is used. The import period is an integer held to at least one day by a validator.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.Security;

namespace HttpCommander.cfg
{
    [HiddenAttribute]
    [Comment("Automatically load folders from Group Policy.")]
    [HCAuthMode(HCAuthenticationMode.Windows)]
    public class EnableAutoLoadGPOLDrivesProp : BoolDefaultFalseProp
    {
    }

    [HiddenAttribute]
    [HCAuthMode(HCAuthenticationMode.Windows)]
    [Comment("Path to file with Group Policy Drives. If empty, used current domain policy.")]
    public class PathToFileWithGPOLDrivesProp : CommonElement
    {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
        public string Value
        {
            get { return (string)GetPropertySafe("value"); }
            // Assigned paths go through the same mapping as values loaded from the file, with the
            // attribute default passed as the fallback.
            set { this["value"] = VerifyPath.ServerMapAndPhysicalPath(value, (string)GetDefaultValue()); }
        }
        #region Special props

        /// <summary>
        /// Resolves a value starting with "~" against the web application root, for example
        /// "~/data/gpo.xml" becomes a physical path under the site folder; any other value,
        /// including an empty one, is returned unchanged.
        /// </summary>
        public string MappedPath
        {
            get
            {
                string value = Value;
                if (value.StartsWith("~"))
                    return HostingEnvironment.MapPath(value);
                return value;
            }
        }
        #endregion

        /// <summary>
        /// Runs after the element is read from the file and rewrites the loaded value with the same
        /// normalization the setter uses, because values loaded from the file are not passed
        /// through the Value setter.
        /// </summary>
        protected override void PostDeserialize()
        {
            base.PostDeserialize();
            this["value"] = VerifyPath.ServerMapAndPhysicalPath((string)this["value"], (string)GetDefaultValue());
        }
    }

    [HiddenAttribute]
    [HCAuthMode(HCAuthenticationMode.Windows)]
    [Comment("Import filters of Group Policy Mapped Drives to folder Permission, else import to filter field.")]
    public class ImportGPOLDriveFiltersToPermissionProp : BoolDefaultFalseProp
    {
    }
    /// <summary>
    /// Period of the Group Policy drive import in days; the validator rejects 0 or any negative
    /// number, so the smallest accepted value is 1.
    /// </summary>
    [HiddenAttribute]
    [Comment("Group Policy import drives period, in days. Minimum period is 1 day.")]
    [HCAuthMode(HCAuthenticationMode.Windows)]
    public class GPOLDrivesImportPeriodProp : CommonElement
    {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 1)]
        [IntegerValidator(MinValue = 1)]
        public int Value
        {
            get { return (int)GetPropertySafe("value"); }
            set { this["value"] = value; }
        }
    }

    /// <summary>
    /// Section gathering the four Group Policy settings; each getter fetches its child element
    /// under the same name as its ConfigurationProperty.
    /// </summary>
    [HiddenAttribute]
    [HCAuthMode(HCAuthenticationMode.Windows)]
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class GPOLDrivesSect : ConfigElementDeepCopy
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("EnableAutoLoadGPOLDrives", IsRequired = false)]
        public EnableAutoLoadGPOLDrivesProp EnableAutoLoadGPOLDrives
        {
            get { return (EnableAutoLoadGPOLDrivesProp)this["EnableAutoLoadGPOLDrives"]; }
        }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("PathToFileWithGPOLDrives", IsRequired = false)]
        public PathToFileWithGPOLDrivesProp PathToFileWithGPOLDrives
        {
            get { return (PathToFileWithGPOLDrivesProp)this["PathToFileWithGPOLDrives"]; }
        }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("ImportGPOLDriveFiltersToPermission", IsRequired = false)]
        public ImportGPOLDriveFiltersToPermissionProp ImportGPOLDriveFiltersToPermission
        {
            get { return (ImportGPOLDriveFiltersToPermissionProp)this["ImportGPOLDriveFiltersToPermission"]; }
        }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [ConfigurationProperty("GPOLDrivesImportPeriod", IsRequired = false)]
        public GPOLDrivesImportPeriodProp GPOLDrivesImportPeriod
        {
            get { return (GPOLDrivesImportPeriodProp)this["GPOLDrivesImportPeriod"]; }
        }
    }
}
