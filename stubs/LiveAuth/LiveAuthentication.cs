// Stand-in for the Windows Live ID sign-in of the old OneDrive (SkyDrive) API: the Passport and WLID 1.0
// authentication modules that SkyDriveWebClient calls. That sign-in service is gone and is not rebuilt: both modules
// answer no ticket, so SkyDriveWebClient.Logon reports "Unauthorized". The new API (setting UseNewSkyDriveAPI) is the
// one that runs here.
using System.Net;

namespace HttpCommander
{
    public class PassportAuthenticationModule
    {
        public Authorization Authenticate(string challenge, WebRequest request, ICredentials credentials)
        {
            return null;
        }
    }

    public class WlidAuthenticationModule
    {
        public Authorization Authenticate(string challenge, WebRequest request, ICredentials credentials)
        {
            return null;
        }
    }
}
