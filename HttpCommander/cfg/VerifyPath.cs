/*
 * Repairs path settings instead of rejecting them. Each method applies the same tests the
 * configuration validators use, but where those would throw, it returns the caller's default.
 * Accepted absolute paths are normalized with Path.GetFullPath.
 */
using System;

using HttpCommander;
using System.IO;
using System.Collections.Generic;

namespace HttpCommander.cfg {
    internal static class VerifyPath {
        /// <summary>
        /// A "~" path is returned unchanged when it is valid. An absolute path is expanded, for
        /// example C:\data\..\files becomes C:\files. Empty or invalid input yields defaultPath.
        /// </summary>
        public static string ServerMapAndPhysicalPath(string path, string defaultPath) {
            string result = path;
            if (String.IsNullOrEmpty(result)) {
                result = defaultPath;
            } else if (result.StartsWith("~")) {
                if (!Utils.VerifyRelativePhysicalPath(result)) {
                    result = defaultPath;
                }
            } else if (!Utils.VerifyAbsolutePhysicalPath(result)) {
                result = defaultPath;
            } else {
                result = Path.GetFullPath(result);
            }
            return result;
        }

        public static string AbsolutePhysicalPath(string path, string defaultPath) {
            string result = path;
            if (String.IsNullOrEmpty(result)) {
                result = defaultPath;
            } else if (Utils.VerifyAbsolutePhysicalPath(result)) {
                result = Path.GetFullPath(result);
            } else {
                result = defaultPath;
            }
            return result;
        }

        /// <summary>
        /// Filters the given list in place and returns that same list object: invalid entries are
        /// removed and valid ones are replaced by their full path. The index advances only after an
        /// entry is kept, so the element that shifts into a removed slot still gets checked. Only
        /// null yields defaultPaths. A list whose entries all fail comes back empty.
        /// </summary>
        public static List<string> AbsolutePhysicalPathList(List<string> paths, List<string> defaultPaths) {
            List<string> result = paths;
            if (result == null) {
                result = defaultPaths;
            } else {
                int i = 0;
                while (i < result.Count) {
                    if (Utils.VerifyAbsolutePhysicalPath(result[i])) {
                        result[i] = Path.GetFullPath(result[i]);
                        i ++;
                    } else {
                        result.RemoveAt(i);
                    }
                }
            }
            return result;
        }
    }
}
