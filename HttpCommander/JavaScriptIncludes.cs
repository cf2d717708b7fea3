/*
 * Builds the HTML script tags a page writes out to load its JavaScript. In debug mode it first
 * emits one tag per library file listed in the header of the matching "-debug.js" file, then the
 * tag for the debug bundle; otherwise it emits only the bundle tag. Each include list (main,
 * mobile, admin) is read from disk on its first debug request and cached in a volatile field,
 * guarded by a double-checked lock on one shared lock object. All callers share the single
 * instance exposed by Instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;

namespace HttpCommander
{
    public class JavaScriptIncludes
    {
        /// <summary>
        /// Created eagerly when the type initializes; the private constructor means this is the
        /// only instance.
        /// </summary>
        private static readonly JavaScriptIncludes instance = new JavaScriptIncludes();

        /// <summary>
        /// Stays null until its first debug load, and is never replaced once set, so every later
        /// call skips the disk read.
        /// </summary>
        private volatile string[] mainJsIncludeFiles;
        private volatile string[] mobileMainJsIncludeFiles;
        private volatile string[] adminJsIncludeFiles;

        private object syncRoot = new object();
        /// <summary>
        /// Matches a whole line such as // #include "a/b.js" and captures the quoted path; trailing
        /// whitespace is allowed, but leading text is not.
        /// </summary>
        private static readonly Regex includeLineRegex = new Regex("^//\\s+#include\\s+\"([^\"]+)\"\\s*$");

        private JavaScriptIncludes()
        {
        }

        public static JavaScriptIncludes Instance
        {
            get
            {
                return instance;
            }
        }

        public string IncludeST2Script(bool debug)
        {
            if (!debug)
                return "Scripts/mobile/st2/loader.js";
            else
                return "Scripts/mobile/touch2/touch/microloader/development.js";
        }

        public string IncludeMainJsScript(bool debug)
        {
            return IncludeMainJsScript(debug, "", false);
        }

        public string IncludeMainJsScript(bool debug, string relativePath)
        {
            return IncludeMainJsScript(debug, relativePath, false);
        }

        public string IncludeMainJsScript(bool debug, string relativePath, bool isMobile)
        {
            // Prefixed to every src, so an empty relativePath yields page-relative URLs such as
            // "Scripts/Lib/x.js".
            string encodedUrl = HttpUtility.UrlPathEncode(relativePath);

            StringBuilder sb = new StringBuilder();
            if (debug)
            {
                LoadIncludesMainJsScript(isMobile);
                foreach (string file in isMobile ? mobileMainJsIncludeFiles : mainJsIncludeFiles)
                    sb.AppendFormat("<script type=\"text/javascript\" src=\"{0}Scripts/Lib/{1}\"></script>\r\n", encodedUrl, file);
            }
            // Placeholder {2} is the mobile folder and {1} the debug suffix, so debug desktop
            // gives Scripts/Main plus DebugSuffix plus ".js".
            sb.AppendFormat("<script type=\"text/javascript\" src=\"{0}Scripts/{2}Main{1}.js\"></script>\r\n", encodedUrl, debug ? Utils.DebugSuffix : "", isMobile ? Utils.MobileFolder : "");

            return sb.ToString();
        }

        public string IncludeAdminJsScript(bool debug, string relativePath)
        {
            string encodedUrl = HttpUtility.UrlPathEncode(relativePath);

            StringBuilder sb = new StringBuilder();
            if (debug)
            {
                LoadIncludesAdminJsScript();
                foreach (string file in adminJsIncludeFiles)
                    sb.AppendFormat("<script type=\"text/javascript\" src=\"{0}Scripts/Lib/{1}\"></script>\r\n", encodedUrl, file);
            }

            // Written as a lowercase true or false literal and emitted before the Admin script, so
            // the variable is already defined when that script runs.
            sb.AppendFormat("<script type=\"text/javascript\">var adminPanelFirstLoad={0};</script>\r\n", Utils.AdminPanelFirstLoad.ToString().ToLower());
            sb.AppendFormat("<script type=\"text/javascript\" src=\"{0}Scripts/Admin{1}.js\"></script>\r\n", encodedUrl, debug ? Utils.DebugSuffix : "");

            return sb.ToString();
        }

        public string IncludeExtJSLocale()
        {
            return IncludeExtJSLocale(string.Empty);
        }

        public string IncludeExtJSLocale(string relativePath)
        {
            string l = Utils.RelativeExtJSLocalizator;

            if (string.IsNullOrEmpty(l))
                return string.Empty;

            // URL encode the relative path
            string encodedUrl = HttpUtility.UrlPathEncode(relativePath);
            return string.Format("<script type=\"text/javascript\" src=\"{0}{1}\"></script>\r\n", encodedUrl, l);
        }

        private void LoadIncludesMainJsScript(bool isMobile)
        {
            // Lock-free fast path; volatile makes an array published by another thread visible
            // here.
            if ((isMobile ? mobileMainJsIncludeFiles : mainJsIncludeFiles) != null)
                return;

            lock (syncRoot)
            {
                // Checked again under the lock, since another thread may have finished loading
                // while this one waited.
                if ((isMobile ? mobileMainJsIncludeFiles : mainJsIncludeFiles) != null)
                    return;

                string path = Path.Combine(Utils.PhysicalASPPath, string.Format("Scripts\\{0}Main-debug.js", isMobile ? Utils.MobileFolder : ""));
                // The field is set only after the whole list is built, so readers never see a
                // partial array; if reading throws, the field stays null and the next call tries
                // again.
                string[] files = ReadIncludes(path).ToArray();
                if (isMobile)
                    mobileMainJsIncludeFiles = files;
                else
                    mainJsIncludeFiles = files;
            }
        }

        private void LoadIncludesAdminJsScript()
        {
            if (adminJsIncludeFiles != null)
                return;

            lock (syncRoot)
            {
                if (adminJsIncludeFiles != null)
                    return;

                string path = Path.Combine(Utils.PhysicalASPPath, "Scripts\\Admin-debug.js");
                adminJsIncludeFiles = ReadIncludes(path).ToArray();
            }
        }

        private static List<string> ReadIncludes(string jsFilePath)
        {
            List<string> list = new List<string>();
            using (StreamReader sr = new StreamReader(jsFilePath))
            {
                String currentLine;
                // Reading stops at the first line that is not an include directive, so the
                // includes must form an unbroken block at the top of the file; a blank first line
                // yields an empty list.
                while ((currentLine = sr.ReadLine()) != null)
                {
                    string fileIncl;
                    if (!ParseIncludeLine(currentLine, out fileIncl))
                        break;

                    list.Add(fileIncl);
                }
            }
            return list;
        }

        private static bool ParseIncludeLine(string line, out string filePath)
        {
            filePath = null;

            Match match = includeLineRegex.Match(line);

            if (match == null || !match.Success)
                return false;

            filePath = match.Groups[1].Value;
            return true;
        }
    }
}
