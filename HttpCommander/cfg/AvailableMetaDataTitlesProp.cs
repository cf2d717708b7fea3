/*
 * Maps each metadata title to a boolean, parsed from the "value" attribute by
 * AvailableDetailsTitlesInListConverter; the default string pairs one title with True and another
 * with False.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("The key defines the list of details (metadata) titles.")]
	public class AvailableMetaDataTitlesProp : ValueCollectionElementBase
	{
		[TypeConverter(typeof(AvailableDetailsTitlesInListConverter))]
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "Comment:True,Description:False")]
		public Dictionary<string, bool> Value
		{
			get { return (Dictionary<string, bool>)GetPropertySafe("value"); }
			set 
			{ 
				// Writing and calling OnValueChanged happen under one lock on synchRoot, so
				// concurrent setters cannot interleave.
				lock (synchRoot)
				{
					this["value"] = value;
					OnValueChanged(this);
				}
			}
		}

		/// <summary>
		/// Compares two values through EqualDictionaries&lt;string, bool&gt; instead of the
		/// inherited comparison.
		/// </summary>
		public override bool EqualValues(object o1, object o2)
		{
			return EqualDictionaries<string, bool>(o1, o2);
		}
	}
}
