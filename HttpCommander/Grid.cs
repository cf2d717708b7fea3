/*
 * Describes grid columns in two forms: a name/width pair that sorts and matches by name, ignoring
 * case, and a column record. The record's six properties serialize to JSON under lower-camel keys,
 * and its equality compares trimmed headers, ignoring case.
 */
using System;
using Newtonsoft.Json;


namespace HttpCommander
{
	public struct ColumnNameWidthPair : IComparable<ColumnNameWidthPair>, IEquatable<ColumnNameWidthPair>
	{
		public string Name;
		public int Width;

		public ColumnNameWidthPair(string name, int width)
		{
			this.Name = name;
			this.Width = width;
		}

		/// <summary>
		/// Orders by Name only, using invariant-culture case-insensitive comparison, so Width never
		/// affects sorting, and "size" and "Size" compare equal.
		/// </summary>
		public int CompareTo(ColumnNameWidthPair other)
		{
			return string.Compare(this.Name, other.Name, StringComparison.InvariantCultureIgnoreCase);
		}

		public bool Equals(ColumnNameWidthPair other)
		{
			return string.Equals(this.Name, other.Name, StringComparison.InvariantCultureIgnoreCase);
		}
	}

	[JsonObject(MemberSerialization.OptIn)]
	public sealed class FileListColumn : IEquatable<FileListColumn>
	{
		[JsonProperty("name")]
		public string Name
		{
			get;
			set;
		}

		[JsonProperty("header")]
		public string Header
		{
			get;
			set;
		}

		[JsonProperty("type")]
		public string Type
		{
			get;
			set;
		}

		[JsonProperty("dateFormat")]
		public string DateFormat
		{
			get;
			set;
		}

		[JsonProperty("state")]
		public GridFieldStates State
		{
			get;
			set;
		}

		[JsonProperty("width")]
		public int Width
		{
			get;
			set;
		}

		public FileListColumn()
		{

		}

		public FileListColumn(FileListColumn other)
		{
			this.Name = other.Name;
			this.Header = other.Header;
			this.Type = other.Type;
			this.DateFormat = other.DateFormat;
			this.State = other.State;
			this.Width = other.Width;
		}

		/// <summary>
		/// Matches on Header only, trimmed and case-insensitive, so a header of " Size" equals
		/// "size" whatever the Name, Width or State.
		/// </summary>
		public bool Equals(FileListColumn other)
		{
			return string.Compare(this.Header.Trim(), other.Header.Trim(), true) == 0;
		}
	}

}
