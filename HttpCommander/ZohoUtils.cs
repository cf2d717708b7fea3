/*
 * Keeps two static lookup tables that map file extensions and language pairs to flag sets of Zoho
 * services, meaning the viewer and the Writer, Sheet and Show editors. The static constructor
 * seeds them with built-in entries and then merges in extra entries from user settings. Format
 * queries strip a leading dot, look the extension up and test single flags, so an unknown
 * extension yields None. WriteZohoEditPostHtml picks an editor for a file's extension, then writes
 * a page whose form posts itself on load with the file URL, settings keys, language and save URL.
 * The Add and Delete methods change the shared tables at runtime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.UI;
namespace HttpCommander
{
	/// <summary>
	/// Helper class for Zoho WebOffice integration
	/// </summary>
	public static class ZohoUtils
	{
		
		#region Static 
		/// <summary>
		/// Runs once, before the class is first used. Built-in entries are written first and user
		/// additions are applied afterwards through AddZohoFormat and AddZohoLang, which OR flags
		/// into existing entries instead of replacing them. For example, listing "pdf" among the
		/// Writer additions turns its Viewer entry into Viewer|Writer.
		/// </summary>
		static ZohoUtils()
		{
			//Built in formats and languages
			_zohoSupportedFormats = new Dictionary<string, ZohoServicesTypes>(19, StringComparer.OrdinalIgnoreCase);
			// The capacities are only starting sizes and the dictionaries still grow. 19 equals
			// the number of built-in extensions and 23 the number of built-in language pairs.
			// Extension keys are compared ignoring case, so "DOCX" finds the "docx" entry.
			_zohoSupportedLangs = new Dictionary<LangPair, ZohoServicesTypes>(23, new LangPairComparer());

			//Zoho Viewer
			_zohoSupportedFormats["doc"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Writer;
			_zohoSupportedFormats["docx"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Writer;
			_zohoSupportedFormats["html"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Writer;
			_zohoSupportedFormats["sxw"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Writer;
			_zohoSupportedFormats["odt"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Writer;
			_zohoSupportedFormats["rtf"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Writer;
			_zohoSupportedFormats["txt"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Writer;
			_zohoSupportedFormats["xls"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Sheet;
			_zohoSupportedFormats["xlsx"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Sheet;
			_zohoSupportedFormats["ods"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Sheet;
			_zohoSupportedFormats["sxc"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Sheet;
			_zohoSupportedFormats["csv"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Sheet;
			_zohoSupportedFormats["tsv"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Sheet;
			_zohoSupportedFormats["ppt"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Show;
			_zohoSupportedFormats["pps"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Show;
			_zohoSupportedFormats["odp"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Show;
			_zohoSupportedFormats["sxi"] = ZohoServicesTypes.Viewer | ZohoServicesTypes.Show;
			// These two are view-only, so GetFirstZohoEditor returns None for them and the edit
			// page aborts instead of posting.
			_zohoSupportedFormats["pptx"] = ZohoServicesTypes.Viewer;
			_zohoSupportedFormats["pdf"] = ZohoServicesTypes.Viewer;
			// AddZohoFormat also adds Viewer to any new key, so an extension added only as a
			// Writer format is still reported as viewable.
			foreach (var fileExt in Utils.UserSettings.ZohoViewerAdditionalFormats)
				AddZohoFormat(fileExt, ZohoServicesTypes.Viewer);

			//Zoho Writer
			foreach (var fileExt in Utils.UserSettings.ZohoWriterAdditionalFormats)
				AddZohoFormat(fileExt, ZohoServicesTypes.Writer);

			//Zoho Sheet
			foreach (var fileExt in Utils.UserSettings.ZohoSheetAdditionalFormats)
				AddZohoFormat(fileExt, ZohoServicesTypes.Sheet);

			//Zoho Show
			foreach (var fileExt in Utils.UserSettings.ZohoShowAdditionalFormats)
				AddZohoFormat(fileExt, ZohoServicesTypes.Show);

			//Zoho Languages
			_zohoSupportedLangs[new LangPair("en")] = _zohoSupportedLangs[new LangPair("da")] = _zohoSupportedLangs[new LangPair("de")] = _zohoSupportedLangs[new LangPair("es")] = //
				_zohoSupportedLangs[new LangPair("it")] = _zohoSupportedLangs[new LangPair("ja")] = _zohoSupportedLangs[new LangPair("nl")] = _zohoSupportedLangs[new LangPair("sv")] = //
					_zohoSupportedLangs[new LangPair("tr")] = _zohoSupportedLangs[new LangPair("zh", "Chinese")] = ZohoServicesTypes.All;

			// Chained assignment: each indexed entry receives the same flag value, here
			// Writer|Sheet for all three languages.
			_zohoSupportedLangs[new LangPair("pl")] = _zohoSupportedLangs[new LangPair("pt")] = _zohoSupportedLangs[new LangPair("ru")] = ZohoServicesTypes.Writer | ZohoServicesTypes.Sheet;
			_zohoSupportedLangs[new LangPair("hu")] = _zohoSupportedLangs[new LangPair("zh_CN", "Chinese (China)")] = ZohoServicesTypes.Sheet;

			_zohoSupportedLangs[new LangPair("pt_BR", "Portuguese (Brazil)")] = _zohoSupportedLangs[new LangPair("pt_EU", "Portuguese (Portugal)")] = ZohoServicesTypes.Sheet | ZohoServicesTypes.Show;

			_zohoSupportedLangs[new LangPair("bg")] = _zohoSupportedLangs[new LangPair("ca")] = _zohoSupportedLangs[new LangPair("cz", "Czech")] = //
				_zohoSupportedLangs[new LangPair("eo", "Esperanto")] = _zohoSupportedLangs[new LangPair("no")] = _zohoSupportedLangs[new LangPair("ro")] = ZohoServicesTypes.Writer;

			// No viewer language list is merged here; only the three editor lists extend the
			// language table.
			foreach (var lang in Utils.UserSettings.ZohoWriterAdditionalLangs)
				AddZohoLang(lang, ZohoServicesTypes.Writer);

			//Zoho Sheet
			foreach (var lang in Utils.UserSettings.ZohoSheetAdditionalLangs)
				AddZohoLang(lang, ZohoServicesTypes.Sheet);
			//Zoho Show
			foreach (var lang in Utils.UserSettings.ZohoShowAdditionalLangs)
				AddZohoLang(lang, ZohoServicesTypes.Show);

		}

		/// <summary>
		/// Builds a LangPair from the key as given, and if that constructor throws, retries with
		/// '_' turned into '-'. For example, "pt_BR" is tried as is and then as "pt-BR". A second
		/// failure, an empty key or a missing entry all give None.
		/// </summary>
		private static ZohoServicesTypes GetZohoServicesForLanguage(string langKey)
		{
			if (String.IsNullOrEmpty(langKey))
				return ZohoServicesTypes.None;
			var key = langKey;
			var key2 = key.Replace('_', '-');
			LangPair lp = null;
			try
			{
				lp = new LangPair(key);
			}
			catch
			{
				try
				{
					lp = new LangPair(key2);
				}
				catch
				{
					return ZohoServicesTypes.None;
				}
			}
			ZohoServicesTypes zohoTypes;
			if (_zohoSupportedLangs.TryGetValue(lp, out zohoTypes))
				return zohoTypes;
			else
				return ZohoServicesTypes.None;
		}

		/// <summary>
		/// Only leading dots are removed, so ".docx" and "..docx" both look up "docx". Null or
		/// empty input returns None without a lookup.
		/// </summary>
		private static ZohoServicesTypes GetZohoServicesForFormat(string ext)
		{
			if (String.IsNullOrEmpty(ext))
				return ZohoServicesTypes.None;
			var key = ext.TrimStart('.');
			ZohoServicesTypes extValue;
			if (_zohoSupportedFormats.TryGetValue(key, out extValue))
				return extValue;
			else
				return ZohoServicesTypes.None;
		}

		
		
		#endregion

		#region Instance

		/// <summary>
		/// Writes to response html with POST submit FORM tag working with passed params.
		/// </summary>
		/// <param name="response">Response for writing</param>
		/// <param name="fileUrl">File url for edithing</param>
		/// <param name="file">Current file</param>
		/// <param name="saveUrl">Service callback URL</param>
		public static void WriteZohoEditPostHtml(HttpResponse response, string fileUrl, AnonymFile file, string saveUrl)
		{
			// The arguments are checked before anything is written, so a failed check leaves the
			// response untouched.
			if (String.IsNullOrEmpty(fileUrl))
				throw new ArgumentNullException("fileUrl");
			if (file == null)
				throw new ArgumentNullException("file");
			if (!Path.HasExtension(file.FilePath))
				throw new ArgumentException("Not extension", "file");
			if (String.IsNullOrEmpty(saveUrl))
				throw new ArgumentNullException("saveUrl");

			
			// The extension is normalized once and reused as both the lookup key and the posted
			// "format" value. For example, "Report.XLSX" gives "xlsx".
			var extension = Path.GetExtension(file.FilePath).TrimStart('.').ToLower();
			ZohoServicesTypes editor = ZohoUtils.GetFirstZohoEditor(extension);
			if (editor == ZohoServicesTypes.None)
			{
				// For a view-only or unknown extension, a localized message is sent through
				// HttpResponseHelper.Abort and no form is written.
				HttpResponseHelper.Abort(response,
				                         String.Format(Utils.LocalizationsManager.GetString("ZohoNotSupportedEditFormatMessage"),
				                                       "<a href='http://apihelp.wiki.zoho.com/Open-Document.html' target='_self'>'Zoho supported extensions for editing'</a>"));
			}
			else
			{
				string destUrl = "";
				// Sheet and Show get their own service URLs. Writer and any other value fall
				// through to the Writer URL.
				switch (editor)
				{
					case ZohoServicesTypes.Sheet:
						{
							destUrl = Utils.UserSettings.ZohoSheetServiceUrl;
							break;
						}
					case ZohoServicesTypes.Show:
						{
							destUrl = Utils.UserSettings.ZohoShowServiceUrl;
							break;
						}
					default:
						{
							destUrl = Utils.UserSettings.ZohoWriterServiceUrl;
							break;
						}
				}
				// Discards anything already buffered so the page below is the whole response body.
				response.Clear();
				var output = new HtmlTextWriter(response.Output);
				output.RenderBeginTag(HtmlTextWriterTag.Html);
				output.RenderBeginTag(HtmlTextWriterTag.Head);
				output.RenderBeginTag(HtmlTextWriterTag.Title);
				output.Write("Zoho POST Remote Service");
				output.RenderEndTag();
				output.RenderEndTag();
				// Attributes queued with AddAttribute attach to the next tag opened, which is why
				// each attribute call comes before its RenderBeginTag. The body's onload handler
				// submits the form at once, so the browser goes straight on to the Zoho service.
				output.AddAttribute("onload", "document.getElementById('zoho_edit_form').submit()");
				output.RenderBeginTag(HtmlTextWriterTag.Body);
				output.AddAttribute("method", "post");
				output.AddAttribute(HtmlTextWriterAttribute.Id, "zoho_edit_form");
				// With the third argument set to true, the action URL is HTML-encoded in the
				// attribute.
				output.AddAttribute("action", destUrl, true);
				output.AddAttribute(HtmlTextWriterAttribute.Target, "_self");
				output.AddAttribute("accept-charset", "UTF-8");
				output.RenderBeginTag(HtmlTextWriterTag.Form);
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "url");
				// With false, the file URL is written into the attribute without encoding.
				output.AddAttribute(HtmlTextWriterAttribute.Value, fileUrl, false);
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "apikey");
				output.AddAttribute(HtmlTextWriterAttribute.Value, Utils.UserSettings.ZohoEditorAPIKey);
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "output");
				output.AddAttribute(HtmlTextWriterAttribute.Value, "editor");
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "mode");
				output.AddAttribute(HtmlTextWriterAttribute.Value, Utils.UserSettings.ZohoEditingMode);
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "filename");
				output.AddAttribute(HtmlTextWriterAttribute.Value, Path.GetFileName(file.FilePath), true);
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "lang");

				// The language comes from the current UI language and is kept only if that
				// language supports the chosen editor; otherwise "en" is posted.
				output.AddAttribute(HtmlTextWriterAttribute.Value, ZohoUtils.GetZohoLangKey(editor));

				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				// The skey field is emitted only when the setting is non-empty, so the form has
				// one field fewer without it.
				if (!String.IsNullOrEmpty(Utils.UserSettings.ZohoEditorSecretKey))
				{
					output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
					output.AddAttribute(HtmlTextWriterAttribute.Name, "skey");
					output.AddAttribute(HtmlTextWriterAttribute.Value, Utils.UserSettings.ZohoEditorSecretKey);
					output.RenderBeginTag(HtmlTextWriterTag.Input);
					output.RenderEndTag();
				}
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "id");
				// The file's key string is posted as "id" alongside the save URL.
				output.AddAttribute(HtmlTextWriterAttribute.Value, file.KeyAsString());
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "format");
				output.AddAttribute(HtmlTextWriterAttribute.Value, extension);
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				output.AddAttribute(HtmlTextWriterAttribute.Name, "saveurl");
				output.AddAttribute(HtmlTextWriterAttribute.Value, saveUrl, false);
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				// Closes the form, body and html tags in reverse order of opening. Each
				// RenderEndTag closes the most recently opened tag.
				output.RenderEndTag();
				output.RenderEndTag();
				output.RenderEndTag();
				response.ContentType = "text/html";
				response.StatusCode = 200;
			}
		}
		/// <summary>
		/// Returns editors zoho supported formats list.
		/// </summary>
		/// <returns>List of strings with zoho supported formats.</returns>
		public static List<string> GetZohoEditorFormats()
		{
			// Collects every extension whose flags share a bit with AllEditors, so view-only
			// entries such as "pdf" and "pptx" are excluded.
			var result = new List<string>();
			foreach (var format in _zohoSupportedFormats.Keys)
				if ((_zohoSupportedFormats[format] & ZohoServicesTypes.AllEditors) != ZohoServicesTypes.None)
					result.Add(format);
			return result;
		}

		/// <summary>
		/// If an extension maps to several editors, Writer is preferred over Sheet, and Sheet over
		/// Show. For example, a "csv" entry extended with Writer becomes Viewer|Sheet|Writer and
		/// returns Writer.
		/// </summary>
		public static ZohoServicesTypes GetFirstZohoEditor(string ext)
		{
			var extValue = GetZohoServicesForFormat(ext);
			if ((extValue & ZohoServicesTypes.Writer) != ZohoServicesTypes.None)
				return ZohoServicesTypes.Writer;
			else if ((extValue & ZohoServicesTypes.Sheet) != ZohoServicesTypes.None)
				return ZohoServicesTypes.Sheet;
			else if ((extValue & ZohoServicesTypes.Show) != ZohoServicesTypes.None)
				return ZohoServicesTypes.Show;
			else
				return ZohoServicesTypes.None;
		}

		/// <summary>
		/// Deletes Zoho supported language, if it was
		/// </summary>
		/// <param name="langKey"></param>
		public static void DeleteZohoLang(string langKey)
		{
			// Parses the key with the same two-step fallback as the lookup. Removing a pair that
			// is not present does nothing.
			if (String.IsNullOrEmpty(langKey))
				return;
			var key = langKey;
			var key2 = key.Replace('_', '-');
			LangPair lp = null;
			try
			{
				lp = new LangPair(key);
			}
			catch
			{
				try
				{
					lp = new LangPair(key2);
				}
				catch
				{
					return;
				}
			}
			_zohoSupportedLangs.Remove(lp);
		}

		/// <summary>
		/// Deletes Zoho supported format
		/// </summary>
		/// <param name="ext"></param>
		public static void DeleteZohoFormat(string ext)
		{
			if (String.IsNullOrEmpty(ext))
				return;
			var key = ext.TrimStart('.');
			// Removes both the key as passed and its dot-trimmed form, so ".odt" and "odt" remove
			// the same entry.
			_zohoSupportedFormats.Remove(ext);
			_zohoSupportedFormats.Remove(key);
		}

		/// <summary>
		/// Adds Zoho supported format, if it was
		/// </summary>
		/// <param name="ext"></param>
		/// <param name="zohoTypes"></param>
		public static void AddZohoFormat(string ext, ZohoServicesTypes zohoTypes)
		{
			// An empty extension is silently ignored, but an empty flag set throws, because an
			// entry with None would be reported as unsupported anyway.
			if (String.IsNullOrEmpty(ext))
				return;
			if (zohoTypes == ZohoServicesTypes.None)
				throw new ArgumentException("No Zoho services", "zohoTypes");
			var key = ext.TrimStart('.');
			ZohoServicesTypes extValue = ZohoServicesTypes.None;
			// Existing entries are merged with OR, and new entries also get Viewer. For example,
			// AddZohoFormat(".md", Writer) stores "md" as Writer|Viewer.
			if (_zohoSupportedFormats.TryGetValue(key, out extValue))
				_zohoSupportedFormats[key] = _zohoSupportedFormats[key] | zohoTypes;
			else
				_zohoSupportedFormats[key] = zohoTypes | ZohoServicesTypes.Viewer;
		}

		/// <summary>
		/// Adds Zoho supported language, if it was
		/// </summary>
		/// <param name="langKey"></param>
		/// <param name="zohoTypes"></param>
		public static void AddZohoLang(string langKey, ZohoServicesTypes zohoTypes)
		{
			if (String.IsNullOrEmpty(langKey))
				return;
			if (zohoTypes == ZohoServicesTypes.None)
				throw new ArgumentException("No Zoho services", "zohoTypes");
			// Hyphens become underscores, so "pt-BR" is stored as "pt_BR", the form used by the
			// built-in entries. If the LangPair constructor throws, the call returns without
			// adding anything.
			var key = langKey.Replace('-', '_');
			LangPair lp = null;
			try
			{
				lp = new LangPair(key);
			}
			catch
			{
				return;
			}
			ZohoServicesTypes extValue = ZohoServicesTypes.None;
			if (_zohoSupportedLangs.TryGetValue(lp, out extValue))
				_zohoSupportedLangs[lp] = _zohoSupportedLangs[lp] | zohoTypes;
			else
				_zohoSupportedLangs[lp] = zohoTypes;
		}

		/// <summary>
		/// Same merge as the overload above, but the pair also carries a display name. This
		/// overload is never used by the static constructor.
		/// </summary>
		public static void AddZohoLang(string langKey, string langName, ZohoServicesTypes zohoTypes)
		{
			if (String.IsNullOrEmpty(langKey))
				return;
			if (zohoTypes == ZohoServicesTypes.None)
				throw new ArgumentException("No Zoho services", "zohoTypes");
			var key = langKey.Replace('-', '_');
			LangPair lp = null;
			try
			{
				lp = new LangPair(key, langName);
			}
			catch
			{
				return;
			}
			ZohoServicesTypes extValue = ZohoServicesTypes.None;
			if (_zohoSupportedLangs.TryGetValue(lp, out extValue))
				_zohoSupportedLangs[lp] = _zohoSupportedLangs[lp] | zohoTypes;
			else
				_zohoSupportedLangs[lp] = zohoTypes;
		}

		public static bool IsZohoSupportedFormat(string ext)
		{
			return GetZohoServicesForFormat(ext) != ZohoServicesTypes.None;
		}
		public static bool IsZohoViewerFormat(string ext)
		{
			return (GetZohoServicesForFormat(ext) & ZohoServicesTypes.Viewer) != ZohoServicesTypes.None;
		}
		/// <summary>
		/// Performs up to three separate table lookups and stops at the first editor found.
		/// </summary>
		public static bool IsZohoEditorFormat(string ext)
		{
			return IsZohoWriterFormat(ext) || IsZohoSheetFormat(ext) || IsZohoShowFormat(ext);
		}
		public static bool IsZohoWriterFormat(string ext)
		{
			return (GetZohoServicesForFormat(ext) & ZohoServicesTypes.Writer) != ZohoServicesTypes.None;
		}
		public static bool IsZohoSheetFormat(string ext)
		{
			return (GetZohoServicesForFormat(ext) & ZohoServicesTypes.Sheet) != ZohoServicesTypes.None;
		}
		public static bool IsZohoShowFormat(string ext)
		{
			return (GetZohoServicesForFormat(ext) & ZohoServicesTypes.Show) != ZohoServicesTypes.None;
		}


		public static string GetZohoLangKey(ZohoServicesTypes zohoTypes)
		{
			return ZohoUtils.GetZohoLangKey(Utils.CurrentLanguage, zohoTypes);
		}

		/// <summary>
		/// Falls back to "en" for empty names, unconvertible names and unsupported pairs. The
		/// special names "Esperanto", "Chinese", "Czech" and the Portuguese and Chinese variants
		/// return fixed keys without consulting the table or zohoTypes.
		/// </summary>
		public static string GetZohoLangKey(string langName, ZohoServicesTypes zohoTypes)
		{
			if (String.IsNullOrEmpty(langName))
				return "en";
			var name = langName.Trim();
			if (String.IsNullOrEmpty(name))
				return "en";
			if (langName.Equals("Esperanto", StringComparison.InvariantCultureIgnoreCase))
				return "eo";
			if (langName.Equals("Chinese", StringComparison.InvariantCultureIgnoreCase))
				return "zh";
			if (langName.Equals("Czech", StringComparison.InvariantCultureIgnoreCase))
				return "cz";
			if (langName.StartsWith("Portuguese") && langName.Contains("Brazil"))
				return "pt_BR";
			if (langName.StartsWith("Portuguese") && (langName.Contains("Portugal") || langName.Contains("Europe")))
				return "pt_EU";
			if (langName.StartsWith("Chinese") && langName.Contains("China"))
				return "zh_CN";

			CultureInfo info = null;
			try
			{
				var converter = new CultureInfoConverter();
				// CultureInfoConverter turns the name into a CultureInfo. Any exception from the
				// conversion or the cast sends the method back to "en".
				var created = converter.ConvertFromString(langName);
				info = (CultureInfo) created;
			}
			catch
			{
				return "en";
			}

			LangPair lp = null;
			try
			{
				// The culture name is turned into the stored key form. For example, "de-DE"
				// becomes "de_DE" and "de" stays "de".
				lp = new LangPair(info.Name.Replace('-', '_'), name);
			}
			catch
			{
				return "en";
			}
			ZohoServicesTypes extValue;
			if (!_zohoSupportedLangs.TryGetValue(lp, out extValue))
				extValue = ZohoServicesTypes.None;
			// The key is returned only if the entry shares a flag with zohoTypes. For example,
			// "ru" maps to Writer|Sheet, so asking for Show gives "en" while asking for Sheet
			// gives "ru".
			return ((extValue & zohoTypes) != ZohoServicesTypes.None) ? lp.Key : "en";
		}

		#endregion

		#region Statics

		/// <summary>
		/// Both tables are shared by every method in the class. They are filled by the static
		/// constructor and changed afterwards by the Add and Delete methods.
		/// </summary>
		private static Dictionary<string, ZohoServicesTypes> _zohoSupportedFormats;
		private static Dictionary<LangPair, ZohoServicesTypes> _zohoSupportedLangs;

		#endregion
	}
}
