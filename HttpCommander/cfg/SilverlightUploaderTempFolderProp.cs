/*
 * Holds a temporary folder path that either equals the CurrentValue keyword or is normalised by
 * VerifyPath.AbsolutePhysicalPath, with GetDefaultValue() passed alongside. The setter and
 * PostDeserialize both route through SetValue, so loaded and assigned values are treated alike.
 */
using System.Configuration;
using System.ComponentModel;

namespace HttpCommander.cfg
{
	[Comment("UltimateUploader temporary folder. It is used to store temporary files.")]
	public class SilverlightUploaderTempFolderProp : CommonElement
	{
		private const string CurrentValue = "Current";

		[TypeConverter(typeof(SilverlightUploaderTempFolderConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
		public string Value
		{
			get { return (string)GetPropertySafe("value"); }
			set { SetValue(value); }
		}

		protected override void PostDeserialize()
		{
			base.PostDeserialize();
			SetValue((string)this["value"]);
		}

		private void SetValue(string value)
		{
			// The comparison ignores case, so "current" or "CURRENT" is stored in the canonical
			// "Current" spelling and skips path conversion.
			if (string.Compare(value, CurrentValue, true) == 0)
			{
				this["value"] = CurrentValue;
				return;
			}

			this["value"] = VerifyPath.AbsolutePhysicalPath(value, (string)GetDefaultValue());
		}
	}
}
