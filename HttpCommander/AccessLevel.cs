/*
 * Access values Read, ReadWrite and None, numbered 0 to 2, serializable within an XML namespace.
 */
using System;
using System.Xml.Serialization;

namespace HttpCommander
{
    [XmlType(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    [Serializable]
    public enum AccessLevel
    {
        Read,
        ReadWrite,
        None
    }
}
