using System;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Globalization;

namespace HttpCommander
{
    /// <summary>
    /// Gets properties of a video/audio file.
    /// </summary>
    /// Uses ffprobe.
    class VideoInfo
    {
        /// <summary>
        /// Holds ffprobe's JSON stdout lines. It is guarded by lock(this) because the output event
        /// appends to it apart from the caller.
        /// </summary>
        private System.Text.StringBuilder builder = new StringBuilder();
        private string ffprobeFilePath;

        /// <summary>
        /// Video width in pixels.
        /// </summary>
        public int VideoWidth { get; private set; }

        /// <summary>
        /// Video height in pixels.
        /// </summary>
        public int VideoHeight { get; private set; }

        /// <summary>
        /// Display aspect ratio numerator.
        /// </summary>
        /// E.g. display_aspect_ratio="16:9" will return 16.
        public int DisplayAspectRatioNum { get; private set; }

        /// <summary>
        /// Display aspect ratio denominator.
        /// </summary>
        /// E.g. display_aspect_ratio="16:9" will return 9.
        public int DisplayAspectRatioDen { get; private set; }

        /// <summary>
        /// Pixel aspect ratio numerator.
        /// </summary>
        /// E.g. sample_aspect_ratio="57:58" will return 57.
        public int PixelAspectRatioNum { get; private set; }

        /// <summary>
        /// Pixel aspect ratio denominator.
        /// </summary>
        /// E.g. sample_aspect_ratio="57:58" will return 58.
        public int PixelAspectRatioDen { get; private set; }

        /// <summary>
        /// Format name.
        /// </summary>
        /// Format name is taken from "format_name" field of "ffprobe" result.
        public string FormatName { get; private set; }

        /// <summary>
        /// Video codec name.
        /// </summary>
        /// Video codec name is taken from "codec_name" field of "ffprobe" result.
        public string VideoCodec { get; private set; }

        /// <summary>
        /// Audio codec name.
        /// </summary>
        /// Audio codec name is taken from "codec_name" field of "ffprobe" result.
        public string AudioCodec { get; private set; }

        /// <summary>
        /// Track title.
        /// </summary>
        /// Track title is taken from "TITLE" field of "ffprobe" result.
        public string Title { get; private set; }

        /// <summary>
        /// Artist name.
        /// </summary>
        /// Artist name is taken from "ARTIST" field of "ffprobe" result.
        public string Artist { get; private set; }

        /// <summary>
        /// Album name.
        /// </summary>
        /// Album name is taken from "ALBUM" field of "ffprobe" result.
        public string Album { get; private set; }

        /// <summary>
        /// Recoring year.
        /// </summary>
        /// Recoring year is taken from "DATE" field of "ffprobe" result.
        public string Year { get; private set; }

        /// <summary>
        /// Duration in seconds.
        /// </summary>
        public double Duration { get; private set; }

        /// <summary>
        /// Overall bitrate in kbps.
        /// </summary>
        public double Bitrate { get; private set; }

        /// <summary>
        /// Track number.
        /// </summary>
        /// Track number is taken from "track" field of "ffprobe" result.
        public string Track { get; private set; }

        /// <summary>
        /// Gets video InternetMediaType including container format and audio and video codecs.
        /// </summary>
        /// E.g. "video/ogg; "theora, vorbis""  
        public string InternetMediaType
        {
            get
            {
                // Container
                string mediaType = null;
                // format_name is compared whole, aliases included, as in
                // "mov,mp4,m4a,3gp,3g2,mj2". Any other value, null included, yields
                // application/octet-stream below.
                if (FormatName == "ogg")
                    mediaType = "video/ogg";
                else if (FormatName == "mpeg")
                    mediaType = "video/mpeg"; // mpeg video always with encoding type "video/mpeg"
                else if (FormatName == "mpegvideo")
                    mediaType = "video/mpeg"; // mpeg video always with encoding type "video/mpeg"
                else if (FormatName == "mov,mp4,m4a,3gp,3g2,mj2")
                    mediaType = "video/mp4";
                else if (FormatName == "flv")
                    mediaType = "video/x-flv";
                else if (FormatName == "asf")
                    mediaType = "application/vnd.ms-asf";
                else if (FormatName == "matroska,webm")
                    mediaType = "video/webm";

                // Default media type
                if (String.IsNullOrEmpty(mediaType))
                    return "application/octet-stream";

                // Codecs
                string codecs = null;
                // Video codec first, then audio, joined and quoted: "theora" and "vorbis" give
                // video/ogg; "theora, vorbis". A single codec stands alone in the quotes, and with
                // none the bare container type is returned.
                if (!String.IsNullOrEmpty(VideoCodec) || !String.IsNullOrEmpty(AudioCodec))
                {
                    codecs = "";
                    if (!String.IsNullOrEmpty(VideoCodec))
                    {
                        if (codecs != "")
                            codecs += ", ";
                        codecs += VideoCodec;
                    }
                    if (!String.IsNullOrEmpty(AudioCodec))
                    {
                        if (codecs != "")
                            codecs += ", ";
                        codecs += AudioCodec;
                    }
                    codecs = "\"" + codecs + "\"";
                }

                // Result
                if (!String.IsNullOrEmpty(codecs))
                    mediaType = mediaType + "; " + codecs;
                return mediaType;
            }
        }

        /// <summary>
        /// Throws ApplicationException when ffprobe is missing or lacks rights for the current
        /// identity, so no instance exists without a usable tool.
        /// </summary>
        public VideoInfo()
        {
            // Set util paths.
            ffprobeFilePath = HCSettings.Instance.Runtime.VideoConvertUtilFfprobe;

            // Check utils available.
            CheckUtilitiesAvailable();
        }

        /// <summary>
        /// Checks that video conversion utility exists with neccessary permissions.
        /// </summary>
        private void CheckUtilitiesAvailable()
        {
            var utilityInfo = this.ffprobeFilePath;
            var utilityName = "ffprobe.exe";

            // Check utility exists.
            if (!System.IO.File.Exists(utilityInfo))
                throw new ApplicationException(String.Format(Utils.LocalizationsManager.GetString("VideoConversionUtilityNotFound"), utilityName));

            // Check utility permissions.
            var currentIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            const uint requiredRights = 0x21; // Read data and execute file.
            try
            {
                var utilityAccessMask = Rights.AccessCheck(utilityInfo, currentIdentity.Token);
                // Both bits are required; read without execute, or execute without read, fails.
                if ((utilityAccessMask & requiredRights) != requiredRights)
                {
                    throw new ApplicationException(
                        String.Format(
                            Utils.LocalizationsManager.GetString("VideoConversionUtilityInsufficientPermissions"),
                            currentIdentity.Name,
                            utilityName));
                }
                // Keeps the identity alive until its Token handle has been used, so finalization
                // cannot close the handle during AccessCheck.
                GC.KeepAlive(currentIdentity);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Access denied.
                if (ex.NativeErrorCode == 5)
                {
                    throw new ApplicationException(
                        String.Format(
                            Utils.LocalizationsManager.GetString("VideoConversionUtilityInsufficientPermissions"),
                            currentIdentity.Name,
                            utilityName));
                }
                throw;
            }
        }

        public void run(string videoFilePath)
        {
            // Reset properties.
            VideoWidth = 0;
            VideoHeight = 0;
            DisplayAspectRatioNum = 0;
            DisplayAspectRatioDen = 0;
            PixelAspectRatioNum = 0;
            PixelAspectRatioDen = 0;
            Duration = 0;
            Bitrate = 0;
            Title = "";
            Artist = "";
            Album = "";
            Year = "";
            Track = "";
            lock (this)
            {
                // Cleared under the same lock the output handler appends under.
                builder.Length = 0;
            }

            // Get video info.
            ExecuteCommand(videoFilePath);

            // Parse output.
            ParseOutput();
        }

        /// <summary>
        /// Gets video info.
        /// </summary>
        void ExecuteCommand(string videoFilePath)
        {
            // Get video info.
            string args = string.Format("-i \"{0}\" -print_format json -show_format -show_streams -loglevel quiet", videoFilePath);
            var startInfo = new ProcessAsUserStartInfo(ffprobeFilePath, args);
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            // Under impersonation ffprobe runs with the impersonated token and opens the file with
            // the user's rights; otherwise Token is left unset.
            if (Token.IsImpersonated()) {
                var currentIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
                startInfo.Token = currentIdentity.Token;
                GC.KeepAlive(currentIdentity);
            }

            using (ProcessAsUser process = new ProcessAsUser())
            {
                process.StartInfo = startInfo;
                process.OutputDataReceived += OnFfprobeOutputDataReceived;
                process.ErrorDataReceived += OnFfprobeErrorDataReceived;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                // Check result.
                if (process.ExitCode != 0)
                {
                    throw new ApplicationException(Utils.LocalizationsManager.GetString("VideoConversionUtilityFailed"));
                }
            }
        }

        /// <summary>
        /// Parses video details.
        /// </summary>
        /// ffprobe output must be JSON in UTF8 encoding.
        /// Sample output:
        /// {
        ///    "streams": [
        ///        {
        ///            "tags": {
        ///                "ENCODER": "Mediabin 6.0.6.9 [17.03.2008]"
        ///            },
        ///            "sample_fmt": "s16",
        ///            "channel_layout": "stereo",
        ///            "avg_frame_rate": "0/0",
        ///            "nb_read_packets": "1220",
        ///            "codec_long_name": "liba52 - 52 dolby AC-3",
        ///            "index": 0,
        ///            "start_time": "0.090000",
        ///            "r_frame_rate": "0/0",
        ///            "time_base": "1/1000",
        ///            "sample_rate": "48000",
        ///            "bits_per_sample": 0,
        ///            "codec_type": "audio",
        ///            "start_pts": 90,
        ///            "codec_tag": "0x2000",
        ///            "channels": 2,
        ///            "codec_time_base": "1/48000",
        ///            "duration": "61.060000",
        ///            "codec_name": "ac3",
        ///            "nb_frames": "2394",
        ///            "bit_rate": "192000"
        ///        },
        ///        {
        ///            "avg_frame_rate": "25/1",
        ///            "nb_read_packets": "1525",
        ///            "DISPOSITION:attached_pic": "1",
        ///            "codec_long_name": "Theora",
        ///            "sample_aspect_ratio": "0:1",
        ///            "index": 1,
        ///            "start_time": "0.000000",
        ///            "r_frame_rate": "25/1",
        ///            "time_base": "1/25",
        ///            "width": 432,
        ///            "coded_width": 432,
        ///            "has_b_frames": 0,
        ///            "sample_fmt": "none",
        ///            "height": 576,
        ///            "coded_height": 576,
        ///            "codec_type": "video",
        ///            "start_pts": 0,
        ///            "codec_tag": "0x6576746f",
        ///            "pix_fmt": "yuv420p",
        ///            "codec_time_base": "1/25",
        ///            "nb_frames": "1525",
        ///            "codec_name": "theora",
        ///            "width": "384",
        ///            "display_aspect_ratio": "4:3",
        ///            "height": "288",
        ///            "bit_rate": "683200"
        ///        }
        ///    ],
        ///    "format": {
        ///        "format_long_name": "Ogg",
        ///        "size": "20990207",
        ///        "start_time": "0.000000",
        ///        "bit_rate": "2751183",
        ///        "format_name": "ogg",
        ///        "tags": {
        ///            "ARTIST": "Various Artists",
        ///            "TRACK": "6",
        ///            "COMMENT1": "Filmed live",
        ///            "ALBUM": "Live Album",
        ///            "TITLE": "Sample Track",
        ///            "DATE": "2008"
        ///        },
        ///        "probe_score": 50,
        ///        "duration": "61.060000"
        ///    }
        /// }
        void ParseOutput()
        {
            int displayAspectRatioNum;
            int displayAspectRatioDen;
            int pixelAspectRatioNum;
            int pixelAspectRatioDen;
            double bitrate;
            double duration;

            // Throws when the output is empty or not JSON, e.g. when ffprobe printed nothing.
            var jObject = JObject.Parse(builder.ToString());

            var streams = (JArray)jObject["streams"];
            foreach (JToken stream in streams)
            {
                // With several streams of one kind, the last one wins.
                if ((string)stream["codec_type"] == "video")
                {
                    // The explicit casts accept a number or a numeric string; the sample has both
                    // forms.
                    VideoWidth = (int)stream["width"];
                    VideoHeight = (int)stream["height"];
                    string sampleAspectRatio = (string)stream["sample_aspect_ratio"];
                    // A missing or malformed ratio becomes 1:1, while ffprobe's "0:1" is kept as 0
                    // and 1.
                    ParseAspectRatio(sampleAspectRatio, out pixelAspectRatioNum, out pixelAspectRatioDen);
                    string displayAspectRatio = (string)stream["display_aspect_ratio"];
                    ParseAspectRatio(displayAspectRatio, out displayAspectRatioNum, out displayAspectRatioDen);
                    DisplayAspectRatioNum = displayAspectRatioNum;
                    DisplayAspectRatioDen = displayAspectRatioDen;
                    PixelAspectRatioNum = pixelAspectRatioNum;
                    PixelAspectRatioDen = pixelAspectRatioDen;
                    VideoCodec = (string)stream["codec_name"];
                }
                if ((string)stream["codec_type"] == "audio")
                {
                    AudioCodec = (string)stream["codec_name"];
                }
                // Stream tags are applied first and format tags last, so a non-empty format tag
                // overrides a stream tag.
                if (stream["tags"] != null)
                {
                    ParseTags(stream["tags"]);
                }
            }

            var format = (JObject)jObject["format"];
            FormatName = (string)format["format_name"];
            bitrate = 0;
            // A missing or unparsable value leaves 0. Example: "2751183" bit/s becomes 2751.183
            // kbit/s below.
            Double.TryParse((string)format["bit_rate"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out bitrate);
            Bitrate = bitrate/1000; // ffprobe returns bits per second, but user need kilobits per second.
            duration = 0;
            // "61.060000" gives 61.06 s; a missing value gives 0.
            Double.TryParse((string)format["duration"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out duration);
            Duration = duration;
            if (format["tags"] != null)
            {
                ParseTags(format["tags"]);
            }
        }

        /// <summary>
        /// Parses video or audio metadata into properties.
        /// </summary>
        /// <param name="tags">Pre-parsed tags object.</param>
        void ParseTags(JToken tags)
        {
            string value;
            if (tags != null)
            {
                // The lowercase key is tried first, then the uppercase one. Only a non-empty value
                // overwrites, so an absent or empty tag keeps an earlier one.
                value = (string) ((tags["title"] == null) ? tags["TITLE"] : tags["title"]);
                if (!String.IsNullOrEmpty(value))
                    Title = value;
                value = (string) ((tags["album"] == null) ? tags["ALBUM"] : tags["album"]);
                if (!String.IsNullOrEmpty(value))
                    Album = value;
                value = (string) ((tags["artist"] == null) ? tags["ARTIST"] : tags["artist"]);
                if (!String.IsNullOrEmpty(value))
                    Artist = value;
                value = (string) ((tags["date"] == null) ? tags["DATE"] : tags["date"]);
                if (!String.IsNullOrEmpty(value))
                    Year = value;
                value = (string) ((tags["track"] == null) ? tags["TRACK"] : tags["track"]);
                if (!String.IsNullOrEmpty(value))
                    Track = value;
            }
        }

        /// <summary>
        /// Parse aspect ratio retrieved from ffprobe output.
        /// </summary>
        /// <param name="str">
        /// Aspect ratio in 57:58 format.
        /// </param>
        /// <param name="num">
        /// Numerator of parsed aspect ratio.
        /// </param>
        /// <param name="den">
        /// Denominator of parsed aspect ratio.
        /// </param>
        static void ParseAspectRatio(string str, out int num, out int den)
        {
            // Set default result.
            num = den = 1;

            // Check we have some string.
            if (String.IsNullOrEmpty(str))
                return;

            // Get semicolon index.
            int semicolonIndex = str.IndexOf(':');

            // Check string format.
            if (semicolonIndex < 0)
                return;

            // Parse numerator.
            int tmpNum;
            // Any failure returns the 1:1 default: "16:9" gives 16 and 9, while "16" or "a:9" give
            // 1 and 1. The split is at the first colon, so "1:2:3" fails on "2:3".
            if (!Int32.TryParse(str.Substring(0, semicolonIndex), out tmpNum))
                return;

            // Parse denominator.
            int tmpDen;
            if (!Int32.TryParse(str.Substring(semicolonIndex + 1), out tmpDen))
                return;

            // All OK, set result.
            num = tmpNum;
            den = tmpDen;
        }

        void OnFfprobeOutputDataReceived(Object sendingProcess, DataReceivedEvent outLine)
        {
            // Empty lines are dropped, which leaves the JSON intact.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                lock (this)
                {
                    builder.AppendLine(outLine.Data);
                }
            }
        }

        /// <summary>
        /// stderr is read and discarded; with -loglevel quiet, ffprobe writes little to it.
        /// </summary>
        void OnFfprobeErrorDataReceived(Object sendingProcess, DataReceivedEvent outLine)
        {
        }
    }
}
