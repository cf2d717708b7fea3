/*
 * Exposes video conversion to Ext.Direct clients. Convert checks the names, registers a job with
 * the shared VideoConversionProgress instance, fills in its settings under lock(job) and starts a
 * background thread. It returns a key string that the client passes back to ProgressInfo for
 * polling or to Terminate to stop the job. VideoInfo reads metadata for one file. Each method
 * catches every exception, logs it and answers with "status" set to "error" plus the message;
 * otherwise "status" is "success".
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Security.Principal;
using Ext.Direct;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SysIO = System.IO;

namespace HttpCommander
{
  using System.Web.SessionState;

  /// <summary>
  /// Clients call these methods under the action name "Video".
  /// </summary>
  [DirectAction("Video")]
  public class VideoHandler : DirectHandler, IRequiresSessionState
  {
    public override string ProviderName { get { return "HttpCommander.Remote.VideoHandler"; } }
    public override string Namespace { get { return "HttpCommander"; } }

    [DirectMethod, ParseAsJson]
    public JObject Convert(JObject data)
    {
      var res = new JObject();
      try
      {
        var folderPath = (string)data["folderPath"];
        var inputFileName = (string)data["inputFileName"];
        var outputFileName = (string)data["outputFileName"];
        var outputFormat = (string)data["outputFormat"];

        // A missing or non-numeric value makes these casts throw, which ends in the error reply
        // before any job exists.
        uint width = (uint)data["width"];
        uint height = (uint)data["height"];
        var bitrate = (uint)data["bitrate"];
        // Both file names are joined to this one root, so the input and output sit in the same
        // folder.
        var root = Utils.GetFullPath(folderPath, false);
       
        // Both names are checked before they are combined with root and before a job is
        // registered.
        Utils.VerifyFileNameWithException(inputFileName);
        Utils.VerifyFileNameWithException(outputFileName);

        var inFullpath = Path.Combine(root, inputFileName);
        var outFullpath = Path.Combine(root, outputFileName);

        // Only these two exact lowercase values are accepted; anything else, including a missing
        // value, falls to the else branch.
        if (outputFormat == "flv" || outputFormat == "mp4")
        {
          var job = VideoConversionProgress.Instance.AddJob(inFullpath, outFullpath);
          // The identity and principal are stored on the job only when the request is
          // impersonated; otherwise those job fields stay unset.
          var isImpersonated = Token.IsImpersonated();
          string jobKey;
          // The job is reachable through the shared instance, and ProgressInfo and Terminate lock
          // the same object, so its settings are written under this lock.
          lock (job)
          {
            jobKey = job.KeyAsString();
            job.Resize = true;
            job.NewHeight = height;
            job.NewWidth = width;
            job.Bitrate = bitrate;
            job.LocalizationsManager = Utils.LocalizationsManager;
            if(isImpersonated)
            {
              job.Identity = WindowsIdentity.GetCurrent();
              job.Principal = Thread.CurrentPrincipal;
            }
          }
          // The thread starts after the lock is released, and jobKey was captured inside it, so
          // the reply can return the key at once.
          Thread t;
          if (outputFormat == "flv")
          {
            t = new Thread(job.MainConvertToFlv);
          }
          else
          {
            t = new Thread(job.MainConvertToMp4);
          }
          t.Start();
          res.Add(new JProperty("jobkey", jobKey));
          res.Add(new JProperty("status", "success"));
        }
        else
        {
          // This goes to the catch block like any other failure, so the client receives the error
          // reply.
          throw new ArgumentOutOfRangeException("Invalid output file type. outputFormat parameter may be 'flv' or 'mp4'.");
        }
      }
      catch (Exception err)
      {
        ErrorLog.Add(err);
        res.Add(new JProperty("status", "error"));
        res.Add(new JProperty("message", err.Message));
      }
      return res;
    }

    [DirectMethod, ParseAsJson]
    public JObject ProgressInfo(JObject data)
    {
      var res = new JObject();
      try
      {
        string jobkey = (string)data["jobkey"];
        int jobKey;
        // The key is read as hexadecimal, for example "1A" gives 26. A missing or malformed key
        // gets the same not-found message as an unknown key.
        if (!Int32.TryParse(jobkey, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out jobKey))
        {
          throw new ArgumentException(Utils.LocalizationsManager.GetString("VideoConversionJobNotFound"));
        }
        var job = VideoConversionProgress.Instance.GetJob(jobKey);
        if (job == null)
        {
          throw new ArgumentException(Utils.LocalizationsManager.GetString("VideoConversionJobNotFound"));
        }
        lock (job)
        {
          res.Add(new JProperty("jobstate", job.JobState.ToString()));
          // Only Running adds step count, step number and step progress, and only Error adds the
          // message. Initial and any other state report just jobstate.
          switch (job.JobState)
          {
            case VideoConversionJob.State.Running:
              res.Add(new JProperty("stepcnt", job.StepCnt.ToString()));
              res.Add(new JProperty("stepnum", job.StepNumber.ToString()));
              res.Add(new JProperty("stepprog", job.StepProgress.ToString()));
              break;
            case VideoConversionJob.State.Error:
              res.Add(new JProperty("jobmessage", job.ErrorMessage.ToString()));
              break;
            case VideoConversionJob.State.Initial:
              break;
          }
          res.Add(new JProperty("status", "success"));
        }
      }
      catch (Exception err)
      {
        ErrorLog.Add(err);
        res.Add(new JProperty("status", "error"));
        res.Add(new JProperty("message", err.Message));
      }
      return res;
    }

    [DirectMethod, ParseAsJson]
    public JObject Terminate(JObject data)
    {
      var res = new JObject();
      try
      {
        string jobkey = (string)data["jobkey"];
        int jobKey;
        if (!Int32.TryParse(jobkey, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out jobKey))
        {
          throw new ArgumentException(Utils.LocalizationsManager.GetString("VideoConversionJobNotFound"));
        }
        var job = VideoConversionProgress.Instance.GetJob(jobKey);
        if (job == null)
        {
          throw new ArgumentException(Utils.LocalizationsManager.GetString("VideoConversionJobNotFound"));
        }
        
        // The state below is read after Terminate returns, so the reply shows whatever state the
        // job holds by then.
        job.Terminate();
        
        lock (job)
        {
          res.Add(new JProperty("jobstatus", job.JobState.ToString()));
        }
        res.Add(new JProperty("status", "success"));
      }
      catch (Exception err)
      {
        ErrorLog.Add(err);
        res.Add(new JProperty("status", "error"));
        res.Add(new JProperty("message", err.Message));
      }
      return res;
    }

    [DirectMethod, ParseAsJson]
    public JObject VideoInfo(JObject data)
    {
      var res = new JObject();
      try
      {
        var inputFile = (string)data["inputFile"];

        // Here the client's path is resolved as a whole instead of as a folder plus a checked file
        // name.
        var fullpath = Utils.GetFullPath(inputFile, false);

        var videoInfo = new VideoInfo();
        // run fills the properties read below. Each one is turned into a string before it is sent.
        videoInfo.run(fullpath);

        // If a later property is null, ToString throws. The error reply then still carries the
        // fields already added, because the catch block writes into this same res.
        res.Add(new JProperty("width", videoInfo.VideoWidth.ToString()));
        res.Add(new JProperty("height", videoInfo.VideoHeight.ToString()));
        res.Add(new JProperty("DARNum", videoInfo.DisplayAspectRatioNum.ToString()));
        res.Add(new JProperty("DARDen", videoInfo.DisplayAspectRatioDen.ToString()));
        res.Add(new JProperty("PARNum", videoInfo.PixelAspectRatioNum.ToString()));
        res.Add(new JProperty("PARDen", videoInfo.PixelAspectRatioDen.ToString()));
        res.Add(new JProperty("IMediaType", videoInfo.InternetMediaType.ToString()));
        res.Add(new JProperty("duration", videoInfo.Duration.ToString()));
        res.Add(new JProperty("bitrate", videoInfo.Bitrate.ToString()));
        res.Add(new JProperty("title", videoInfo.Title.ToString()));
        res.Add(new JProperty("artist", videoInfo.Artist.ToString()));
        res.Add(new JProperty("album", videoInfo.Album.ToString()));
        res.Add(new JProperty("year", videoInfo.Year.ToString()));
        res.Add(new JProperty("track", videoInfo.Track.ToString()));
        
        res.Add(new JProperty("status", "success"));
      }
      catch (Exception err)
      {
        ErrorLog.Add(err);
        res.Add(new JProperty("status", "error"));
        res.Add(new JProperty("message", err.Message));
      }
      return res;
    }
  }
}
