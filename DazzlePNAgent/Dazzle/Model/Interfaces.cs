using System;
using System.Xml;
using Microsoft.Win32;

namespace Dazzle.Model
{
    /// <summary>A store: the source of a list of resources.</summary>
    public interface IProvider
    {
        string ID { get; }
        ProviderSettings Settings { get; }
    }

    /// <summary>Makes providers of one type from their registry keys.</summary>
    public interface IProviderFactory
    {
        /// <summary>Null when the key holds a provider of another type.</summary>
        IProvider Load(IGlobalState state, RegistryKey key);
        IProvider Create(IGlobalState state, RegistryKey parentKey, string name, string configUrl, string fromAdmin,
            bool isCloudAccount = false, bool isCustomPortal = false, bool isDiscoveredByEmail = false, string email = "");
        bool ValidateURLFormat(string configURL);
        ValidateURLStatus ValidateURLEnteredByUser(string configURL, out string actualUrlValidated, bool useNetwork);
    }

    /// <summary>The application-wide state that the application hands to its providers.</summary>
    public interface IGlobalState
    {
        /// <summary>Raised while a modal logon prompt is shown.</summary>
        bool SecondaryDialogOpen { get; set; }

        /// <summary>The UI thread's dispatcher, or null to run UI on the calling thread.</summary>
        IDispatcher Dispatcher { get; }

        IPassthroughHelper PassthroughHelper { get; }
    }

    public interface IDispatcher
    {
        /// <summary>Runs the delegate on the UI thread and returns its result.</summary>
        object Invoke(Delegate method, params object[] args);
    }

    public interface IPassthroughHelper
    {
        /// <summary>Whether policy lets a reconnect launch the app.</summary>
        bool IsAppLaunchAllowed(string inName);
    }

    /// <summary>A provider that hands out RADE launch files.</summary>
    public interface IRADProvider
    {
        string GetRadFile(IResource r, bool allowCredUi);
        string GetRadFile(string resourceInName, bool allowCredUI);
    }

    /// <summary>A provider that hands out ICA launch files.</summary>
    public interface IICAProvider
    {
        string GetICAFile(string InName, string retryKey, bool allowCredUI, out string url, bool isRequestForPreLaunch, string transactionId);
    }

    /// <summary>An app, desktop or content item of a store, or its locally installed entry.</summary>
    public interface IResource
    {
        IProvider Provider { get; }
        string RID { get; }
        SubscriptionState State { get; set; }
        /// <summary>The registry key, under HKEY_CURRENT_USER, of the local install.</summary>
        string LocalRegistryKey { get; }
    }

    /// <summary>Writes diagnostic XML.</summary>
    public interface IDbDump
    {
        void DbDumpChild(XmlElement parent, string options);
        void DbDumpSelf(XmlElement e, string options);
    }
}
