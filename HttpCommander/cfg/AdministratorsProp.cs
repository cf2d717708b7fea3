/*
 * Exposes the administrators setting as a list of strings, converted from and to the
 * comma-delimited "value" attribute by WhiteSpaceTrimCommaDelimitedStringCollectionConverter, and
 * calls OnValueChanged whenever the list is replaced.
 */
using System.Configuration;
using System.ComponentModel;
using System.Collections.Generic;

namespace HttpCommander.cfg
{
	[Comment("List of administrators names or administrators groups (Administrators users can logon to Admin Panel and Diagnostics page).")]
	public class AdministratorsProp : WhiteSpaceTrimCommaDelimitedValueProp
	{
		[TypeConverter(typeof(WhiteSpaceTrimCommaDelimitedStringCollectionConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "Administrator,Admin,group:Administrators,group:Domain admins,group:Admins")]
		public override List<string> Value
		{
			get { return (List<string>)GetPropertySafe("value"); }
			set
			{
				// Storing and notifying share one lock on synchRoot, so two concurrent setters
				// cannot interleave their write and notification.
				lock (synchRoot)
				{
					this["value"] = value;
					OnValueChanged(this);
				}
			}
		}
	}
}
