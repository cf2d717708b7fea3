/*
 * Parses the binary pKT blob of a domain-based DFS namespace. DFSMetadata walks the outer list of
 * named BLOBs and keeps only those whose name starts with \domainroot, handing each one's bytes to
 * DFSNamespaceRootOrLink, which reads the identity fields and then the target list in fixed order.
 * Every string is stored as a 16-bit byte length followed by UTF-16 bytes and is read by the
 * shared ReadString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HttpCommander.DomainV1BasedDFS
{
    /// <summary>
    /// The "pKT" attribute of a domain-based DFS namespace (ftDFS object, version 1): the BLOB list of MS-DFSNM with
    /// the namespace root and its links, each with its targets.
    /// </summary>
    public sealed class DFSMetadata
    {
        public DFSMetadata(byte[] pKT)
        {
            Links = new List<DFSNamespaceRootOrLink>();
            using (var reader = new BinaryReader(new MemoryStream(pKT), Encoding.Unicode))
            {
                reader.ReadUInt32(); // BLOBVersion
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    // Each entry is a name followed by a data block with a 32-bit length; the
                    // block is read even for skipped entries so that the reader stays aligned on
                    // the next one.
                    string name = ReadString(reader, reader.ReadUInt16());
                    byte[] data = reader.ReadBytes((int)reader.ReadUInt32());
                    if (name.StartsWith(@"\domainroot", StringComparison.OrdinalIgnoreCase))
                        Links.Add(new DFSNamespaceRootOrLink(name, data));
                }
            }
        }

        /// <summary>The namespace root and its links.</summary>
        public List<DFSNamespaceRootOrLink> Links { get; private set; }

        internal static string ReadString(BinaryReader reader, int size)
        {
            // The size is in bytes, not characters: a size of 22 yields 11 UTF-16 characters.
            return Encoding.Unicode.GetString(reader.ReadBytes(size));
        }
    }

    /// <summary>Identity of a namespace root or link: its path (prefix) and state.</summary>
    public sealed class DFSNamespaceID
    {
        public Guid Guid;
        public string Prefix;
        public string ShortPrefix;
        public pKTEntryTypes Type;
        public DFSVolumeStates State;
        public string Comment;
    }

    /// <summary>A target of a root or link: a share of a server.</summary>
    public sealed class DFSTarget
    {
        public DFSStorageStates TargetState;
        public string ServerName;
        public string ShareName;
    }

    /// <summary>A namespace root or link with its targets.</summary>
    public sealed class DFSNamespaceRootOrLink : IDFSElementBLOB, IEnumerable<DFSTarget>
    {
        private readonly string name;
        private readonly List<DFSTarget> targets = new List<DFSTarget>();

        public DFSNamespaceRootOrLink(string blobName, byte[] data)
        {
            name = blobName;
            ID = new DFSNamespaceID();
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode))
            {
                // The fields are read in strict sequence, so reading any field with a different
                // width shifts every later field.
                ID.Guid = new Guid(reader.ReadBytes(16));
                ID.Prefix = DFSMetadata.ReadString(reader, reader.ReadUInt16());
                ID.ShortPrefix = DFSMetadata.ReadString(reader, reader.ReadUInt16());
                ID.Type = (pKTEntryTypes)reader.ReadUInt32();
                ID.State = (DFSVolumeStates)reader.ReadUInt32();
                ID.Comment = DFSMetadata.ReadString(reader, reader.ReadUInt16());
                // Skips 28 bytes: three 8-byte time stamps and a 4-byte version, none of which are
                // kept.
                reader.ReadBytes(3 * 8 + 4); // time stamps of prefix, state, comment; version
                reader.ReadUInt32(); // TargetListBLOBSize
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    // Only the state, server and share of each target are kept; the entry size,
                    // time stamp and type are read in place and dropped.
                    reader.ReadUInt32(); // TargetEntrySize
                    reader.ReadBytes(8); // TargetTimeStamp
                    var target = new DFSTarget { TargetState = (DFSStorageStates)reader.ReadUInt32() };
                    reader.ReadUInt32(); // TargetType
                    target.ServerName = DFSMetadata.ReadString(reader, reader.ReadUInt16());
                    target.ShareName = DFSMetadata.ReadString(reader, reader.ReadUInt16());
                    targets.Add(target);
                }
            }
        }

        public DFSNamespaceID ID { get; private set; }

        public string ElementBLOBName()
        {
            return name;
        }

        public DFSBLOBDataTypes ElementBLOBType()
        {
            // A second backslash after the leading one marks a link: "\domainroot" gives -1 and is
            // the root, while "\domainroot\docs" gives 11 and is a link.
            return name.IndexOf('\\', 1) > 0 ? DFSBLOBDataTypes.DFSNamespaceLinkBLOB : DFSBLOBDataTypes.DFSNamespaceRootBLOB;
        }

        public IEnumerator<DFSTarget> GetEnumerator()
        {
            return targets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
