// The self-service application's part for the PNAgent store provider: it hands the provider its
// global state (an inline dispatcher and a passthrough helper that allows every app) and the
// authentication connection over the authentication stand-in, keeps its stores under
// Config.StoresKey, and reads typed commands on standard input:
//
//   validate <url>          add <name> <url>       stores
//   apps <store>            details <store> <app>  ica <store> <app>     rad <store> <app>
//   subscribe <store> <app> reconnect <store> [<app>]                   user <store>
//   logoff <store>          quit
//
// The single sign-on user comes from the environment (SSON_USER, SSON_PASSWORD).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dazzle;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Dazzle.PNAgent;
using Dazzle.ResourceProvider;
using Microsoft.Win32;
using Obrotro.DeliveryServices.Clients.AuthManager;

namespace StoreHost
{
    /// <summary>
    /// Host serves as the provider's global state and also interprets commands. Its constructor
    /// registers it with the factory and reloads the stores saved under Config.StoresKey. Execute
    /// then maps each typed command to a store, looked up by ID, or to an app in that store's last
    /// listing. Any command that names an app needs an earlier apps command for the same store,
    /// because App reads only the list that ListApps cached. Argument, index and invalid-operation
    /// errors, retry requests and communication errors are printed and the loop goes on. Any other
    /// exception leaves Run. Program wires the host to the console.
    /// </summary>
    public class Host : IGlobalState, IDispatcher, IPassthroughHelper, IAuthManagerConnection
    {
        private readonly TextWriter output;
        /// <summary>
        /// Keyed by store ID and case-insensitive, so a store typed in any case matches. Filled by
        /// the constructor from the registry and by Add, where a store with an existing ID replaces
        /// the old entry.
        /// </summary>
        private readonly Dictionary<string, PNAgentClient> stores = new Dictionary<string, PNAgentClient>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the store argument as typed, not by a resolved store object, and replaced whole
        /// on each apps command.
        /// </summary>
        private readonly Dictionary<string, IList<IResource>> apps = new Dictionary<string, IList<IResource>>(StringComparer.OrdinalIgnoreCase);

        public Host(TextWriter output)
        {
            this.output = output;
            // The host registers with the factory before any saved store is loaded.
            PNAProviderFactory.InitStaticReference(this);
            // CreateSubKey opens the key or creates it, so a first run with no saved stores sees
            // an empty key rather than null.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Config.StoresKey))
            {
                foreach (string name in key.GetSubKeyNames())
                {
                    using (RegistryKey storeKey = key.OpenSubKey(name))
                    {
                        // A subkey that does not load as a PNAgentClient is skipped.
                        var store = PNAProviderFactory.Static.Load(this, storeKey) as PNAgentClient;
                        if (store != null)
                            stores[store.ID] = store;
                    }
                }
            }
        }

        #region What the application hands the provider

        public bool SecondaryDialogOpen { get; set; }

        public IDispatcher Dispatcher
        {
            get { return this; }
        }

        public IPassthroughHelper PassthroughHelper
        {
            get { return this; }
        }

        /// <summary>A console has no UI thread: the delegate runs here.</summary>
        public object Invoke(Delegate method, params object[] args)
        {
            // The delegate runs on the calling thread. DynamicInvoke wraps any exception the
            // delegate throws in a TargetInvocationException.
            return method.DynamicInvoke(args);
        }

        /// <summary>This host sets no launch policy.</summary>
        public bool IsAppLaunchAllowed(string inName)
        {
            return true;
        }

        public IAuthRequestContext CreateRequestContext(string url, string serviceType, AuthenticationFlags flags)
        {
            // Only the URL is used; serviceType and flags are ignored.
            return new AuthRequestContext(url);
        }

        #endregion

        public PNAgentClient Store(string id)
        {
            PNAgentClient store;
            // An unknown ID becomes an ArgumentException, which Execute prints as an error line.
            if (!stores.TryGetValue(id, out store))
                throw new ArgumentException("no store " + id);
            return store;
        }

        /// <summary>An app of the store's last list, by its ID or name.</summary>
        public PNAResource App(string store, string app)
        {
            IList<IResource> list;
            if (!apps.TryGetValue(store, out list))
                throw new ArgumentException("list the apps of " + store + " first");
            // The first resource in list order whose ID or friendly name matches wins. So if one
            // app's name equals the ID of a later app, the earlier one is returned.
            PNAResource found = list.OfType<PNAResource>().FirstOrDefault(r =>
                string.Equals(r.IdWithinFarm, app, StringComparison.OrdinalIgnoreCase) || string.Equals(r.FriendlyName, app, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw new ArgumentException("no app " + app + " in " + store);
            return found;
        }

        public void Run(TextReader input)
        {
            string line;
            // The && stops at end of input before Execute is called, and quit ends the loop once
            // Execute returns false.
            while ((line = input.ReadLine()) != null && Execute(line))
            {
            }
        }

        /// <summary>Runs one command; false once the command is quit.</summary>
        public bool Execute(string line)
        {
            // Runs of spaces and tabs count as one separator: "  apps \t s1 " gives ["apps",
            // "s1"]. A blank line gives no words and is skipped.
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            try
            {
                // The command word is matched case-sensitively, so "Apps" falls to the
                // unknown-command branch.
                switch (words[0])
                {
                    case "quit":
                        return false;
                    case "validate":
                        string actual;
                        ValidateURLStatus status = PNAProviderFactory.Static.ValidateURLEnteredByUser(words[1], out actual, true);
                        output.WriteLine(status + " " + actual);
                        break;
                    case "add":
                        Add(string.Join(" ", words.Skip(1).Take(words.Length - 2)), words.Last());
                        break;
                    case "stores":
                        foreach (PNAgentClient store in stores.Values)
                            output.WriteLine(store.ID + ": " + store.FriendlyName + " " + store.ConfigURL + ", enabled " + store.Enabled);
                        break;
                    case "apps":
                        ListApps(words[1]);
                        break;
                    case "details":
                        Details(App(words[1], words[2]));
                        break;
                    case "ica":
                        string url;
                        // The app's IdWithinFarm from the cached list is what goes to the
                        // provider, and each call passes a fresh GUID string. The url out value
                        // names where the file came from.
                        string ica = ((IICAProvider)Store(words[1])).GetICAFile(App(words[1], words[2]).IdWithinFarm, null, false, out url, false, Guid.NewGuid().ToString());
                        output.WriteLine("ICA file from " + url);
                        output.WriteLine(ica);
                        break;
                    case "rad":
                        output.WriteLine(((IRADProvider)Store(words[1])).GetRadFile(App(words[1], words[2]), false));
                        break;
                    case "subscribe":
                        PNAResource app = App(words[1], words[2]);
                        output.WriteLine(app.Install(true, false) + ", installed at " + app.LocalRegistryKey);
                        break;
                    case "reconnect":
                        // The app argument is optional and passes as null when omitted.
                        output.WriteLine(Store(words[1]).ReconnectUserSessions(false, words.Length > 2 ? words[2] : null));
                        break;
                    case "user":
                        PNAgentClient user = Store(words[1]);
                        output.WriteLine("user " + user.GetUserInfo(false).DisplayName + ", got credentials " + user.GotCredentials);
                        break;
                    case "logoff":
                        Store(words[1]).FlushCredentials(false);
                        output.WriteLine("logged off");
                        break;
                    default:
                        output.WriteLine("error: unknown command " + words[0]);
                        break;
                }
            }
            catch (RetryException e)
            {
                output.WriteLine("busy: retry after " + e.retrySpan.TotalSeconds + " s with key " + e.retryKey);
            }
            catch (CommsError e)
            {
                output.WriteLine("error: " + e.Message + (e.UpdateCredentialsAndRetry ? ", credentials " + e.CredentialsProblem : "") +
                    (e.FailureType != ErrorType.None ? ", " + e.FailureType : ""));
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                output.WriteLine("error: " + e.Message);
            }
            return true;
        }

        /// <summary>Adds a store under the URL that the typed one expands to.</summary>
        private void Add(string name, string url)
        {
            string configUrl;
            // The store is created with the expanded URL that validation returns, not the text the
            // user typed.
            PNAProviderFactory.Static.ValidateURLEnteredByUser(url, out configUrl, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Config.StoresKey))
            {
                var store = PNAProviderFactory.Static.Create(this, key, name, configUrl, "False") as PNAgentClient;
                if (store == null)
                {
                    output.WriteLine("error: " + url + " is not a store URL");
                    return;
                }
                stores[store.ID] = store;
                output.WriteLine("added store " + store.ID + ": " + store.FriendlyName + " " + store.ConfigURL);
            }
        }

        private void ListApps(string store)
        {
            // Refreshing replaces the cached list, so details, ica, rad and subscribe then resolve
            // apps against this latest result.
            IList<IResource> list = Store(store).RefreshResources(false);
            apps[store] = list;
            foreach (PNAResource r in list.OfType<PNAResource>())
            {
                // FirstOrDefault gives null when there are no categories, and null prints as an
                // empty folder name.
                output.WriteLine(r.IdWithinFarm + ": " + r.FriendlyName + " [" + r.ResourceType + "] folder '" + r.PublishedCategories.FirstOrDefault() +
                    "', " + r.Recommended + ", clients " + r.clientTypes + ", " + r.State + (r.IsPreLaunchResource ? ", prelaunch" : ""));
            }
        }

        private void Details(PNAResource app)
        {
            // Icons at three sizes and the file types are fetched before the image paths and
            // extensions below are read.
            app.GetDetails(Dazzle.ResourceProvider.Details.Icon16 | Dazzle.ResourceProvider.Details.Icon32 |
                Dazzle.ResourceProvider.Details.Icon48 | Dazzle.ResourceProvider.Details.FileTypes, false);
            // Only paths that exist on disk are printed; File.Exists returns false for a null
            // path.
            foreach (string image in new[] { app.ImageFile16, app.ImageFile32, app.ImageFile48 }.Where(File.Exists))
                output.WriteLine("image " + image);
            output.WriteLine("thumbprint " + app.GetThumbprint());
            output.WriteLine("file types " + string.Join(" ", app.FileExtensions));
        }
    }

    public static class Program
    {
        public static int Main()
        {
            // Returns 0 whether input ended or quit was typed.
            new Host(Console.Out).Run(Console.In);
            return 0;
        }
    }
}
