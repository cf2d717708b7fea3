/*
 * Pairs a DAV lock with its absolute expiry time, so lock lists can be XML-serialized into a
 * file's "Locks" stream. DateTime.MaxValue marks a lock without timeout.
 */
using System;
using System.Xml.Serialization;
using Sphorium.WebDAV.Server.Framework.Classes;

namespace HttpCommander.FileWebDAVServer
{
    [Serializable]
    public sealed class LockDateTimePair
    {
        private DavLockProperty lockInfo;

        public DavLockProperty LockInfo
        {
            get { return lockInfo; }
            set { lockInfo = value; }
        }

        private DateTime dateTime;

        public DateTime DateTime
        {
            get { return dateTime; }
            set { dateTime = value; }
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild the stored lists.
        /// </summary>
        public LockDateTimePair()
        { }

        public LockDateTimePair(DavLockProperty lockInfo, DateTime dateTime)
        {
            LockInfo = lockInfo;
            DateTime = dateTime;
        }
    }
}
