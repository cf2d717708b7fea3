/*
 * Starts the application: it initialises runtime settings from the loaded settings, creates the
 * accounts and folders managers, and calls ToString on several singletons only to force their
 * creation. The antivirus instance, which starts its cleanup timer, is created only when scanning
 * is enabled.
 */
using System;
using System.Web;
using System.Web.Routing;
using Sphorium.WebDAV.Server.Framework;
using System.Timers;
using HttpCommander;

namespace HttpCommander 
{
    public class Application 
    {
    
        public static readonly DateTime ApplicationStartDateTime = DateTime.UtcNow;
        
        static public void OnApplicationStart() 
        {
            HttpCommanderSettings settings = HCSettings.Instance;
            settings.Runtime.Initialize(settings);

            Utils.AccountsManager = Utils.CreateAccountsManager();
            Utils.FoldersManager = Utils.CreateFoldersManager();

            GlobalCache.Instance.ToString();
            AnonymousLinks.Instance.ToString();
            TemporaryFiles.Instance.ToString();
            if (settings.Runtime.AntivirusScanningEnabled)
                AntivirusScanning.Instance.ToString();
            GPOLDrivesHelper.LoadDrives();
        }

    }
}
