/*
 * Holds a BulkMailListView enum value, defaulting to BulkMailListView.Disabled; its setter stores
 * the value directly, with no locking or change notification.
 */
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Settings for bulk mailing list.")]
	public class BulkMailSendSettingsProps : CommonElement
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = BulkMailListView.Disabled)]

		public BulkMailListView Value
		{
			get { return (BulkMailListView)GetPropertySafe("value"); }
			set
			{
				this["value"] = value;
			}
		}
	}
}
