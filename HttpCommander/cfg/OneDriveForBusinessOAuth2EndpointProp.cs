/*
 * Holds one authority URL, read through GetPropertySafe. When the attribute is absent, it is the
 * multi-tenant "common" authority.
 */
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("The Azure AD authority that signs in OneDrive for Business users (its OAuth 2 token endpoint is AuthorityUrl/oauth2/token).")]
	public class OneDriveForBusinessOAuth2EndpointProp : CommonElement
	{
		[ConfigurationProperty("AuthorityUrl", IsRequired = false, DefaultValue = "https://login.windows.net/common")]
		public string AuthorityUrl
		{
			get { return (string)GetPropertySafe("AuthorityUrl"); }
			set { this["AuthorityUrl"] = value; }
		}
	}
}
