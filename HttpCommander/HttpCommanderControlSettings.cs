using System.ComponentModel;
using System.Xml.Serialization;

namespace HttpCommander
{
    /// <summary>
    /// Represents extension of raw settings for stand-alone control.
    /// </summary>
    public sealed class HttpCommanderControlSettings : HttpCommanderSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpCommanderControlSettings"/> class.
        /// </summary>
        public HttpCommanderControlSettings()
            : base()
        {
            // Runs after the base constructor, so the values copied from HCSettings.InstanceClone
            // replace whatever defaults the base set up.
            DeepCopy(HCSettings.InstanceClone);
        }
    }

    /// <summary>
    /// Represents single restriction for file types.
    /// </summary>
    [System.Serializable]
    [DefaultProperty("Type")]
    public class FileTypeRestrictionTag
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileTypeRestrictionTag"/> class.
        /// </summary>
        public FileTypeRestrictionTag() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileTypeRestrictionTag"/> class.
        /// </summary>
        /// <param name="type">The restriction type.</param>
        /// <param name="extensions">The comma-separated extensions list.</param>
        public FileTypeRestrictionTag(RestrictionType type, string extensions)
        {
            Type = type;
            
            // A null list keeps the empty-string default, so Extensions stays non-null unless the
            // property is later set to null.
            if(extensions != null)
                Extensions = extensions;
        }

        /// <summary>
        /// Gets or sets the restriction type.
        /// </summary>
        /// <value>
        /// The restriction type.
        /// </value>
        [DefaultValue(typeof(RestrictionType), "Deny"), Description("Type of restriction: Deny or Allow (defaults to: Deny).")]
        public RestrictionType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Gets or sets the comma-separated extensions list.
        /// </summary>
        /// <value>
        /// The comma-separated extensions list.
        /// </value>
        [DefaultValue(""), Description("Comma-separated list of extensions (defaults to: empty string).")]
        public string Extensions
        {
            get
            {
                return extenstions;
            }
            set
            {
                extenstions = value;
            }
        }

        /// <summary>
        /// Gets the file type restriction from type and list.
        /// </summary>
        /// <returns>The file type restriction instance.</returns>
        public FileTypeRestriction GetFileTypeRestriction()
        {
            FileTypeRestriction res = new FileTypeRestriction();

            res.Type = Type;

            // A null or whitespace-only list gives a restriction with no extensions, but the type
            // is still copied. Spaces and commas both separate entries and empty entries are
            // dropped, e.g. " jpg, png,,gif " gives "jpg", "png", "gif".
            if(Extensions != null && Extensions.Trim().Length > 0)
                foreach(string e in Extensions.Split(new char[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    res.Extensions.Add(e);

            return res;
        }

        /// <summary>
        /// These initial values must match the DefaultValue attributes (Deny, empty string), or the
        /// attributes misreport what an unset tag holds.
        /// </summary>
        private RestrictionType type = RestrictionType.Deny;
        private string extenstions = "";
    }
}
