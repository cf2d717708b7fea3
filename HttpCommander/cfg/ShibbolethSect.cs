/*
 * Groups the Shibboleth authentication settings: the switch that enables it, the user and group
 * attribute names and the value separator. Each is an optional child element written as a nested
 * inner element in markup, and each getter casts the element stored under its
 * ConfigurationProperty name, so those names and the indexer strings must stay in step.
 */
using System.Configuration;
using System.Web.UI;
using HttpCommander.cfg;

namespace HttpCommander.cfg
{
    [PersistChildren(false)]
    [ParseChildren(true)]
    public class ShibbolethSect : ConfigElementDeepCopy
    {
        [ConfigurationProperty("EnableShibbolethAuthentication", IsRequired= false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public EnableShibbolethAuthenticationProp EnableShibbolethAuthentication
        {
            get { return (EnableShibbolethAuthenticationProp)this["EnableShibbolethAuthentication"]; }
        }

        [ConfigurationProperty("ShibbolethUserAttribute", IsRequired = false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ShibbolethUserAttributeProp ShibbolethUserAttribute
        {
            get { return (ShibbolethUserAttributeProp)this["ShibbolethUserAttribute"]; }
        }

        /// <summary>
        /// Separator held as its own element, read under the same name as the other settings in
        /// this section.
        /// </summary>
        [ConfigurationProperty("ShibbolethValueSeparator", IsRequired = false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ShibbolethValueSeparatorProp ShibbolethValueSeparator
        {
            get { return (ShibbolethValueSeparatorProp)this["ShibbolethValueSeparator"]; }
        }

        [ConfigurationProperty("ShibbolethGroupAttribute", IsRequired = false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ShibbolethGroupAttributeProp ShibbolethGroupAttribute
        {
            get { return (ShibbolethGroupAttributeProp)this["ShibbolethGroupAttribute"]; }
        }
    }
}
