/*
 * Declares three general display and upload settings. Two are plain boolean flags with a fixed
 * default. The parallel upload count is kept between 1 and 100 by a validator.
 */
using System.Web;
using System.Configuration;
using System.ComponentModel;
using System.Web.Configuration;
using System.Web.UI;

namespace HttpCommander.cfg
{
    [HiddenAttribute]
    [Comment("Show the link to the parent folder in the file list.")]
    public class ShowLinkToParentFolderInFileListProp : BoolDefaultTrueProp
    {

    }

   
    [HiddenAttribute]
    [Comment("Count of parallel uploading files for Drag'N'Drop uploader.")]
    public class DragNDropCountOfParallelUploadingFilesProp: CommonElement
    {
        /// <summary>
        /// Default is 5; the validator rejects values below 1 or above 100, so a value of 0 or 150
        /// fails when it is assigned.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 5)]
        [IntegerValidator(MinValue = 1, MaxValue = 100)]
        public int Value
        {
            get { return (int) GetPropertySafe("value"); }
            set { this["value"] = value; }
        }
    }


   

    /// <summary>
    /// Limited by its attribute to Windows and FormsWithWindowsUsers authentication modes; off by
    /// default.
    /// </summary>
    [HiddenAttribute]
    [HCAuthMode(HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers)]
    [Comment("As possible to impersonate the owner when viewing public folders.")]
    public class ImpersonateOwnerWhenViewingPublicFolderProp : BoolDefaultFalseProp
    {

    }
}
