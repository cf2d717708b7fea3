/*
 * Keeps a file path setting normalised by VerifyPath.ServerMapAndPhysicalPath, with
 * GetDefaultValue() passed alongside, both on assignment and after loading. MappedPath resolves a
 * value starting with "~" through the hosting environment's MapPath and returns any other value,
 * including an empty one, unchanged.
 */
using System;
using System.IO;
using System.Web;
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[HCAuthMode(HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers)]
	[Comment("Path to the file with Active Directory users and groups structure (Alternative way to get AD info). See Manual.")]
	public class ADAccountsFilePathProp : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { this["value"] = VerifyPath.ServerMapAndPhysicalPath(value, (string)GetDefaultValue()); }
		}
		
		public string MappedPath
		{
			get
			{
				string pathTemplate = Value;
				if (!pathTemplate.StartsWith("~")) return pathTemplate;
				return System.Web.Hosting.HostingEnvironment.MapPath(pathTemplate);
			}
		}

		protected override void PostDeserialize()
		{
			base.PostDeserialize();
			// Values loaded from the config file do not pass through the Value setter, so the same
			// normalisation is repeated here once the base has finished deserializing.
			this["value"] = VerifyPath.ServerMapAndPhysicalPath((string)this["value"], (string)GetDefaultValue());
		}
	}
}
