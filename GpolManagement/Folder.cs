using System.Collections.Generic;
using System.Xml.Serialization;

namespace GpolManagement
{
	/// <summary>
	/// A mapped drive of a group policy, as a folder: its name, UNC path and description, and the user/group filter of
	/// the drive as a query ((&amp;(user="DOMAIN\name")(!(group="DOMAIN\group")))) with the users and groups it names.
	/// </summary>
	public sealed class Folder
	{
		public Folder(string name, string path, string description)
		{
			Name = name;
			Path = path;
			Description = description;
		}

		public string Name { get; private set; }

		public string Path { get; private set; }

		public string Description { get; private set; }

		/// <summary>
		/// Name, Path and Description are fixed at construction; the filter query and the users and
		/// groups it names are set afterwards.
		/// </summary>
		public string Query { get; set; }

		public List<GpolIdentity> Users { get; set; }

		public List<GpolIdentity> Groups { get; set; }
	}

	/// <summary>
	/// Serialized as a FilterUser element carrying the user's name and SID as attributes.
	/// </summary>
	[XmlRoot(ElementName = "FilterUser")]
	public sealed class FilterUser : Filter
	{
		[XmlAttribute("name")]
		public string Name { get; set; }

		[XmlAttribute("sid")]
		public string Sid { get; set; }
	}
}
