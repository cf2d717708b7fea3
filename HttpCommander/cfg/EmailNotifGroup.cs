/*
 * Defines the configuration shape of one e-mail notification group: the users and groups watched,
 * the addresses told, the events, when mail goes out, and path filters. Events and When each wrap
 * a single "value" attribute read through GetPropertySafe. Paths is a collection of plain or regex
 * filters.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;

namespace HttpCommander.cfg
{
	[Comment("Events that are notified: Upload, Modify, Download.")]
	public class EmailNotifEventsProp : CommonElement
	{
		/// <summary>
		/// When the attribute is absent, only Upload is set.
		/// </summary>
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = EmailNotifEventsEnum.Upload)]
		[TypeConverter(typeof(BitFieldEnumListConverter<EmailNotifEventsEnum>))]
		public EmailNotifEventsEnum Value
		{
			get { return (EmailNotifEventsEnum)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}

	[Comment("When the e-mails are sent: OnSessionEnd or Immediate.")]
	public class EmailNotifWhenProp : CommonElement
	{
		/// <summary>
		/// When the attribute is absent, the value is OnSessionEnd.
		/// </summary>
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = EmailNotifWhenEnum.OnSessionEnd)]
		public EmailNotifWhenEnum Value
		{
			get { return (EmailNotifWhenEnum)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}
	}

	/// <summary>A path (in the form "Root folder\sub\") or a regular expression that notified files must match.</summary>
	public class PathFilterElement : ConfigurationElement
	{
		public enum TypeEnum { Plain, Regex }

		[ConfigurationProperty("path", IsRequired = false, DefaultValue = "")]
		public string Path
		{
			get { return (string)this["path"]; }
			set { this["path"] = value; }
		}

		[ConfigurationProperty("type", IsRequired = false, DefaultValue = TypeEnum.Plain)]
		public TypeEnum Type
		{
			get { return (TypeEnum)this["type"]; }
			set { this["type"] = value; }
		}
	}

	/// <summary>
	/// With BasicMap and AddItemName "path", each filter is written as a &lt;path&gt; element
	/// directly inside &lt;Paths&gt;, without add, remove or clear elements.
	/// </summary>
	[ConfigurationCollection(typeof(PathFilterElement), AddItemName = "path", CollectionType = ConfigurationElementCollectionType.BasicMap)]
	public class PathFilterCollection : ConfigurationElementCollection
	{
		public PathFilterElement this[int index]
		{
			get { return (PathFilterElement)BaseGet(index); }
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new PathFilterElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			// The element itself serves as its key; no attribute acts as a key.
			return element;
		}

		/// <summary>
		/// Adds a filter with the defaults: an empty path and the Plain type.
		/// </summary>
		public PathFilterElement AddDefault()
		{
			var element = new PathFilterElement();
			BaseAdd(element);
			return element;
		}

		public new IEnumerator<PathFilterElement> GetEnumerator()
		{
			// Hides the base enumerator so that foreach over the collection yields typed
			// PathFilterElement items.
			return ((System.Collections.IEnumerable)this).Cast<PathFilterElement>().GetEnumerator();
		}
	}

	/// <summary>
	/// A group of e-mail notifications: the addresses that are told when the users or groups named here (all users when
	/// none is named) upload, modify or download files under the paths (all paths when none is given).
	/// </summary>
	public class EmailNotifGroup : ConfigElementDeepCopy
	{
		/// <summary>
		/// Even when the section omits it, the getter returns an element, because
		/// System.Configuration creates nested elements on demand.
		/// </summary>
		[ConfigurationProperty("Users", IsRequired = false)]
		public WhiteSpaceTrimCommaDelimitedValueElement Users
		{
			get { return (WhiteSpaceTrimCommaDelimitedValueElement)this["Users"]; }
		}

		[ConfigurationProperty("Groups", IsRequired = false)]
		public WhiteSpaceTrimCommaDelimitedValueElement Groups
		{
			get { return (WhiteSpaceTrimCommaDelimitedValueElement)this["Groups"]; }
		}

		[ConfigurationProperty("Emails", IsRequired = false)]
		public WhiteSpaceTrimCommaDelimitedValueElement Emails
		{
			get { return (WhiteSpaceTrimCommaDelimitedValueElement)this["Emails"]; }
		}

		[ConfigurationProperty("Events", IsRequired = false)]
		public EmailNotifEventsProp Events
		{
			get { return (EmailNotifEventsProp)this["Events"]; }
		}

		[ConfigurationProperty("When", IsRequired = false)]
		public EmailNotifWhenProp When
		{
			get { return (EmailNotifWhenProp)this["When"]; }
		}

		[ConfigurationProperty("Paths", IsRequired = false)]
		public PathFilterCollection Paths
		{
			get { return (PathFilterCollection)this["Paths"]; }
		}
	}
}
