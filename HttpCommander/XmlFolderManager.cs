/*
 * Keeps the folder list in memory and mirrors it to one XML file with a Folders root. The
 * constructor loads the file once. Each add, delete and update changes the list and then rewrites
 * the whole file through SaveToXml. GetFolders(userName, groups) selects the folders whose user or
 * group permissions match the caller by exact name ignoring case, or by regular expression.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace HttpCommander
{
	public class XmlFolderManager : IFolderManager
	{
		private XmlSerializer serializer;
		private string dataFile;
	    private List<Folder> folders = new List<Folder>();

		public XmlFolderManager(string dataFilePath)
		{
			dataFile = dataFilePath;
			// The serializer is built for List<Folder> and is used for both reading and writing.
			this.serializer = new XmlSerializer(typeof(List<Folder>), new XmlRootAttribute("Folders"));
			LoadFromXml();
		}

		private void LoadFromXml()
		{
			try
			{
				if (File.Exists(this.dataFile))
				{
					using (XmlTextReader xr = new XmlTextReader(this.dataFile))
					{
						// When no file exists, the list stays empty and the first save creates the
						// file.
						this.folders = (List<Folder>)this.serializer.Deserialize(xr);
					}
				}
			}
			catch (Exception ex)
			{
			    Utils.LogError(ex);
			    // The stored file could not be read; keep it as it is and do not write over it.
			    this.dataFile = null;
			}
		}

		public void SaveToXml()
		{			
			// dataFile is null only after a failed load, so later changes stay in memory only.
			if (dataFile == null) return;
			// Permissions of the newer folder API (UserPermissions, GroupPermissions) are kept in this file as Permission.
			foreach (Folder f in this.folders)
			{
				// Any permission whose type is not exactly Permission is rebuilt as a plain
				// Permission through a JSON round trip, so the serializer built for List<Folder>
				// meets only the Permission type. The in-memory lists are replaced as well.
				f.UserPermissions = f.UserPermissions.ConvertAll(p => p.GetType() == typeof(Permission) ? p : JsonConvert.DeserializeObject<Permission>(JsonConvert.SerializeObject(p)));
				f.GroupPermissions = f.GroupPermissions.ConvertAll(p => p.GetType() == typeof(Permission) ? p : JsonConvert.DeserializeObject<Permission>(JsonConvert.SerializeObject(p)));
			}
			using (MemoryStream ms = new MemoryStream())
			{
				XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
				// An empty prefix and namespace drop the default xsi and xsd declarations from the
				// root element.
				ns.Add(string.Empty, string.Empty);
				this.serializer.Serialize(ms, this.folders, ns);
				File.WriteAllText(this.dataFile, Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
			}
		}

		public List<Folder> GetFolders()
		{	
			return this.folders;
		}

		public List<Folder> GetFolders(string userName, List<string> groups)
		{
			List<Folder> revFolders = new List<Folder>();
			foreach (Folder f in this.folders)
			{
				foreach (Permission perm in f.UserPermissions)
				{
					// A name containing "regex:" is used as a pattern after its first six
					// characters. For example, "regex:^adm" becomes "^adm", which matches "Admin"
					// ignoring case. Any other name must equal the user name ignoring case.
					bool match = perm.IdentityName.ToLower().Contains("regex:") ?
						Regex.Match(userName, perm.IdentityName.Substring(6),
								RegexOptions.IgnoreCase).Success :
						String.Compare(userName, perm.IdentityName, true) == 0;
					if (match)
					{
						// Contains uses Folder.Equals, so a folder matched by several permissions,
						// or another folder with the same name, is added once.
						if (!revFolders.Contains(f))
							revFolders.Add(f);
					}
				}

				foreach (Permission perm in f.GroupPermissions)
				{
					foreach (var groupName in groups)
					{
						bool match = perm.IdentityName.ToLower().Contains("regex:") ?
							Regex.Match(groupName, perm.IdentityName.Substring(6),
									RegexOptions.IgnoreCase).Success :
							String.Compare(groupName, perm.IdentityName, true) == 0;
						if (match)
						{
						    // Set on Utils for each match, so after the call it holds the last
						    // group matched in the loop order.
						    Utils.MatchedGroup = groupName;
							if (!revFolders.Contains(f))
								revFolders.Add(f);
						}
					}
				}
			}
			return revFolders;
		}

		public void AddFolder(Folder folder)
		{
		    folders.Add(folder);
		    SaveToXml();
		}

	    public void AddFolder(string data)
	    {
	        Folder folder = JsonConvert.DeserializeObject<Folder>(data);
            folders.Add(folder);
            SaveToXml();
        }

		public void DeleteFolder(string folderName)
		{
			// The name is compared ignoring case. When no folder matches, the localized error is
			// thrown before anything is saved.
			Folder folder = folders.Find(f =>  f.Name.Equals(folderName, StringComparison.OrdinalIgnoreCase));
			if (folder != null)
				folders.Remove(folder);
			else
				throw new Exception(Utils.LocalizationsManager.GetString("AdminFoldersFolderNotFound"));
            SaveToXml();
		}
        
        public void UpdateFolder(Folder folder)
		{
		    // IndexOf finds the stored folder with the same name ignoring case, through
		    // Folder.Equals, and the new object replaces it in the same position. The folder must
		    // already be in the list; otherwise i is -1 and RemoveAt throws.
		    int i = folders.IndexOf(folder);
		    folders.RemoveAt(i);
			folders.Insert(i, folder);
            SaveToXml();
		}

        public void UpdateFolder(string data)
        {
            Folder folder = JsonConvert.DeserializeObject<Folder>(data);

            int i = folders.IndexOf(folder);
            folders.RemoveAt(i);
            folders.Insert(i, folder);
            SaveToXml();
        }
	}
}
