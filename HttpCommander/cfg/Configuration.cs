/*
 * Provides configuration elements, and the string converters behind them, for settings stored in
 * the web configuration file. The converters turn stored text into typed values: a delimited
 * string becomes a list of trimmed items, and the other converters map that list to enum flags,
 * enum lists, metadata fields or a column visibility dictionary, with ConvertTo building the text
 * back. Element classes bind one "value" attribute to such a converter. ValueCollectionElementBase
 * snapshots the loaded value so that IsModified can detect edits, and CommonElement writes a
 * comment, or an empty element, when saving.
 */
namespace HttpCommander.cfg
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Configuration;
   using System.IO;
   using System.Linq;
   using System.Web.Configuration;
   using System.Web.Hosting;
   using System.Xml;

   /// <summary>
   /// Maps setting element names to the XML comment written above them when the configuration is
   /// saved; names with no entry get no comment.
   /// </summary>
   internal static class Comments
   {
      private static readonly Dictionary<string, string> dic = new Dictionary<string, string>();

      static Comments()
      {
         dic.Add("LicenseKey", "Put license key here after purchase");
         dic.Add("Administrators", "Names of administrators, comma-separated");
         dic.Add("ShowDiagnosticsASPXOnlyForAdmins", "Shows diagnostics.aspx output to any authenticated user or only administrators (See administrators parameter)");
         dic.Add("DataFolderPath", "Path to the folder with XML users and folders settings (Default: \"~/Data\"). Folder outside of web site root recommended to prevent files download! Copy \"Data\" folder to new path, like c:\\, and set \"c:\\Data\" value");
         dic.Add("ToolbarButtons", "Visible toolbar buttons (Available: \"logo,folders,refresh,search,filemenu,upload,administration,settings,help,logout\")");
         dic.Add("DefaultLanguage", "Default language (Default: \"English\")");
         dic.Add("HideTree", "Set true to make collapsed folders tree panel while user logon");
         dic.Add("AutoOpenFirstFolder", "Open first root folder while user logon");
         dic.Add("IsEmbeddedtoIFRAME", "Set true if you place HTTP Commander inside IFRAME (IFRAME mode)");
         dic.Add("AvailableDetailsTitles", "Avaliable details titles");
         dic.Add("DetailsFields", @"Additional details fields with types (also contains default 'title#string', 'value#string', 'userlastmodified#string', 'datemodified#date')
                   Example: value=""newfield1#string,newfield2#boolean"". Available types: string, int, float, boolean, date.");
         dic.Add("DisplayedDefaultColumnsInList", "display default columns in the list");
         dic.Add("ShowLogoHeader", "Shows logo as the top header. It is possible to customize HTML of the top header");
         dic.Add("LogEvents", @"Comma-separated list of event that will be logged.
      supported events: login,logout,upload,modify,download,openfolder,delete,create,copy,move,officelock,officeunlock.");
         dic.Add("EnableSilverlightUploader", "Enable Silverlight based multiple files uploader (Resumable, drag-n-drop and very large files uploading)");
      }

      /// <summary>
      /// Returns null for unknown keys. Lookups are case-sensitive, so "LicenseKey" matches but
      /// "licenseKey" does not.
      /// </summary>
      public static string GetComment(string key)
      {
         if (dic.ContainsKey(key))
            return dic[key];
         else
            return null;
      }
   }

   public class ConfigElementDeepCopy : ConfigurationElement, IDeepCopy
   {
      /// <summary>
      /// Copies from the argument into this element: the local dest holds the source, and each of
      /// its properties is written to this. Nothing happens when the two runtime types differ.
      /// </summary>
      public void DeepCopy(IDeepCopy other)
      {
         if (this.GetType() != other.GetType())
            return;
         var dest = other as ConfigElementDeepCopy;
         if (dest == null)
            return;
         foreach (ConfigurationProperty prop in dest.Properties)
         {
            object currentValue = this[prop];
            object otherValue = dest[prop];
            var obj1 = currentValue as IDeepCopy;
            var obj2 = otherValue as IDeepCopy;
            // When both sides hold nested copyable objects, the nested element is updated in place
            // rather than replaced, so this element keeps its own instance.
            if (obj1 != null && obj2 != null)
               obj1.DeepCopy(obj2);
            else
            {
               var propType = otherValue.GetType();
               // Value types and strings are immutable, so assigning them shares nothing mutable.
               // Each collection type below is rebuilt, so the two elements never share a list or
               // dictionary.
               if (propType.IsValueType)
                  this[prop] = dest[prop];
               else if (propType == typeof(string))
                  this[prop] = dest[prop];
               else if (propType == typeof(List<string>))
                  this[prop] = new List<string>((List<string>) dest[prop]);
               else if (propType == typeof(List<MetaDataField>))
               {
                  List<MetaDataField> newColl = new List<MetaDataField>();
                  foreach (MetaDataField str in (List<MetaDataField>) dest[prop])
                     newColl.Add(new MetaDataField(str.Name, str.Type));
                  this[prop] = newColl;
               }
               else if (propType == typeof(Dictionary<string, bool>))
               {
                  var cl = (Dictionary<string, bool>) dest[prop];
                  // Passing the source comparer keeps its key matching; a case-insensitive column
                  // dictionary stays case-insensitive.
                  this[prop] = new Dictionary<string, bool>(cl, cl.Comparer);
               }
               else if (propType == typeof(List<LogRecord.RecordType>))
               {
                  var cl = (List<LogRecord.RecordType>) dest[prop];
                  this[prop] = new List<LogRecord.RecordType>(cl);
               }
               else
               {
                  // A property type not handled above stops the copy with an exception, and
                  // properties copied before it keep their new values.
                  throw new NotImplementedException("Unable to create deep copy of the object. Unknown type.");
               }
            }
         }
      }
   }

   public class CommonElement : ConfigElementDeepCopy
   {
      /// <summary>The value of the property, or its default value where the configuration gives none.</summary>
      public object GetPropertySafe(string name)
      {
         return this[name] ?? GetDefaultValue(name);
      }

      /// <summary>The default value of the property (of "value" when no name is given), converted to its type.</summary>
      public object GetDefaultValue(string name = "value")
      {
         ConfigurationProperty prop = Properties[name];
         object value = prop.DefaultValue;
         // A default declared as text, such as "Hidden,System" on HideFilesWithAttributesProp, is
         // run through the property's converter to give the typed value Hidden|System. String
         // properties keep their text.
         if (value is string && prop.Type != typeof(string) && prop.Converter != null)
            value = prop.Converter.ConvertFromInvariantString((string)value);
         return value;
      }

      protected override bool SerializeToXmlElement(XmlWriter writer, string elementName)
      {
         if (writer != null)
         {
            // The comment registered under the element name is written first, so it sits directly
            // above the element in the saved file.
            string c = Comments.GetComment(elementName);
            if (!string.IsNullOrEmpty(c))
               writer.WriteComment(c);
         }

         bool any = base.SerializeToXmlElement(writer, elementName);
         // When the base class writes nothing, an empty element is written so the setting and its
         // comment still appear in the file; the method still returns false.
         if (writer != null && !any)
         {
            writer.WriteStartElement(elementName);
            writer.WriteEndElement();
         }

         return any;
      }
   }

   public sealed class WhiteSpaceTrimCommaDelimitedStringCollectionConverter : ConfigurationConverterBase
   {
      public static bool ValidateType(object value, Type expected)
      {
         bool result;

         // True for null or for an exact runtime type match; a derived type fails because the
         // types are compared with !=.
         if (value != null && value.GetType() != expected)
            result = false;
         else
            result = true;
         return result;
      }

      override public object ConvertTo(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object value,
         Type type)
      {
         var list = value as IEnumerable<string>;
         // Input that is not a string sequence gives an empty string; otherwise items are joined
         // with commas and no spaces, so ["a","b"] gives "a,b".
         return list == null ? "" : string.Join(",", list);
      }

      override public object ConvertFrom(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object data)
      {
         // Input that is not a string gives null rather than an empty list, and the converters
         // built on this one check for that null.
         if (!ValidateType(data, typeof(string)))
            return null;

         // Comma, semicolon and pipe all separate items, and each item is trimmed and empty ones
         // are dropped. So " a ; ,b|" gives ["a","b"], and an empty string gives an empty list.
         String[] arr = ((string) data).Split(new char[] { ',', ';', '|' });
         var result = new List<string>();
         for (int i = 0; i < arr.Length; i++)
         {
            arr[i] = arr[i].Trim();
            if (!String.IsNullOrEmpty(arr[i]))
               result.Add(arr[i]);
         }
         return result;
      }
   }

   public sealed class BitFieldEnumListConverter<TEnum> : ConfigurationConverterBase where TEnum : struct
   {
      private WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

      override public object ConvertTo(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object value,
         Type type)
      {
         // A value whose runtime type is not exactly TEnum, for example its plain integer, is
         // written as empty text.
         if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(TEnum)))
            return "";

         var result = new List<string>();
         String[] names = Enum.GetNames(typeof(TEnum));
         Array values = Enum.GetValues(typeof(TEnum));
         ulong numValue = (ulong) Convert.ChangeType(value, typeof(ulong));
         // Each declared name whose value shares at least one bit with the input is listed, in
         // Enum.GetNames order, combined names included. For FileAttributes, Hidden|System (6)
         // gives "Hidden,System", and a zero value gives "".
         for (int i = 0; i < names.Length; i++)
         {
            if ((((ulong) Convert.ChangeType(values.GetValue(i), typeof(ulong))) & numValue) != 0)
               result.Add(names[i]);
         }

         return converter.ConvertTo(result, typeof(string));
      }

      override public object ConvertFrom(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object data)
      {
         // The text is first split by the shared string converter; the null it returns for
         // non-string data is passed on.
         var arr = (List<string>) converter.ConvertFrom(data);
         if (arr == null)
            return null;
         String[] names = Enum.GetNames(typeof(TEnum));
         Array values = Enum.GetValues(typeof(TEnum));
         ulong result = 0;
         foreach (string name in arr)
         {
            int pos = -1;
            // Names match case-insensitively and their values are ORed, so "hidden, SYSTEM" gives
            // Hidden|System. An unknown name throws InvalidCastException, and an empty list gives
            // the zero value.
            for (int i = 0; i < names.Length; i++)
               if (names[i].Equals(name, StringComparison.OrdinalIgnoreCase))
               {
                  pos = i;
                  break;
               }

            if (pos < 0)
               throw new InvalidCastException("Invalid value " + name);

            result |= (ulong) Convert.ChangeType(values.GetValue(pos), typeof(ulong));
         }
         return Enum.ToObject(typeof(TEnum), result);
      }
   }

   public sealed class ListEnumListConverter<TEnum> : ConfigurationConverterBase where TEnum : struct
   {
      private WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

      override public object ConvertTo(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object value,
         Type type)
      {
         if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(List<TEnum>)))
            return "";

         var result = new List<string>();
         // Unlike the flag converter, this keeps list order and duplicates, writing each item with
         // ToString.
         foreach (TEnum val in (List<TEnum>) value)
         {
            result.Add(val.ToString());
         }

         return converter.ConvertTo(result, typeof(string));
      }

      override public object ConvertFrom(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object data)
      {
         var arr = (List<string>) converter.ConvertFrom(data);
         if (arr == null)
            return null;
         var result = new List<TEnum>();
         String[] names = Enum.GetNames(typeof(TEnum));
         Array values = Enum.GetValues(typeof(TEnum));
         // Each name is looked up case-insensitively and appended in input order, so repeated
         // names give repeated items; an unknown name throws InvalidCastException.
         foreach (string name in arr)
         {
            int pos = -1;
            for (int i = 0; i < names.Length; i++)
               if (names[i].Equals(name, StringComparison.OrdinalIgnoreCase))
               {
                  pos = i;
                  break;
               }

            if (pos < 0)
               throw new InvalidCastException("Invalid value " + name);
            result.Add((TEnum) values.GetValue(pos));
         }
         return result;
      }
   }

   public sealed class DetailsFieldsConverter : ConfigurationConverterBase
   {
      private WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

      override public object ConvertTo(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object value,
         Type type)
      {
         if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(List<MetaDataField>)))
            return "";

         var result = new List<string>();
         foreach (MetaDataField field in (List<MetaDataField>) value)
         {
            // The four built-in fields are left out because ConvertFrom always adds them back; the
            // other fields are written as name#type.
            if (field.Name == "title" || field.Name == "value" || field.Name == "userlastmodified" ||
                field.Name == "datemodified")
               continue;
            result.Add(field.Name + '#' + field.Type);
         }

         return converter.ConvertTo(result, typeof(string));
      }

      override public object ConvertFrom(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object data)
      {
         var arr = (List<string>) converter.ConvertFrom(data);
         if (arr == null)
            return null;

         // Parsing always starts from the four built-in fields, with datemodified typed as date,
         // so they are present even when the setting is empty.
         List<MetaDataField> result = new List<MetaDataField>() {
                new MetaDataField("title"),new MetaDataField("value"),
                new MetaDataField("userlastmodified"),new MetaDataField("datemodified","date")};
         foreach (string fieldData in arr)
         {
            string fieldName;
            var strArr = fieldData.Split(new char[] { '#' });
            // Entries without exactly one '#' are skipped, such as "a" or "a#b#c".
            if (strArr.Length != 2)
               continue;
            // Names are trimmed and lower-cased, and a name already present, built-ins included,
            // is ignored. So "NewField#int,newfield#string,title#int" adds only newfield with type
            // int. The type part is kept as written.
            fieldName = strArr[0].Trim().ToLower();
            if (!result.Exists(x => x.Name.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase)))
               result.Add(new MetaDataField(fieldName, strArr[1]));

         }
         return result;
      }
   }

   public sealed class DisplayedDefaultColumnsInListConverter : ConfigurationConverterBase
   {
      public const int MinimumColumnWidth = 20;

      private WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

      override public object ConvertTo(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object value,
         Type type)
      {
         if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(Dictionary<string, bool>)))
            return "";

         var result = new List<string>();
         foreach (KeyValuePair<string, bool> pair in (Dictionary<string, bool>) value)
         {
            // Forbidden titles are never written back. The others become title:value using bool's
            // ToString, such as "size:True", which ConvertFrom parses again.
            if (HttpCommanderSettings._forbiddenGridColumnTitles.Contains(pair.Key, StringComparer.InvariantCultureIgnoreCase))
               continue;
            result.Add(pair.Key + ':' + pair.Value);
         }

         return converter.ConvertTo(result, typeof(string));
      }

      override public object ConvertFrom(
         System.ComponentModel.ITypeDescriptorContext ctx,
         System.Globalization.CultureInfo ci,
         object data)
      {
         var dict = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

         // Each registered title starts at false, so titles missing from the setting still get an
         // entry; name is then set to true when it is registered.
         foreach (var title in HttpCommanderSettings._registeredGridColumnTitles)
            dict[title] = false;

         if (dict.Keys.Contains("name", StringComparer.InvariantCultureIgnoreCase))
            dict["name"] = true; //for compatibility
         var arr = (List<string>) converter.ConvertFrom(data);
         // Non-string data leaves the registered defaults in place instead of returning null.
         if (arr != null)
         {
            foreach (string inarr in arr)
            {
               string titleString = inarr.Trim();
               if (String.IsNullOrEmpty(titleString))
                  continue;
               string[] titlestring_valuestring = titleString.Split(new char[] { ':' });
               titleString = titlestring_valuestring[0].Trim().ToLower();
               if (String.IsNullOrEmpty(titleString))
               {
                  continue;
               }
               if (HttpCommanderSettings._forbiddenGridColumnTitles.Contains(titleString, StringComparer.InvariantCultureIgnoreCase))
               {
                  continue;
               }
               bool value = true;
               // A missing or unparsable flag means true: "size" and "size:yes" both give true,
               // and "date:False" gives false.
               if (titlestring_valuestring.Length > 1 && !Boolean.TryParse(titlestring_valuestring[1], out value))
                  value = true;
               // Titles are stored lower-cased. Unregistered titles are added too, and a later
               // entry for the same title overwrites an earlier one.
               dict[titleString.ToLower()] = value;
            }
         }
         return dict;
      }
   }

   public delegate void ValueChangedEventHandler(object sender);

   /// <summary>
   /// Base for elements whose setting lives in a single "value" attribute. It remembers the loaded
   /// value and reports the element as modified when the current value differs by EqualValues,
   /// which subclasses can override for collections.
   /// </summary>
   public abstract class ValueCollectionElementBase : CommonElement
   {
      private object origValue;
      protected readonly object synchRoot = new object();

      public event ValueChangedEventHandler ValueChanged;

      public virtual string Value
      {
         get { return Convert.ToString(this["value"]); }
         set { this["value"] = value; }
      }

      protected void OnValueChanged(object sender)
      {
         // The handler is copied to a local first, so an unsubscribe on another thread between the
         // null check and the call cannot cause a null invocation.
         ValueChangedEventHandler handler = ValueChanged;
         if (handler != null)
            handler(sender);
      }

      public virtual bool EqualValues(object o1, object o2)
      {
         // Uses object.Equals, which for lists and dictionaries means reference equality;
         // EqualLists and EqualDictionaries compare contents for overrides.
         return Equals(o1, o2);
      }

      protected static bool EqualLists<T>(object o1, object o2)
      {
         var l1 = o1 as List<T>;
         var l2 = o2 as List<T>;
         // Equal when both are the same reference, both null included, or when both lists hold
         // equal items in the same order.
         return l1 == l2 || (l1 != null && l2 != null && l1.SequenceEqual(l2));
      }

      protected static bool EqualDictionaries<TKey, TValue>(object o1, object o2)
      {
         var d1 = o1 as Dictionary<TKey, TValue>;
         var d2 = o2 as Dictionary<TKey, TValue>;
         // Equal when the counts match and each key of d1 is found in d2, through d2's comparer,
         // with an equal value; order does not matter.
         return d1 == d2 || (d1 != null && d2 != null && d1.Count == d2.Count &&
            d1.All(p => d2.ContainsKey(p.Key) && Equals(d2[p.Key], p.Value)));
      }

      protected override bool IsModified()
      {
         // Compares against the snapshot taken after loading, so setting a value back to what was
         // loaded does not count as a change.
         return base.IsModified() || !EqualValues(this["value"], origValue);
      }

      protected override void PostDeserialize()
      {
         origValue = this["value"];
      }
   }

   public class WhiteSpaceTrimCommaDelimitedValueElement : ValueCollectionElementBase
   {
      protected static ConfigurationConverterBase collConverter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

      [ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
      [TypeConverter(typeof(WhiteSpaceTrimCommaDelimitedStringCollectionConverter))]
      public List<string> Collection
      {
         get { return (List<string>) this["value"]; }
         set { this["value"] = value; }
      }

      public override string Value
      {
         // Value round-trips through the shared converter: reading joins the list with commas, and
         // writing "a; b" stores ["a","b"].
         get { return (string) collConverter.ConvertTo(Collection, typeof(string)); }
         set { this.Collection = (List<string>) collConverter.ConvertFrom(value); }
      }
   }

   public class HideFilesWithAttributesProp : ValueCollectionElementBase
   {
      protected static ConfigurationConverterBase converter = new BitFieldEnumListConverter<FileAttributes>();

      [ConfigurationProperty("value", IsRequired = false, DefaultValue = "Hidden,System")]
      [TypeConverter(typeof(BitFieldEnumListConverter<FileAttributes>))]
      public FileAttributes Collection
      {
         get { return (FileAttributes) this["value"]; }
         set { this["value"] = value; }
      }

      /// <summary>
      /// new hides the string Value of the base class; code holding the base type still gets the
      /// text form from Convert.ToString.
      /// </summary>
      public new List<FileAttributes> Value
      {
         // Lists each FileAttributes member that shares a bit with the mask, so Hidden|System
         // gives [Hidden, System] and 0 gives an empty list. The setter ORs the list back
         // together, and an empty list gives 0.
         get { return Enum.GetValues(typeof(FileAttributes)).Cast<FileAttributes>().Where(a => (Collection & a) != 0).ToList(); }
         set { this.Collection = value.Aggregate((FileAttributes)0, (all, a) => all | a); }
      }

      public FileAttributes EnumValue
      {
         get { return Collection; }
      }
   }

   public class StringProp : CommonElement
   {
      [ConfigurationProperty("value", IsRequired = false)]
      public virtual string Value
      {
         get { return (string) this["value"]; }
         set { this["value"] = value; }
      }
   }

   public class BoolProp : CommonElement
   {
      [ConfigurationProperty("value", IsRequired = false)]
      public bool Value
      {
         get { return (bool) this["value"]; }
         set { this["value"] = value; }
      }
   }

   public class BoolDefaultTrueProp : CommonElement
   {
      [ConfigurationProperty("value", IsRequired = false, DefaultValue = true)]
      public bool Value
      {
         get { return (bool) this["value"]; }
         set { this["value"] = value; }
      }
   }

   public class BoolDefaultFalseProp : CommonElement
   {
      [ConfigurationProperty("value", IsRequired = false, DefaultValue = false)]
      public bool Value
      {
         get { return (bool) this["value"]; }
         set { this["value"] = value; }
      }
   }

   public class DataFolderPathProp : CommonElement
   {
      [ConfigurationProperty("value", IsRequired = false, DefaultValue = "~/Data")]
      public string Value
      {
         get { return (string) this["value"]; }
         set { this["value"] = value; }
      }
      public string MappedPath
      {
         get
         {
            string val = Value;
            // Paths that start with ~, such as the default "~/Data", are resolved against the web
            // application through the hosting environment. Any other value, such as an absolute
            // folder path, is returned as written.
            return val.StartsWith("~") ? HostingEnvironment.MapPath(val) : val;
         }
      }
   }
}
