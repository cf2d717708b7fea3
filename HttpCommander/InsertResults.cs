/*
 * Mutable counters of inserted and failed files and folders, with optional sizes and text
 * builders.
 */
using System;
using System.Text;

namespace HttpCommander
{
    struct InsertResults
    {
        public int Files, Folders, FilesError, FoldersError;
        public Int64? FreeSpace, MaxUploadSize;
        public StringBuilder Errors, NewNames;

    }
}
