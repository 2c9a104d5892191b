/*
 * Runs end-to-end tests of the store host against a local PNAgentServer.exe process.
 * PNAgentService writes an edited copy of the shipped pnagent-data.xml into the test's temp
 * folder, starts the server on a free loopback port and collects its stdout request log on a
 * background thread. StoreServiceTests points the static Config at that folder and at a unique
 * registry key. Most tests then add a store through StoreHost commands and check the text the host
 * writes to a shared StringWriter, along with the server's request log, registry values and files.
 * Config settings a test switches on are reset in Dispose or in a finally block, because Config is
 * static.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dazzle;
using Dazzle.Model;
using Dazzle.PNAgent;
using Dazzle.ResourceProvider;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The PNAgent service stand-in on 127.0.0.1, started from the data file it ships with, as
    /// changed by a test. Its request log is read as it comes.
    /// </summary>
    internal sealed class PNAgentService : IDisposable
    {
        /// <summary>
        /// Server process handle. Dispose stops it, and tests that call Dispose early can replace
        /// the service.
        /// </summary>
        private readonly Process process;
        /// <summary>
        /// Request lines the server prints after its first output line. The reader thread fills
        /// this list while test code reads it, so every access locks it.
        /// </summary>
        private readonly List<string> log = new List<string>();

        /// <summary>
        /// Replacements are taken in pairs, the text to find followed by its replacement. They are
        /// applied in order, so a later pair sees the result of an earlier one.
        /// </summary>
        public PNAgentService(string folder, params string[] replacements)
        {
            string data = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pnagent-data.xml"));
            for (int i = 0; i < replacements.Length; i += 2)
                data = data.Replace(replacements[i], replacements[i + 1]);
            // The edited data lives in the test folder, so a test can rewrite DataFile while the
            // server runs, as the subscription test does.
            DataFile = Path.Combine(folder, "pnagent-data.xml");
            File.WriteAllText(DataFile, data);
            // Binding to port 0 lets the OS pick a free port. The listener is stopped again so the
            // server process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The server receives the port and the quoted data file path. UseShellExecute must be
            // false for stdout redirection to work.
            process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNAgentServer.exe"), port + " \"" + DataFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var listening = new ManualResetEventSlim();
            new Thread(() =>
            {
                // The first output line is taken as the ready signal and is not stored, so log
                // index 0 is the line printed after it.
                process.StandardOutput.ReadLine();
                listening.Set();
                string line;
                // ReadLine returns null once the process's stdout closes, which ends this
                // background thread.
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lock (log) log.Add(line);
            }) { IsBackground = true }.Start();
            // Waits at most 10000 ms for the first line, then builds the URL with a trailing slash
            // that tests append paths such as "Obrotro/PNAgent/config.xml" to.
            listening.Wait(10000);
            Url = "http://127.0.0.1:" + port + "/";
        }

        public string Url { get; }

        public string DataFile { get; }

        /// <summary>The log lines of the requests after the first 'after', once 'count' of them came.</summary>
        public string[] Requests(int after, int count)
        {
            // Polls up to 100 times, 50 ms apart, for roughly 5 s. For example, Requests(1, 4)
            // waits until the log has 5 lines and returns everything from index 1, which can be
            // more than 4 lines.
            for (int wait = 0; wait < 100; wait++)
            {
                lock (log)
                {
                    if (log.Count >= after + count)
                        return log.Skip(after).ToArray();
                }
                Thread.Sleep(50);
            }
            // On timeout it returns whatever has arrived, which may be fewer than count lines.
            lock (log)
                return log.Skip(after).ToArray();
        }

        public int RequestCount
        {
            get { lock (log) return log.Count; }
        }

        public void Dispose()
        {
            // Dispose may run twice when a test disposes the service itself before the class
            // Dispose. The HasExited check skips Kill on the second call, and WaitForExit returns
            // only after the process has ended.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The PNAgent provider end to end: StoreHost and the real factory, provider and resources
    /// against the service stand-in.
    /// </summary>
    public class StoreServiceTests : IDisposable
    {
        /// <summary>
        /// Per-user uninstall entries. Dispose deletes those whose name starts with "Dazzle." plus
        /// this test's store id.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The folder, registry key and store name each get a fresh GUID, so every test instance
        /// works on its own state. The store name uses only the first 6 hex characters.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dazzle-store-" + Guid.NewGuid().ToString("N"));
        private readonly string testKey = @"Software\DazzleTests\" + Guid.NewGuid().ToString("N");
        private readonly string storeName = "Sales " + Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// The host writes all command output here. Run clears it before each batch of commands.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private PNAgentService service;
        private StoreHost.Host host;

        /// <summary>
        /// Points every Config path and the stores key at this instance's temp folder and test key.
        /// It signs on as CORP\alice by default, and tests can change that with SignOn.
        /// </summary>
        public StoreServiceTests()
        {
            Directory.CreateDirectory(folder);
            Config.SelfServiceAppDataFolder = folder;
            Config.CacheDirectory = Path.Combine(folder, "cache");
            Config.StartMenuFolder = Path.Combine(folder, "Programs");
            Config.DesktopFolder = Path.Combine(folder, "Desktop");
            Config.StoresKey = testKey + @"\Stores";
            SignOn(@"CORP\alice", "alice-pw");
        }

        /// <summary>
        /// Resets the static flags that tests switch on, then stops the server before deleting the
        /// folder that holds its data file.
        /// </summary>
        public void Dispose()
        {
            Config.PreLaunchIsEnabled = false;
            Config.WorkspaceControlReconnectAll = false;
            Config.FastConnectAPISupportEnabled = false;
            if (service != null)
                service.Dispose();
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
            {
                // OpenSubKey gives null when the uninstall key is missing, and an empty list is
                // used instead.
                foreach (string entry in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
                {
                    if (entry.StartsWith("Dazzle." + Utils.StoreIdFromStoreName(storeName), StringComparison.OrdinalIgnoreCase))
                        uninstall.DeleteSubKeyTree(entry);
                }
            }
            // These class keys are the extensions and file type that the subscription test
            // registers. Passing false means a key that is absent causes no exception.
            foreach (string key in new[] { ".dztext", ".dzlog", "Dazzle.Notepad.TextFile" })
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + key, false);
            // Removes the whole test key, including the Stores subkey written by "add".
            Registry.CurrentUser.DeleteSubKeyTree(testKey, false);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Sets the SSON_USER and SSON_PASSWORD variables. Passing null deletes a variable, which
        /// is how tests simulate having no single sign-on credentials.
        /// </summary>
        private static void SignOn(string user, string password)
        {
            Environment.SetEnvironmentVariable("SSON_USER", user);
            Environment.SetEnvironmentVariable("SSON_PASSWORD", password);
        }

        /// <summary>Starts the service with the changes to its data, and adds a store of it to StoreHost.</summary>
        private string AddStore(params string[] replacements)
        {
            // Each call replaces service and host. The "add" output must start with "added store",
            // and its third word minus a trailing colon is returned as the id, so "added store X1:
            // ..." gives "X1".
            service = new PNAgentService(folder, replacements);
            host = new StoreHost.Host(output);
            string added = Run("add " + storeName + " " + service.Url);
            Assert.StartsWith("added store", added);
            return added.Split(' ')[2].TrimEnd(':');
        }

        private string Run(params string[] commands)
        {
            // Clearing first means the returned text holds only the output of these commands,
            // joined in order.
            output.GetStringBuilder().Clear();
            foreach (string command in commands)
                host.Execute(command);
            return output.ToString();
        }

        private static string[] Lines(string text)
        {
            // Empty entries are dropped, so a trailing newline does not add an empty last element.
            return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Collects only WriteLine messages and ignores Write. Add and read both lock Lines,
        /// because trace output can come from other threads.
        /// </summary>
        private sealed class TraceLines : TraceListener
        {
            public readonly List<string> Lines = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                lock (Lines)
                    Lines.Add(message);
            }
        }

        [Fact]
        public void TypedUrlExpandsToTheServiceConfig()
        {
            service = new PNAgentService(folder);
            host = new StoreHost.Host(output);
            // Validating the bare server URL reports the expanded config.xml URL. A URL to
            // apps.xml fails to download, and a path with no file is rejected as invalid.
            Assert.Equal("ValidationSucceeded " + service.Url + "Obrotro/PNAgent/config.xml", Run("validate " + service.Url).Trim());
            Assert.StartsWith("FailedToDownload", Run("validate " + service.Url + "Obrotro/PNAgent/apps.xml"));
            Assert.StartsWith("InvalidURL", Run("validate " + service.Url + "Obrotro/PNAgent"));
        }

        [Fact]
        public void AddedStoreLoadsBackAndReadsItsConfig()
        {
            var traces = new TraceLines();
            Trace.Listeners.Add(traces);
            try
            {
                // The first pair turns on start-menu shortcuts. The second inserts a Smartcard
                // element just before the ChangePassword element.
                string id = AddStore("startMenu=\"false\"", "startMenu=\"true\"",
                    "<ChangePassword", "<Smartcard autoLogon=\"true\" onremove=\"disconnect\" /><ChangePassword");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Config.StoresKey + @"\" + id))
                {
                    // Loads the store back from the registry key that "add" wrote and checks that
                    // the name and expanded config URL survive the round trip.
                    var loaded = (PNAgentClient)PNAProviderFactory.Static.Load(host, key);
                    Assert.Equal(storeName, loaded.FriendlyName);
                    Assert.Equal(service.Url + "Obrotro/PNAgent/config.xml", loaded.ConfigURL);
                }

                Run("apps " + id);
                Assert.Contains("ICA file from " + service.Url + "Obrotro/PNAgent/resource.aspx", Run("ica " + id + " Notepad"));
                // The trace lines are read under the same lock the listener uses when adding them.
                lock (traces.Lines)
                {
                    Assert.Contains(traces.Lines, line => line.EndsWith("AllowedCredTypes=Explicit for provider '" + storeName + "'"));
                    Assert.Contains(traces.Lines, line => line.EndsWith("changePasswordMethod=Proxy"));
                }
            }
            finally
            {
                // Trace.Listeners is process-wide, so the listener is removed even when an
                // assertion fails.
                Trace.Listeners.Remove(traces);
            }
            // Checks that the start-menu setting from the server config was stored: as the string
            // "true" under Properties, and the smartcard removal action as 1.
            PNAgentClient store = host.Store(Utils.StoreIdFromStoreName(storeName));
            Assert.True(store.Settings.PutShortcutsInStartMenu);
            Assert.Equal("Company Apps", store.Settings.StartMenuRootUnderPrograms);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Config.StoresKey + @"\" + store.ID))
            using (RegistryKey properties = key.OpenSubKey("Properties"))
            {
                Assert.Equal("true", properties.GetValue("PutShortcutsInStartMenu"));
                Assert.Equal(1, key.GetValue("SmartcardRemovalAction"));
            }
        }

        [Fact]
        public void AppsAreListedWithTheSingleSignOnUserAndCached()
        {
            // Turned on so that the Warmup app is listed with prelaunch. Dispose turns it off
            // again.
            Config.PreLaunchIsEnabled = true;
            string id = AddStore();
            string[] apps = Lines(Run("apps " + id));
            Assert.Equal(new[]
            {
                "Notepad: Notepad [Application] folder 'Accessories', Recommended, clients ica30, None",
                "Payroll: Payroll [Application] folder 'Finance', Mandatory, clients rade,ica30, None",
                "OfficeDesktop: Office Desktop [Desktop] folder '', Recommended, clients ica30, None",
                "Handbook: Staff Handbook [Content] folder 'Documents', None, clients content, None",
                "Legacy: Legacy Ledger [Application] folder 'Finance', None, clients ica30, Disabled",
                "Reports: Reports [Application] folder 'Finance', None, clients ica30, None",
                "Warmup: Warmup [Application] folder '', None, clients ica30, None, prelaunch"
            }, apps);
            Assert.Contains("-prelaunch", host.App(id, "Warmup").LaunchCommandLine);
            // Waits for three logged requests, one of which must be the prelaunch request made as
            // alice with no domain.
            Assert.Contains(service.Requests(0, 3), line => line.Contains("user=alice scope=Prelaunch"));

            // With the server stopped, a second listing must still give the same first six lines.
            // The Warmup line is not compared.
            service.Dispose();
            Assert.Equal(apps.Take(6), Lines(Run("apps " + id)).Take(6));
        }

        [Fact]
        public void AppDetailsCacheTheRawIconsAndListTheFileTypes()
        {
            string id = AddStore();
            Run("apps " + id);
            string[] details = Lines(Run("details " + id + " Notepad"));

            // Expects three image lines. They are zipped in order with sizes 16, 32 and 48, and
            // each file must load as a square-width bitmap whose centre pixel has the iconColor
            // 3366CC from the data.
            Assert.Equal(3, details.Count(line => line.StartsWith("image ")));
            foreach (var image in details.Where(line => line.StartsWith("image ")).Select(line => line.Substring(6)).Zip(new[] { 16, 32, 48 }, Tuple.Create))
            {
                using (var bitmap = new Bitmap(image.Item1))
                {
                    Assert.Equal(image.Item2, bitmap.Width);
                    Assert.Equal(Color.FromArgb(0x33, 0x66, 0xCC).ToArgb(), bitmap.GetPixel(image.Item2 / 2, image.Item2 / 2).ToArgb());
                }
            }
            // Index 3 is the line after the three image lines, so this relies on the image lines
            // coming first.
            Assert.Matches("^thumbprint [0-9a-f]{64}$", details[3]);
            Assert.Equal("file types .txt .log", details[4]);
        }

        [Fact]
        public void LaunchFilesComeForAppsThatCanStart()
        {
            string id = AddStore();
            Run("apps " + id);
            string ica = Run("ica " + id + " Notepad");
            // The ICA text is checked with CRLF line breaks between the section header and its
            // entries.
            Assert.Contains("[Notepad]\r\nAddress=xa-host-1\r\nInitialProgram=#Notepad", ica);
            Assert.Contains("<Resource>Payroll</Resource>", Run("rad " + id + " Payroll"));

            // Reports answers busy with a retry key. Passing that key back to GetICAFile directly
            // then yields a launch file.
            Assert.Equal("busy: retry after 30 s with key retry-Reports", Run("ica " + id + " Reports").Trim());
            string url;
            var provider = (IICAProvider)host.Store(id);
            Assert.Contains("InitialProgram=#Reports", provider.GetICAFile("Reports", "retry-Reports", false, out url, false, "t1"));

            // A request for Retired must throw CommsError with the ServerRemoved failure type.
            var removed = Assert.Throws<CommsError>(() => provider.GetICAFile("Retired", null, false, out url, false, "t2"));
            Assert.Equal(ErrorType.ServerRemoved, removed.FailureType);
        }

        [Fact]
        public void CredentialsComeFromSingleSignOnAndFallBackToExplicitLogon()
        {
            string id = AddStore();
            // No credentials are held until the first listing. Listing sets them, and logoff
            // clears them again.
            Assert.Equal(@"user CORP\alice, got credentials False", Run("user " + id).Trim());
            Run("apps " + id);
            Assert.Equal(@"user CORP\alice, got credentials True", Run("user " + id).Trim());
            Assert.Equal(@"user CORP\alice, got credentials False", Lines(Run("logoff " + id, "user " + id)).Last());

            // With a wrong SSON password, the first listing reports invalid credentials and the
            // next reports no credentials. Both record BadCredentials.
            SignOn(@"CORP\alice", "wrong");
            Assert.Equal("error: Invalid credentials, credentials BadCredentials", Run("apps " + id).Trim());
            Assert.Equal("error: No credentials, credentials BadCredentials", Run("apps " + id).Trim());

            // With SSON cleared, a newly added store named Other is addressed as "other". It first
            // reports missing SSON credentials, then no credentials.
            SignOn(null, null);
            Run("add Other " + service.Url);
            Assert.Equal("error: No SSOn credentials, credentials BadCredentials", Run("apps other").Trim());
            Assert.Equal("error: No credentials, credentials BadCredentials", Run("apps other").Trim());
        }

        [Fact]
        public void SmartcardLogonListsAndLaunchesAsTheCardHolder()
        {
            // Switches the logon mode to smartcard_prompt and clears SSON. The server's request
            // lines must then name carol for every call.
            string id = AddStore("logon=\"sson,prompt\"", "logon=\"smartcard_prompt\"");
            SignOn(null, null);
            Assert.Contains("OfficeDesktop: Office Desktop [Desktop]", Run("apps " + id));
            Assert.Contains("InitialProgram=#Notepad", Run("ica " + id + " Notepad"));
            Assert.Equal("FoundInternalApp", Run("reconnect " + id + " OfficeDesktop").Trim());

            // Skips the first logged request and waits for four more, then checks that
            // enumeration, launch and reconnect went to the smartcard pages.
            string[] requests = service.Requests(1, 4);
            Assert.Contains(requests, line => line.StartsWith("POST /Obrotro/PNAgent/smartcard_enumeration.aspx user=carol"));
            Assert.Contains(requests, line => line.StartsWith("POST /Obrotro/PNAgent/smartcard_resource.aspx user=carol launch=Notepad"));
            Assert.Contains(requests, line => line.StartsWith("POST /Obrotro/PNAgent/smartcard_resource.aspx user=carol launch=OfficeDesktop client=ica30 session=11"));

            service.Dispose();
            // A second server with defaultLocations set to false. Assigning it to service lets
            // Dispose stop it too.
            service = new PNAgentService(folder, "logon=\"sson,prompt\"", "logon=\"smartcard_prompt\" defaultLocations=\"false\"");
            Run("add Cards " + service.Url, "apps cards");
            Assert.Contains("ICA file from " + service.Url + "Obrotro/PNAgent/smartcard_resource.aspx", Run("ica cards Notepad"));
        }

        [Fact]
        public void SubscribingInstallsTheAppUntilTheServerChangesIt()
        {
            // Turns on start-menu shortcuts and swaps the file extensions for .dztext and .dzlog,
            // whose class keys Dispose deletes.
            string id = AddStore("startMenu=\"false\"", "startMenu=\"true\"", "<Ext>.txt</Ext><Ext>.log</Ext>", "<Ext>.dztext</Ext><Ext>.dzlog</Ext>");
            Run("apps " + id);
            PNAResource notepad = host.App(id, "Notepad");
            string installed = Run("subscribe " + id + " Notepad").Trim();
            Assert.Equal("Success, installed at " + notepad.LocalRegistryKey, installed);

            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(notepad.LocalRegistryKey))
            {
                Assert.Equal("Notepad", entry.GetValue("DisplayName"));
                Assert.Equal(notepad.RID, entry.GetValue("CtxId"));
                Assert.Equal(notepad.GetThumbprint(), entry.GetValue("Thumbprint"));
            }
            // The shortcut path is the start menu folder, then the "Company Apps" root, then the
            // app's folder, then the app name with .cmd.
            string shortcut = Path.Combine(Config.StartMenuFolder, "Company Apps", "Accessories", "Notepad.cmd");
            Assert.Contains("-launch " + notepad.RID, File.ReadAllText(shortcut));
            using (RegistryKey extension = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.dztext"))
                Assert.Equal("Dazzle.Notepad.TextFile", extension.GetValue(""));
            Assert.True(SubscriptionStateUtils.LocallyInstalled(notepad.State));

            // Relisting unchanged data must not ask for a reinstall. Changing the client types in
            // the live data file and merging the newer listing must ask for one.
            Run("apps " + id);
            PNAResource held = host.App(id, "Notepad");
            Assert.False(held.RequiresReinstall());
            File.WriteAllText(service.DataFile, File.ReadAllText(service.DataFile).Replace("clientTypes=\"ica30\" host=\"xa-host-1\" iconColor=\"3366CC\"",
                "clientTypes=\"ica30,content\" host=\"xa-host-1\" iconColor=\"3366CC\""));
            Run("apps " + id);
            held.MergeFromNewerVersion(host.App(id, "Notepad"));
            Assert.True(held.RequiresReinstall());
            // A description change alone also leaves the relisted app requiring reinstall.
            File.WriteAllText(service.DataFile, File.ReadAllText(service.DataFile).Replace("Edit plain text", "Edit any text"));
            Run("apps " + id);
            Assert.True(host.App(id, "Notepad").RequiresReinstall());
        }

        [Fact]
        public void ReconnectLaunchesTheUsersSessionsThroughTheSessionClientEngine()
        {
            // Both static flags are set for this test only. Dispose resets them.
            Config.WorkspaceControlReconnectAll = true;
            Config.FastConnectAPISupportEnabled = true;
            string id = AddStore();
            IList<PNAgentClient.Session> sessions;
            // Only the disconnected Notepad session on xa-host-1 is expected, with id 7.
            Assert.Equal(ReconnectStatus.TryToProceedWithReconnection,
                host.Store(id).GetAvailableSessions(false, ProviderBase.SessionState.DisconnectedOnly, out sessions));
            Assert.Equal(new[] { "7 Notepad xa-host-1" }, sessions.Select(s => s.Id + " " + s.inName + " " + s.hostId));

            // Reconnecting through Payroll leaves two reconnects in progress. It also logs two
            // launch requests carrying a session.
            Assert.Equal("FoundInternalApp", Run("reconnect " + id + " Payroll").Trim());
            Assert.Equal(2, FastConnectAPISupport.FastConnectSupport.ReconnectsInProgress);
            string[] launches = service.Requests(0, 5).Where(line => line.Contains("session=")).ToArray();
            Assert.Equal(2, launches.Length);
            // Polls for up to about 5 s until the .ica files written to the cache have all been
            // removed.
            for (int wait = 0; wait < 100 && Directory.GetFiles(Config.CacheDirectory, "*.ica").Length > 0; wait++)
                Thread.Sleep(50);
            Assert.Empty(Directory.GetFiles(Config.CacheDirectory, "*.ica"));
        }

        [Fact]
        public void ServerErrorIdsMapToCredentialsFailures()
        {
            // Each case holds a server error id, the credentials failure it must map to, and the
            // "user" line expected afterwards. Only the must-change case keeps the user and its
            // credentials.
            var cases = new[]
            {
                Tuple.Create("CharlotteErrorCredentialsMustChange", "PasswordExpired", @"user CORP\user0, got credentials True"),
                Tuple.Create("CharlotteErrorCredentialsExpired", "AccountExpired", "user , got credentials False"),
                Tuple.Create("CharlotteErrorAccountLockedOut", "AccountLockedOut", "user , got credentials False"),
                Tuple.Create("CharlotteErrorAccountDisabled", "AccountDisabled", "user , got credentials False"),
                Tuple.Create("CharlotteErrorInvalidLogonHours", "OutsideLogonHours", "user , got credentials False")
            };
            // Inserts one User element per case, named user0, user1 and so on with password pw and
            // that case's error, just before dave's element.
            AddStore("<User name=\"dave\"", string.Concat(cases.Select((c, i) =>
                "<User name=\"user" + i + "\" domain=\"CORP\" password=\"pw\" error=\"" + c.Item1 + "\" />")) + "<User name=\"dave\"");
            for (int i = 0; i < cases.Length; i++)
            {
                SignOn(@"CORP\user" + i, "pw");
                string store = "s" + i;
                // Each case uses its own store, so credential state from one case does not carry
                // into the next.
                Run("add " + store + " " + service.Url);
                Assert.Equal("error: Invalid credentials, credentials " + cases[i].Item2, Run("apps " + store).Trim());
                Assert.Equal(cases[i].Item3, Run("user " + store).Trim());
            }
            SignOn(@"CORP\alice", "alice-pw");
            Run("add Alice " + service.Url, "apps alice");
            // alice lists apps normally, but a rad request for Notepad reports a general failure.
            Assert.Equal("error: General failure", Run("rad alice Notepad").Trim());
        }

        [Fact]
        public void DetailRequestsAskOnlyForWhatIsMissing()
        {
            // Switched on only for the listing, so that its details request includes defaults. The
            // finally block switches it off again because Config is static.
            Config.EnabledDefaultFTAs = true;
            try
            {
                string id = AddStore();
                Run("apps " + id);
                // Index 1 holds the second logged request.
                Assert.EndsWith("details=icon-info,16,file-type,defaults,rade-offline-mode -> 200", service.Requests(1, 1)[0]);
            }
            finally
            {
                Config.EnabledDefaultFTAs = false;
            }
            PNAResource notepad = host.App(Utils.StoreIdFromStoreName(storeName), "Notepad");
            // Snapshotting the count limits the check to requests made by the calls below. Four
            // GetDetails calls produce exactly three requests, so the second Notepad call, for
            // icons 16 and 32 only, sends none.
            int before = service.RequestCount;
            notepad.GetDetails(Details.Icon16 | Details.Icon32 | Details.FileTypes | Details.Icon256, false);
            notepad.GetDetails(Details.Icon16 | Details.Icon32, false);
            notepad.GetDetails((Details)(uint)PNADetails.AllIcons, false);
            host.App(Utils.StoreIdFromStoreName(storeName), "Payroll").GetDetails((Details)(uint)(PNADetails.Icon32 | PNADetails.RawIcon32 | PNADetails.LegacyIcon), false);
            string[] requests = service.Requests(before, 3);
            Assert.Equal(3, requests.Length);
            Assert.EndsWith("app=Notepad details=icon-info,16,32 -> 200", requests[0]);
            Assert.EndsWith("app=Notepad details=icon-info,48,icon -> 200", requests[1]);
            Assert.EndsWith("app=Payroll details=icon-info,32,32 -> 200", requests[2]);
        }

        [Fact]
        public void DescriptionKeywordsSetRecommendationAndPromptMode()
        {
            // Text after "KEYWORDS:" becomes Keywords verbatim, and Description keeps the text
            // before it. Lower-case "recommended" still yields Recommended, and after "bogus" the
            // later "noprompt" sets NoPrompt.
            string id = AddStore("Edit plain text KEYWORDS:Recommended",
                "Edit plain text KEYWORDS:recommended Mandatory ObrotroOnlinePromptMode=bogus ObrotroOnlinePromptMode=noprompt");
            Run("apps " + id);
            PNAResource notepad = host.App(id, "Notepad");
            Assert.Equal("Edit plain text", notepad.Description);
            Assert.Equal(RecommendedMode.Recommended, notepad.Recommended);
            Assert.Equal(ObrotroOnlinePromptMode.NoPrompt, notepad.ObrotroOnlinePromptMode);
            Assert.Equal("recommended Mandatory ObrotroOnlinePromptMode=bogus ObrotroOnlinePromptMode=noprompt", notepad.Keywords);

            PNAResource payroll = host.App(id, "Payroll");
            // Payroll's Mandatory status and its plain description come from its own data.
            // Handbook has no prompt mode, so the value is null.
            Assert.Equal(RecommendedMode.Mandatory, payroll.Recommended);
            Assert.Equal("Pay slips", payroll.Description);
            Assert.Null(host.App(id, "Handbook").ObrotroOnlinePromptMode);
        }
    }
}
