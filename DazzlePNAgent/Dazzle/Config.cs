using System;
using System.IO;
using Microsoft.Win32;

namespace Dazzle
{
    /// <summary>
    /// When sessions are reconnected; stored as integer text in a store's WSCReconnectMode.
    /// </summary>
    [Flags]
    public enum WhenToReconnectEnum
    {
        Never = 0,
        AutomaticAtLogOn_All = 1,
        ManualWithWorkspaceControl_All = 2
    }

    /// <summary>
    /// The settings of the self-service application, with the product's defaults. They are
    /// settable, so that the application, a start or a test can change one.
    /// </summary>
    public static class Config
    {
        public enum ICALaunchMethodEnum
        {
            None,
            ICAFile
        }

        public static bool SupportPNAStores { get; set; } = true;
        /// <summary>The short network timeout, in milliseconds.</summary>
        public static int ServerTimeoutShort { get; set; } = 15000;
        public static bool ProviderSettingOverride { get; set; } = false;
        public static bool AlwaysUseStubs { get; set; } = false;
        public static bool DisableStubCreation { get; set; } = false;
        public static bool SelfServiceMode { get; set; } = true;
        public static ICALaunchMethodEnum ICALaunchMethod { get; set; } = ICALaunchMethodEnum.ICAFile;
        public static bool EnableFTA { get; set; } = true;
        public static bool EnabledDefaultFTAs { get; set; } = false;
        public static bool SupportUnsubscribedICALaunch { get; set; } = false;
        public static bool PreLaunchIsEnabled { get; set; } = false;
        public static bool LogCalls { get; set; } = false;
        public static bool DisableInteractiveLogon { get; set; } = false;
        public static bool FallbackToExplictOnSSONFailure { get; set; } = true;
        public static bool AllowPassword { get; set; } = false;
        /// <summary>Legacy behaviour bits; 1 removes shortcut settings that a config no longer sets.</summary>
        public static int LegacySupport { get; set; } = 0;
        public static bool SupportWorkspaceControl { get; set; } = true;
        public static bool WorkspaceControlReconnectAll { get; set; } = false;
        public static bool FastConnectAPISupportEnabled { get; set; } = false;
        public static bool RegisteredWithReceiver { get; set; } = false;

        /// <summary>The per-user folder of the application.</summary>
        public static string SelfServiceAppDataFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dazzle");

        private static string cacheDirectory = Path.Combine(SelfServiceAppDataFolder, "Cache");

        /// <summary>Config, resource and image caches; the folder is made when it is asked for.</summary>
        public static string CacheDirectory
        {
            get
            {
                Directory.CreateDirectory(cacheDirectory);
                return cacheDirectory;
            }
            set { cacheDirectory = value; }
        }

        /// <summary>The registry key, under HKEY_CURRENT_USER, that holds a key per store.</summary>
        public static string StoresKey { get; set; } = @"Software\Dazzle\Stores";

        /// <summary>Where start menu and desktop shortcuts are made.</summary>
        public static string StartMenuFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        public static string DesktopFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>The self-service program that shortcuts and file types start to launch an app.</summary>
        public static string SelfServiceProgram { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelfService.exe");

        /// <summary>The session client engine that connects an ICA file.</summary>
        public static string SessionClientEngine { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SessionClientEngine.exe");

        private static WhenToReconnectEnum? workspaceControlReconnectMode;

        /// <summary>
        /// The reconnect mode that a store wrote into its Properties key (WSCReconnectMode),
        /// read once until RefreshWorkspaceControlReconnectMode.
        /// </summary>
        public static WhenToReconnectEnum WorkspaceControlReconnectMode
        {
            get
            {
                if (workspaceControlReconnectMode == null)
                {
                    workspaceControlReconnectMode = WhenToReconnectEnum.Never;
                    using (RegistryKey stores = Registry.CurrentUser.OpenSubKey(StoresKey))
                    {
                        foreach (string store in stores == null ? new string[0] : stores.GetSubKeyNames())
                        {
                            using (RegistryKey properties = stores.OpenSubKey(store + @"\Properties"))
                            {
                                int mode;
                                if (properties != null && int.TryParse(properties.GetValue("WSCReconnectMode") as string, out mode))
                                {
                                    workspaceControlReconnectMode = (WhenToReconnectEnum)mode;
                                    break;
                                }
                            }
                        }
                    }
                }
                return workspaceControlReconnectMode.Value;
            }
        }

        public static void RefreshWorkspaceControlReconnectMode()
        {
            workspaceControlReconnectMode = null;
        }

        /// <summary>
        /// Stores named on the installer's command line, as "name|config URL" lines of the
        /// StoresConfiguredAtInstall value under the stores key.
        /// </summary>
        public static bool IsStoreAdminConfiguredAtInstall(string storeName, Uri configUrl)
        {
            using (RegistryKey stores = Registry.CurrentUser.OpenSubKey(StoresKey))
            {
                string[] configured = stores == null ? null : stores.GetValue("StoresConfiguredAtInstall") as string[];
                return configured != null && configUrl != null &&
                    Array.IndexOf(configured, storeName + "|" + configUrl) >= 0;
            }
        }
    }
}
