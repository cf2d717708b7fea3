/*
 * Holds a list of email notification groups, each written in the file as a "group" element. Items
 * are reached by position, by a typed enumerator, or added through AddDefault and Add. Each
 * element object is its own key.
 */
using System.ComponentModel;
using System.Configuration;
using System.Web;

namespace HttpCommander.cfg
{
	[ConfigurationCollection(typeof(EmailNotifGroup), AddItemName = "group", CollectionType = ConfigurationElementCollectionType.BasicMap)]
	[Browsable(false)]
	[DesignTimeVisible(false)]
	public class EmailNotifGroupCollectionSect : ConfigurationElementCollection
	{
		public EmailNotifGroup this[int index]
		{
			get { return (EmailNotifGroup)BaseGet(index); }
		}
		protected override ConfigurationElement CreateNewElement()
		{
			return new EmailNotifGroup();
		}
		protected override object GetElementKey(ConfigurationElement element)
		{
            // The element object itself is the key, not any single attribute of the group.
            return element;
		}
		public void Clear()
		{
			BaseClear();
		}
        /// <summary>
        /// Creates an empty group, adds it to the collection and returns it so the caller can fill
        /// in its fields afterwards.
        /// </summary>
        public EmailNotifGroup AddDefault()
        {
            EmailNotifGroup prop = new EmailNotifGroup();
            BaseAdd(prop);
            return prop;
        }
        /// <summary>
        /// Hides the base non-generic enumerator so foreach over this collection yields
        /// EmailNotifGroup items, casting each stored element.
        /// </summary>
        public new System.Collections.Generic.IEnumerator<EmailNotifGroup> GetEnumerator()
        {
            return System.Linq.Enumerable.Cast<EmailNotifGroup>(this).GetEnumerator();
        }
        public void Add(EmailNotifGroup group)
        {
            // A null group is skipped without error rather than being added.
            if (group != null)
                BaseAdd(group);
        }
	}
}
