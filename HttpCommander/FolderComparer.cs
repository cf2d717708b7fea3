/*
 * Orders Folder items by name, path, custom field or description, ignoring case, and flips the
 * sign for descending order.
 */
using System;
using System.Collections.Generic;

namespace HttpCommander {
	public sealed class FolderComparer : IComparer<Folder> {

		private SortDirection _direction;	
		private FolderSortField _sortField = FolderSortField.Name;
	
		public FolderComparer(FolderSortField field, SortDirection direction) {
			_sortField=field;
			_direction=direction;
		}

		/// <summary>
		/// Sorts by Name, and in ascending order unless the direction field's default value is
		/// Descending.
		/// </summary>
		public FolderComparer() {
		}

		public int Compare(Folder x, Folder y) {
		
			// Any direction other than Descending sorts ascending.
			int si = _direction == SortDirection.Descending ? -1 : 1;
		
			switch ( _sortField ) {
				case FolderSortField.Path:
					return si * string.Compare(x.Location, y.Location, StringComparison.OrdinalIgnoreCase);
				case FolderSortField.CustomField:
					return si * string.Compare(x.CustomField, y.CustomField, StringComparison.OrdinalIgnoreCase);
				case FolderSortField.Description:
					return si * string.Compare(x.Description, y.Description, StringComparison.OrdinalIgnoreCase);
				// Any unlisted field value is sorted by Name.
				default:
				case FolderSortField.Name:
					return si * string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}
