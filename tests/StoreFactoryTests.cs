/*
 * Tests the store provider factory against temporary config files and a throwaway registry key
 * under HKEY_CURRENT_USER, without any network. The constructor creates a unique temp folder,
 * points the static cache directory into it, creates the key and takes the factory's static
 * instance. Dispose deletes both the key tree and the folder. Test parallelism is turned off for
 * the assembly because every test changes the same static cache directory and factory instance.
 * ConfigFile writes a file into the folder and returns its file URI, which is the form the factory
 * is given.
 */
using System;
using System.IO;
using System.Linq;
using Dazzle;
using Dazzle.Model;
using Dazzle.PNAgent;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The PNAgent provider without a network: the factory and the provider on config files and
    /// registry keys.
    /// </summary>
    public class StoreFactoryTests : IDisposable
    {
        /// <summary>
        /// Minimal valid configuration with request locations, prompt logon and both folder
        /// displays turned off.
        /// </summary>
        private const string Config = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<PNAgent_Configuration>
  <Request>
    <Enumeration><Location>file:///stores/enum.xml</Location></Enumeration>
    <Resource><Location>file:///stores/launch.xml</Location></Resource>
  </Request>
  <Logon><LogonMethod>prompt</LogonMethod></Logon>
  <FolderDisplay>
    <StartMenuDisplay><Enabled>false</Enabled></StartMenuDisplay>
    <DesktopDisplay><Enabled>false</Enabled></DesktopDisplay>
  </FolderDisplay>
</PNAgent_Configuration>";

        /// <summary>
        /// Guid suffixes make the folder and key unique for each test instance, so leftovers from a
        /// failed run cannot collide.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dazzle-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string storesKey = @"Software\DazzleTests\" + Guid.NewGuid().ToString("N");
        private readonly RegistryKey stores;
        private readonly PNAProviderFactory factory;

        public StoreFactoryTests()
        {
            Directory.CreateDirectory(folder);
            // The cache directory is a static setting; pointing it inside this test's folder lets
            // Dispose remove the cache with the rest.
            Dazzle.Config.CacheDirectory = Path.Combine(folder, "cache");
            stores = Registry.CurrentUser.CreateSubKey(storesKey);
            PNAProviderFactory.InitStaticReference(null);
            factory = PNAProviderFactory.Static;
        }

        public void Dispose()
        {
            stores.Close();
            // The key is closed before its tree is deleted, which also removes every store key
            // that Create added beneath it.
            Registry.CurrentUser.DeleteSubKeyTree(storesKey);
            Directory.Delete(folder, true);
        }

        private string ConfigFile(string name, string content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return new Uri(path).ToString();
        }

        [Fact]
        public void UrlFormatNeedsAnXmlFileOverASupportedScheme()
        {
            // https and file URLs ending in .xml must pass, with the extension matched regardless
            // of case. A URL without such a file, an ftp URL, text without a scheme and null must
            // fail.
            Assert.True(factory.ValidateURLFormat("https://store.example/Obrotro/PNAgent/config.xml"));
            Assert.True(factory.ValidateURLFormat("file:///stores/Config.XML"));
            Assert.False(factory.ValidateURLFormat("http://store.example/"));
            Assert.False(factory.ValidateURLFormat("ftp://store.example/config.xml"));
            Assert.False(factory.ValidateURLFormat("store.example/config.xml"));
            Assert.False(factory.ValidateURLFormat(null));
        }

        [Fact]
        public void ValidatingAConfigFileDownloadsAndParsesIt()
        {
            string actual;
            string good = ConfigFile("config.xml", Config);
            // With the last argument true, the file is fetched and parsed, and the out value gives
            // back the URL as entered.
            Assert.Equal(ValidateURLStatus.ValidationSucceeded, factory.ValidateURLEnteredByUser(good, out actual, true));
            Assert.Equal(good, actual);

            // Malformed XML and a missing file both give FailedToDownload. With the flag false,
            // the missing file validates because nothing is fetched.
            string broken = ConfigFile("broken.xml", "<PNAgent_Configuration><Request>");
            Assert.Equal(ValidateURLStatus.FailedToDownload, factory.ValidateURLEnteredByUser(broken, out actual, true));
            string missing = new Uri(Path.Combine(folder, "missing.xml")).ToString();
            Assert.Equal(ValidateURLStatus.FailedToDownload, factory.ValidateURLEnteredByUser(missing, out actual, true));
            Assert.Equal(missing, actual);
            Assert.Equal(ValidateURLStatus.ValidationSucceeded, factory.ValidateURLEnteredByUser(missing, out actual, false));

            // A bad scheme or a URL without an xml file gives InvalidURL whatever the flag.
            Assert.Equal(ValidateURLStatus.InvalidURL, factory.ValidateURLEnteredByUser("ftp://store.example/config.xml", out actual, true));
            Assert.Equal(ValidateURLStatus.InvalidURL, factory.ValidateURLEnteredByUser("http://store.example/apps", out actual, false));
        }

        [Fact]
        public void CreatedStoreLoadsBackFromItsKey()
        {
            string url = ConfigFile("config.xml", Config);
            // Create adds one subkey whose name is the friendly name with the space turned into an
            // underscore. That name is also the store ID, compared without regard to case.
            var created = (PNAgentClient)factory.Create(null, stores, "Sales Apps", url, "admin");
            string keyName = stores.GetSubKeyNames().Single();
            Assert.Equal("Sales_Apps", keyName, ignoreCase: true);
            Assert.Equal(keyName, created.ID, ignoreCase: true);

            using (RegistryKey key = stores.OpenSubKey(keyName))
            {
                Assert.Equal("PNA", key.GetValue("type"));
                // Loading from the key must give back every value passed to Create, with an empty
                // description, no user override and the store enabled.
                var loaded = (PNAgentClient)factory.Load(null, key);
                Assert.Equal("Sales Apps", loaded.FriendlyName);
                Assert.Equal(url, loaded.ConfigURL);
                Assert.True(loaded.EnabledByAdmin);
                Assert.Null(loaded.EnabledUserOverride);
                Assert.True(loaded.Enabled);
                Assert.Equal("", loaded.Description);
                Assert.Equal("admin", loaded.ConfiguredByAdministator);
                Assert.Equal(StoreConfigurationStatus.Configured, loaded.StoreConfigurationStatus);
            }

            // A second store with the same friendly name gets the key name plus 1. The first key's
            // ConfiguredByAdministrator value stays "admin".
            var again = (PNAgentClient)factory.Create(null, stores, "Sales Apps", url, "user");
            Assert.Equal(keyName + "1", again.ID, ignoreCase: true);
            using (RegistryKey key = stores.OpenSubKey(keyName))
                Assert.Equal("admin", key.GetValue("ConfiguredByAdministrator"));

            // Load returns null for a key whose type is not PNA, or whose configUrl fails the
            // format check.
            using (RegistryKey other = stores.CreateSubKey("other"))
            {
                other.SetValue("type", "Web");
                other.SetValue("configUrl", url);
                Assert.Null(factory.Load(null, other));
            }
            using (RegistryKey ftp = stores.CreateSubKey("ftp"))
            {
                ftp.SetValue("type", "PNA");
                ftp.SetValue("configUrl", "ftp://store.example/config.xml");
                Assert.Null(factory.Load(null, ftp));
            }
        }

        [Fact]
        public void StorePropertiesAreWrittenBackToItsKey()
        {
            var store = (PNAgentClient)factory.Create(null, stores, "Sales", ConfigFile("config.xml", Config), "admin");
            var changed = new System.Collections.Generic.List<string>();
            // Records property names in the order they are raised, for the sequence assert below.
            store.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            int discovered = 0;
            store.OnSuccessfulStoreDiscovery += (sender, e) => discovered++;

            string moved = ConfigFile("moved.xml", Config);
            // Each setter must write to the key at once, because the values are checked later on a
            // store loaded fresh from that key.
            store.FriendlyName = "Sales and Marketing";
            store.Description = "Apps of the sales team";
            store.ConfigURL = moved;
            // EnabledByAdmin and both EnabledUserOverride assignments must each raise Enabled,
            // three events in all, rather than their own names.
            store.EnabledByAdmin = false;
            store.EnabledUserOverride = true;
            store.EnabledUserOverride = false;
            // Of the four status assignments, discovery must fire exactly once, and none of them
            // may add to the PropertyChanged list.
            store.StoreConfigurationStatus = StoreConfigurationStatus.Unconfigured;
            store.StoreConfigurationStatus = StoreConfigurationStatus.Configured;
            store.StoreConfigurationStatus = StoreConfigurationStatus.Unconfigured;
            store.StoreConfigurationStatus = StoreConfigurationStatus.Configured;

            Assert.Equal(1, discovered);
            Assert.Equal(new[] { "FriendlyName", "Description", "ConfigURL", "Enabled", "Enabled", "Enabled" }, changed);
            using (RegistryKey key = stores.OpenSubKey(store.ID))
            {
                var loaded = (PNAgentClient)factory.Load(null, key);
                Assert.Equal("Sales and Marketing", loaded.FriendlyName);
                Assert.Equal("Apps of the sales team", loaded.Description);
                Assert.Equal(moved, loaded.ConfigURL);
                Assert.False(loaded.EnabledByAdmin);
                // The last override assignment was false, so it must reload as false, and Enabled
                // is false with the admin flag also off.
                Assert.False(loaded.EnabledUserOverride);
                Assert.False(loaded.Enabled);
                Assert.Equal(StoreConfigurationStatus.Configured, loaded.StoreConfigurationStatus);
                // The status is stored in the key as the enum name text.
                Assert.Equal("Configured", key.GetValue("storeConfigurationStatus"));
            }
        }
    }
}
