// Stand-in for the Active Directory Authentication Library (ADAL): its namespace, which GoogleDriveHandler imports
// without calling any of its types.
namespace Microsoft.IdentityModel.Clients.ActiveDirectory { internal static class NamespaceMarker { } }
