using Dazzle.Install;
using Microsoft.Win32;

namespace Dazzle.Model
{
    /// <summary>
    /// An app as it is installed on this machine, read from the registry entry that the installer
    /// wrote.
    /// </summary>
    public class LocalResource : IResource
    {
        public LocalResource(string localRegistryKey)
        {
            LocalRegistryKey = localRegistryKey;
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(localRegistryKey))
            {
                RID = entry.GetValue(InstallAPI.CtxIdValue) as string;
                ProviderId = entry.GetValue(InstallAPI.ProviderIdValue) as string;
                RawImageFile = entry.GetValue("DisplayIcon") as string;
            }
            State = SubscriptionState.Subscribed | SubscriptionState.LocallyInstalled;
        }

        /// <summary>Local entries belong to no provider object.</summary>
        public IProvider Provider
        {
            get { return null; }
        }

        public string ProviderId { get; }

        public string RID { get; }

        public SubscriptionState State { get; set; }

        public string LocalRegistryKey { get; }

        /// <summary>The icon file written at install time.</summary>
        public string RawImageFile { get; }
    }
}
