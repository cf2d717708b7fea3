/*
 * Runs the video handler through a signed-in client where the ffprobe and ffmpeg tools cannot be
 * found, and checks that both the direct info call and a background conversion job report that
 * error. It then parses a canned ffprobe JSON answer inside a VideoInfo built by reflection and
 * reads back the parsed properties. Last, it checks how IOHelper.GetNewPath picks a free name and
 * how FileVersions renames or deletes the version files of one file, each in its own temporary
 * directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using HttpCommander;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpCommander.Tests
{
    /// <summary>
    /// The video jobs as far as they run on Linux (the tools start through the Win32 ProcessAsUser), the parsing of
    /// ffprobe's answer, and the naming rules of IOHelper and FileVersions.
    /// </summary>
    [Collection("host")]
    public class VideoAndFileToolsTests
    {
        /// <summary>
        /// Shared through the "host" collection; supplies the data directory and is handed to each
        /// Client.
        /// </summary>
        private readonly HostFixture host;

        public VideoAndFileToolsTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void Video_AnswersWhatIsMissing_AndKeepsTheStateOfAConversionJob()
        {
            // The input file exists, so the handler finds something at the given path; its content
            // is plain text.
            File.WriteAllText(Path.Combine(host.DataDir, "Uploads", "clip.avi"), "not a video");
            using (var client = new Client(host))
            {
                client.SignIn("demo", "demo");
                // Sends the method name and its data as a JObject to VideoHandler.ashx under the
                // "Video" action and returns the result token.
                JToken Video(string method, object data) => client.Result("VideoHandler.ashx", "Video", method, JObject.FromObject(data));

                var info = Video("VideoInfo", new { inputFile = "Uploads/clip.avi" });
                Assert.Equal("error", (string)info["status"]);
                Assert.Equal("The video utility ffprobe.exe is not found.", (string)info["message"]);
                // An "ogg" output is answered with an error status at once, while the "mp4"
                // request below starts a job and returns its key.
                var wrongFormat = Video("Convert", new { folderPath = "Uploads", inputFileName = "clip.avi", outputFileName = "clip.ogg", outputFormat = "ogg", width = 320, height = 240, bitrate = 500 });
                Assert.Equal("error", (string)wrongFormat["status"]);

                var started = Video("Convert", new { folderPath = "Uploads", inputFileName = "clip.avi", outputFileName = "clip.mp4", outputFormat = "mp4", width = 320, height = 240, bitrate = 500 });
                Assert.Equal("success", (string)started["status"]);
                string key = (string)started["jobkey"];
                JToken progress = null;
                // Polls at most 50 times, 100 ms apart (about five seconds), until the job state
                // is "Error"; if it never gets there, progress keeps the last answer and the
                // message check below fails.
                for (int i = 0; i < 50 && (progress == null || (string)progress["jobstate"] != "Error"); i++)
                {
                    Thread.Sleep(100);
                    progress = Video("ProgressInfo", new { jobkey = key });
                }
                Assert.Equal("The video utility ffmpeg.exe is not found.", (string)progress["jobmessage"]);
                // The failed job leaves no output file behind.
                Assert.False(File.Exists(Path.Combine(host.DataDir, "Uploads", "clip.mp4")));
                // A job that has already failed is still known by its key, and Terminate answers
                // its kept state; an unknown key such as "12345678" gets the not-found message
                // instead.
                Assert.Equal("Error", (string)Video("Terminate", new { jobkey = key })["jobstatus"]);
                Assert.Equal("The video conversion job is not found.", (string)Video("ProgressInfo", new { jobkey = "12345678" })["message"]);
            }
        }

        [Fact]
        public void VideoInfo_ReadsTheStreamsFormatAndTagsOfFfprobesAnswer()
        {
            // One video stream, one audio stream and a format block; the test expects Artist to be
            // read from the upper-case "ARTIST" tag.
            const string answer = @"{ ""streams"": [
                { ""index"": 0, ""codec_name"": ""h264"", ""codec_type"": ""video"", ""width"": 1280, ""height"": 720,
                  ""sample_aspect_ratio"": ""1:1"", ""display_aspect_ratio"": ""16:9"", ""tags"": { ""language"": ""und"" } },
                { ""index"": 1, ""codec_name"": ""aac"", ""codec_type"": ""audio"", ""sample_rate"": ""48000"" } ],
              ""format"": { ""format_name"": ""mov,mp4,m4a,3gp,3g2,mj2"", ""duration"": ""61.060000"", ""bit_rate"": ""2751183"",
                ""tags"": { ""title"": ""Sample Track"", ""ARTIST"": ""Various Artists"", ""date"": ""2008"", ""track"": ""6"" } } }";
            Type type = typeof(Utils).Assembly.GetType("HttpCommander.VideoInfo");
            // GetUninitializedObject makes the instance without running any constructor, so the
            // private builder field is the only state set before ParseOutput reads it.
            object info = FormatterServices.GetUninitializedObject(type);
            type.GetField("builder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(info, new StringBuilder(answer));
            type.GetMethod("ParseOutput", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(info, null);
            object Get(string name) => type.GetProperty(name).GetValue(info);

            // The display_aspect_ratio "16:9" gives 16 and 9, and the sample_aspect_ratio "1:1"
            // gives pixel ratio 1 and 1.
            Assert.Equal(new object[] { 1280, 720, 16, 9, 1, 1 }, new[] { "VideoWidth", "VideoHeight", "DisplayAspectRatioNum", "DisplayAspectRatioDen", "PixelAspectRatioNum", "PixelAspectRatioDen" }.Select(Get));
            // The mp4 media type is followed by the stream codec names in stream order, h264 then
            // aac.
            Assert.Equal("video/mp4; \"h264, aac\"", Get("InternetMediaType"));
            Assert.Equal(61.06, (double)Get("Duration"), 3);
            // A bit_rate of "2751183" comes out as 2751.183, so Bitrate is in thousands; the
            // duration "61.060000" is 61.06 seconds, checked to three decimals.
            Assert.Equal(2751.183, (double)Get("Bitrate"), 3);
            Assert.Equal(new object[] { "Sample Track", "Various Artists", "2008", "6" }, new[] { "Title", "Artist", "Year", "Track" }.Select(Get));
        }

        [Fact]
        public void IOHelper_NumbersANameUntilItIsFree()
        {
            // A fresh GUID-named directory per run, so no file left over from earlier runs takes a
            // name.
            string dir = Path.Combine(Path.GetTempPath(), "hc-newpath-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Photos"));
            try
            {
                Assert.Equal(Path.Combine(dir, "a.txt"), IOHelper.GetNewPath(dir, "a.txt", false, false));
                File.WriteAllText(Path.Combine(dir, "a.txt"), "");
                Assert.Equal(Path.Combine(dir, "a (2).txt"), IOHelper.GetNewPath(dir, "a.txt", false, false));
                File.WriteAllText(Path.Combine(dir, "a (2).txt"), "");
                File.WriteAllText(Path.Combine(dir, "a (3).txt"), "");
                // Starting from "a (2).txt" with 2 and 3 taken, the number goes up to 4 rather
                // than being added again.
                Assert.Equal(Path.Combine(dir, "a (4).txt"), IOHelper.GetNewPath(dir, "a (2).txt", false, false));
                // A true fourth argument gives the " - Copy" suffix before the extension; a true
                // third argument treats "Photos" as a folder, so it is numbered as a whole.
                Assert.Equal(Path.Combine(dir, "a - Copy.txt"), IOHelper.GetNewPath(dir, "a.txt", false, true));
                Assert.Equal(Path.Combine(dir, "Photos (2)"), IOHelper.GetNewPath(dir, "Photos", true, false));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FileVersions_MoveAndDeleteTheVersionsOfOneFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hc-versions-" + Guid.NewGuid().ToString("N"));
            // The versions folder sits beside the file, under the name
            // FileVersions.VersionsDirName.
            string versions = Path.Combine(dir, FileVersions.VersionsDirName);
            Directory.CreateDirectory(versions);
            try
            {
                File.WriteAllText(Path.Combine(dir, "report.txt"), "now");
                // A version and a check-out of report.txt, one entry whose stamp is only "2026",
                // and a version of another file.
                foreach (string name in new[] { "report.txt.v_20260101120000_demo", "report.txt.checkOut_20260301120000_admin",
                    "report.txt.v_2026_demo", "other.txt.v_20260101120000_demo" })
                    File.WriteAllText(Path.Combine(versions, name), name);

                new FileVersions(Path.Combine(dir, "report.txt")).MoveHistory(Path.Combine(dir, "summary.txt"));
                // Only the two report.txt entries with the full 14-digit stamp are renamed to
                // summary.txt, keeping their suffixes; the ordinal sort makes the check
                // independent of GetFiles order.
                Assert.Equal(new[] { "other.txt.v_20260101120000_demo", "report.txt.v_2026_demo", "summary.txt.checkOut_20260301120000_admin", "summary.txt.v_20260101120000_demo" },
                    Directory.GetFiles(versions).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                // Renaming carries the content along, so the file still holds its old name.
                Assert.Equal("report.txt.v_20260101120000_demo", File.ReadAllText(Path.Combine(versions, "summary.txt.v_20260101120000_demo")));

                // DeleteHistory removes the same two entries of summary.txt and leaves the
                // short-stamp entry and other.txt.
                new FileVersions(Path.Combine(dir, "summary.txt")).DeleteHistory();
                Assert.Equal(new[] { "other.txt.v_20260101120000_demo", "report.txt.v_2026_demo" },
                    Directory.GetFiles(versions).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
