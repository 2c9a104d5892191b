using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using Dazzle.BaseClassLibrary.Registry;
using Dazzle.Install;
using Dazzle.Logger;

namespace Dazzle.Model
{
    /// <summary>
    /// Base of the store providers: the store's registry key and settings, property-change
    /// notification, and the app list with its on-disk cache.
    /// </summary>
    public abstract class ProviderBase : IProvider, INotifyPropertyChanged
    {
        public enum SessionState
        {
            All,
            DisconnectedOnly,
            ActiveOnly
        }

        protected IGlobalState mstate;
        protected ProviderSettings config = new ProviderSettings();
        private readonly Tracer tracer;

        /// <summary>
        /// Handlers run once, when the store becomes Configured.
        /// </summary>
        public EventHandler OnSuccessfulStoreDiscovery;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// state and key are null for a provider that only checks a config.
        /// </summary>
        protected ProviderBase(IGlobalState state, IRegistryKey key, Tracer tracer)
        {
            const string currentUser = @"HKEY_CURRENT_USER\";
            mstate = state;
            this.tracer = tracer;
            if (key != null)
            {
                RegistryKeyUnderCU = key.Name.StartsWith(currentUser, StringComparison.OrdinalIgnoreCase)
                    ? key.Name.Substring(currentUser.Length) : key.Name;
            }
        }

        public ProviderSettings Settings
        {
            get { return config; }
        }

        /// <summary>The store's key, relative to HKEY_CURRENT_USER; null when there is none.</summary>
        protected string RegistryKeyUnderCU { get; }

        public bool Enabled
        {
            get { return EnabledUserOverride ?? EnabledByAdmin; }
        }

        public abstract string Email { get; set; }
        public abstract IProviderFactory Factory { get; }
        public abstract string ID { get; }
        public abstract string FriendlyName { get; set; }
        public abstract string Description { get; set; }
        public abstract StoreConfigurationStatus StoreConfigurationStatus { get; set; }
        public abstract string ConfigURL { get; set; }
        public abstract bool IsDiscoveredByEmail { get; set; }
        public abstract string ServiceRecordId { get; set; }
        public abstract string UserName { get; set; }
        public abstract string UserGuid { get; set; }
        public abstract string StoreGuid { get; set; }
        public abstract bool EnabledByAdmin { get; set; }
        public abstract bool? EnabledUserOverride { get; set; }
        public abstract string ConfiguredByAdministator { get; set; }

        /// <summary>Forgets what the store sent; with clearPersistentCaches the resource cache goes too.</summary>
        public virtual void Reset(bool clearPersistentCaches)
        {
            if (clearPersistentCaches)
                InvalidateCacheFile();
        }

        protected abstract void ReInitSettings();
        public abstract void FlushCredentials(bool keepUsername);

        /// <summary>The resources that the store lists now.</summary>
        protected abstract IList<IResource> GetResources(bool allowCredUi);

        /// <summary>The provider to keep when the store's definition changed: here the new one.</summary>
        public virtual IProvider MergeChanges(IProvider newVersion)
        {
            return newVersion;
        }

        /// <summary>Marks a store resource with its local install.</summary>
        protected virtual void MergeLocalResource(IResource rr, IResource ll)
        {
            var resource = rr as ResourceProvider.ResourceImageCacheBase;
            if (resource != null)
                resource.LocalRegistryKey = ll.LocalRegistryKey;
            rr.State |= ll.State & (SubscriptionState.Subscribed | SubscriptionState.LocallyInstalled);
        }

        protected abstract void CacheResourceToXml(XmlElement parent, IResource r);
        protected abstract string CachingFileVersion();
        protected abstract IResource RestoreResourceFromXml(XmlElement el);
        public abstract ReconnectStatus ReconnectUserSessions(bool allowCredUi, string internalAppToLookFor);
        public abstract void ShowReconnectionPrompt();
        public abstract UserInfo GetUserInfo(bool allowCredUi);

        private string ResourceCacheFile
        {
            get { return Path.Combine(Config.CacheDirectory, ID + "_Resources.xml"); }
        }

        /// <summary>
        /// The store's apps: fetched from the store and written to the resource cache, or read
        /// from that cache when the store cannot be reached (a credentials failure is thrown).
        /// Each is merged with its locally installed entry.
        /// </summary>
        public IList<IResource> RefreshResources(bool allowCredUi)
        {
            IList<IResource> resources;
            try
            {
                resources = GetResources(allowCredUi);
                WriteResourceCache(resources);
            }
            catch (CommsError e) when (!e.UpdateCredentialsAndRetry)
            {
                resources = ReadResourceCache();
                if (resources == null)
                    throw;
                tracer.NetworkError(e, "Store {0} unreachable, using its resource cache", ID);
            }
            List<LocalResource> installed = InstallAPI.InstalledResources(ID);
            foreach (IResource r in resources)
            {
                LocalResource local = installed.FirstOrDefault(l => l.RID == r.RID);
                if (local != null)
                    MergeLocalResource(r, local);
            }
            return resources;
        }

        private void WriteResourceCache(IList<IResource> resources)
        {
            try
            {
                var doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Resources");
                root.SetAttribute("version", CachingFileVersion());
                doc.AppendChild(root);
                foreach (IResource r in resources)
                    CacheResourceToXml(root, r);
                doc.Save(ResourceCacheFile);
            }
            catch (Exception e)
            {
                tracer.Error(e, "Failed to write the resource cache of {0}", ID);
            }
        }

        private IList<IResource> ReadResourceCache()
        {
            try
            {
                if (!File.Exists(ResourceCacheFile))
                    return null;
                var doc = new XmlDocument();
                doc.Load(ResourceCacheFile);
                if (doc.DocumentElement.GetAttribute("version") != CachingFileVersion())
                    return null;
                return doc.DocumentElement.ChildNodes.OfType<XmlElement>().Select(RestoreResourceFromXml).ToList();
            }
            catch (Exception e)
            {
                tracer.Error(e, "Failed to read the resource cache of {0}", ID);
                return null;
            }
        }

        /// <summary>Drops the resource cache, which no longer matches the store.</summary>
        protected void InvalidateCacheFile()
        {
            try
            {
                File.Delete(ResourceCacheFile);
            }
            catch (Exception e)
            {
                tracer.Error(e, "Failed to delete the resource cache of {0}", ID);
            }
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangeBlock.CheckName(this, propertyName);
            NotifyPropertyChanged_NoCheck(propertyName);
        }

        protected void NotifyPropertyChanged_NoCheck(string propertyName)
        {
            var block = new PropertyChangeBlock();
            block.Add(propertyName);
            block.Raise(this, PropertyChanged);
        }
    }
}
