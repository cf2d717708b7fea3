/*
 * Reads Group Policy Preferences drive-mapping files (Drives.xml) and turns their enabled entries
 * into Folder objects. GetFilePaths asks WMI's RSOP namespace for the applied GPOs and builds one
 * Drives.xml path per GPO. GetDrives deserializes each file into Drive objects using the
 * XML-mapped classes at the bottom of the file. Then one of two GetFolder overloads filters and
 * names each drive. The user-specific path checks item-level targeting with ApplyFilters. The
 * other path records the targeting as a prefix-notation query string plus user and group identity
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace GpolManagement
{
	/// <summary>
	/// Pairs a targeting name with its SID; Sid is null whenever the supplied SID text is null,
	/// blank or fails to parse.
	/// </summary>
	public sealed class GpolIdentity
	{
		private string name;
		public string Name
		{
			get
			{
				return this.name;
			}
		}

		private SecurityIdentifier sid;
		public SecurityIdentifier Sid
		{
			get
			{
				return this.sid;
			}
		}

		/// <summary>
		/// The name is stored unchanged, even when null; only the SID string is trimmed and
		/// validated.
		/// </summary>
		public GpolIdentity(string name, string sid)
		{
			this.name = name;
			this.sid = null;

			// try to parse the SID
			if (!string.IsNullOrEmpty(sid))
			{
				sid = sid.Trim();
				if (sid.Length > 0)
				{
					try
					{
						// SecurityIdentifier throws on malformed SDDL text; the catch below turns
						// that into a null Sid rather than failing the whole filter.
						this.sid = new SecurityIdentifier(sid);
					}
					catch { this.sid = null; }
				}
			}
		}
	}

	/// <summary>
	/// Stateless helper: every call re-queries WMI and re-reads the XML files, so results reflect
	/// the current RSOP data.
	/// </summary>
	public static class GpolManager
	{
		/// <summary>
		/// Appended to each GPO root folder after its trailing "\Machine" segment is removed.
		/// </summary>
		private const string drivesRelativePath = @"\User\Preferences\Drives\Drives.xml";
		private const string machineEndPath = @"\Machine";
		/// <summary>
		/// Matched case-insensitively against the RSOP_GPO name property.
		/// </summary>
		private static readonly string[] excludedPolicies
			= { "Default Domain Controllers Policy", "Local Group Policy" };
		/// <summary>
		/// A user or group filter name containing either character is treated as a pattern and kept
		/// out of the identity lists.
		/// </summary>
		private static readonly char[] searchChars = new char[] { '?', '*' };

		/// <summary>
		/// Placeholders are: optional "!(" prefix, "user" or "group", the name, and optional ")"
		/// suffix; for example a negated group filter "Staff" gives (!(group="Staff")).
		/// </summary>
		private const string queryPattern = @"({0}{1}=""{2}""{3})";

		/// <summary>
		/// Returns null when userName is null or empty or no GPO paths are found; otherwise returns
		/// a list, possibly empty. The groups argument is passed through to ApplyFilters but does
		/// not change the result there.
		/// </summary>
		public static List<Folder> GetFolders(string computerName, string userName, params string[] groups)
		{
			// username must be specified
			if (string.IsNullOrEmpty(userName))
			{
				return null;
			}

			// get available group policy paths for installed drives.xml
			List<string> filePaths = GetFilePaths(computerName);
			// GetFilePaths never returns null, so in practice this test is about an empty list; a
			// WMI connection failure throws out of this method instead.
			if (filePaths == null || filePaths.Count == 0)
			{
				return null;
			}

			// create the result list
			List<Folder> folders = new List<Folder>();

			// loop around the files
			List<Drive> drives;
			Folder folder;
			foreach (string filePath in filePaths)
			{
				// A missing or unparsable file is skipped so the remaining GPOs are still read.
				try
				{
					// get the drives
					drives = GetDrives(filePath);

					// are there any drives?
					if (drives == null || drives.Count == 0)
					{
						continue;
					}

					// get each drive
					foreach (Drive drive in drives)
					{
						// Each drive is isolated; for example, a null drive Name reaching the last
						// naming fallback throws and drops only that drive.
						try
						{
							// get the drive
							folder = GetFolder(drive, userName, groups);

							// success?
							if (folder != null)
							{
								folders.Add(folder);
							}
						}
						catch { }

					}
				}
				catch { }
			}

			// success
			return folders;
		}

		/// <summary>
		/// A null or empty path gives an empty list, not null.
		/// </summary>
		public static List<Folder> GetFoldersFromFile(string filePath)
		{
			return GetFolderImpl(filePath);
		}

		/// <summary>
		/// A null computerName targets the local machine through GetFilePaths.
		/// </summary>
		public static List<Folder> GetFoldersFromComputer(string computerName)
		{
			// get available group policy paths for installed drives.xml
			List<string> filePaths = GetFilePaths(computerName);

			return GetFolderImpl(filePaths.ToArray());
		}

		/// <summary>
		/// Shared loop for the non-user overloads; each Folder it returns carries the targeting
		/// Query, Users and Groups built by GetQuery.
		/// </summary>
		private static List<Folder> GetFolderImpl(params string[] paths)
		{
			// create the result list
			List<Folder> folders = new List<Folder>();

			// success?
			if (paths != null && paths.Length > 0)
			{
				// loop around the files
				List<Drive> drives;
				Folder folder;
				foreach (string filePath in paths)
				{
					if (string.IsNullOrEmpty(filePath))
					{
						continue;
					}

					try
					{
						// get the drives
						drives = GetDrives(filePath);

						// are there any drives?
						if (drives == null || drives.Count == 0)
						{
							continue;
						}

						// get each drive
						foreach (Drive drive in drives)
						{
							try
							{
								// get the drive
								folder = GetFolder(drive);

								// success?
								if (folder != null)
								{
									folders.Add(folder);
								}
							}
							catch { }

						}
					}
					catch { }
				}
			}

			return folders;
		}

		/// <summary>
		/// Local-machine variant; the comment on the parameterless GetFilePaths describes the same
		/// exclusions.
		/// </summary>
		public static List<Folder> GetFolders()
		{
			// get available group policy paths for installed drives.xml
			List<string> filePaths = GetFilePaths();

			return GetFolderImpl(filePaths.ToArray());
		}

		/// <summary>
		/// Drops drives that are disabled, have no action, or have action "D"; actions are compared
		/// case-insensitively. Also drops drives with a blank path or failing targeting. The kept
		/// path is trimmed.
		/// </summary>
		private static Folder GetFolder(Drive drive, string userName, params string[] groups)
		{
			// must be a drive
			if (drive == null || drive.Properties == null)
			{
				return null;
			}

			// drive enabled, not being deleted
			if (drive.Properties.Disabled || drive.Properties.Action == null ||
				string.Equals("D", drive.Properties.Action, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			// must have a path
			string path = drive.Properties.Path;
			if (string.IsNullOrEmpty(path) || (path = path.Trim()).Length == 0)
			{
				return null;
			}

			// must pass filters (e.g. if specific user(s) or group(s))
			if (!ApplyFilters(drive.Filters, userName, groups))
			{
				return null;
			}

			// get name
			string description = drive.Description;
			// Display name falls back in order: trimmed Label, trimmed Letter, then Name with
			// every colon removed; for example Label "" and Letter "H" give "H".
			string name = drive.Properties.Label;
			if (string.IsNullOrEmpty(name) || (name = name.Trim()).Length == 0)
			{
				name = drive.Properties.Letter;
				if (string.IsNullOrEmpty(name) || (name = name.Trim()).Length == 0)
				{
					// Name is used untrimmed here, so " H: " would become " H ".
					name = drive.Name.Replace(":", "");
				}
			}

			// found one
			return new Folder(name, path, description);
		}

		/// <summary>
		/// Same selection and naming rules as the user-specific overload, but targeting is not
		/// evaluated: it is recorded on the folder instead.
		/// </summary>
		private static Folder GetFolder(Drive drive)
		{
			// must be a drive
			if (drive == null || drive.Properties == null)
			{
				return null;
			}

			// drive enabled, not being deleted
			if (drive.Properties.Disabled || drive.Properties.Action == null ||
				string.Equals("D", drive.Properties.Action, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			// must have a path
			string path = drive.Properties.Path;
			if (string.IsNullOrEmpty(path) || (path = path.Trim()).Length == 0)
			{
				return null;
			}

			// get name
			string description = drive.Description;
			string name = drive.Properties.Label;
			if (string.IsNullOrEmpty(name) || (name = name.Trim()).Length == 0)
			{
				name = drive.Properties.Letter;
				if (string.IsNullOrEmpty(name) || (name = name.Trim()).Length == 0)
				{
					name = drive.Name.Replace(":", "");
				}
			}

			// found one
			Folder folder = new Folder(name, path, description);

			// Passed as null so GetQuery allocates them only when the drive has filters; a drive
			// without filters keeps null Users and Groups and an empty Query.
			List<GpolIdentity> users = null;
			List<GpolIdentity> groups = null;
			folder.Query = GetQuery(drive.Filters, ref users, ref groups);
			folder.Users = users;
			folder.Groups = groups;

			return folder;
		}

		/// <summary>
		/// Builds an LDAP-style prefix expression from user and group filters, recursing into
		/// collections and sharing the same identity lists. Each later term wraps the whole
		/// expression so far: for filters user "A" then group "B" with bool "OR", the result is
		/// (|(user="A")(group="B")). Other filter kinds add nothing.
		/// </summary>
		private static string GetQuery(Filter[] filters, ref List<GpolIdentity> users, ref List<GpolIdentity> groups)
		{
			StringBuilder result = new StringBuilder();

			if (filters != null && filters.Length > 0)
			{
				// allocate the lists
				if (users == null)
				{
					users = new List<GpolIdentity>();
				}
				if (groups == null)
				{
					groups = new List<GpolIdentity>();
				}

				// loop around the filters
				Filter filter;
				FilterUser filterUser;
				FilterGroup filterGroup;
				FilterCollection filterCollection;
				for (int i = 0; i < filters.Length; i++)
				{
					filter = filters[i];
					if (filter == null)
					{
						continue;
					}

					// which type
					filterUser = filter as FilterUser;
					filterGroup = filter as FilterGroup;
					filterCollection = filter as FilterCollection;

					// both the same pattern
					if (filterUser != null || filterGroup != null)
					{
						// get the name
						string name = (filterUser != null) ? filterUser.Name : filterGroup.Name;
						if (!string.IsNullOrEmpty(name))
						{
							// record this name as one of the participants, unless it is a pattern for matching
							// wildcard characters
							if (name.Trim().Length > 0 && name.IndexOfAny(searchChars) < 0)
							{
								// Duplicates are detected case-insensitively by name, so "Staff"
								// and "STAFF" yield a single identity, keeping the first SID seen.
								if (filterUser != null)
								{
									if (!users.Select(u => u.Name).Contains(name, StringComparer.OrdinalIgnoreCase))
									{
										users.Add(new GpolIdentity(name, filterUser.Sid));
									}
								}
								else if (filterGroup != null)
								{
									if (!groups.Select(g => g.Name).Contains(name, StringComparer.OrdinalIgnoreCase))
									{
										// could look up group membership to compute the user for this statement
										groups.Add(new GpolIdentity(name, filterGroup.Sid));
									}
								}
							}

							// prefix the "and" (default) or "or" symbol
							bool surroundWithParentheses = result.Length > 0;
							// The operator comes from the current filter, not the previous one,
							// and the opening parenthesis goes before everything built so far so
							// the new term joins the whole prior expression.
							if (surroundWithParentheses)
							{
								result.Insert(0, string.Format(CultureInfo.InvariantCulture, "({0}", filter.AndOr ? '&' : '|'));
							}

							// append the condition
							result.AppendFormat(CultureInfo.InvariantCulture, queryPattern,
								filter.Not ? "!(" : "",
								filterUser != null ? "user" : "group",
								name,
								filter.Not ? ")" : "");

							// maybe close off the parentheses
							if (surroundWithParentheses)
							{
								result.Append(")");
							}
						}
					}
					else if (filterCollection != null)
					{
						// nested collections
						string childQuery = GetQuery(filterCollection.Filters, ref users, ref groups);
						// An empty child query, for example from a collection containing only
						// wildcard-free but empty names, is left out entirely without adding an
						// operator.
						if (!string.IsNullOrEmpty(childQuery))
						{
							// prefix the "and" (default) or "or" symbol
							bool surroundWithParentheses = result.Length > 0;
							if (surroundWithParentheses)
							{
								result.Insert(0, string.Format(CultureInfo.InvariantCulture, "({0}", filter.AndOr ? '&' : '|'));
							}

							// append the condition
							result.AppendFormat(CultureInfo.InvariantCulture, childQuery);

							// maybe close off the parentheses
							if (surroundWithParentheses)
							{
								result.Append(")");
							}
						}
					}
				}
			}

			// Empty string when there are no filters or none produce a term.
			return result.ToString();
		}

		/// <summary>
		/// Evaluates item-level targeting left to right without precedence. Null and unrecognised
		/// filter types are skipped, and user and group filters always count as passing.
		/// Collections recurse. An empty or null filter array passes.
		/// </summary>
		private static bool ApplyFilters(Filter[] filters, string userName, params string[] groups)
		{
			if (filters == null || filters.Length == 0)
			{
				return true;
			}

			// result only matters once a real filter has been seen; if every filter is skipped,
			// the method returns true.
			bool result = true;
			bool first = true;
			for (int i = 0; i < filters.Length; i++)
			{
				Filter filter = filters[i];
				if (filter == null)
				{
					// ignore this null filter and treat as passes for our filter
					continue;
				}

				// evaluate
				bool passes = false;
				FilterCollection fc = filter as FilterCollection;
				if (fc != null)
				{
					// collection
					passes = ApplyFilters(fc.Filters, userName, groups);
				}
				else if (filter is FilterUser || filter is FilterGroup)
				{
					// names
					passes = true; // not adding these to the query - a tighter query would be to check underlying AD
				}
				else
				{
					// ignore this unknown filter and treat as passes for our filter
					continue;
				}

				// not?
				if (filter.Not)
				{
					// Negation applies before combining, so a lone negated user filter makes the
					// whole set fail.
					passes = !passes;
				}

				// combine
				if (first)
				{
					// The first filter's bool attribute is ignored because there is nothing before
					// it to combine with.
					result = passes;
					first = false;
				}
				else
				{
					// Example: [user not=true, group bool=OR] gives false from the first filter,
					// then false OR true, so the result is true.
					if (filter.AndOr)
					{
						result = (result && passes);
					}
					else
					{
						result = (result || passes);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns null when the path is empty or the file does not exist; XML errors propagate to
		/// the caller, whose catch skips the file.
		/// </summary>
		private static List<Drive> GetDrives(string path)
		{
			List<Drive> result = null;

			// make sure the file exists
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
			{
				return result;
			}

			// xml (the Drives node is essentially an array of drives, but with an explicit wrapping node name for XML serialization purposes)
			XmlSerializer serializer = new XmlSerializer(typeof(List<Drive>), new XmlRootAttribute("Drives"));
			// The root element of Drives.xml is "Drives", so the override root lets the file map
			// straight to a list of Drive elements.
			using (XmlTextReader xmlReader = new XmlTextReader(path))
			{
				// No resolver means external entities and DTD references in the file are not
				// fetched.
				xmlReader.XmlResolver = null;
				result = (List<Drive>)serializer.Deserialize(xmlReader);
			}

			return result;
		}

		// excludes Default Domain Controllers Policy and Local Group Policy by default
		private static List<string> GetFilePaths()
		{
			return GetFilePaths(null);
		}

		/// <summary>
		/// Connects to the RSOP computer namespace on the given host, or "." for local. It returns
		/// each applied GPO's Drives.xml path, skipping local, excluded and pathless GPOs. A
		/// failure of a single GPO record only skips that record.
		/// </summary>
		private static List<string> GetFilePaths(string computerName)
		{
			List<string> results = new List<string>();

			// connect to the group policy
			// "\\server\root\rsop\computer"
			// "\\10.37.168.15\root\rsop\computer"
			ManagementScope managementScope
				= new ManagementScope(
					string.Format(CultureInfo.InvariantCulture, @"\\{0}\root\RSOP\computer",
						computerName == null ? "." : computerName));
			// Connect throws if the namespace is unreachable; nothing in this method catches that.
			managementScope.Connect();

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, new ObjectQuery("SELECT * FROM RSOP_GPO")))
			{
				string id, name, fileSystemPath;
				foreach (ManagementObject obj in searcher.Get())
				{
					try
					{
						// we do not need any local policies
						id = (string)obj["id"];
						// Local policy is identified by the id value "LocalGPO", compared
						// case-insensitively.
						if (string.Equals("LocalGPO", id, StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}

						// exclude defaults
						name = (string)obj["name"];
						if (excludedPolicies.Contains(name, StringComparer.OrdinalIgnoreCase))
						{
							continue;
						}

						// path
						fileSystemPath = (string)obj["fileSystemPath"];
						if (string.IsNullOrEmpty(fileSystemPath))
						{
							continue;
						}

						// strip the "...\Machine" portion
						if (fileSystemPath.EndsWith(machineEndPath, StringComparison.OrdinalIgnoreCase))
						{
							fileSystemPath = fileSystemPath.Remove(fileSystemPath.Length - 8); // remove the "\Machine" (or "/Machine" -- it doesn't matter how many characters are removed, not just the 8 chars) portion
						}

						// Example: "C:\P\Machine" becomes "C:\P" above, and a trailing separator
						// would also be trimmed here. The final path is then
						// "C:\P\User\Preferences\Drives\Drives.xml".
						fileSystemPath = fileSystemPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

						results.Add(fileSystemPath + drivesRelativePath);
					}
					catch
					{
					}
				}
			} // End Using

			return results;
		}
	} // End Class
	/// <summary>
	/// Group targeting item; only Name and Sid are read by the manager, the remaining attributes
	/// are carried along unchanged.
	/// </summary>
	[XmlRoot(ElementName = "FilterGroup")]
	public sealed class FilterGroup : Filter
	{
		[XmlAttribute("name")]
		public string Name { get; set; }


		[XmlAttribute("sid")]
		public string Sid { get; set; }


		[XmlAttribute("userContext")]
		public bool UserContext { get; set; }


		[XmlAttribute("primaryGroup")]
		public bool PrimaryGroup { get; set; }


		[XmlAttribute("localGroup")]
		public bool LocalGroup { get; set; }
	}

	[XmlRoot(ElementName = "FilterBattery")]
	public sealed class FilterBattery : Filter
	{
	}

	[XmlRoot(ElementName = "FilterCPU")]
	public sealed class FilterCpu : Filter
	{
		[XmlAttribute("speedMHz")]
		public ushort SpeedMhz { get; set; }
	}

	/// <summary>
	/// Nested group of filters; only collection, user and group child elements are mapped into
	/// Filters.
	/// </summary>
	[XmlRoot(ElementName = "FilterCollection")]
	public sealed class FilterCollection : Filter
	{
		[XmlElement("FilterCollection", typeof(FilterCollection))]
		[XmlElement("FilterUser", typeof(FilterUser))]
		[XmlElement("FilterGroup", typeof(FilterGroup))]
		public Filter[] Filters { get; set; }
	}

	[XmlRoot(ElementName = "FilterComputer")]
	public sealed class FilterComputer : Filter
	{
		[XmlAttribute("name")]
		public string Name { get; set; }


		[XmlAttribute("type")]
		public string TypeNameString { get; set; }

		/// <summary>
		/// A missing type attribute counts as DNS.
		/// </summary>
		[XmlIgnore]
		public bool IsDnsName { get { return this.TypeNameString == null || string.Equals(this.TypeNameString, "DNS", StringComparison.OrdinalIgnoreCase); } }
	}

	[XmlRoot(ElementName = "FilterDUN")]
	public sealed class FilterDun : Filter
	{
		[XmlAttribute("type")]
		public string TypeName { get; set; }
	}

	[XmlRoot(ElementName = "FilterDisk")]
	public sealed class FilterDisk : Filter
	{
		[XmlAttribute("freeSpace")]
		public ushort FreeSpace { get; set; }


		[XmlAttribute("drive")]
		public string Drive { get; set; }
	}

	[XmlRoot(ElementName = "FilterFile")]
	public sealed class FilterFile : Filter
	{
		[XmlAttribute("path")]
		public string Path { get; set; }

		[XmlAttribute("type")]
		public string FilterFileTypeString { get; set; }

		/// <summary>
		/// True when the type attribute is missing or equals "EXISTS", case-insensitively.
		/// </summary>
		[XmlIgnore]
		public bool ExistsOrVersionFilter { get { return this.FilterFileTypeString == null || string.Equals(this.FilterFileTypeString, "EXISTS", StringComparison.OrdinalIgnoreCase); } }

		[XmlAttribute("gte")]
		public bool Gte { get; set; }


		[XmlAttribute("lte")]
		public bool Lte { get; set; }


		[XmlAttribute("min")]
		public string Min { get; set; }


		[XmlAttribute("max")]
		public string Max { get; set; }


		[XmlAttribute("folder")]
		public string IsFolder { get; set; }
	}

	[XmlRoot(ElementName = "FilterIpRange")]
	public sealed class FilterIPRange : Filter
	{
		[XmlAttribute("min")]
		public string Min { get; set; }


		[XmlAttribute("max")]
		public string Max { get; set; }
	}

	[XmlRoot(ElementName = "FilterLanguage")]
	public sealed class FilterLanguage : Filter
	{
		[XmlAttribute("default")]
		public bool IsDefault { get; set; }


		[XmlAttribute("system")]
		public bool IsSystem { get; set; }


		[XmlAttribute("native")]
		public bool IsNative { get; set; }


		[XmlAttribute("displayName")]
		public string DisplayName { get; set; }


		[XmlAttribute("language")]
		public ushort Language { get; set; }


		[XmlAttribute("locale")]
		public ushort Locale { get; set; }
	}

	[XmlRoot(ElementName = "FilterLdap")]
	public sealed class FilterLdap : Filter
	{
		[XmlAttribute("searchFilter")]
		public string SearchFilter { get; set; }


		[XmlAttribute("binding")]
		public string Binding { get; set; }


		[XmlAttribute("variableName")]
		public string VariableName { get; set; }


		[XmlAttribute("attribute")]
		public string Attribute { get; set; }
	}

	[XmlRoot(ElementName = "FilterMacRange")]
	public sealed class FilterMacRange : Filter
	{
		[XmlAttribute("min")]
		public string Min { get; set; }


		[XmlAttribute("max")]
		public string Max { get; set; }
	}

	[XmlRoot(ElementName = "FilterPCMCIA")]
	public sealed class FilterPcmcia : Filter
	{
	}

	[XmlRoot(ElementName = "FilterPortable")]
	public sealed class FilterPortable : Filter
	{
		[XmlAttribute("unknown")]
		public bool IsUnknown { get; set; }


		[XmlAttribute("docked")]
		public bool IsDocked { get; set; }


		[XmlAttribute("undocked")]
		public bool IsUndocked { get; set; }
	}

	[XmlRoot(ElementName = "FilterRAM")]
	public sealed class FilterRam : Filter
	{
		[XmlAttribute("totalMB")]
		public ushort TotalMB { get; set; }
	}

	[XmlRoot(ElementName = "FilterSite")]
	public sealed class FilterSite : Filter
	{
		[XmlAttribute("name")]
		public string Name { get; set; }
	}

	[XmlRoot(ElementName = "FilterTime")]
	public sealed class FilterTime : Filter
	{
		[XmlAttribute("begin")]
		public DateTime Begin { get; set; }


		[XmlAttribute("end")]
		public DateTime End { get; set; }
	}

	[XmlRoot(ElementName = "FilterWMI")]
	public sealed class FilterWmi : Filter
	{
		[XmlAttribute("query")]
		public string Query { get; set; }


		[XmlAttribute("nameSpace")]
		public string NameSpace { get; set; }


		[XmlAttribute("variableName")]
		public string VariableName { get; set; }


		[XmlAttribute("property")]
		public string Property { get; set; }
	}

	[XmlRoot(ElementName = "FilterDate")]
	public sealed class FilterDate : Filter
	{
		[XmlAttribute("period")]
		public string Period { get; set; }


		[XmlAttribute("dow")]
		public string Dow { get; set; }


		[XmlAttribute("day")]
		public byte Day { get; set; }


		[XmlAttribute("month")]
		public byte Month { get; set; }


		[XmlAttribute("year")]
		public ushort Year { get; set; }
	}
		
	/// <summary>
	/// Common attributes for every targeting item; AndOr and Not drive both ApplyFilters and
	/// GetQuery.
	/// </summary>
	public abstract class Filter
	{
		// And/Or modifier for subsequent filters -- default is And
		[XmlAttribute("bool")]
		public string AndOrString { get; set; }

		/// <summary>
		/// True for a missing bool attribute or "AND" in any case; any other value, such as "OR",
		/// means OR.
		/// </summary>
		[XmlIgnore]
		public bool AndOr { get { return this.AndOrString == null || string.Equals(this.AndOrString, "AND", StringComparison.OrdinalIgnoreCase); } }

		[XmlAttribute("not")]
		public bool Not { get; set; }

		[XmlAttribute("hidden")]
		public bool Hidden { get; set; }
	}


	/// <summary>
	/// Action is compared against "D" by GetFolder; Path, Label, Letter and Disabled also feed
	/// folder selection and naming.
	/// </summary>
	[XmlRoot(ElementName = "Properties")]
	public sealed class DriveProperties
	{
		
		[XmlAttribute("action")]
		public string Action { get; set; }


		[XmlAttribute("thisDrive")]
		public string ThisDrive { get; set; }


		[XmlAttribute("allDrives")]
		public string AllDrives { get; set; }


		[XmlAttribute("userName")]
		public string UserName { get; set; }


		[XmlAttribute("path")]
		public string Path { get; set; }


		[XmlAttribute("label")]
		public string Label { get; set; }


		[XmlAttribute("persistent")]
		public bool Persistent { get; set; }


		[XmlAttribute("useLetter")]
		public bool UseLetter { get; set; }


		[XmlAttribute("letter")]
		public string Letter { get; set; }


		[XmlAttribute("disabled")]
		public bool Disabled { get; set; }
	}

	/// <summary>
	/// One mapped-drive entry; Name is the last fallback for a folder's display name.
	/// </summary>
	[XmlRoot(ElementName = "Drive")]
	public sealed class Drive
	{
		
		[XmlAttribute("clsid")]
		public string ClsId { get; set; }


		[XmlAttribute("name")]
		public string Name { get; set; }


		[XmlAttribute("image")]
		public byte Image { get; set; }


		[XmlAttribute("changed")]
		public string Changed { get; set; }


		[XmlAttribute("uid")]
		public string Uid { get; set; }


		[XmlAttribute("desc")]
		public string Description { get; set; }


		[XmlAttribute("bypassErrors")]
		public bool BypassErrors { get; set; }


		[XmlAttribute("userContext")]
		public bool UserContext { get; set; }


		[XmlAttribute("removePolicy")]
		public bool RemovePolicy { get; set; }


		[XmlElement("Properties")]
		public DriveProperties Properties { get; set; }

		
		/// <summary>
		/// Only FilterUser, FilterCollection and FilterGroup elements are mapped into this array,
		/// so other targeting kinds do not appear in Filters.
		/// </summary>
		[XmlArray("Filters")]
		[XmlArrayItem("FilterUser", typeof(FilterUser))]
		[XmlArrayItem("FilterCollection", typeof(FilterCollection))]
		[XmlArrayItem("FilterGroup", typeof(FilterGroup))]
		public Filter[] Filters { get; set; }
	}
}
