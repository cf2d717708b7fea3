/*
 * Loads a Properties document from an XML file once, at construction, and answers lookups against
 * it: a file type and icon for an extension, a MIME type for an extension, and the list of all
 * known extensions. If the file is missing or fails to load, the error is logged and the empty
 * lists stay, so every lookup returns its default.
 */
using System;

using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace HttpCommander
{
	public class PropertyManager
	{

		private XmlSerializer serializer;
		private string dataFile;
		private Properties properties = new Properties();

		public PropertyManager(string dataFilePath)
		{
			dataFile = dataFilePath;

			serializer = new XmlSerializer(typeof(Properties));

			LoadFromXml();

		}

		private void LoadFromXml()
		{
			try
			{
				if (File.Exists(dataFile))
				{
					using (XmlTextReader reader = new XmlTextReader(dataFile))
					{
						// With no resolver, external resources referenced by the XML are not
						// fetched.
						reader.XmlResolver = null;
						properties = (Properties)serializer.Deserialize(reader);
					}
				}
			}
			catch (Exception ex)
			{
				Utils.LogError(ex);
			}
		}

		public FileType GetFileType(string fileExtension)
		{
			var fileType = properties.FileTypes.Find(delegate (FileType type)
			{
				// All dots are removed and the result is uppercased, so ".jpg" matches a stored
				// "JPG"; stored file type extensions must be uppercase.
				return (type.Extensions.Contains(fileExtension.Replace(".", "").ToUpper()));
			});
			if (fileType != null)
				return fileType;
			else
				return new FileType() { Icon = "file.png", Type = "Unknown file type" };
		}

		public string GetMimeType(string fileExtension)
		{
			var mimeType = properties.MimeTypes.Find(delegate (MimeType type)
			{
				// MIME type extensions are compared lowercased, so they must be stored in
				// lowercase.
				return (type.Extensions.Contains(fileExtension.Replace(".", "").ToLower()));
			});
			// A match with an empty Name also falls back to the generic binary type.
			if (mimeType != null && !String.IsNullOrEmpty(mimeType.Name))
				return mimeType.Name;
			else
				return "application/octet-stream";
		}

		public List<string> GetKnownExtensions()
		{
			var extensions = new List<string>();
			foreach (MimeType type in properties.MimeTypes)
			{
				// Extensions are taken only from MIME types, and repeats are kept.
				extensions.AddRange(type.Extensions);
			}
			return extensions;
		}
	}
	public class Properties
	{
		public List<FileType> FileTypes = new List<FileType>();
		public List<MimeType> MimeTypes = new List<MimeType>();
	}
	public class FileType
	{
		public string Type;
		public string Icon;
		public List<string> Extensions = new List<string>();

		/// <summary>The small icon, under Images/ext/.</summary>
		public string getIcon()
		{
			return Icon;
		}

		/// <summary>The icon of the icon set (settings UI.IconSetPath, UI.IconSetExt), under Images/ext/.</summary>
		public string getNormalIcon()
		{
			// Joins the configured icon set path, the icon's base name and the set's extension;
			// for example, Icon "pdf.png" becomes path + "pdf" + ext.
			return Utils.UserSettings.UI.IconSetPath.Value + System.IO.Path.GetFileNameWithoutExtension(Icon) + Utils.UserSettings.UI.IconSetExt.Value;
		}
	}
	public class MimeType
	{
		public string Name;
		public List<string> Extensions = new List<string>();
	}
}
