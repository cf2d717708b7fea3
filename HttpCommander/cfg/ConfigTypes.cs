/*
 * Supplies configuration plumbing: marker attributes for classes, a base element that skips
 * unknown child elements, and type converters between config attribute strings and typed values.
 * The list converters split input through a comma-delimited string collection converter, then map
 * each piece onto an enum list, a name-to-flag dictionary or a toolbar collection. On output they
 * rebuild the comma-separated text, or an InstanceDescriptor that calls their static FromString
 * with that text. The path and extension converters normalize a single string on read and pass it
 * through unchanged on write.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Xml;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Web.Hosting;
using System.Web;
using System.ComponentModel.Design.Serialization;
using Newtonsoft.Json;

namespace HttpCommander.cfg
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class HCAuthModeAttribute : Attribute
	{
		private HCAuthenticationMode mode;

		public HCAuthModeAttribute(HCAuthenticationMode m)
		{
			mode = m;
		}

		public HCAuthenticationMode Mode { get { return mode; } }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class HiddenAttribute : Attribute
	{
		public HiddenAttribute() { }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class CommentAttribute : Attribute
	{
		private string comment;

		public CommentAttribute(string c)
		{
			comment = c;
		}

		public string Comment { get { return comment; } }
	}

	public class ConfigElementCommon : ConfigurationElement
	{

		/// <summary>
		/// Skipping the element and returning true reports it as handled, so unrecognized child
		/// elements in the config are ignored instead of raising a configuration error.
		/// </summary>
		protected override bool OnDeserializeUnrecognizedElement(string elementName, XmlReader reader)
		{
			reader.Skip();
			return true;
		}
	}

	public sealed class OrderedListEnumConverter<TEnum> : ConfigurationConverterBase where TEnum : struct
	{
		static WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(string))
				return true;
			return base.CanConvertFrom(ctx, type);
		}

		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
				return true;
			return base.CanConvertTo(ctx, type);
		}

		/// <summary>
		/// Yields the enum values named in the text first, in their given order, matched
		/// case-insensitively after trimming. All values not named follow, in the order
		/// Enum.GetValues returns them. Example with enum values A, B, C and text "c, a, x": x
		/// matches nothing, giving C, A, B. Returns null when the split returns null.
		/// </summary>
		public static List<TEnum> FromString(string data)
		{
			List<string> names = (List<string>)converter.ConvertFrom(data);

			if (names == null)
				return null;

			List<TEnum> res = new List<TEnum>();
			List<string> allNames = System.Enum.GetNames(typeof(TEnum)).ToList();
			List<TEnum> allValues = new List<TEnum>();
			Array allEnumValues = System.Enum.GetValues(typeof(TEnum));
			for (int i = 0; i < allEnumValues.Length; i++)
				allValues.Add((TEnum)allEnumValues.GetValue(i));

			for (int i = 0; i < names.Count; i++)
			{
				int found = -1;
				for (int j = 0; j < allNames.Count; j++)
					if (allNames[j].Equals((names[i] ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
					{
						found = j;
						break;
					}
				if (found >= 0)
				{
					TEnum v = allValues[found];
					if (!res.Contains(v))
						res.Add(v);

					// Removing the matched name and value keeps both lists aligned by index and
					// leaves only unnamed values for the final append. A name repeated later in
					// the text then finds no match.
					allNames.RemoveAt(found);
					allValues.RemoveAt(found);
				}
			}

			foreach (var v in allValues)
				res.Add(v);

			return res;
		}

		/// <summary>
		/// Writes each name once, ignoring case. The designer form wraps the joined text in a call
		/// to FromString, so the list is rebuilt by parsing it again.
		/// </summary>
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(List<TEnum>)))
				return "";

			if (type != typeof(InstanceDescriptor) && type != typeof(string))
				return "";

			List<string> names = new List<string>();
			foreach (var v in (List<TEnum>)value)
			{
				var name = v.ToString();
				if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
					names.Add(name);
			}

			if (type == typeof(InstanceDescriptor))
			{
				return new InstanceDescriptor(GetType().GetMethod("FromString"), new[] { string.Join(",", names.Select(i => i.ToString()).ToArray()) });
			}

			return converter.ConvertTo(names, typeof(string));
		}

		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			return FromString((string)data);
		}
	}

	public sealed class AvailableDetailsTitlesInListConverter : ConfigurationConverterBase
	{
		static WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(string))
				return true;
			return base.CanConvertFrom(ctx, type);
		}

		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
				return true;
			return base.CanConvertTo(ctx, type);
		}

		/// <summary>
		/// Parses "name:flag" items into a case-insensitive dictionary. A bare name maps to false,
		/// a flag that parses as bool keeps its value, and any other flag text counts as true.
		/// Example: "Size, Date:False, Type:yes" gives Size=false, Date=false, Type=true. A later
		/// duplicate name overwrites the earlier entry.
		/// </summary>
		public static Dictionary<string, bool> FromString(string data)
		{
			Dictionary<string, bool> res = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			List<string> pairs = (List<string>)converter.ConvertFrom(data);
			if (pairs != null)
			{
				foreach (var p in pairs)
				{
					string item = p.Trim();
					if (!string.IsNullOrEmpty(item))
					{
						var v = item.Split(new char[] { ':' });
						item = v[0].Trim();
						if (!string.IsNullOrEmpty(item))
						{
							bool visible = false;
							if(v.Length > 1 && !bool.TryParse(v[1], out visible))
								visible = true;
							res[item] = visible;
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Writes each entry as key:True or key:False, which FromString reads back to the same
		/// flag.
		/// </summary>
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(Dictionary<string, bool>)))
				return "";

			if (type != typeof(InstanceDescriptor) && type != typeof(string))
				return "";

			List<string> names = new List<string>();
			var dict = (Dictionary<string, bool>)value;
			foreach (var it in dict)
				names.Add(it.Key + ":" + it.Value.ToString());

			if (type == typeof(InstanceDescriptor))
			{
				return new InstanceDescriptor(GetType().GetMethod("FromString"), new[] { string.Join(",", names.Select(i => i.ToString()).ToArray()) });
			}

			return converter.ConvertTo(names, typeof(string));
		}

		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			return FromString((string)data);
		}
	}

	public sealed class ToolbarButtonsListConverter : ConfigurationConverterBase
	{
		static WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(string))
				return true;
			return base.CanConvertFrom(ctx, type);
		}

		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
				return true;
			return base.CanConvertTo(ctx, type);
		}

		/// <summary>
		/// Builds a toolbar collection from "Button[:view]" items, matching both names
		/// case-insensitively. Unknown buttons and None are dropped, and a missing or unknown view
		/// falls back to Default. The collection's Add then discards duplicate buttons and
		/// misplaced separators.
		/// </summary>
		public static ToolbarButtonCollection FromString(string data)
		{
			ToolbarButtonCollection res = new ToolbarButtonCollection();
			List<string> pairs = (List<string>)converter.ConvertFrom(data);

			if (pairs != null)
			{
				var tbEnumType = typeof(ToolbarButtons);
				var viewEnumType = typeof(ToolbarButtonViewModes);
				foreach (var p in pairs)
				{
					string item = p.Trim();
					if (string.IsNullOrEmpty(item))
						continue;

					var v = item.Split(new char[] { ':' });
					item = v[0].Trim();
					if (item.Length == 0)
						continue;

					if (string.Equals("ViewEditSharing", item, StringComparison.OrdinalIgnoreCase)) // handle older "ViewEditSharing"
						item = "ViewEdit";

					ToolbarButtons btn = ToolbarButtons.None;
					// Enum.Parse throws on unrecognized text; swallowing the exception leaves btn
					// as None, so the item is skipped below.
					try
					{
						btn = (ToolbarButtons)Enum.Parse(tbEnumType, item, true);
					}
					catch { }

					if (btn == ToolbarButtons.None)
						continue;

					ToolbarButtonViewModes mode = ToolbarButtonViewModes.Default;
					if (v.Length > 1)
					{
						string txt = v[1].Trim();
						if (txt.Length > 0)
						{
							try
							{
								mode = (ToolbarButtonViewModes)Enum.Parse(viewEnumType, txt, true);
							}
							catch { }
						}
					}

					res.Add(btn, mode);
				}
			}

			return res;
		}

		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(ToolbarButtonCollection)))
				return "";

			if (type != typeof(InstanceDescriptor) && type != typeof(string))
				return "";

			List<string> names = new List<string>();
			foreach (ToolbarButton b in (ToolbarButtonCollection)value)
			{
				names.Add(b.ToString());
			}

			if (type == typeof(InstanceDescriptor))
				return new InstanceDescriptor(GetType().GetMethod("FromString"), new[] { string.Join(",", names.Select(i => i.ToString()).ToArray()) });

			return converter.ConvertTo(names, typeof(string));

		}

		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			return FromString((string)data);
		}
	}

	public sealed class DefaultAllowedAccessControlConverter : ConfigurationConverterBase
	{
		static WhiteSpaceTrimCommaDelimitedStringCollectionConverter converter = new WhiteSpaceTrimCommaDelimitedStringCollectionConverter();

		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(string))
				return true;
			return base.CanConvertFrom(ctx, type);
		}

		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
		{
			if (type == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
				return true;
			return base.CanConvertTo(ctx, type);
		}

		/// <summary>
		/// Keys the result by the JSON name of every readable bool property of Permission, ignoring
		/// case. If the text names at least one of these keys, only the named ones are true and the
		/// rest are false. If it names none, including empty input or only unknown names, the
		/// defaults are returned instead: every key true except bulkMailing. Example: text naming
		/// one known permission plus an unknown word turns on just that permission.
		/// </summary>
		public static Dictionary<string, bool> FromString(string data)
		{
			Dictionary<string, bool> res = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

			var newDefs = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			var type = typeof(Permission);
			foreach(var prop in type.GetProperties())
			{
				if(prop.CanRead && prop.PropertyType == typeof(bool))
				{	
					var attribs = prop.GetCustomAttributes(typeof(JsonPropertyAttribute), false);
					if(attribs.Length > 0)
					{
						var jsonProp = (JsonPropertyAttribute)attribs[0];
						if(!string.IsNullOrEmpty(jsonProp.PropertyName))
						{
							res[jsonProp.PropertyName.Trim()] = false;
							newDefs[jsonProp.PropertyName.Trim()] = jsonProp.PropertyName == "bulkMailing" ? false : true;
						}
					}
				}
			}
						
            {
                // customized stays true only while no listed name has matched, and it decides
                // whether the explicit result or the default set is returned.
                bool customized = true;
                {
                    List<string> pairs = (List<string>)converter.ConvertFrom(data);
                    if(pairs != null)
                    {
                        foreach(var item in pairs)
                        {
                            if (res.ContainsKey(item))
                            {
                                customized = false;
                                res[item] = true;
                            }
                        }

                    }
                }

                if (!customized)
                    return res;
                return newDefs;
            }

		}

		/// <summary>
		/// Writes only the keys whose flag is true, which is the form FromString reads back.
		/// </summary>
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(Dictionary<string, bool>)))
				return "";

			if (type != typeof(InstanceDescriptor) && type != typeof(string))
				return "";

			List<string> permissions = new List<string>();
			foreach (var pair in (Dictionary<string, bool>)value)
			{
				if (pair.Value)
					permissions.Add(pair.Key);
			}
			

			if (type == typeof(InstanceDescriptor))
				return new InstanceDescriptor(GetType().GetMethod("FromString"), new[] { string.Join(",", permissions.Select(i => i.ToString()).ToArray()) });

			return converter.ConvertTo(permissions, typeof(string));

		}

		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			return FromString((string)data);
		}
	}

	public sealed class URLServerNameConverter : ConfigurationConverterBase
	{
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, System.Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(string)))
				return "";

			return value;
		}

		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			// Only trailing whitespace is removed; leading characters are kept as given.
			return ((string)data).TrimEnd();
		}
	}

	public class VirtPathConverter : ConfigurationConverterBase
	{
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, System.Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(string)))
				return "";

			return value;
		}

		/// <summary>
		/// Normalizes a folder setting to a physical path ending in exactly one directory
		/// separator. It trims the text, maps "~" paths through HostingEnvironment.MapPath, and
		/// turns a bare drive such as "D:" into "D:\". It then strips "..\" and "\.." until none
		/// remain. Example: "C:\data\..\x" becomes "C:\data\x\". Blank input yields an empty
		/// string, not a lone separator.
		/// </summary>
		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			string virtPath = (string)data;

			virtPath = virtPath.Trim();
			if (string.IsNullOrEmpty(virtPath))
				return string.Empty;

			if (virtPath.StartsWith("~"))
				virtPath = HostingEnvironment.MapPath(virtPath);

			// If only disk drive, add slash
			if (virtPath.EndsWith(":"))
				virtPath += "\\";

			// remove path manipulations
			while (virtPath.IndexOf("..\\") >= 0 || virtPath.IndexOf("\\..") >= 0)
				virtPath = virtPath.Replace("..\\", string.Empty).Replace("\\..", string.Empty);

			return virtPath.TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		}
	}

	public class FileExtensionConveterter : ConfigurationConverterBase
	{
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, System.Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(string)))
				return string.Empty;

			return value;
		}

		/// <summary>
		/// Reduces the input to one extension with a leading dot. Spaces and dots are trimmed from
		/// both ends, then only the text after the last remaining dot is kept. Example: " .tar.gz "
		/// gives ".gz", and "txt" gives ".txt". An empty result, or text that
		/// Utils.VerifyPathFragment rejects, gives an empty string.
		/// </summary>
		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			string val = (string)data;
			if (string.IsNullOrEmpty(val))
				return string.Empty;

		    val = val.Trim(new [] { ' ', '.' });

			if (string.IsNullOrEmpty(val))
				return string.Empty;

			int idx = val.LastIndexOf('.');
			if (idx >= 0)
			{
				if (idx < val.Length - 1)
					val = val.Substring(idx + 1);
				else
					return string.Empty;
			}

			if (!Utils.VerifyPathFragment(val))
				return string.Empty;

			return "." + val;
		}
	}

	public class RelativeUrlFolderExcludeTrailingDotsConverter : ConfigurationConverterBase
	{
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object value, System.Type type)
		{
			if (!WhiteSpaceTrimCommaDelimitedStringCollectionConverter.ValidateType(value, typeof(string)))
				return string.Empty;

			return value;
		}

		/// <summary>
		/// Produces a relative URL folder with forward slashes, no leading or trailing separators
		/// or dots, and a single trailing "/". Backslashes become "/", "../" sequences collapse to
		/// "/", and doubled slashes merge. Example: "\docs\..\img\" trims to "docs\..\img", becomes
		/// "docs/../img", collapses to "docs/img", and returns "docs/img/".
		/// </summary>
		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			string val = (string)data;
			if (string.IsNullOrEmpty(val))
				return string.Empty;

			val = val.Trim().Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '.');
			if (string.IsNullOrEmpty(val))
				return string.Empty;

			val = val.Replace('\\', '/');

			while (val.IndexOf("/../") >= 0)
				val = val.Replace("/../", "/");
			while (val.IndexOf("../") >= 0)
				val = val.Replace("../", "/");
			while (val.IndexOf("//") >= 0)
				val = val.Replace("//", "/");

			// Trimming again after the replacements removes separators that collapsing may have
			// left at either end.
			val = val.Trim().Trim(Utils.PhysicalPathSeparatorChars);

			if (string.IsNullOrEmpty(val))
				return string.Empty;

			return val + "/";
		}
	}

	public sealed class SilverlightUploaderTempFolderConverter : VirtPathConverter
	{
		/// <summary>
		/// The word "Current", in any case, is returned as the literal "Current" instead of being
		/// treated as a path; anything else gets the base folder normalization.
		/// </summary>
		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, System.Globalization.CultureInfo ci, object data)
		{
			string val = (string)data;
			val = val.Trim();
			if (string.Compare(val, "Current", true) == 0)
				return "Current";

			return base.ConvertFrom(ctx, ci, data);
		}
	}

	/// <summary>
	/// Exposes the "value" attribute as a list produced by the comma-delimited converter.
	/// EqualValues compares two such lists through EqualLists rather than by reference.
	/// </summary>
	public class WhiteSpaceTrimCommaDelimitedValueProp : ValueCollectionElementBase
	{
		[ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
		[TypeConverter(typeof(WhiteSpaceTrimCommaDelimitedStringCollectionConverter))]
		public virtual List<string> Value
		{
			get { return (List<string>)GetPropertySafe("value"); }
			set { this["value"] = value; }
		}

		public override bool EqualValues(object o1, object o2)
		{
			return EqualLists<string>(o1, o2);
		}
	}

}
