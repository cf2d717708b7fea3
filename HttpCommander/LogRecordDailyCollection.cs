/*
 * Holds LogRecord items in a linked list, highest first by LogRecord's comparison operators; it is
 * serialized as ArrayOfLogRecord and refilled through Add.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace HttpCommander
{
    [CollectionDataContract(Name = "ArrayOfLogRecord", Namespace = "")]
    [KnownType(typeof(LogRecord))]
    class LogRecordDailyCollection : IEnumerable<LogRecord>
    {
        readonly LinkedList<LogRecord> coll = new LinkedList<LogRecord>();
        public LogRecordDailyCollection()
        {
        }

        /// <summary>
        /// A record not below the head goes first; otherwise the walk passes every greater node and
        /// inserts before the first one that is not greater. With 5, 3, 1, adding 3 gives 5, new 3,
        /// 3, 1, and adding 0 appends.
        /// </summary>
        public void Add(LogRecord rec)
        {
            if (coll.Count == 0)
            {
                coll.AddFirst(rec);
                return;
            }

            if (coll.First.Value <= rec)
            {
                coll.AddFirst(rec);
                return;
            }

            var cur = coll.First;
            while (cur != null && cur.Value > rec)
                cur = cur.Next;

            if (cur == null)
            {
                coll.AddLast(rec);
                return;
            }

            coll.AddBefore(cur, rec);
        }

        public void Clear()
        {
            coll.Clear();
        }

        #region IEnumerable<LogRecord> Members

        public IEnumerator<LogRecord> GetEnumerator()
        {
            return coll.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return coll.GetEnumerator();
        }

        #endregion
    }

}
