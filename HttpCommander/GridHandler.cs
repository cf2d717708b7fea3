/*
 * Serves folder listings and file searches to a client grid over Ext.Direct, with replies as JSON
 * objects. Load returns the rows of one folder: an up-link row, the visible subfolders and the
 * allowed files, each with only the columns the user's settings enable. Search returns up to 20
 * matching files at a time across one or all assigned folders. For each top folder it uses a
 * SearchFiles instance that keeps a stack of PathPart cursors, so a later call can resume after
 * the last returned file in either direction. Both methods read settings, permissions and paths
 * through Utils.
 */
using System;
using Ext.Direct;
using System.Text;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace HttpCommander
{
    /// <summary>
    /// Ext.Direct exposes the DirectMethod members of this class to the client under the action
    /// name Grid. IRequiresSessionState makes ASP.NET give the handler read-write session state.
    /// </summary>
    [DirectAction("Grid")]
	public class
		GridHandler
		:
		DirectHandler, IRequiresSessionState
	{
        /// <summary>
        /// Gets the name of the provider. Can be used when generating the API declarations.
        /// </summary>
        /// <value></value>
        public override string ProviderName
        {
            get { return "HttpCommander.Remote.GridHandler"; }
        }

        /// <summary>
        /// Gets the namespace within client-side DirectProxy object will be created. Can be used when generating the API declarations.
        /// </summary>
        /// <value></value>
        public override string Namespace
        {
            get { return "HttpCommander"; }
        }

		/// <summary>
		/// Returns total, data, success and msg for the grid. The id root lists the assigned
		/// folders. Any other id is a virtual path that is resolved, checked for existence and
		/// listed, and that reply also carries the folder's permissions serialized as a JSON
		/// string.
		/// </summary>
		[DirectMethod]
		public JObject Load(string order, string direction, string id)
		{
			var message = string.Empty;
			bool success = true;

			var files = new JArray();
			// At root each assigned folder becomes a rootfolder row with an empty path, so the
			// client addresses it by its name. A failure while enumerating keeps the rows built so
			// far and reports success false with the exception message.
			if (id == "root")
			{
				try
				{
                    foreach (Folder f in Utils.AssignedFolders)
                    {
                        JObject root = new JObject(
                            new JProperty("path", string.Empty),
                            new JProperty("name", f.Name),
                            new JProperty("icon", "Images/folderftp.png"),
                            new JProperty("rowtype", "rootfolder"));
                        files.Add(root);
                    }
                }
				catch (Exception ex)
				{
					Utils.LogError(ex);
					success = false;
					message = ex.Message;
				}
				var result = new JObject(
					new JProperty("total", files.Count),
					new JProperty("data", files),
					new JProperty("success", success),
					new JProperty("msg", message)
				);

				return result;
			}
			else
			{
                // Unknown order values match no branch and keep name ascending. The date, type,
                // size and name orders each map to a FileSystemInfo comparer: DESC selects the
                // descending one and any other direction the ascending one.
                IComparer<FileSystemInfo> sortCmp = new NameComparerAsc();
                bool? metaAsc = null;
                if (order == "datemodified")
                {
                    if (direction == "DESC")
                        sortCmp = new DateComparerDesc();
                    else
                        sortCmp = new DateComparerAsc();
                }
                else if (order == "datecreated")
                {
                    if (direction == "DESC")
                        sortCmp = new DateCreatedComparerDesc();
                    else
                        sortCmp = new DateCreatedComparerAsc();
                }
                else if (order == "dateaccessed")
                {
                    if (direction == "DESC")
                        sortCmp = new DateAccessedComparerDesc();
                    else
                        sortCmp = new DateAccessedComparerAsc();
                }
                else if (order == "type")
                {
                    if (direction == "DESC")
                        sortCmp = new TypeComparerDesc();
                    else
                        sortCmp = new TypeComparerAsc();
                }
                else if (order == "size")
                {
                    if (direction == "DESC")
                        sortCmp = new SizeComparerDesc();
                    else
                        sortCmp = new SizeComparerAsc();
                }
                else if (order == "name")
                {
                    if (direction == "DESC")
                        sortCmp = new NameComparerDesc();
                    else
                        sortCmp = new NameComparerAsc();
                }
                else if (Utils.UserSettings.MetaDataTitlesInGrid.Contains(order.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    if (direction == "DESC")
                        metaAsc = true;
                    else
                        metaAsc = false;
                    sortCmp = null;
                }
                bool showMetaDataInGrid = Utils.UserSettings.ShowMetaDataInGrid;

                // GetFullPath maps the virtual id to a physical path. A missing folder goes
                // straight to the access-denied message below and leaves currentPermission null,
                // which serializes to the JSON text null.
                string p = Utils.GetFullPath(id);

                Permission currentPermission = null;
                if (Directory.Exists(p))
                {
                    // The open is logged only for folders that exist, before listing starts, so it
                    // is recorded even if listing later fails.
                    Log.OnOpenFolder(id);

                    try
                    {
                        // A bare drive such as C: gets a trailing backslash, so DirectoryInfo
                        // refers to the drive root rather than the current directory on that
                        // drive.
                        var di = new DirectoryInfo(p.EndsWith(":") ? p + "\\" : p);
                        currentPermission = Utils.GetCurrentPermission(p);
                        // The .. row is added first and carries the listed folder's own dates.
                        // Each optional column is added only when AvaliableColumnsInList enables
                        // it.
                        var j2 = new JObject(
                            new JProperty("path", string.Empty),
                            new JProperty("name", ".."),
                            new JProperty("icon", "Images/up.png"),
                            new JProperty("rowtype", "uplink"));

                        if (Utils.UserSettings.AvaliableColumnsInList["size"])
                            j2.Add(new JProperty("size", string.Empty));
                        if (Utils.UserSettings.AvaliableColumnsInList["type"])
                            j2.Add(new JProperty("type", "Folder"));
                        if (Utils.UserSettings.AvaliableColumnsInList["datemodified"])
                            j2.Add(new JProperty("datemodified", Utils.DateToTimestamp(di.LastWriteTime)));
                        if (Utils.UserSettings.AvaliableColumnsInList["datecreated"])
                            j2.Add(new JProperty("datecreated", Utils.DateToTimestamp(di.CreationTime)));
                        if (Utils.UserSettings.AvaliableColumnsInList["dateaccessed"])
                            j2.Add(new JProperty("dateaccessed", Utils.DateToTimestamp(di.LastAccessTime)));
                        // Metadata for the up-link row is best effort: an error is swallowed and
                        // the row is kept without the remaining metadata columns.
                        try
                        {
                            if (showMetaDataInGrid)
                            {
                                foreach (string m in Utils.UserSettings.MetaDataTitlesInGrid)
                                {
                                    string m2 = m;
                                    if (Utils.UserSettings.AvaliableColumnsInList[m2])
                                        j2.Add(new JProperty(m2.ToLowerInvariant(), Utils.GetMetaDataValue(di, m2)));
                                }
                            }
                        }
                        catch (Exception) { }
                        files.Add(j2);

                        // ListFolders and ListFiles gate the two sections independently, so a user
                        // may see files without subfolders or the reverse.
                        if (currentPermission.ListFolders)
                        {
                            DirectoryInfo[] dis = di.GetDirectories();
                            string[] metaVals2 = null;
                            // For the size and type orders, folders are left in the order
                            // GetDirectories returns; only files are sorted by those comparers.
                            if (sortCmp != null && order != "size" && order != "type")
                                Array.Sort(dis, sortCmp);
                            else if (metaAsc.HasValue && showMetaDataInGrid)
                            {
                                // MetaDataValues gives one value per folder. Array.Sort with keys
                                // and items reorders the values and the folders together, so
                                // metaVals2[k] stays the value for dis[k].
                                metaVals2 = Utils.MetaDataValues(dis, order);
                                Array.Sort(metaVals2, dis, new MetaDataTitleComparer(metaAsc.Value));
                            }
                            foreach (DirectoryInfo fii in dis)
                            {
                                // Hidden-attribute filtering runs after sorting and only skips
                                // rows; it leaves the positions in dis unchanged, and the metadata
                                // lookup below depends on those positions.
                                if (Utils.UserSettings.IsHideFileWithAttributes &&
                                    (fii.Attributes & Utils.UserSettings.HideFilesWithAttributes) != 0)
                                    continue;

                                var j3 = new JObject(
                                    new JProperty("path", fii.Name),
                                    new JProperty("name", fii.Name),
                                    new JProperty("icon", "Images/folder.png"),
                                    new JProperty("rowtype", "folder"));

                                if (Utils.UserSettings.AvaliableColumnsInList["size"])
                                    j3.Add(new JProperty("size", string.Empty));
                                if (Utils.UserSettings.AvaliableColumnsInList["type"])
                                    j3.Add(new JProperty("type", "Folder"));
                                if (Utils.UserSettings.AvaliableColumnsInList["datemodified"])
                                    j3.Add(new JProperty("datemodified",
                                                         Utils.DateToTimestamp(fii.LastWriteTime)));
                                if (Utils.UserSettings.AvaliableColumnsInList["datecreated"])
                                    j3.Add(new JProperty("datecreated",
                                                         Utils.DateToTimestamp(fii.CreationTime)));
                                if (Utils.UserSettings.AvaliableColumnsInList["dateaccessed"])
                                    j3.Add(new JProperty("dateaccessed",
                                                         Utils.DateToTimestamp(fii.LastAccessTime)));
                                if (showMetaDataInGrid)
                                {
                                    // IndexOf finds the row's position in the sorted array so the
                                    // value computed for the sort column can be reused; other
                                    // metadata titles are read per folder with GetMetaDataValue.
                                    int j = Array.IndexOf(dis, fii);
                                    foreach (string m in Utils.UserSettings.MetaDataTitlesInGrid)
                                    {
                                        string m2 = m;
                                        if (Utils.UserSettings.AvaliableColumnsInList[m2])
                                        {
                                            if (metaVals2 != null && m2.Equals(order, StringComparison.InvariantCultureIgnoreCase))
                                                j3.Add(new JProperty(m2, metaVals2[j]));
                                            else
                                                j3.Add(new JProperty(m2, Utils.GetMetaDataValue(fii, m2)));
                                        }
                                    }
                                }
                                files.Add(j3);
                            }
                        }

                        if (currentPermission.ListFiles)
                        {
                            // File rows follow all folder rows in the reply. Here every comparer
                            // applies, including size and type.
                            FileInfo[] fis = di.GetFiles();
                            string[] metaVals2 = null;
                            if (sortCmp != null)
                                Array.Sort(fis, sortCmp);
                            else if (metaAsc.HasValue && showMetaDataInGrid)
                            {
                                metaVals2 = Utils.MetaDataValues(fis, order);
                                Array.Sort(metaVals2, fis, new MetaDataTitleComparer(metaAsc.Value));
                            }
                            foreach (FileInfo fii in fis)
                            {
                                if (Utils.UserSettings.IsHideFileWithAttributes &&
                                    (fii.Attributes & Utils.UserSettings.HideFilesWithAttributes) != 0)
                                    continue;

                                // Files whose extension the permission does not allow are left out
                                // entirely. The extension also selects the icon and the type text
                                // through PropertiesManager.
                                if (!Utils.IsExtensionAllowed(currentPermission, fii.Extension, false)) continue;
                                FileType ft = Utils.PropertiesManager.GetFileType(fii.Extension);
                                var j3 = new JObject(
                                    new JProperty("path", fii.Name),
                                    new JProperty("name", fii.Name),
                                    new JProperty("icon", "Images/ext/" + ft.Icon),
                                    new JProperty("rowtype", "file"));

                                if (Utils.UserSettings.AvaliableColumnsInList["size"])
                                    j3.Add(new JProperty("size", fii.Length.ToString()));
                                if (Utils.UserSettings.AvaliableColumnsInList["type"])
                                    j3.Add(new JProperty("type", ft.Type));

                                if (Utils.UserSettings.AvaliableColumnsInList["datemodified"])
                                    j3.Add(new JProperty("datemodified",
                                                         Utils.DateToTimestamp(fii.LastWriteTime)));
                                if (Utils.UserSettings.AvaliableColumnsInList["datecreated"])
                                    j3.Add(new JProperty("datecreated",
                                                         Utils.DateToTimestamp(fii.CreationTime)));
                                if (Utils.UserSettings.AvaliableColumnsInList["dateaccessed"])
                                    j3.Add(new JProperty("dateaccessed",
                                                         Utils.DateToTimestamp(fii.LastAccessTime)));
                                if (showMetaDataInGrid)
                                {
                                    int j = Array.IndexOf(fis, fii);
                                    foreach (string m in Utils.UserSettings.MetaDataTitlesInGrid)
                                    {
                                        string m2 = m;
                                        if (Utils.UserSettings.AvaliableColumnsInList[m2])
                                        {
                                            if (metaVals2 != null && m2.Equals(order, StringComparison.InvariantCultureIgnoreCase))
                                                j3.Add(new JProperty(m2, metaVals2[j]));
                                            else
                                                j3.Add(new JProperty(m2, Utils.GetMetaDataValue(fii, m2)));
                                        }
                                    }
                                }

                                files.Add(j3);
                            }
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // An access error puts the requested virtual id into a localized message,
                        // while other errors pass the exception text through. Rows gathered before
                        // the error stay in the reply.
                        Utils.LogError(ex);
                        success = false;
                        message = string.Format(Utils.LocalizationsManager.GetString("CommonGridAccessDenied"), id);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogError(ex);
                        success = false;
                        message = ex.Message;
                    }
                }
                else
                {
                    success = false;
                    message = string.Format(Utils.LocalizationsManager.GetString("CommonGridAccessDenied"), id);
                }
				// Nothing was added when the folder is missing or listing failed before the ..
				// row. A placeholder .. row stamped with the current time is then returned, so the
				// grid still has an up-link.
				if (files.Count == 0)
				{
					var j2 = new JObject(
						new JProperty("path", string.Empty),
						new JProperty("name", ".."),
						new JProperty("icon", "Images/up.png"),
						new JProperty("rowtype", "uplink"));

                    if (Utils.UserSettings.AvaliableColumnsInList["size"])
                        j2.Add(new JProperty("size", string.Empty));
                    if (Utils.UserSettings.AvaliableColumnsInList["type"])
                        j2.Add(new JProperty("type", "Folder"));
                    if (Utils.UserSettings.AvaliableColumnsInList["datemodified"])
                        j2.Add(new JProperty("datemodified", Utils.DateToTimestamp(DateTime.Now)));
                    if (Utils.UserSettings.AvaliableColumnsInList["datecreated"])
                        j2.Add(new JProperty("datecreated", Utils.DateToTimestamp(DateTime.Now)));
                    if (Utils.UserSettings.AvaliableColumnsInList["dateaccessed"])
                        j2.Add(new JProperty("dateaccessed", Utils.DateToTimestamp(DateTime.Now)));
                    try
                    {
                        if (showMetaDataInGrid)
                        {
                            foreach (string m in Utils.UserSettings.MetaDataTitlesInGrid)
                            {
                                string m2 = m;
                                if (Utils.UserSettings.AvaliableColumnsInList[m2])
                                    j2.Add(new JProperty(m2.ToLowerInvariant(), string.Empty));
                            }
                        }
                    }
                    catch (Exception) { }
                    files.Add(j2);
				}

				// permissions is a JSON string nested inside the JSON reply, so the client has to
				// parse it a second time.
				JObject o = new JObject(
					new JProperty("total", files.Count),
					new JProperty("data", files),
					new JProperty("permissions", Newtonsoft.Json.JsonConvert.SerializeObject(currentPermission)),
					new JProperty("success", success),
					new JProperty("msg", message));

				return o;
			}
		}

		/// <summary>
		/// Returns up to 20 files whose names match searchPattern, as total and data. baseTopFolder
		/// and baseFilePath identify the last file of a previous page. The search continues after
		/// that file going forward, or before it when direction is backwards.
		/// </summary>
		[DirectMethod]
		public JObject Search(string searchPattern, string id, string baseTopFolder,
			string baseFilePath, string direction)
		{
			// When the user's toolbar settings contain search: false, the reply is empty and
			// carries no success or msg fields.
			if (Utils.UserSettings.ToolbarInfo.Contains("search: false"))
			{
				return new JObject(
					new JProperty("total", 0),
					new JProperty("data", new JArray())
					);
			}

			// A pattern without wildcards becomes a substring match, so report becomes *report*.
			// Patterns containing * or ? go to Directory.GetFiles unchanged.
			if (!(searchPattern.Contains('*') || searchPattern.Contains('?')))
				searchPattern = "*" + searchPattern + "*";
			// An empty or unparsable baseTopFolder leaves topFolder at -1. The search then starts
			// at the first top folder going forward, or at the last one going backwards.
			int topFolder = -1;
			try {
				if (!string.IsNullOrEmpty(baseTopFolder))
					topFolder = int.Parse(baseTopFolder);
			} catch {}
			// Any direction other than backwards searches forward.
			bool forward = (direction != "backwards");

			var physicalPaths = new List<string>();
			var virtualPaths = new List<string>();
			// Physical and virtual paths are kept in parallel lists with matching indices; that
			// index is what each result carries as topFolder.
			if (id == "root")
			{
				foreach (Folder f in Utils.AssignedFolders)
				{
					physicalPaths.Add(Utils.GetResultantPath(f.Location));
					virtualPaths.Add(f.Name);
				}
			}
			else
			{
				physicalPaths.Add(Utils.GetFullPath(id));
				virtualPaths.Add(id);
			}

			JArray result = new JArray();
			SearchFiles search = new SearchFiles();
			// The 20-file budget is shared by all top folders. Each SearchFiles run receives only
			// what is left, and the loop stops once the budget is used up.
			int maxFileNumber = 20;
			int processedFileNumber = 0;

			int iFolder;
			// An in-range topFolder resumes there. Example: with three assigned folders,
			// baseTopFolder 1 and a forward search, folders 1 and 2 are searched and folder 0 is
			// not.
			if (0 <= topFolder && topFolder < physicalPaths.Count)
				iFolder = topFolder;
			else if (forward)
				iFolder = 0;
			else
				iFolder = physicalPaths.Count - 1;

			int delta = (forward ? 1 : -1);
			for (int iFolder2 = iFolder; 0 <= iFolder2 && iFolder2 < physicalPaths.Count; iFolder2 += delta)
			{
				if (processedFileNumber >= maxFileNumber)
					break;

				string physicalPath = physicalPaths[iFolder2];
				// Drive roots get a backslash here too, so the search starts at the drive root.
				if (physicalPath.EndsWith(":"))
					physicalPath += "\\";

				string virtualPath = virtualPaths[iFolder2];
				if (!Directory.Exists(physicalPath))
					continue;

				try
				{
					// baseFilePath applies only to the folder the previous page ended in; every
					// other folder is searched in full. An error in one folder is ignored so the
					// others are still searched, and results it already appended to the shared
					// array remain.
					search.init(physicalPath, virtualPath, searchPattern, iFolder2,
						(iFolder2 == topFolder ? baseFilePath : null),
						maxFileNumber - processedFileNumber, forward, result);
					search.run();
				}
				catch (Exception) { }

				// search is reused across folders and init resets its counter, so
				// ProcessedFileNumber counts this folder's files only.
				processedFileNumber += search.ProcessedFileNumber;
			}

			if (!forward)
			{
				// A backward search collects files in reverse order. Swapping from both ends
				// toward the middle restores forward order: five rows swap 0 with 4 and 1 with 3,
				// and row 2 stays.
				for (int i = 0; i < result.Count/2; i++)
				{
					JToken temp = result[i];
					result[i] = result[result.Count-(i+1)];
					result[result.Count-(i+1)] = temp;
				}
			}

			var retVal = new JObject(
				new JProperty("total", result.Count),
				new JProperty("data", result)
				);

			return retVal;
		}

		/// <summary>
		/// Depth-first walk of one top folder. pathComponents is a stack from the top folder down
		/// to the folder being searched; each PathPart holds that folder's sorted file and
		/// subfolder lists and a cursor into each. Forward visits a folder's files and then its
		/// subfolders. Backward visits subfolders first, in reverse, then files, which yields the
		/// forward sequence reversed. init must be called before run, and matches are appended to
		/// the caller's array.
		/// </summary>
		private class SearchFiles
		{
			string physicalPath;
			string virtualPath;
			string searchPattern;
			int topFolder;
			string baseFilePath;
			int maxFileNumber;
			bool forward;
			JArray result;

			/// <summary>
			/// Count of files added during the current run, compared against maxFileNumber.
			/// </summary>
			int processedFileNumber;

			/// <summary>
			/// Permission of the top folder, read once in run and applied to every subfolder
			/// reached from it.
			/// </summary>
			Permission perms;
			List<PathPart> pathComponents;

			/// <summary>
			/// Resets all per-run state, so one instance can be reused for several top folders in
			/// turn.
			/// </summary>
			public void init(string physicalPath, string virtualPath, string searchPattern, int topFolder, string baseFilePath,
				int maxFileNumber, bool forward, JArray result)
			{
				this.physicalPath = physicalPath;
				this.virtualPath = virtualPath;
				this.searchPattern = searchPattern;
				this.topFolder = topFolder;
				this.baseFilePath = baseFilePath;
				this.maxFileNumber = maxFileNumber;
				this.forward = forward;
				this.result = result;

				this.processedFileNumber = 0;
				perms = null;
				pathComponents = new List<PathPart>();
			}

			/// <summary>
			/// The top folder is the bottom entry of the stack. addBaseFileFolders reads the last
			/// entry, so the top folder must be pushed first.
			/// </summary>
			private void addTopFolder()
			{
				PathPart f = new PathPart();
				f.physPath = physicalPath;
				f.virtPath = virtualPath;
				pathComponents.Add(f);
			}

			private void addBaseFileFolders()
			{
				// Rebuilds the stack down to the saved file's folder. Each ancestor gets
				// folderName, which folders() uses to place its subfolder cursor; going forward,
				// ancestors' files are marked done because they come before the descent. The
				// deepest entry gets fileName; going backwards, its subfolders are marked done
				// because in that order they come before its files. perms must already be set.
				if (string.IsNullOrEmpty(baseFilePath)) return;

				// baseFilePath is the complete virtual path with filename.
				// If search order backwards,  we have to search the folder of the file first.
				// If search order forwards, we have to skip all files before the file.

				string fileName = null;
				string baseFolderPath = null;
				string virPath = virtualPath.EndsWith("/") ? virtualPath : virtualPath + "/";

				// Example: virtualPath Docs and baseFilePath Docs/a/b/x.txt give virPath Docs/,
				// fileName x.txt and baseFolderPath Docs/a/b/.
				int lastSlash = baseFilePath.LastIndexOf('/');
				if (lastSlash < 0) return;

				fileName = baseFilePath.Substring(lastSlash + 1);
				baseFolderPath = baseFilePath.Substring(0, lastSlash + 1); // with trailing slash
				if (string.IsNullOrEmpty(baseFolderPath)) return;
				if (!baseFolderPath.EndsWith("/"))
					baseFolderPath += '/'; // for sure

				// Check if baseFolderPath is looking for a sub folder of the topFolder
				if (!baseFolderPath.StartsWith(virPath, StringComparison.OrdinalIgnoreCase)) return;

				string restPath = "";
				// restPath is the part between the top folder and the file, without a trailing
				// slash; in the example it is Docs/a/b/ minus Docs/ minus the last slash, giving
				// a/b. A file directly in the top folder leaves it empty, so only fileName is set.
				if (baseFolderPath.Length > virPath.Length)
					restPath = baseFolderPath.Substring(virPath.Length, baseFolderPath.Length - virPath.Length - 1);
				// Without ListFolders the saved position is dropped and the top folder is searched
				// in full.
				if (!string.IsNullOrEmpty(restPath) && !perms.ListFolders)
					return;

				// Search folder names (be aware about permissions!)
				if (!string.IsNullOrEmpty(restPath))
				{
					var components = restPath.Split('/');
					string path = physicalPath;
					foreach (string folderName in components)
					{
						// A component made only of dots or spaces, such as . or .., or one with
						// invalid file-name characters, stops the descent. So does a folder that
						// is hidden by attributes or unreadable. Clearing fileName means the
						// deepest folder reached is searched without a file position.
						if (!isPlainFolderName(folderName))
						{
							fileName = null;
							break;
						}
						path = Path.Combine(path, folderName);
						if (!isFolderAllowed(path))
						{
							fileName = null;
							break;
						}

						var f = new PathPart();
						// The new entry extends the previous entry's paths. The previous entry
						// keeps folderName, so its subfolder cursor can later be placed on this
						// folder.
						f.virtPath = combinePath(pathComponents[pathComponents.Count - 1].virtPath, folderName, "/");
						f.physPath = combinePath(pathComponents[pathComponents.Count - 1].physPath, folderName, "\\");
						pathComponents[pathComponents.Count - 1].folderName = folderName;
						if (forward)
							pathComponents[pathComponents.Count - 1].filesDone = true;
						pathComponents.Add(f);
					}
				}

				// Search the file
				if (!string.IsNullOrEmpty(fileName))
				{
					pathComponents[pathComponents.Count - 1].fileName = fileName;
					if (!forward)
						pathComponents[pathComponents.Count - 1].foldersDone = true;
				}
			}

			private void loadFiles(PathPart pathPart)
			{
				// Both list loaders sort ordinally ignoring case, the same comparer the binary
				// searches in findFileByName and findFolderByName use.
				pathPart.files = Directory.GetFiles(pathPart.physPath, searchPattern);
				Array.Sort(pathPart.files, StringComparer.OrdinalIgnoreCase);
			}

			private void findFileByName(PathPart pathPart)
			{
				// Places the file cursor on the saved file. The scan moves the cursor before
				// reading, so the saved file is not returned again: with files a, b and c, going
				// forward with b saved, the index is 1 and the next file read is c. A missing file
				// puts the cursor at the start for the direction. Clearing fileName makes this
				// happen once.
				loadFiles(pathPart);
				string fullName = Path.Combine(pathPart.physPath, pathPart.fileName);
				int index = Array.BinarySearch(pathPart.files, fullName, StringComparer.OrdinalIgnoreCase);
				if (index < 0)
					index = (forward ? -1 : pathPart.files.Length);
				pathPart.fileInd = index;
				pathPart.fileName = null;
			}

			private void findMatchingFilesInFolder(PathPart pathPart)
			{
				int delta = (forward ? 1 : -1);
				// Forward starts at -1 and backward at files.Length, so the first step lands on
				// the first or last file. The loop also stops when the budget is reached, leaving
				// fileInd on the last file read.
				while ((forward && pathPart.fileInd + 1 < pathPart.files.Length ||
					!forward && 0 < pathPart.fileInd && 0 < pathPart.fileInd) &&
					processedFileNumber < maxFileNumber)
				{
					pathPart.fileInd += delta;
					string fileName = pathPart.files[pathPart.fileInd];
					FileType ft;
					try
					{
						// An error in the attribute, extension or type checks skips only that
						// file; the scan of the folder continues.
						if (Utils.UserSettings.IsHideFileWithAttributes && (File.GetAttributes(fileName) & Utils.UserSettings.HideFilesWithAttributes) != 0)
							continue;
						string ext = Path.GetExtension(fileName);
						if (!Utils.IsExtensionAllowed(perms, ext, false)) continue;
						ft = Utils.PropertiesManager.GetFileType(ext);
					}
					catch
					{
						continue;	// Skip files that cannot be inspected
					}
					string name = Path.GetFileName(fileName);
					// path is the virtual folder without the file name. topFolder is the top
					// folder's index as text, the same form Search parses from baseTopFolder.
					result.Add(new JObject(
						new JProperty("path", pathPart.virtPath),
						new JProperty("name", name),
						new JProperty("icon", "Images/ext/" + ft.Icon),
						new JProperty("topFolder", topFolder.ToString())
					));
					processedFileNumber++;
				}
			}

			private void loadFolders(PathPart pathPart)
			{
				pathPart.folders = Directory.GetDirectories(pathPart.physPath);
				Array.Sort(pathPart.folders, StringComparer.OrdinalIgnoreCase);
			}

			private void findFolderByName(PathPart pathPart)
			{
				// Same positioning as findFileByName, applied to subfolders: a missing name puts
				// the cursor at the start for the direction, and folderName is cleared.
				loadFolders(pathPart);
				string fullName = Path.Combine(pathPart.physPath, pathPart.folderName);
				int index = Array.BinarySearch(pathPart.folders, fullName, StringComparer.OrdinalIgnoreCase);
				if (index < 0)
					index = (forward ? -1 : pathPart.folders.Length);
				pathPart.folderInd = index;
				pathPart.folderName = null;
			}

			private bool nextFolder(PathPart pathPart)
			{
				// Steps to the next visible subfolder, pushes it and returns true; returns false
				// once the list is exhausted. The cursor stays on the pushed folder, so after that
				// subtree is popped the walk continues with its sibling.
				int delta = (forward ? 1 : -1);
				while ((forward && pathPart.folderInd + 1 < pathPart.folders.Length ||
					!forward && 0 < pathPart.folderInd))
				{
					pathPart.folderInd += delta;
					string folderName = pathPart.folders[pathPart.folderInd];
					if (!isFolderAllowed(folderName)) continue;
					string name = Path.GetFileName(folderName);
					PathPart p = new PathPart();
					p.physPath = combinePath(pathPart.physPath, name, "\\");
					p.virtPath = combinePath(pathPart.virtPath, name, "/");
					pathComponents.Add(p);
					return true;
				}
				return false;
			}

			private void moveToParentFolder()
			{
				if (pathComponents.Count > 0)
					pathComponents.RemoveAt(pathComponents.Count - 1);
			}

			private static bool isPlainFolderName(string name)
			{
				// A non-empty name that trims to nothing is rejected: . and .. trim to an empty
				// string, while a. trims to a and passes on to the invalid-character check.
				if (name.Length > 0 && name.TrimEnd(' ', '.').Length == 0)
					return false;
				return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
			}

			private static string combinePath(string path1, string path2, string separator)
			{
				// Adds the separator only when path1 lacks it, so Docs/ plus a and Docs plus a
				// both give Docs/a.
				if (path1.EndsWith(separator))
					return path1 + path2;
				return path1 + separator + path2;
			}

			/// <summary>
			/// Checks if a folder is visible (hidden-attributes setting of the user)
			/// </summary>
			/// <param name="folderPhysPath">The path to check</param>
			/// <returns>True, if folder is visible</returns>
			private bool isFolderAllowed(string folderPhysPath)
			{
				// Any error, such as a path that cannot be read, counts as not visible.
				try {
					if (folderPhysPath.EndsWith(":"))
						folderPhysPath += "\\";
					if (!Utils.UserSettings.IsHideFileWithAttributes)
						return true;	// No problem to compare further
					var d = new System.IO.DirectoryInfo(folderPhysPath);
					return (d.Attributes & Utils.UserSettings.HideFilesWithAttributes) == 0;
				} catch {
					return false;
				}
			}

			/// <summary>
			/// One level of the search stack. files and folders stay null until loaded, and
			/// fileName and folderName hold a saved position until a cursor is placed on it.
			/// filesDone and foldersDone mark phases that must not run again when the loop comes
			/// back to this level after a subfolder.
			/// </summary>
			private class PathPart
			{
				public string[] files;
				public string[] folders;
				public string virtPath;
				public string physPath;
				public string folderName;
				public string fileName;
				public int fileInd;
				public int folderInd;
				public bool filesDone;
				public bool foldersDone;

				public PathPart()
				{
					this.files = null;
					this.folders = null;
					this.virtPath = null;
					this.physPath = null;
					this.folderName = null;
					this.fileName = null;
					this.fileInd = -2;
					this.folderInd = -2;
					this.filesDone = false;
					this.foldersDone = false;
				}
			}

			/// <summary>
			/// Result of one phase. Restart: a subfolder was pushed and the loop starts over at the
			/// new top. Stop: the file budget is used up. Next: go on to the other phase, or pop
			/// this level.
			/// </summary>
			private enum Action { Restart, Stop, Next }

			private Action files()
			{
				// Runs the current level's file phase once: it places the cursor from a saved name
				// or loads the list, then collects matches. On Stop filesDone stays false, but run
				// returns at once. Any error, such as an unreadable folder, marks the phase done.
				PathPart curPath = pathComponents[pathComponents.Count - 1];
				if (!curPath.filesDone)
				{
					try
					{
						if (curPath.fileName != null)
						{
							findFileByName(curPath);
						}
						// search all files in current search folder
						if (curPath.files == null)
						{
							loadFiles(curPath);
							curPath.fileInd = (forward ? -1 : curPath.files.Length);
						}
						if (forward && curPath.fileInd + 1 < curPath.files.Length ||
							!forward && 0 < curPath.fileInd)
						{
							findMatchingFilesInFolder(curPath);
							if (processedFileNumber >= maxFileNumber)
								return Action.Stop;
						}
					}
					catch { }
					curPath.filesDone = true;
				}
				return Action.Next;
			}

			private Action folders()
			{
				PathPart curPath = pathComponents[pathComponents.Count - 1];
				// Needs ListFolders in the top folder's permission. Each call pushes at most one
				// subfolder and returns Restart. foldersDone is set only when none are left or an
				// error occurs, so the level is revisited after each child is popped.
				if (perms.ListFolders && !curPath.foldersDone)
				{
					try
					{
						if (curPath.folderName != null)
						{
							findFolderByName(curPath);
						}
						// search all sub folders
						if (curPath.folders == null)
						{
							loadFolders(curPath);
							curPath.folderInd = (forward ? -1 : curPath.folders.Length);
						}
						if (nextFolder(curPath))
							return Action.Restart;	// next sub folder is there
					}
					catch { }
					curPath.foldersDone = true;
				}
				return Action.Next;
			}

			public int ProcessedFileNumber
			{
				get { return processedFileNumber; }
			}

			public void run()
			{
				// Checks the budget, the permission and the inputs, then builds the stack. In the
				// loop each level runs its two phases in the order set by direction and is popped
				// when both return Next. The walk ends when the stack empties or a phase returns
				// Stop.
				if (processedFileNumber >= maxFileNumber)
					return;

				perms = Utils.GetCurrentPermission(physicalPath);
				if (!perms.ListFiles)
					return;

				if (string.IsNullOrEmpty(physicalPath))
					return;
				if (string.IsNullOrEmpty(virtualPath))
					return;
				if (string.IsNullOrEmpty(searchPattern))
					return;

				// Add current folder
				addTopFolder();
				addBaseFileFolders();

				while (pathComponents.Count>0)
				{
					var action = forward ? files() : folders();
					if (action == Action.Restart) continue;
					if (action == Action.Stop) return;

					action = forward ? folders() : files();
					if (action == Action.Restart) continue;
					if (action == Action.Stop) return;

					// Folder search is complete
					moveToParentFolder();
				}
			}
		}
	}
}
