/*
 * Caches XmlSerializer instances per pair of type and root element name, because the framework
 * does not reuse serializers built with a custom root attribute and each construction generates
 * code. Lookups take a shared read lock. A miss moves to a creation lock, checks again, builds the
 * serializer and adds it under the write lock.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace HttpCommander
{
    /// <summary>
    /// Утилитный класс для быстрого получения сериализатора
    /// </summary>
    internal static class XmlSerializerFactory
    {
        private static System.Collections.Generic.Dictionary<Entity, XmlSerializer> coll = new Dictionary<Entity, XmlSerializer>();
        private static System.Threading.ReaderWriterLockSlim rwLock = new System.Threading.ReaderWriterLockSlim();
        private static readonly object createSyncRoot = new object();

        /// <summary>
        /// Cache key in which both the type and the root name take part in equality and hashing;
        /// Create rejects nulls, so hashing never sees a null.
        /// </summary>
        private struct Entity : IEquatable<Entity>
        {
            private Type Type;
            private string RootElementName;

            #region IEquatable<Entity> Members

            public override int GetHashCode()
            {
                return this.Type.GetHashCode() ^ this.RootElementName.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                return this.Equals((Entity)obj);
            }

            public bool Equals(Entity other)
            {
                return this.Type == other.Type && this.RootElementName == other.RootElementName;
            }

            #endregion

            public Entity(Type type, string rootElementName)
            {
                this.Type = type;
                this.RootElementName = rootElementName;
            }
        }


        /// <summary>
        /// Возвращает экземпляр XmlSerializer, соответствующий указанному типу и корневому элементу
        /// </summary>
        public static XmlSerializer Create(Type type, string rootElementName)
        {
            if (type == null || rootElementName == null)
                throw new System.ArgumentNullException();

            XmlSerializer s = null;

            Entity e = new Entity(type, rootElementName);

            rwLock.EnterReadLock();
            try
            {
                if (coll.TryGetValue(e, out s))
                    return s;
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            // The second check under the creation lock stops two threads that missed together from
            // both building a serializer; otherwise Dictionary.Add would throw on the duplicate
            // key.
            lock (createSyncRoot)
            {
                if (coll.TryGetValue(e, out s))
                    return s;

                // Construction happens outside the write lock, so readers of other entries are not
                // blocked while it runs.
                s = new XmlSerializer(type, new System.Xml.Serialization.XmlRootAttribute(rootElementName));
                rwLock.EnterWriteLock();
                try
                {
                    coll.Add(e, s);
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            return s;
        }
    }
}
