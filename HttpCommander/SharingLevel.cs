/*
 * Four sharing levels, Public 0 to PublicUnlisted 3, serializable within an XML namespace.
 */
using System;
using System.Xml.Serialization;

namespace HttpCommander
{
    [XmlType(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    [Serializable]
    public enum SharingLevel
    {
        Public,
        Private,
        Shared,
        PublicUnlisted
    }
}
