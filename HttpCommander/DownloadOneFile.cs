using System;
using System.Web;
using System.Security.Principal;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;

namespace HttpCommander
{
    /// <summary>
    /// Contains event arguments about one file downloading
    /// </summary>
    public class DownloadOneFileCompleteEventArgs : EventArgs
    {
        public DownloadOneFileCompleteEventArgs(string filePath)
        {
            this.FilePath = filePath;
        }

        public string FilePath { get; private set; }
    }

    /// <summary>
    /// Represents the method that handles the event raised when main file has been downloaded
    /// </summary>
    public delegate void DownloadOneFileCompleteEventHandler(object sender, DownloadOneFileCompleteEventArgs e);

	/// <summary>
	/// Class for downloading one file through the web in such way that server cache mechanisms will dowork.
	/// </summary>
	public class DownloadOneFile
	{
        /// <summary>
        /// Chunk size used when sending file content
        /// </summary>
        public const int DownloadChunkSize = 1024*200;        

        /// <summary>
        /// Main file has been downloaded event. Here you can write the code for increasing download counter.
        /// </summary>
        public event DownloadOneFileCompleteEventHandler FileDownloaded;
		/// <summary>
		/// Raise when main file has been downloaded 
		/// </summary>
        private void OnFileDownloaded(DownloadOneFileCompleteEventArgs e)
		{
            // The sender is the HttpContext, not this DownloadOneFile.
            if (FileDownloaded != null)
                FileDownloaded(context, e);
		}
        
		private HttpContext context;
		private string filePath;
		private string contentType;
        private string contentDispositionFileNamePar;
        private InlineAttachmentMode inlineAttachmentMode = InlineAttachmentMode.Attachment;
        private bool resumable;
        private CacheControl cacheControl;
		
        /// <summary>
        /// Gets or sets download completion event arguments.
        /// </summary>
        public DownloadOneFileCompleteEventArgs DownloadCompleteArgs { private get; set; }

		/// <summary>
		/// The shorter constructors leave resumable off and the cache mode at Default.
		/// </summary>
		public DownloadOneFile(HttpContext context, string filePath, string contentType)
		{
			this.context = context;
			this.filePath = filePath;
			this.contentType = contentType;
		}

        public DownloadOneFile(HttpContext context, string filePath, string contentType, string contentDispositionFileNamePar, InlineAttachmentMode inlineAttachmentMode)
        {
            this.context = context;
            this.filePath = filePath;
            this.contentType = contentType;
            this.contentDispositionFileNamePar = contentDispositionFileNamePar;
            this.inlineAttachmentMode = inlineAttachmentMode;
        }

        public DownloadOneFile(HttpContext context, string filePath, string contentType, InlineAttachmentMode inlineAttachmentMode)
        {
            this.context = context;
            this.filePath = filePath;
            this.contentType = contentType;
            this.inlineAttachmentMode = inlineAttachmentMode;
        }

        public DownloadOneFile(HttpContext context, string filePath, string contentType, string contentDispositionFileNamePar, bool resumable, CacheControl cacheControl, InlineAttachmentMode inlineAttachmentMode)
        {
            this.context = context;
            this.filePath = filePath;
            this.contentType = contentType;
            this.contentDispositionFileNamePar = contentDispositionFileNamePar;
            this.resumable = resumable;
            this.cacheControl = cacheControl;
            this.inlineAttachmentMode = inlineAttachmentMode;
        }

        private static readonly TimeSpan maxMaxAge = new TimeSpan(365, 0, 0, 0); //1 year
        public static readonly TimeSpan MinMaxAge = new TimeSpan(0, 0, 1);

        /// <summary>
        /// Matched against the media type without parameters, ignoring case. Such content is never
        /// sent inline: Inline gives 403 and PreferInline turns into Attachment.
        /// </summary>
        private static readonly List<string> forbiddenContentTypes = new List<string>(new string[] { "text/html", "text/htm", "text/webviewhtml",
            "message/rfc822", "text/jscript", "text/javascript", "application/x-javascript", "application/javascript", "text/vbscript", "application/vbscript", 
            "application/x-vbscript" });

        /// <summary>
        /// Dropped from a 206 answer only when the request carries a conditional header.
        /// </summary>
        private static readonly string[] forbiddenEntityHeaders206 = new string[] { "Allow", "Content-Encoding", "Content-Language", "Content-MD5",
            "Last-Modified" };

        /// <summary>
        /// Dropped from a 304 answer only when the request carries a conditional header.
        /// </summary>
        private static readonly string[] forbiddenEntityHeaders304 = new string[] {"Allow", "Content-Encoding", "Content-Language", "Content-MD5",
            "Content-Range", "Last-Modified" };

		/// <summary>
		/// Downloads file to the web. When request is completed successfuly event FileDownloaded will be called.
        /// This is convenience method that opens file itself
		/// </summary>
		public bool Download()
		{
            try
            {
                string httpMethod = context.Request.HttpMethod.ToUpper();
                // Any other method gets 501 before the file system is touched.
                if (httpMethod != "GET" && httpMethod != "HEAD" && httpMethod != "POST")
                {
                    SetDefaultErrorResponse(501);
                    return false;
                }

                if (!File.Exists(filePath))
                {
                    SetDefaultErrorResponse(404);
                    return false;
                }

                FileStream fs;
                try
                {
                    // FileShare.ReadWrite lets the file be read while another process has it open
                    // for writing.
                    fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch
                {
                    SetDefaultErrorResponse(403);
                    // The 403 is already set; rethrowing lets the outer catch log the error and
                    // return false.
                    throw;
                }

                using (fs)
                {
                    if (!Download(fs))
                        return false;
                }
            }
            catch(Exception ex)
            {
                ErrorLog.Add(ex);
                return false;
            }

            return true;            
        }

        /// <summary>
        /// Downloads file to the web. When request is completed successfuly event FileDownloaded will be called.
        /// </summary>
        /// <param name="stream">File stream</param>
        public bool Download(Stream stream)
        {
            // Headers are built in a buffered response, so every error path can still replace
            // them. The stream must belong to filePath, because the name and the last write time
            // are taken from that path.
            int packSize = DownloadChunkSize;
            long fileLength = 0;
            ByteRangesResponse byteRangesResponse = null;

            NameValueCollection optionalHeaders = new NameValueCollection();
            string contentDispositionFileName;
            DateTime lastWriteDateTimeUtc;
            DateTime utcNow;
            string entityTag;
            long bodyLength = 0;
            try
            {
                context.Response.Clear();
                context.Response.BufferOutput = true;

                //Prepare constant headers
                contentDispositionFileName = string.IsNullOrEmpty(contentDispositionFileNamePar) ? Path.GetFileName(filePath) : contentDispositionFileNamePar;
                contentDispositionFileName = FixContentDispositionFileName(context, contentDispositionFileName);
                
                fileLength = stream.Length;                
                lastWriteDateTimeUtc = File.GetLastWriteTimeUtc(filePath);

                utcNow = DateTime.UtcNow;
                // A future time stamp is clamped to now, since If-Modified-Since and
                // If-Unmodified-Since dates in the future are ignored and could never match it.
                if (lastWriteDateTimeUtc > utcNow)
                    lastWriteDateTimeUtc = utcNow;

                // The tag is the UTC ticks in quotes with a leading '#', such as
                // "\"#638000000000000000\"". EvaluateIfRangeHeader relies on the '#' to tell a tag
                // from a date.
                entityTag = BuildETag(lastWriteDateTimeUtc);

                bodyLength = 0; //Content-Length of body, we fill it up later
                
                //Determine content vulnerability
                string mediaType = (contentType ?? string.Empty).Split(';')[0].Trim();
                // "text/html; charset=utf-8" reduces to "text/html" and counts as vulnerable.
                bool vulnerableContent = forbiddenContentTypes.Contains(mediaType, StringComparer.OrdinalIgnoreCase);
                if (inlineAttachmentMode == InlineAttachmentMode.PreferInline)
                    inlineAttachmentMode = (contentType == "application/octet-stream" || vulnerableContent ? InlineAttachmentMode.Attachment : InlineAttachmentMode.Inline);

                if (inlineAttachmentMode == InlineAttachmentMode.Inline && vulnerableContent)
                {
                    SetDefaultErrorResponse(403, optionalHeaders);
                    return false;
                }

                if (resumable)
                    context.Response.AppendHeader("Accept-Ranges", "bytes");
                else
                    context.Response.AppendHeader("Accept-Ranges", "none");

                // The tag already carries its quotes.
                context.Response.Cache.SetETag(entityTag); //MSDN don't speak about adding pregix and postfix quotas
                // Last-Modified and Content-Type go through optionalHeaders so that
                // RemoveForbiddenHeaders and the error responses can still drop them.
                optionalHeaders.Set("Last-Modified", lastWriteDateTimeUtc.ToString("r"));
                optionalHeaders.Set("Content-Type", contentType);

                if (inlineAttachmentMode != InlineAttachmentMode.None)
                {
                    string contentDispositionType = inlineAttachmentMode == InlineAttachmentMode.Attachment ? "attachment" : "inline";
                    context.Response.AppendHeader("Content-Disposition", string.Format("{0};filename=\"{1}\"", contentDispositionType, contentDispositionFileName));
                }

                context.Response.AppendHeader("Connection", "Keep-Alive");                
                context.Response.ContentEncoding = Encoding.UTF8;
                
                //Additional headers, dependent on cache mode
                switch (cacheControl)
                {
                    case CacheControl.NoCache:
                        context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                        break;

                    case CacheControl.NeverExpires:
                        // DateTime.MaxValue formats as a date in the year 9999.
                        optionalHeaders.Set("Expires", DateTime.MaxValue.ToUniversalTime().ToString("r"));
                        context.Response.Cache.SetMaxAge(maxMaxAge);
                        break;

                    case CacheControl.Default:
                    case CacheControl.Private:
                        context.Response.Cache.SetCacheability(HttpCacheability.ServerAndPrivate);
                        context.Response.Cache.SetOmitVaryStar(true);
                        break;
                }

                //Generic, cache mode-independent optional headers                
                if (cacheControl != CacheControl.NoCache && cacheControl != CacheControl.NeverExpires && !GeneratedOnFly)
                {
                    //if not to set default value to zero then MSIE browser will keep cached version for 3 minutes by default, so for the video it can cause the problem with suspension of player because while chunks don't match there is the problem. 
                    if (!this.MaxAge.Equals(TimeSpan.Zero))
                        context.Response.Cache.SetMaxAge(MaxAge);
                }

                // Set after the cache mode, so a generated file always ends with max-age 0 and an
                // Expires of now.
                if (GeneratedOnFly)
                {
                    //To guarantee expiration set this headers
                    context.Response.Cache.SetMaxAge(new System.TimeSpan(0));
                    optionalHeaders.Set("Expires", DateTime.UtcNow.ToString("r"));
                }

                //Headers, that may be omitted by special codes

                //We're responsible for selecting part of downloaded file. We ignore the request if invalid byte ranges have been sent.
                //That's a task of the recipient to check the "Content-Range" header.
                if (resumable && context.Request.Headers["Range"] != null)
                {
                    // If If-Range does not match, Range is ignored and the whole file is sent with
                    // 200.
                    bool redfineResponse = true;

                    //If-Range request header is supported (TortoiseSVN bug workaround)
                    if (context.Request.Headers["If-Range"] != null && !EvaluateIfRangeHeader(context.Request.Headers["If-Range"], entityTag, lastWriteDateTimeUtc))
                        redfineResponse = false;

                    if (redfineResponse)
                    {
                        RangeHeader rangeHeader = new RangeHeader();
                        // Results other than Ok and NotSatisfiable leave Range ignored, so a 200
                        // with the whole file follows.
                        RangeHeader.Result parseResult = rangeHeader.init(context.Request.Headers["Range"], fileLength);
                        if (parseResult == RangeHeader.Result.NotSatisfiable)
                        {
                            optionalHeaders.Set("Content-Range", string.Format("bytes */{0}", fileLength));
                            SetDefaultErrorResponse(416 /*Requested Range Not Satisfiable*/, optionalHeaders);
                            return false;
                        }
                        else if (parseResult == RangeHeader.Result.Ok)
                        {
                            // The status is set before AddHeaders, and RemoveForbiddenHeaders
                            // later reads it to drop headers from a 206.
                            context.Response.StatusCode = 206; //Partial Content
                            byteRangesResponse = new ByteRangesResponse(context, optionalHeaders, stream, rangeHeader.Ranges, contentType, fileLength, packSize);
                            byteRangesResponse.AddHeaders();
                            bodyLength = byteRangesResponse.BodySize();
                        }
                        else
                        {
                            //No need to assert - see RFC 2616 - Hypertext Transfer Protocol -- HTTP/1.1 clause 14.35.1
                        }
                    }
                }

                if (byteRangesResponse == null)
                {
                    bodyLength = fileLength;
                    context.Response.StatusCode = 200;
                }

                //Now we can check all 'If-*' headers preconditions                
                int conditionalHeaderStatusCode = ProcessConditionalHeaders(context, entityTag, lastWriteDateTimeUtc);
                // Checked after 200 or 206 is chosen, so a 304 or 412 replaces it and
                // RemoveForbiddenHeaders sees the final code.
                if (conditionalHeaderStatusCode > 0)
                {
                    SetDefaultErrorResponse(conditionalHeaderStatusCode, optionalHeaders);
                    return false;
                }

                // Appended only after the last error path, so an error answer never carries the
                // file's length.
                context.Response.AppendHeader("Content-Length", bodyLength.ToString());
            }
            catch
            {
                // Headers added so far are dropped before the 500; the rethrow reaches the caller,
                // which Download() logs.
                context.Response.ClearHeaders();

                SetDefaultErrorResponse(500);
                throw;
            }
            //Now we're sure that we'll have the response
            AddOptionalHeaders(optionalHeaders);

            // Turned off only once the headers are final; from here on, content goes out in chunks
            // without being held in memory.
            context.Response.BufferOutput = false; //Don't buffer large files to keep memory footprint small      

            string method = context.Request.HttpMethod.ToUpper();
            // A HEAD answer gets headers only, and neither the counter nor the event is touched.
            if (method != "HEAD") //Only GET or POST
            {
                bool sended = false;
                if (byteRangesResponse != null)
                    sended = byteRangesResponse.Send();
                else
                    sended = SendByteRange(context, stream, 0, fileLength, packSize);

                //This is uniform for both multi- and single-part requests.
                if (sended)
                {
                    // Both run only when sending reached the end of the stream, so a range that
                    // stops before the end is not counted.
                    Utils.IncDownloadingsCounter(filePath);
                    OnFileDownloaded(DownloadCompleteArgs == null ? new DownloadOneFileCompleteEventArgs(filePath) : DownloadCompleteArgs);
                }
            }

            return true;
        }

        /// <summary>
        /// Gets or sets if the file should be resumable (download as chunks)
        /// </summary>
        public bool Resumable
        {
            get { return resumable; }
            set { resumable = value; }
        }

        public TimeSpan MaxAge { get; set; }

        public bool GeneratedOnFly { get; set; }

        /// <summary>
        /// Controls how caching is implemented
        /// </summary>
        public CacheControl CacheControlProp
        {
            get { return cacheControl; }
            set { cacheControl = value; }
        }

        /// <summary>
        /// Returns downloaded content as inline or attachment, default = attachment.              
        /// </summary>
        public InlineAttachmentMode InlineAttachmentModeProp
        {
            get { return inlineAttachmentMode; }
            set { inlineAttachmentMode = value; }
        }

        /// <summary>
        /// Writes length bytes starting at first, in chunks of at most packSize: 500000 bytes with
        /// 204800 go as 204800, 204800 and 90400. A stream that ends early throws IOException, and
        /// a client that has gone away throws ApplicationException.
        /// </summary>
        internal static bool SendByteRange(HttpContext context, Stream stream, long first, long length, int packSize)
        {
            stream.Seek(first, SeekOrigin.Begin);

            long p = 0;
            byte[] buffer = new byte[packSize];
            while (p < length)
            {
                int c = stream.Read(buffer, 0, (int)Math.Min(packSize, length - p));
                if (c <= 0)
                    throw new IOException();

                if(!context.Response.IsClientConnected)
                    throw new ApplicationException("Client dropped connection.");

                context.Response.OutputStream.Write(buffer, 0, c);
                p += c;
            }
            
            try
            {
                // True when the position is at the end, when the length is zero or negative, or
                // when Length throws.
                return stream.Length <= 0 || stream.Position >= stream.Length;
            }
            catch
            {
                return true;
            }
        }

        private static string FixContentDispositionFileName(HttpContext context, string contentDispositionFileName)
        {
            string resultFileName;
            // Internet Explorer is detected by "MSIE" in the user agent or by DetectIE11Browser.
            // Only for those is the name URL-encoded in UTF-8.
            if ((context.Request.ServerVariables != null && !string.IsNullOrEmpty(context.Request.ServerVariables["HTTP_USER_AGENT"])
                && context.Request.ServerVariables["HTTP_USER_AGENT"].IndexOf("MSIE", StringComparison.OrdinalIgnoreCase) >= 0)
                || Utils.DetectIE11Browser(context.Request.UserAgent))
            {                
                resultFileName = HttpUtility.UrlEncode(contentDispositionFileName, Encoding.UTF8);
                string spaceEncoding = " ";
                try
                {
                    //HACK for UrlEncoded file names with space inside for MSIE. If spaces are replaced to '+' then IE crosses out 
                    //them from file names in 'Save as' and 'Save to cache' dialogs, 
                    //but by default HttpUtility.UrlDecode generates '+' instead of space.
                    if (context.Request.Browser.MajorVersion == 7 || context.Request.Browser.MajorVersion == 8)
                        spaceEncoding = "%20";
                }
                catch
                {
                }
                // UrlEncode turns spaces into '+' and a literal '+' into %2B, so only spaces are
                // affected. Versions 7 and 8 get %20; the others get a plain space.
                resultFileName = resultFileName.Replace("+", spaceEncoding);
            }
            else
            {
                resultFileName = contentDispositionFileName;
            }

            return resultFileName;
        }

        /// <summary>
        /// A value starting with "# must equal the current tag exactly. Anything else must parse as
        /// an HTTP date equal to the last write time truncated to seconds. Any other value gives
        /// false, and the whole file is sent.
        /// </summary>
        private static bool EvaluateIfRangeHeader(string header, string entityTag, DateTime lastWriteDateTime)
        {
            if (header == null)
                throw new ArgumentNullException();

            if (header.StartsWith("\"#"))
                return header == entityTag;

            DateTime date;
            if (HttpDate.Parse(header, out date))
            {
                if(lastWriteDateTime.Kind != DateTimeKind.Utc)
                    lastWriteDateTime = lastWriteDateTime.ToUniversalTime();

                // HTTP dates have whole seconds: 12:00:05.730 becomes 12:00:05.
                DateTime truncatedLastWriteDateTime = HttpDate.TruncateToSeconds(lastWriteDateTime);
                return date == truncatedLastWriteDateTime;
            }
            else
                return false;
        }

        /// <summary>
        /// Evaluates conditional headers for ensuring whether cached content is fresh, etc.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entityTag"></param>
        /// <returns>Status code on unsuccessful check or zero on success</returns>
        public static int ProcessConditionalHeaders(HttpContext context, string entityTag, DateTime lastWriteDateTime)
        {
            if(lastWriteDateTime.Kind != DateTimeKind.Utc)
                lastWriteDateTime = lastWriteDateTime.ToUniversalTime();

            IfMatchHeader ifMatch = null;
            if (context.Request.Headers["If-Match"] != null)
            {
                ifMatch = new IfMatchHeader();
                IfMatchHeader.Result ifMatchParseResult = ifMatch.Parse(context.Request.Headers["If-Match"]);
                if (ifMatchParseResult == IfMatchHeader.Result.InvalidFormat)
                    ifMatch = null;
            }

            IfMatchHeader ifNoneMatch = null;
            if (context.Request.Headers["If-None-Match"] != null)
            {
                ifNoneMatch = new IfMatchHeader();
                IfMatchHeader.Result ifNoneMatchParseResult = ifNoneMatch.Parse(context.Request.Headers["If-None-Match"]);
                if (ifNoneMatchParseResult == IfMatchHeader.Result.InvalidFormat)
                    ifNoneMatch = null;
            }
            
            DateTime ifModifiedSince = default(DateTime);
            bool validIfModifiedSince = false;
            if (context.Request.Headers["If-Modified-Since"] != null && HttpDate.Parse(context.Request.Headers["If-Modified-Since"], out ifModifiedSince))
            {                
                validIfModifiedSince = true;
                // A date later than the server's clock could mark any file as unmodified, so it is
                // ignored.
                if (ifModifiedSince > DateTime.UtcNow) //Invalid date in future of the server
                    validIfModifiedSince = false;
            }

            DateTime ifUnmodifiedSince = default(DateTime);
            bool validIfUnmodifiedSince = false;
            if (context.Request.Headers["If-Unmodified-Since"] != null && HttpDate.Parse(context.Request.Headers["If-Unmodified-Since"], out ifUnmodifiedSince))
            {
                validIfUnmodifiedSince = true;
                if (ifUnmodifiedSince > DateTime.UtcNow)
                    validIfUnmodifiedSince = false;
            }

            //Top priority is for If-Match and If-None-Match headers
            if (ifMatch != null && ifMatch.AnyEntity == false && ifMatch.Tags.Contains(entityTag) == false)
                return (int)HttpStatusCode.PreconditionFailed;

            if (ifNoneMatch != null)
            {
                // A matching tag gives 304 only when If-Modified-Since is absent or also agrees.
                // GET and HEAD get 304; POST gets 412.
                if ((ifNoneMatch.AnyEntity || ifNoneMatch.Tags.Contains(entityTag))                   
                    &&
                    (validIfModifiedSince == false || (validIfModifiedSince && ifModifiedSince >= HttpDate.TruncateToSeconds(lastWriteDateTime)) )
                    )
                {
                    if (context.Request.HttpMethod.ToUpper() == "HEAD" || context.Request.HttpMethod.ToUpper() == "GET")
                        return (int)HttpStatusCode.NotModified;
                    else
                        return (int)HttpStatusCode.PreconditionFailed;
                }
            }
            else if (validIfModifiedSince && ifModifiedSince >= HttpDate.TruncateToSeconds(lastWriteDateTime))
            {
                //If no entity tags and last modification time of file have to be checked 
                return (int)HttpStatusCode.NotModified;
            }

            // Evaluated even when the tag checks passed, so a file changed after the given date
            // fails with 412.
            if (validIfUnmodifiedSince)
            {
                if (ifUnmodifiedSince < HttpDate.TruncateToSeconds(lastWriteDateTime))
                    return (int)HttpStatusCode.PreconditionFailed;
            }

            return 0;
        }

        /// <summary>
        /// Builds entity tag for set of one-file conditions
        /// </summary>
        public static string BuildETag(DateTime lastWriteDateTime)
        {
            // Unspecified and local times are converted, so the same instant always yields the
            // same tag.
            if(lastWriteDateTime.Kind != DateTimeKind.Utc)
                lastWriteDateTime = lastWriteDateTime.ToUniversalTime();

            return "\"#" + lastWriteDateTime.Ticks.ToString() + "\"";
        }

        private void AddOptionalHeaders(NameValueCollection optionalHeaders)
        {
            AddOptionalHeaders(context, optionalHeaders);
        }

        /// <summary>
        /// Last-Modified and Expires are parsed back with the "r" format, so they must be stored in
        /// that format. These two and Content-Type go through the cache and ContentType APIs;
        /// everything else is added as a raw header.
        /// </summary>
        private static void AddOptionalHeaders(HttpContext context, NameValueCollection optionalHeaders)
        {
            RemoveForbiddenHeaders(context, optionalHeaders);

            foreach (string name in optionalHeaders.Keys)
            {
                foreach (string value in optionalHeaders.GetValues(name))
                {
                    if (string.Equals(name, "Last-Modified", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.Cache.SetLastModified(DateTime.ParseExact(value, "r", null, DateTimeStyles.AssumeUniversal));
                    }
                    else if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.ContentType = value;

                    }
                    else if (string.Equals(name, "Expires", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.Cache.SetExpires(DateTime.ParseExact(value, "r", null, DateTimeStyles.AssumeUniversal));
                    }
                    else
                    {
                        context.Response.AddHeader(name, value);
                    }
                }
            }
        }

        private void RemoveForbiddenHeaders(NameValueCollection optionalHeaders)
        {
            RemoveForbiddenHeaders(context, optionalHeaders);
        }

        /// <summary>
        /// Depends on the status code already being set on the response, so it must run after the
        /// final status is chosen.
        /// </summary>
        private static void RemoveForbiddenHeaders(HttpContext context, NameValueCollection optionalHeaders)
        {
            if (context.Response.StatusCode == 206 && IsConditionalRequest(context))
            {
                foreach (string holder in forbiddenEntityHeaders206)
                {
                    optionalHeaders.Remove(holder);
                }
            }

            if (context.Response.StatusCode == 304 && IsConditionalRequest(context))
            {
                foreach (string holder in forbiddenEntityHeaders304)
                {
                    optionalHeaders.Remove(holder);
                }
            }
        }

        private bool IsConditionalRequest()
        {
            return IsConditionalRequest(context);
        }

        private static bool IsConditionalRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            return request.Headers.GetValues("If-Match") != null ||
                request.Headers.GetValues("If-None-Match") != null ||
                request.Headers.GetValues("If-Modified-Since") != null ||
                request.Headers.GetValues("If-Unmodified-Since") != null ||
                request.Headers.GetValues("If-Range") != null;
        }

        /// <summary>
        /// Sets response error headers and content based on status code and optional headers.
        /// </summary>
        /// <param name="statusCode"></param>
        private void SetDefaultErrorResponse(int statusCode)
        {
            SetDefaultErrorResponse(context, statusCode, null);
        }

        /// <summary>
        /// Sets response error headers and content based on status code and optional headers.
        /// </summary>
        /// <param name="statusCode"></param>
        private void SetDefaultErrorResponse(int statusCode, NameValueCollection optionalHeaders)
        {
            SetDefaultErrorResponse(context, statusCode, optionalHeaders);
        }

        /// <summary>
        /// Sets response error headers and content based on status code and optional headers.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="statusCode"></param>
        public static void SetDefaultErrorResponse(HttpContext context, int statusCode)
        {
            SetDefaultErrorResponse(context, statusCode, null);
        }

        /// <summary>
        /// Sets response error headers and content based on status code and optional headers.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="statusCode"></param>
        public static void SetDefaultErrorResponse(HttpContext context, int statusCode, NameValueCollection optionalHeaders)
        {
            // Only codes 300 to 599 are accepted; anything else throws
            // ArgumentOutOfRangeException.
            if (statusCode < 300 || statusCode >= 600)
                throw new ArgumentOutOfRangeException("statusCode", "status code must be code of error");

            // Buffering is turned back on so the status, the headers and the text below replace
            // what was prepared.
            context.Response.BufferOutput = true;
            context.Response.StatusCode = statusCode;

            bool statusHasContent = false;
            // 304 has no body and gets Content-Length 0. Other codes get a plain-text message;
            // HEAD skips the body but still gets the message's length.
            if (statusCode != 304)
            {
                string statusDescription = string.Format("The requested operation cannot be performed. Error: \"{0}\", status code: {1}.", HttpWorkerRequest.GetStatusDescription(statusCode), statusCode);
                context.Response.ContentType = "text/plain; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(statusDescription);
                if (!string.Equals(context.Request.HttpMethod, "head", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }

                context.Response.AppendHeader("Content-Length", bytes.Length.ToString());
                statusHasContent = true;
            }
            else
                context.Response.AppendHeader("Content-Length", "0");

            if(optionalHeaders != null)
            {
                // The error body is plain text, so the file's Content-Type must not override it.
                if (statusHasContent)
                    optionalHeaders.Remove("Content-Type");

                AddOptionalHeaders(context, optionalHeaders);
            }
        }

        /// <summary>
        /// Cache may buffer the document and return it later without checking if it has changed on the server (just as the request for resource was passed through) - this is BAD and must be prohibited. Moreover it must return 504 (Gateway Time-out) on its failure to connect to the original server.
        /// </summary>
        public enum CacheControl
        {
            /// <summary>
            /// Default behavior: private document with particular expiration.
            /// </summary>
            Default = 0,

            /// <summary>
            /// The particular document cannot be cached, e.g. it was modified on the fly (such documents have "Cache-Control: no-cache" header).
            /// </summary>
            NoCache = 1,

            /// <summary>
            /// The document cannot be modified, its content will be always the same (such documents have "Cache-Control: private" and "Expires" header with value of date of year 9999)
            /// </summary>
            NeverExpires = 2,

            /// <summary>
            /// The single must not be cached by public proxies. A single may be cached, but must be revalidated when used to satisfy subsequent requests.
            /// </summary>
            Private = 3
        }

        /// <summary>
        /// PreferInline is resolved to Inline or Attachment in Download(Stream) before any header
        /// is written.
        /// </summary>
        public enum InlineAttachmentMode
        {
            /// <summary>
            /// Content-Disposition = inline.
            /// </summary>
            Inline = 0,

            /// <summary>
            /// Content-Disposition = attachment.
            /// </summary>
            Attachment = 1,

            /// <summary>
            /// Content-Disposition = inline only if we are absolutely sure that content is NOT vulnerable, e.g. exclude text/html and other HTML types (which can be treated as Flash), JavaScript and VisualBasic, use only for streaming content.
            /// </summary>
            PreferInline = 2,

            /// <summary>
            /// No disposition header.
            /// </summary>
            None = 3
        }
	}
}
