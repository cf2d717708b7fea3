/*
 * Holds the search criteria as one enum value converted from a list. When the attribute is absent,
 * it is Name alone.
 */
using System.ComponentModel;
using System.Configuration;

namespace HttpCommander.cfg
{
	[Comment("Criterions of the file search besides the name: Details, Content, Date.")]
	public class SearchCriterionsOfFilesProp : ValueCollectionElementBase
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = SearchCriterions.Name)]
		[TypeConverter(typeof(BitFieldEnumListConverter<SearchCriterions>))]
		public SearchCriterions Value
		{
			get { return (SearchCriterions)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}
}
