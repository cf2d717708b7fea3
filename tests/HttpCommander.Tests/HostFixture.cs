/*
 * Builds the test host in a fixed order. The constructor copies web/ to a fresh temp folder,
 * writes accounts, folders and sample files into its Data folder, starts an SMTP sink and edits
 * the copied web.config. It then launches the project's run script with ports and paths in
 * environment variables and waits until the login page answers. PrepareData runs before Configure
 * because the subclasses' Customize overwrite Folders.xml, and web.config is finished before the
 * server starts. Subclasses change the mode through the appSettings list and Customize, the
 * CollectionDefinition classes bind each fixture to a collection name, and Dispose stops both
 * processes and deletes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Each collection starts a host of its own (./run builds, then takes free ports): one at a time, so that they race
// neither for the build output nor for the ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HttpCommander.Tests
{
    /// <summary>
    /// Starts the back end as ./run serves it (fastcgi-mono-server4 behind nginx) on a free loopback port, on a copy of
    /// web/ whose data folder the tests fill themselves.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// The run script process and the SMTP sink process; Dispose stops both.
        /// </summary>
        private readonly Process run, smtp;

        /// <summary>
        /// The first folder above the test binaries that contains HttpCommander.csproj.
        /// </summary>
        public string Root { get; private set; }
        public string WebDir { get; private set; }
        public string DataDir { get; private set; }
        /// <summary>
        /// Data/Documents inside the copy, which holds most of the sample files the grid and search
        /// tests expect.
        /// </summary>
        public string FilesDir { get; private set; }
        public Uri BaseUri { get; private set; }
        /// <summary>The Maildir of the SMTP sink that web.config's mail settings point at.</summary>
        public string MailDir { get; private set; }
        /// <summary>The stand-in of the cloud services (stubs/cloud) and the folder that keeps its files.</summary>
        public Uri CloudUri { get; private set; }
        public string CloudDir { get; private set; }
        /// <summary>The stand-in of eDirectory (stubs/ldap), where slapd is installed.</summary>
        public int LdapPort { get; private set; }

        /// <summary>
        /// The default host applies two appSettings overrides. Derived fixtures without a
        /// constructor of their own reach this constructor and get both overrides; DemoHostFixture
        /// calls the protected constructor, so it gets only its own setting.
        /// </summary>
        public HostFixture() : this("allowedFoldersPaths=%APPROOT%/Data", "listAllowedFoldersPaths=1")
        {
        }

        /// <summary>Starts the host; appSettings overrides keys of web.config's appSettings.</summary>
        protected HostFixture(params string[] appSettings)
        {
            Root = FindRoot();
            // A new GUID folder per fixture keeps hosts from sharing or clashing over files.
            WebDir = Path.Combine(Path.GetTempPath(), "hc-tests-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(Root, "web"), WebDir);
            DataDir = Path.Combine(WebDir, "Data");
            FilesDir = Path.Combine(DataDir, "Documents");
            PrepareData();

            // The sink runs the aiosmtpd Mailbox handler, which stores each message under MailDir,
            // where Mails reads it back.
            int smtpPort = FreePort();
            MailDir = Path.Combine(WebDir, "Mail");
            smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m aiosmtpd -n -l 127.0.0.1:{0} -c aiosmtpd.handlers.Mailbox \"{1}\"", smtpPort, MailDir)) { UseShellExecute = false });
            int cloudPort = FreePort();
            // LdapPort is chosen before Configure because the directory fixture's Customize writes
            // it into web.config.
            LdapPort = FreePort();
            CloudUri = new Uri(string.Format("http://127.0.0.1:{0}/", cloudPort));
            CloudDir = Path.Combine(WebDir, "Cloud");
            // A null params array, which a caller can pass explicitly, becomes an empty one.
            Configure(smtpPort, cloudPort, appSettings ?? new string[0]);

            int port = FreePort(), fcgiPort = FreePort();
            BaseUri = new Uri(string.Format("http://127.0.0.1:{0}/", port));
            var start = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "run") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            // The run script learns its listen ports, the web copy and the cloud and LDAP settings
            // only through these variables.
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["FCGI_PORT"] = fcgiPort.ToString();
            start.EnvironmentVariables["WEB_DIR"] = WebDir;
            start.EnvironmentVariables["CLOUD_PORT"] = cloudPort.ToString();
            start.EnvironmentVariables["CLOUD_DIR"] = CloudDir;
            start.EnvironmentVariables["LDAP_PORT"] = LdapPort.ToString();
            run = Process.Start(start);
            // Both outputs are redirected and read asynchronously, which keeps the child process
            // from blocking on a full pipe.
            run.BeginErrorReadLine();
            run.BeginOutputReadLine();
            WaitUntilServing();
        }

        /// <summary>A tree of files with different names, sizes and dates; the folder "Documents" is the users' root folder.</summary>
        private void PrepareData()
        {
            // Every account uses its user name as its password; admin and demo are in Users, and
            // guest is in no group.
            File.WriteAllText(Path.Combine(DataDir, "Accounts.xml"), @"<Accounts><Users>
  <User><Name>admin</Name><Password>admin</Password></User>
  <User><Name>demo</Name><Password>demo</Password></User>
  <User><Name>guest</Name><Password>guest</Password></User>
</Users><Groups><Group><Name>Users</Name><Users><string>admin</string><string>demo</string></Users></Group></Groups></Accounts>");
            // Five folders with different rules: Documents for Users, Private for admin alone,
            // Pictures listing only png, Uploads refusing exe on create, and Shared with upload
            // and download turned off.
            File.WriteAllText(Path.Combine(DataDir, "Folders.xml"), @"<Folders>
  <Folder><Name>Documents</Name><Location>%APPROOT%/Data/Documents</Location>
    <GroupPermissions><Permission><IdentityName>Users</IdentityName></Permission></GroupPermissions></Folder>
  <Folder><Name>Private</Name><Location>%APPROOT%/Data/Private</Location>
    <UserPermissions><Permission><IdentityName>admin</IdentityName></Permission></UserPermissions></Folder>
  <Folder><Name>Pictures</Name><Location>%APPROOT%/Data/Pictures</Location>
    <GroupPermissions><Permission><IdentityName>Users</IdentityName>
      <ListRestriction><Type>Allow</Type><Extensions><string>png</string></Extensions></ListRestriction></Permission></GroupPermissions></Folder>
  <Folder><Name>Uploads</Name><Location>%APPROOT%/Data/Uploads</Location>
    <GroupPermissions><Permission><IdentityName>Users</IdentityName>
      <CreateRestriction><Type>Deny</Type><Extensions><string>exe</string></Extensions></CreateRestriction></Permission></GroupPermissions></Folder>
  <Folder><Name>Shared</Name><Location>%APPROOT%/Data/Shared</Location>
    <GroupPermissions><Permission><IdentityName>Users</IdentityName><Upload>false</Upload><Download>false</Download></Permission></GroupPermissions></Folder>
</Folders>");
            Directory.CreateDirectory(Path.Combine(DataDir, "Uploads"));
            Directory.CreateDirectory(Path.Combine(DataDir, "Shared"));
            WriteFile(Path.Combine(DataDir, "Shared", "secret.txt"), 10, DateTime.Now);
            Directory.CreateDirectory(Path.Combine(DataDir, "Private"));
            Directory.CreateDirectory(Path.Combine(DataDir, "Pictures"));
            WriteFile(Path.Combine(DataDir, "Pictures", "cat.png"), 10, DateTime.Now);
            WriteFile(Path.Combine(DataDir, "Pictures", "cat.txt"), 10, DateTime.Now);
            Directory.CreateDirectory(Path.Combine(FilesDir, "Reports", "2026"));
            Directory.CreateDirectory(Path.Combine(FilesDir, "Archive"));
            // Distinct sizes and months give each grid sort order exactly one correct answer.
            WriteFile(Path.Combine(FilesDir, "b-notes.txt"), 300, new DateTime(2026, 3, 1));
            WriteFile(Path.Combine(FilesDir, "a-budget.xls"), 10, new DateTime(2026, 1, 1));
            WriteFile(Path.Combine(FilesDir, "c-photo.png"), 2000, new DateTime(2026, 2, 1));
            WriteFile(Path.Combine(FilesDir, "Reports", "2026", "q1-report.txt"), 50, new DateTime(2026, 4, 1));
            WriteFile(Path.Combine(FilesDir, "Archive", "old-report.txt"), 40, new DateTime(2025, 4, 1));
            WriteFile(Path.Combine(FilesDir, ".hidden-report.txt"), 5, new DateTime(2026, 5, 1));
            // {0:00} pads the index to two digits, which yields scan-00 to scan-24; that is 25
            // files, more than one search page holds.
            for (int i = 0; i < 25; i++)
                WriteFile(Path.Combine(FilesDir, "Archive", string.Format("scan-{0:00}.pdf", i)), 1, new DateTime(2024, 1, 1));
        }

        /// <summary>Sets the SMTP and cloud ports and the given appSettings ("key=value") in the copy of web.config.</summary>
        private void Configure(int smtpPort, int cloudPort, string[] appSettings)
        {
            string path = Path.Combine(WebDir, "web.config");
            var config = XDocument.Load(path);
            // The SMTP port goes on the single <network> element; Single throws if web.config has
            // none or more than one.
            config.Descendants("network").Single().SetAttributeValue("port", smtpPort);
            // Adds the notification group that
            // EmailNotifications_TellTheRecipientOfTheFilesOfItsPaths_GroupedByEvent checks:
            // Upload and Download events under Uploads\Notified\, sent immediately to one
            // recipient.
            config.Root.Element("HttpCommanderSettings").Add(XElement.Parse(@"<EmailNotification><group>
                <Emails value=""boss@localhost"" /><Events value=""Upload,Download"" /><When value=""Immediate"" />
                <Paths><path path=""Uploads\Notified\"" /></Paths></group></EmailNotification>"));
            var settings = config.Root.Element("appSettings");
            // Every attribute in the document is searched, so each reference to the fixed cloud
            // endpoint points to this run's cloud port wherever it sits. This happens before the
            // appSettings and Customize additions, so their values are left as written.
            foreach (XAttribute value in config.Descendants().Attributes())
                value.Value = value.Value.Replace("127.0.0.1:10080", "127.0.0.1:" + cloudPort);
            foreach (string setting in appSettings)
            {
                // Splits at the first '=', so a value may itself contain '=': "isDemoMode=true"
                // gives the key isDemoMode and the value true. A setting without '=' makes IndexOf
                // return -1, and Substring then throws.
                string key = setting.Substring(0, setting.IndexOf('=')), value = setting.Substring(key.Length + 1);
                // Every existing entry with that key is removed before the new one is appended, so
                // each override leaves exactly one entry.
                settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            // Customize sees the document after all the common edits and before it is saved.
            Customize(config);
            config.Save(path);
        }

        /// <summary>The settings and data of another mode (the sign-in of a directory or of single sign-on).</summary>
        protected virtual void Customize(XDocument config)
        {
        }

        /// <summary>The e-mails the SMTP sink received.</summary>
        public string[] Mails()
        {
            // Maildir stores newly delivered messages in the new subfolder; while that folder
            // doesn't exist, an empty array is returned.
            string dir = Path.Combine(MailDir, "new");
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllText).ToArray() : new string[0];
        }

        /// <summary>
        /// Writes size zero bytes and then sets the modification time; the order matters because
        /// the write itself updates that time.
        /// </summary>
        public static void WriteFile(string path, int size, DateTime modified)
        {
            File.WriteAllBytes(path, new byte[size]);
            File.SetLastWriteTime(path, modified);
        }

        private void WaitUntilServing()
        {
            // Polls the login page once a second for up to three minutes, and either a 200 or a
            // 401 counts as serving. Any other status keeps polling, and connection failures that
            // surface from .Result as AggregateException are ignored. An early exit of the run
            // script fails at once with its exit code.
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (DateTime.UtcNow < deadline)
            {
                if (run.HasExited)
                    throw new InvalidOperationException("./run stopped with exit code " + run.ExitCode);
                try
                {
                    using (var client = new HttpClient())
                    {
                        var response = client.GetAsync(new Uri(BaseUri, "Login.aspx")).Result;
                        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Unauthorized)
                            return;
                    }
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(1000);
            }
            throw new TimeoutException("The back end did not answer on " + BaseUri);
        }

        public void Dispose()
        {
            try
            {
                if (!run.HasExited)
                {
                    // Sends SIGTERM through the kill command, then waits up to 20 seconds for the
                    // script to end.
                    Process.Start("kill", "-TERM " + run.Id).WaitForExit();
                    run.WaitForExit(20000);
                }
            }
            finally
            {
                // Runs even if stopping the script throws, so the SMTP sink is still killed and
                // the temp copy removed; of the delete's exceptions, only IOException is
                // swallowed.
                if (!smtp.HasExited)
                    smtp.Kill();
                try { Directory.Delete(WebDir, true); } catch (IOException) { }
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The trailing separator is trimmed because GetDirectoryName of a path ending in one
            // returns that same folder, and the loop would never move up. At the file-system root
            // GetDirectoryName returns null and the search ends in the exception below.
            while (dir != null && !File.Exists(Path.Combine(dir, "HttpCommander.csproj")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            if (dir == null)
                throw new InvalidOperationException("The project root was not found.");
            return dir;
        }

        private static void CopyDirectory(string from, string to)
        {
            // Copies recursively, skipping every folder named bin at any depth. File.Copy doesn't
            // overwrite, which causes no clash because the target is a new GUID folder.
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from))
                if (Path.GetFileName(dir) != "bin")
                    CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        private static int FreePort()
        {
            // Binds port 0 on loopback so the operating system picks a free port, reads that port
            // and releases it for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The host in demo mode.</summary>
    public sealed class DemoHostFixture : HostFixture
    {
        /// <summary>
        /// Only isDemoMode is overridden here, without the two settings the default constructor
        /// adds.
        /// </summary>
        public DemoHostFixture() : base("isDemoMode=true")
        {
        }
    }

    /// <summary>eDirectory mode against the slapd stand-in: alice (an administrator, groups staff and managers) and bob (staff).</summary>
    public sealed class EDirectoryHostFixture : HostFixture
    {
        /// <summary>
        /// Makes one directory user the administrator, adds the bind credentials and the LDAP
        /// container on this run's LdapPort, and replaces Folders.xml with three folders. All three
        /// map to Data/Documents but differ by group and by a filter.
        /// </summary>
        protected override void Customize(XDocument config)
        {
            var settings = config.Root.Element("HttpCommanderSettings");
            settings.Element("Main").Element("Administrators").SetAttributeValue("value", "alice");
            settings.Add(XElement.Parse(@"<NovellEDirectory><EDirectory value=""true"" /><EDirectoryBindUserDN value=""cn=admin,dc=example,dc=org"" />
                <EDirectoryBindUserPassword value=""secret"" /></NovellEDirectory>"),
                XElement.Parse(string.Format(@"<ActiveDirectory><LDAPContainer value=""LDAP://127.0.0.1:{0}"" /></ActiveDirectory>", LdapPort)));
            // The filter's & is escaped as &amp; because it sits inside XML, and the identity
            // regex ^.+$ matches any non-empty user name.
            File.WriteAllText(Path.Combine(DataDir, "Folders.xml"), @"<Folders>
  <Folder><Name>Staff</Name><Location>%APPROOT%/Data/Documents</Location>
    <GroupPermissions><Permission><IdentityName>staff</IdentityName></Permission></GroupPermissions></Folder>
  <Folder><Name>Board</Name><Location>%APPROOT%/Data/Documents</Location>
    <GroupPermissions><Permission><IdentityName>managers</IdentityName></Permission></GroupPermissions></Folder>
  <Folder><Name>Filtered</Name><Location>%APPROOT%/Data/Documents</Location><Filter>(&amp;(group=""sta*"")(!(user=""bob"")))</Filter>
    <UserPermissions><Permission><IdentityName>regex:^.+$</IdentityName></Permission></UserPermissions></Folder>
</Folders>");
        }
    }

    /// <summary>Shibboleth mode: the identity provider's agent is a request carrying the remote-user and member headers.</summary>
    public sealed class ShibbolethHostFixture : HostFixture
    {
        /// <summary>
        /// Turns on header-based sign-on with member as the group attribute, replaces the single
        /// authentication element with one whose mode is None, and leaves one folder, Research, for
        /// the researchers group.
        /// </summary>
        protected override void Customize(XDocument config)
        {
            config.Root.Element("HttpCommanderSettings").Add(XElement.Parse(@"<Shibboleth><EnableShibbolethAuthentication value=""true"" />
                <ShibbolethGroupAttribute value=""member"" /></Shibboleth>"));
            config.Descendants("authentication").Single().ReplaceWith(new XElement("authentication", new XAttribute("mode", "None")));
            File.WriteAllText(Path.Combine(DataDir, "Folders.xml"), @"<Folders><Folder><Name>Research</Name><Location>%APPROOT%/Data/Documents</Location>
    <GroupPermissions><Permission><IdentityName>researchers</IdentityName></Permission></GroupPermissions></Folder></Folders>");
        }
    }

    /// <summary>
    /// Each collection name binds test classes to a fixture: xUnit creates one instance per
    /// collection, shares it among every class marked with that name and disposes it after the last
    /// one finishes. With parallelization off, the collections and their hosts run one after
    /// another.
    /// </summary>
    [CollectionDefinition("edirectory host")]
    public class EDirectoryHostCollection : ICollectionFixture<EDirectoryHostFixture>
    {
    }

    [CollectionDefinition("shibboleth host")]
    public class ShibbolethHostCollection : ICollectionFixture<ShibbolethHostFixture>
    {
    }

    /// <summary>
    /// The default host, which FileTransferTests and FoundationTests share.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>
    /// The host started in demo mode.
    /// </summary>
    [CollectionDefinition("demo host")]
    public class DemoHostCollection : ICollectionFixture<DemoHostFixture>
    {
    }
}
