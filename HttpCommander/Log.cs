using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace HttpCommander
{
    /// <summary>One entry of the activity log.</summary>
    [DataContract(Name = "LogRecord", Namespace = "")]
    public class LogRecord
    {
        /// <summary>The events of the log; their names are those of the LogEvents setting.</summary>
        public enum RecordType
        {
            Login, Logout, Upload, Modify, Download, OpenFolder, Delete, Create, Copy, Move, OfficeLock, OfficeUnlock, AntivirusScanning
        }

        [DataMember(Order = 0)]
        public DateTime Date;

        [DataMember(Order = 1)]
        public string UserName;

        [DataMember(Order = 2)]
        public RecordType Type;

        [DataMember(Order = 3)]
        public string MoreInfo;

        public static bool operator <=(LogRecord r1, LogRecord r2)
        {
            return r1.Date <= r2.Date;
        }

        public static bool operator >=(LogRecord r1, LogRecord r2)
        {
            return r1.Date >= r2.Date;
        }

        public static bool operator >(LogRecord r1, LogRecord r2)
        {
            return r1.Date > r2.Date;
        }

        public static bool operator <(LogRecord r1, LogRecord r2)
        {
            return r1.Date < r2.Date;
        }
    }

    /// <summary>
    /// The activity log: the events named by the LogEvents setting, newest first, at most LogCollectionMaxSize of
    /// them, kept in the data folder (Logs.xml) every LogSaveInterval seconds.
    /// </summary>
    public sealed class Log
    {
        private static readonly Log instance = new Log();
        private readonly LogRecordDailyCollection records = new LogRecordDailyCollection();
        private readonly DataContractSerializer serializer = new DataContractSerializer(typeof(LogRecordDailyCollection));
        private readonly System.Timers.Timer saveTimer = new System.Timers.Timer();
        private bool loaded, changed;

        private Log()
        {
            saveTimer.Interval = Math.Max(1, Utils.UserSettings.LogSaveInterval) * 1000;
            saveTimer.Elapsed += (s, e) => Save();
            saveTimer.AutoReset = true;
            saveTimer.Enabled = true;
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Save();
        }

        public static Log Instance
        {
            get { return instance; }
        }

        private static string FilePath
        {
            get { return Path.Combine(Utils.UserSettings.DataFolderPath, "Logs.xml"); }
        }

        public IEnumerable<LogRecord> Records
        {
            get
            {
                lock (this)
                {
                    Load();
                    return records.ToList();
                }
            }
        }

        private void Load()
        {
            if (loaded)
                return;
            loaded = true;
            try
            {
                if (File.Exists(FilePath))
                    using (FileStream stream = File.OpenRead(FilePath))
                        foreach (LogRecord record in (LogRecordDailyCollection)serializer.ReadObject(stream))
                            records.Add(record);
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
            }
        }

        public void Save()
        {
            lock (this)
            {
                if (!changed)
                    return;
                try
                {
                    Token.ExecuteAsProcessIdentity(() =>
                    {
                        using (FileStream stream = File.Create(FilePath))
                            serializer.WriteObject(stream, records);
                    });
                    changed = false;
                }
                catch (Exception ex)
                {
                    Utils.LogError(ex);
                }
            }
        }

        private void Add(LogRecord.RecordType type, string moreInfo, string userName = null)
        {
            if (!Utils.UserSettings.LogEvents.Contains(type.ToString(), StringComparer.OrdinalIgnoreCase))
                return;
            var record = new LogRecord { Date = DateTime.Now, UserName = userName ?? Utils.CurrentUserName, Type = type, MoreInfo = moreInfo };
            lock (this)
            {
                Load();
                records.Add(record);
                var kept = records.Take(Math.Max(0, Utils.UserSettings.LogCollectionMaxSize)).ToList();
                if (kept.Count < records.Count())
                {
                    records.Clear();
                    foreach (LogRecord r in kept)
                        records.Add(r);
                }
                changed = true;
            }
        }

        public static void OnLogin(string userName) { instance.Add(LogRecord.RecordType.Login, userName, userName); }
        public static void OnUpload(string path) { instance.Add(LogRecord.RecordType.Upload, path); }
        public static void OnModify(string path) { instance.Add(LogRecord.RecordType.Modify, path); }
        public static void OnDownload(string path) { instance.Add(LogRecord.RecordType.Download, path); }
        public static void OnOpenFolder(string path) { instance.Add(LogRecord.RecordType.OpenFolder, path); }
        public static void OnDelete(string path) { instance.Add(LogRecord.RecordType.Delete, path); }
        public static void OnCreate(string path) { instance.Add(LogRecord.RecordType.Create, path); }
        public static void OnCopy(string from, string to) { instance.Add(LogRecord.RecordType.Copy, from + " -> " + to); }
        public static void OnMove(string from, string to) { instance.Add(LogRecord.RecordType.Move, from + " -> " + to); }
        public static void OnOfficeLock(string path) { instance.Add(LogRecord.RecordType.OfficeLock, path); }
        public static void OnOfficeUnLock(string path) { instance.Add(LogRecord.RecordType.OfficeUnlock, path); }

        public static void OnAntivirusScanning(string path, string userName, StringBuilder output, StringBuilder errors)
        {
            instance.Add(LogRecord.RecordType.AntivirusScanning, string.Format("{0} ({1}): {2} {3}", path, userName,
                output != null ? output.ToString().Trim() : string.Empty, errors != null ? errors.ToString().Trim() : string.Empty).Trim());
        }
    }
}
