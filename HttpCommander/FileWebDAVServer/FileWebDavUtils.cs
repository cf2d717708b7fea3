using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using Sphorium.WebDAV.Server.Framework.Collections;
using Sphorium.WebDAV.Server.Framework.Classes;
using Sphorium.WebDAV.Server.Framework.Resources;
using Sphorium.WebDAV.Server.Framework.Enumerators;
using HttpCommander.FileWebDAVServer;
using System.Web;

namespace HttpCommander.FileWebDAVServer
{
    public static class FileWebDavUtils
    {
        internal static readonly string AdditionalCommentToLog = " (WebDAV)";

        internal static readonly string AdditionalAnonymCommentToLog = " (Anonymous WebDAV)";

        private static WebDAVHttpMethods supportedWebDAVMethods;

        private static readonly byte[] nonceSecret = CreateNonceSecret();

        /// <summary>
        /// The key is random for each process, so nonces issued before a restart fail the signature
        /// check after it.
        /// </summary>
        private static byte[] CreateNonceSecret()
        {
            byte[] key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        /// <summary>
        /// The result is the HMAC-SHA256 of the ASCII text as 64 uppercase hex digits without
        /// dashes. It never contains '|', which IsValidNonce relies on when it splits the text.
        /// </summary>
        private static string SignNonce(string s)
        {
            using (var hmac = new HMACSHA256(nonceSecret))
                return BitConverter.ToString(hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes(s))).Replace("-", "");
        }

        /// <summary>
        /// Gives or sets all the supported methods.
        /// </summary>
        internal static WebDAVHttpMethods SupportedWebDAVMethods
        {
            get { return FileWebDavUtils.supportedWebDAVMethods; }
            set { FileWebDavUtils.supportedWebDAVMethods = value; }
        }

        public static string GetCurrentNonce()
        {
            // A nonce stays valid for one minute after it is issued. The date is formatted with
            // "G" in the current culture, and IsValidNonce parses it back with DateTime.Parse in
            // the same culture.
            var expirationDate = DateTime.Now + TimeSpan.FromMinutes(1);
            string s = expirationDate.ToString("G");
            // The layout is "<date>|<signature>". The signature binds the date, so a changed
            // expiry no longer matches.
            s = s + "|" + SignNonce(s);
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);
            string c = Convert.ToBase64String(bytes);
            // The '=' padding is removed here, and IsValidNonce restores it before decoding.
            c = c.TrimEnd('=');
            return c;
        }

        public static bool IsValidNonce(string nonce)
        {
            DateTime date;
            // This rebuilds the Base64 padding. For example, a 42-character nonce gives 42 % 4 =
            // 2, so 2 '=' are appended for a 44-character string.
            int mod4 = nonce.Length % 4;
            if (mod4 > 0)
                mod4 = 4 - mod4;
            string encodedText = nonce.PadRight(nonce.Length + mod4, '=');
            try
            {
                var bytes = Convert.FromBase64String(encodedText);
                string text = System.Text.Encoding.ASCII.GetString(bytes);
                // The last '|' is used because the hex signature never contains one, while the
                // date text might.
                int sep = text.LastIndexOf('|');
                if (sep < 0)
                    return false;
                string datePart = text.Substring(0, sep);
                // The signature is checked before the date is parsed, so a date without a matching
                // signature is never trusted. Ordinal comparison matches the exact hex case.
                if (!string.Equals(SignNonce(datePart), text.Substring(sep + 1), StringComparison.Ordinal))
                    return false;
                date = DateTime.Parse(datePart);
            }
            catch (FormatException)
            {
                return false;
            }
            // A nonce is still accepted when its expiry equals the current time.
            return date >= DateTime.Now;
        }

        /// <summary>
        /// Checks for a given path if there is a resource allocated to it.
        /// </summary>
        public static bool ValidResourceByPath(string resPath)
        {
            if (string.IsNullOrEmpty(resPath))
                return false;

            if (Directory.Exists(resPath))
                return true;
            else if (File.Exists(resPath))
                return true;

            return false;
        }

        /// <summary>
        /// Checks if the current incoming request is a WebDAV method
        /// </summary>
        public static bool IsWebDAVMethod()
        {
            if (HttpContext.Current != null)
                return IsWebDAVMethod(HttpContext.Current.Request.HttpMethod);

            return false;
        }

        /// <summary>
        /// Checks if the passed method is a WebDAV method.
        /// </summary>
        public static bool IsWebDAVMethod(string methodName)
        {
            // Zero means either that the name is unknown or that the method is not enabled in
            // SupportedWebDAVMethods.
            if (GetSupportedWebDAVMethod(methodName) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns the supported WebDAV method base on a given method name.
        /// </summary>
        public static WebDAVHttpMethods GetSupportedWebDAVMethod(string methodName)
        {
            WebDAVHttpMethods result = 0;

            //parameters and fields filled?
            if (!string.IsNullOrEmpty(methodName) && SupportedWebDAVMethods != 0)
            {
                // Names are matched against the enum case-insensitively after trimming, so "
                // propfind" resolves to the PROPFIND member.
                string methodToTest = methodName.Trim();

                //get all native copies of the WebDAVMethod enum and check them
                foreach (String a in Enum.GetNames(typeof(WebDAVHttpMethods)))
                {
                    //is the current check the same as the value the current method to check not same?
                    if (String.Compare(a, methodToTest, true) == 0)
                    {
                        //assign the native enum value index to the result
                        result = (WebDAVHttpMethods)Enum.Parse(typeof(WebDAVHttpMethods), a, true);
                        //check if the value is supported, end method with result
                        if ((result & SupportedWebDAVMethods) != 0)
                            return result;
                        //throw result because method not supported
                        result = 0;
                        // Only the first matching name is considered. If it is not enabled, the
                        // result is reset to 0.
                        break;
                    }
                }
            }
            //reset the temp result
            return result;
        }

        /// <summary>
        /// Checks if current incoming url contains a WebDAV identifier.
        /// </summary>
        public static bool IsWebDAVUrl()
        {
            if (HttpContext.Current != null)
                return IsWebDAVUrl(HttpContext.Current.Request.Url.AbsoluteUri);

            return false;
        }

        /// <summary>
        /// Checks if a given url contains a WebDAV identifier
        /// </summary>
        /// <param name="urlPath">URL path to check</param>
        public static bool IsWebDAVUrl(string urlPath)
        {
            string davIdent = Utils.UserSettings.IdentifierWebDav;

            if (string.IsNullOrEmpty(urlPath))
                return false;

            if (string.IsNullOrEmpty(davIdent))
                return false;

            // The identifier must be a whole path segment. With "dav", ".../dav/x" and ".../dav"
            // match, but ".../davfiles/x" does not.
            return (urlPath.IndexOf("/" + davIdent + "/", StringComparison.InvariantCultureIgnoreCase) > -1) ||
                   (urlPath.EndsWith("/" + davIdent, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Extracts the virtual url path out of a given url.
        /// </summary>
        /// <param name="urlPath">URL path to get virtual url path from</param>
        /// <param name="fileKey">Receives the fileKey from url</param>
        public static string GetVirtualPath(string urlPath, out string fileKey)
        {
            fileKey = string.Empty;

            if (string.IsNullOrEmpty(urlPath))
                return string.Empty;

            // The URL is decoded before searching, so encoded characters in the identifier or path
            // are compared in their decoded form.
            string decUrl = HttpUtility.UrlDecode(urlPath);
            string davIdent = "/" + Utils.UserSettings.IdentifierWebDav;
            int pos = decUrl.IndexOf(davIdent, StringComparison.InvariantCultureIgnoreCase);

            //webdav identifier not found in url path
            if (pos < 0)
                return String.Empty;

            //remove webdav identifier and trim any existing slash char
            decUrl = decUrl.Substring(pos + davIdent.Length).Trim('/');

            //the root folder was requested - send to root
            if (string.IsNullOrEmpty(decUrl))
                return "/";

            //lookup for file key in vretual path
            if (HexEncoding.InHexFormat(decUrl.Split('/')[0]))
            {
                fileKey = decUrl.Split('/')[0];
                pos = decUrl.IndexOf('/');
                //the root folder was requested - send to root
                if (pos < 0)
                    return "/";

                decUrl = decUrl.Substring(pos + 1);
            }

            return decUrl;
        }

        /// <summary>
        /// Gets the physical file path associated with webdav request path
        /// </summary>
        /// <param name="urlPath">URL path to transform</param>
        /// <param name="checkPermissions">receives if permissions should be checked for normal path</param>
        /// <param name="virtualPath">Receives virtual path associated with request path</param>
        public static string GetPhysicalPath(string urlPath, out bool checkPermissions, out string virtualPath)
        {
            checkPermissions = false;
            string fileKey;
            string vPath = GetVirtualPath(urlPath, out fileKey);
            virtualPath = vPath;
            // A file key marks the request as anonymous. Only requests without one get permission
            // checks.
            bool anonymous = !string.IsNullOrEmpty(fileKey);

            //request comes from authorized user
            if (!anonymous)
                checkPermissions = true;

            // The root and single-segment paths are returned unchanged instead of being mapped to
            // a physical path.
            if (string.IsNullOrEmpty(vPath) || vPath == "/" || !vPath.Contains("/"))
                return vPath;

            if (checkPermissions)
            {
                try
                {
                    // Any failure to resolve the path yields an empty string, which callers treat
                    // as "no resource".
                    return Utils.GetFullPath(vPath);
                }
                catch
                {
                    return string.Empty;
                }
            }

            //anonymous access
            AnonymFile anonymFile = AnonymFileCollection.Instance.GetFile(fileKey);
            int pos = vPath.IndexOf('/');
            if (pos < 0)
                return vPath;
            // This drops the first segment. For example, "share/sub/a.txt" becomes "sub/a.txt",
            // which is then compared with backslashes as "sub\a.txt".
            vPath = vPath.Substring(pos + 1);//remove the root path

            if (anonymFile == null)
                return string.Empty;

            string pathWithoutRoot = vPath.Replace('/', '\\');
            // When the request names the shared file itself, its stored path is returned directly.
            if (anonymFile.FilePath.EndsWith(pathWithoutRoot, StringComparison.InvariantCultureIgnoreCase))
                return anonymFile.FilePath;

            string combinedPath = Path.Combine(anonymFile.RootFolder, pathWithoutRoot);
            // The combined path must stay under RootFolder, so segments such as ".." cannot reach
            // outside it.
            if (!IsInsideFolder(anonymFile.RootFolder, combinedPath))
                return string.Empty;

            return combinedPath;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                // Both sides are normalized and trimmed of trailing separators, and the separator
                // is appended before StartsWith. This keeps "C:\data2" from matching the root
                // "C:\data". An empty folder means the current directory.
                string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd('\\', '/');
                string full = Path.GetFullPath(path).TrimEnd('\\', '/');
                return full.Equals(root, StringComparison.InvariantCultureIgnoreCase) ||
                       full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase);
            }
            catch
            {
                // Any path that cannot be resolved counts as outside.
                return false;
            }
        }

        /// <summary>
        /// Gets the physical file path associated with webdav request path
        /// </summary>
        /// <param name="urlPath">URL path to transform</param>
        /// <param name="checkPermissions">receives if permissions should be checked for normal path</param>
        public static string GetPhysicalPath(string urlPath, out bool checkPermissions)
        {
            string virtualPath;
            return GetPhysicalPath(urlPath, out checkPermissions, out virtualPath);
        }

        /// <summary>
        /// Retrieves the resource at a given path or null if there is no resource allocated to it.
        /// </summary>
        public static DavResourceBase GetResourceByPath(string physicalPath, string urlPath, out FileSystemInfo fileSystemInfo)
        {
            fileSystemInfo = null;

            if (String.IsNullOrEmpty(physicalPath))
                return null;

            if (Directory.Exists(physicalPath))
            {
                // A bare drive such as "C:" refers to the current directory on that drive, so a
                // backslash is added to target the drive root.
                fileSystemInfo = new DirectoryInfo(physicalPath.EndsWith(":") ? physicalPath + "\\" : physicalPath);
                DavFolder davFolder = new DavFolder(fileSystemInfo.Name, urlPath);
                // Times are stored in UTC.
                davFolder.CreationDate = fileSystemInfo.CreationTime.ToUniversalTime();
                davFolder.LastModified = fileSystemInfo.LastWriteTime.ToUniversalTime();
                return davFolder;
            }
            else if (File.Exists(physicalPath))
            {
                fileSystemInfo = new FileInfo(physicalPath);
                DavFile davFile = new DavFile(fileSystemInfo.Name, urlPath);
                davFile.CreationDate = fileSystemInfo.CreationTime.ToUniversalTime();
                davFile.LastModified = fileSystemInfo.LastWriteTime.ToUniversalTime();
                return davFile;
            }

            return null;
        }

        private static object Deserialize(string xmlString, System.Type targetType)
        {
            if (String.IsNullOrEmpty(xmlString))
                return null;

            try
            {
                using (StringReader sr = new StringReader(xmlString))
                using (XmlReader reader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    XmlSerializer xs = new XmlSerializer(targetType);
                    return xs.Deserialize(reader);                    
                }
            }
            catch { return null; }            
        }

        private static string Serialize(object list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            XmlSerializer serializer = new XmlSerializer(list.GetType());
            StringBuilder sb = new StringBuilder();
            // The invariant culture keeps the serialized text independent of the machine's
            // culture.
            using (StringWriter writer = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, list);
                return sb.ToString();
            }
        }

        private static void RemoveExpired(ref System.Collections.Generic.List<LockDateTimePair> list)
        {
            if (list == null || list.Count == 0)
                return;

            // The loop runs backwards so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].DateTime <= DateTime.Now)
                    list.RemoveAt(i);
        }

        public static DavLockPropertyCollection GetLocksInfo(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            string lockAsXml = Utils.GetAlternateStreamText(filePath, "Locks");
            object o = Deserialize(lockAsXml, typeof(List<LockDateTimePair>));

            if (o == null)
                return null;

            var dates = (List<LockDateTimePair>)o;
                        
            int count = dates.Count;
            
            RemoveExpired(ref dates);
            // The stream is rewritten only when something expired, so reading locks does not
            // otherwise touch the file.
            if (dates.Count < count)
                Utils.RewriteStream(filePath, "Locks", Serialize(dates));

            if (dates.Count == 0)
                return null;                        
            

            DavLockPropertyCollection result = new DavLockPropertyCollection();
            
            for (int i = 0; i < dates.Count; i++)
            {   
                DavLockProperty li = dates[i].LockInfo;
                // DateTime.MaxValue marks an infinite lock and is reported as -1.
                if (dates[i].DateTime == DateTime.MaxValue)
                    li.LockTimeout = -1;
                else
                    li.LockTimeout = (int)((dates[i].DateTime.Ticks - DateTime.Now.Ticks) / 10000000);
                result.Add(li);
            }

            return result;            
        }

        public static void WriteLockInfo(string filePath, DavLockProperty lockInfo)
        {
            if (!File.Exists(filePath))
                return;

            string lockAsXml = Utils.GetAlternateStreamText(filePath, "Locks");

            List<LockDateTimePair> dates;
            if (String.IsNullOrEmpty(lockAsXml))
                dates = new List<LockDateTimePair>();
            else
            {
                object o = Deserialize(lockAsXml, typeof(List<LockDateTimePair>));
                dates = o != null ? (List<LockDateTimePair>)o : new List<LockDateTimePair>();
            }

            RemoveExpired(ref dates);

            // Tokens are compared case-insensitively. Every entry with the same token is refreshed
            // instead of being added again.
            bool should_add = true;
            for (int i = 0; i < dates.Count; i++)
                if (dates[i].LockInfo.LockToken.Equals(lockInfo.LockToken, StringComparison.InvariantCultureIgnoreCase))
                {
                    dates[i].LockInfo = lockInfo;
                    // A negative timeout is stored as DateTime.MaxValue, meaning the lock never
                    // expires.
                    dates[i].DateTime = lockInfo.LockTimeout >= 0 ? DateTime.Now.AddSeconds(lockInfo.LockTimeout) : DateTime.MaxValue;
                    should_add = false;
                }

            if (should_add) 
                dates.Add(new LockDateTimePair(lockInfo, lockInfo.LockTimeout >= 0 ? DateTime.Now.AddSeconds(lockInfo.LockTimeout) : DateTime.MaxValue));

            Utils.RewriteStream(filePath, "Locks", Serialize(dates));
        }

        public static int UnlockFile(string filePath, string lockToken)
        {
            // The return values are HTTP status codes: 404 for a missing file, 409 for an unknown
            // token, and 204 on success.
            if (!File.Exists(filePath))
                return 404;

            string lockAsXml = Utils.GetAlternateStreamText(filePath, "Locks");

            List<LockDateTimePair> dates;
            if (!String.IsNullOrEmpty(lockAsXml))
            {
                object o = Deserialize(lockAsXml, typeof(List<LockDateTimePair>));
                dates = o != null ? (List<LockDateTimePair>)o : new List<LockDateTimePair>();
            }
            else
                dates = new List<LockDateTimePair>();

            int index = 0;
            for (; index < dates.Count; index++)
                if (dates[index].LockInfo.LockToken.Equals(lockToken, StringComparison.InvariantCultureIgnoreCase))                
                    break;
            
            if (index == dates.Count)
                return 409;

            dates.RemoveAt(index);
            if (dates.Count > 0)
                RemoveExpired(ref dates);

            // When no locks remain, the stream is deleted instead of being rewritten empty. A
            // failed delete is ignored, and the unlock still succeeds.
            if (dates.Count > 0)
                Utils.RewriteStream(filePath, "Locks", Serialize(dates));
            else
            {
                try
                {
                    Utils.DeleteAlternateStreamText(filePath, "Locks");
                }
                catch { }
            }

            return 204;
        }

        /// <summary>
        /// get all custom properties associated with a given resource the properties are saved inside a alternate data stream
        /// </summary>
        /// <param name="filePath">fully qualified file path includes resource containing properties</param>
        public static DavPropertyCollection GetCustomPropertyInfo(string filePath)
        {
            DavPropertyCollection result = null;

            if (!String.IsNullOrEmpty(filePath))
            {
                try
                {
                    string _string = Utils.GetAlternateStreamText(filePath, "Properties");
                    if (!string.IsNullOrEmpty(_string))
                    {
                        object o = Deserialize(_string, typeof(DavPropertyCollection));
                        result = (DavPropertyCollection)o;
                    }                   
                }
                catch 
                {
                    result = null;
                }               
            }

            return result;
        }

        /// <summary>
        /// set custom properties to a given resource
        /// the properties are saved inside a alternate data stream
        /// </summary>
        /// <param name="filePath">fully qualified file path includes resource containing properties</param>
        /// <param name="customProperties">properties to save as alternate data stream to given resource</param>
        public static void SetCustomPropertyInfo(string filePath, DavPropertyCollection customProperties)
        {
            // MKCol request does not have any body, so just regard null as empty (c# convention: empty set is not same as null)
            string _xmlString = "";
            // Null or an empty collection writes an empty stream, which clears any stored
            // properties.
            if (customProperties != null && customProperties.Count > 0) 
                _xmlString = Serialize(customProperties);
            Utils.RewriteStream(filePath, "Properties", _xmlString);
        }

        /// <summary>
        /// correctly url encode the given string
        /// </summary>
        /// <param name="url">string to correct encode into url</param>
        public static string CorrectURLEncode(string url)
        {
            // UrlEncode turns spaces into '+'. A literal '+' is already encoded as "%2B", so this
            // replacement affects only spaces.
            return System.Web.HttpUtility.UrlEncode(url, System.Text.Encoding.UTF8).Replace("+", "%20");
        }
    }
}
