/*
 * Models a resource as the client keeps it: server-supplied text and flags exposed as
 * change-notifying properties, saved to and restored from XML, plus details fetched on demand
 * whose images are cached as PNG files. Every setter goes through Set, which raises
 * PropertyChanged only when the value really changes, via OnPropertyChanges so subclasses can add
 * dependent names. GetDetails keeps two masks, got and attempted, and skips any detail already in
 * either until ResetDetailsToGetFromNetwork clears it. Subclasses implement Provider_GetDetails
 * and report back through NoteDetailsGot, NoteCheckedFromNetwork or CacheImage. WriteState and
 * ReadState define one XML layout, which saving, restoring, merging a newer copy and debug dumps
 * all share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using Dazzle.Install;
using Dazzle.Logger;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// Base of the resources whose details (images, file types) are fetched from their provider
    /// when first needed, and whose images are cached as files under Config.CacheDirectory.
    /// </summary>
    public abstract class ResourceImageCacheBase : IResource, IDbDump, INotifyPropertyChanged
    {
        private string launchCommandLine;
        private string friendlyName;
        private string description;
        private string startmenuFolder;
        private string keywords;
        private string localImageFile;
        private bool showOnDesktop;
        private bool showOnStartmenu;
        /// <summary>
        /// Starts true. ShowAsOfflineInUI reads this field directly rather than the property.
        /// </summary>
        private bool supportsOfflineUse = true;
        private bool isPreLaunchResource;
        private RecommendedMode recommended;
        private SubscriptionState state;
        private ServerSubscriptionState serverState;
        private ResourceType resourceType;
        private ObrotroOnlinePromptMode? onlinePromptMode;
        private readonly List<string> publishedCategories = new List<string>();
        /// <summary>
        /// A mask of the details fetched so far. NoteDetailsGot sets both masks and
        /// ResetDetailsToGetFromNetwork clears both, so got always stays within attempted.
        /// </summary>
        private Details detailsGot;
        private Details detailsAttempted;

        public event PropertyChangedEventHandler PropertyChanged;

        protected ResourceImageCacheBase()
        {
        }

        /// <summary>Restores what SaveServerStateToXml wrote.</summary>
        protected ResourceImageCacheBase(XmlElement savedState)
        {
            // This runs in the base constructor, so the setters and any override of
            // OnPropertyChanges run before the derived constructor's body.
            ReadState(savedState);
        }

        #region Server state

        public string LaunchCommandLine
        {
            get { return launchCommandLine; }
            set { Set(ref launchCommandLine, value, "LaunchCommandLine"); }
        }

        public string FriendlyName
        {
            get { return friendlyName; }
            set { Set(ref friendlyName, value, "FriendlyName"); }
        }

        public string Description
        {
            get { return description; }
            set { Set(ref description, value, "Description"); }
        }

        /// <summary>The server's categories (folders).</summary>
        public IList<string> PublishedCategories
        {
            get { return publishedCategories; }
        }

        public bool ShowOnDesktop
        {
            get { return showOnDesktop; }
            set { Set(ref showOnDesktop, value, "ShowOnDesktop"); }
        }

        public bool ShowOnStartmenu
        {
            get { return showOnStartmenu; }
            set { Set(ref showOnStartmenu, value, "ShowOnStartmenu"); }
        }

        public string StartmenuFolder
        {
            get { return startmenuFolder; }
            set { Set(ref startmenuFolder, value, "StartmenuFolder"); }
        }

        public RecommendedMode Recommended
        {
            get { return recommended; }
            set { Set(ref recommended, value, "Recommended"); }
        }

        public SubscriptionState State
        {
            get { return state; }
            set { Set(ref state, value, "State"); }
        }

        /// <summary>The server's tagging; a resource tagged Subscribed counts as subscribed.</summary>
        public ServerSubscriptionState ServerState
        {
            get { return serverState; }
            // This setter does not go through Set, so assigning ServerState raises no change for
            // itself. It raises only a "State" change, and only when the Subscribed bit is newly
            // added.
            set
            {
                serverState = value;
                // Any other value leaves State alone: the Subscribed bit can be added here but is
                // never cleared.
                if (value == ServerSubscriptionState.Subscribed)
                    State |= SubscriptionState.Subscribed;
            }
        }

        public bool IsPreLaunchResource
        {
            get { return isPreLaunchResource; }
            set { Set(ref isPreLaunchResource, value, "IsPreLaunchResource"); }
        }

        public ResourceType ResourceType
        {
            get { return resourceType; }
            set { Set(ref resourceType, value, "ResourceType"); }
        }

        public ObrotroOnlinePromptMode? ObrotroOnlinePromptMode
        {
            get { return onlinePromptMode; }
            set { Set(ref onlinePromptMode, value, "ObrotroOnlinePromptMode"); }
        }

        /// <summary>The keywords and properties of the server's description.</summary>
        public string Keywords
        {
            get { return keywords; }
            set { Set(ref keywords, value, "Keywords"); }
        }

        /// <summary>The server's display order, or null.</summary>
        public string DisplayOrder { get; set; }

        public virtual bool SupportsServerSideSubscription
        {
            get { return true; }
        }

        /// <summary>Whether offline use is allowed here; a server may still not offer it.</summary>
        public virtual bool SupportsOfflineUse
        {
            get { return supportsOfflineUse; }
            set { Set(ref supportsOfflineUse, value, "SupportsOfflineUse"); }
        }

        protected virtual bool ShowAsOfflineInUI
        {
            // Reads the field, not the virtual SupportsOfflineUse, so an override of that property
            // does not change this one.
            get { return supportsOfflineUse; }
        }

        public virtual bool SupportsFallbackFromOffline
        {
            get { return false; }
        }

        public virtual void SaveServerStateToXml(XmlElement e)
        {
            WriteState(e);
        }

        private void WriteState(XmlElement e)
        {
            // The element and attribute names written here are exactly the ones ReadState expects,
            // so adding a saved property means changing both methods.
            Utils.AppendChild(e, "FName").InnerText = FriendlyName;
            Utils.AppendChild(e, "Desc").InnerText = Description;
            Utils.AppendChild(e, "LaunchCmd").InnerText = LaunchCommandLine;
            foreach (string category in PublishedCategories)
                Utils.AppendChild(e, "Category").InnerText = category;
            Utils.AppendChild(e, "StartmenuFolder").InnerText = StartmenuFolder;
            Utils.AppendChild(e, "Keywords").InnerText = Keywords;
            e.SetAttribute("ShowOnDesktop", ShowOnDesktop.ToString());
            e.SetAttribute("ShowOnStartmenu", ShowOnStartmenu.ToString());
            e.SetAttribute("Recommended", Recommended.ToString());
            e.SetAttribute("ResourceType", ResourceType.ToString());
            e.SetAttribute("ServerState", serverState.ToString());
            // Only the Disabled bit of State is saved. Other bits come back through ServerState or
            // start clear.
            e.SetAttribute("Disabled", ((State & SubscriptionState.Disabled) != 0).ToString());
            // Left out when null; ReadState checks HasAttribute to restore null.
            if (ObrotroOnlinePromptMode != null)
                e.SetAttribute("OnlinePromptMode", ObrotroOnlinePromptMode.ToString());
        }

        private void ReadState(XmlElement e)
        {
            FriendlyName = Text(e, "FName");
            Description = Text(e, "Desc");
            LaunchCommandLine = Text(e, "LaunchCmd");
            // Cleared first so that merging from a newer copy replaces the categories rather than
            // extending them.
            publishedCategories.Clear();
            publishedCategories.AddRange(e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == "Category").Select(c => c.InnerText));
            StartmenuFolder = Text(e, "StartmenuFolder");
            Keywords = Text(e, "Keywords");
            // GetAttribute returns "" for a missing attribute, and bool.Parse or Enum.Parse then
            // throws, so every attribute except OnlinePromptMode must be present.
            ShowOnDesktop = bool.Parse(e.GetAttribute("ShowOnDesktop"));
            ShowOnStartmenu = bool.Parse(e.GetAttribute("ShowOnStartmenu"));
            Recommended = (RecommendedMode)Enum.Parse(typeof(RecommendedMode), e.GetAttribute("Recommended"));
            ResourceType = (ResourceType)Enum.Parse(typeof(ResourceType), e.GetAttribute("ResourceType"));
            // Assigned before the Disabled line below, which touches only that bit, so a
            // Subscribed bit added here survives.
            ServerState = (ServerSubscriptionState)Enum.Parse(typeof(ServerSubscriptionState), e.GetAttribute("ServerState"));
            // Sets or clears only Disabled; other bits already in State, such as LocallyInstalled,
            // are kept.
            State = bool.Parse(e.GetAttribute("Disabled")) ? State | SubscriptionState.Disabled : State & ~SubscriptionState.Disabled;
            ObrotroOnlinePromptMode = e.HasAttribute("OnlinePromptMode")
                ? (ObrotroOnlinePromptMode?)Enum.Parse(typeof(ObrotroOnlinePromptMode), e.GetAttribute("OnlinePromptMode")) : null;
        }

        /// <summary>The text of a saved element; an empty element is read as null.</summary>
        private static string Text(XmlElement e, string name)
        {
            XmlElement child = Utils.GetChildByTagName(e, name);
            // An element with no text comes back as null, so an empty string saved by WriteState
            // is restored as null.
            return child == null || child.InnerText.Length == 0 ? null : child.InnerText;
        }

        /// <summary>Takes the server state of a newer copy of this resource.</summary>
        public virtual void MergeFromNewerVersion(IResource newVersion)
        {
            // An argument of another type, or null, leaves this resource unchanged.
            var newer = newVersion as ResourceImageCacheBase;
            if (newer != null)
            {
                // A scratch element sends the newer copy's state through the same write and read
                // used for saving, so only the saved fields are taken. LocalRegistryKey, the
                // detail masks, DisplayOrder, SupportsOfflineUse and the local image file are
                // kept.
                XmlElement e = new XmlDocument().CreateElement("Resource");
                newer.WriteState(e);
                // Each property that differs raises its own change through its setter.
                ReadState(e);
            }
        }

        #endregion

        #region Provider and local install

        public abstract string RID { get; }
        public abstract IProvider Provider { get; }
        public abstract bool HaveSuitableClient { get; }
        public abstract string ExtensionClientTypes { get; }
        public abstract IEnumerable<string> FileExtensions { get; }
        /// <summary>The install fingerprint, or null while it cannot be told.</summary>
        public abstract string GetThumbprint();
        public abstract InstallerJob.Status Install(bool isAlsoSubscribe, bool allowCredUi);
        public abstract bool RequiresReinstall();

        /// <summary>The registry key, under HKEY_CURRENT_USER, of the local install.</summary>
        public string LocalRegistryKey { get; protected internal set; }

        /// <summary>The fingerprint stored by the last install.</summary>
        protected string LocalThumbprint
        {
            get
            {
                // Returns null when no install key is known, when the key no longer exists, or
                // when Thumbprint is not a string value.
                if (LocalRegistryKey == null)
                    return null;
                using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(LocalRegistryKey))
                    return entry == null ? null : entry.GetValue("Thumbprint") as string;
            }
        }

        /// <summary>The icon of the local install, shown until the server's images are fetched.</summary>
        public string LocalImageFile
        {
            get { return localImageFile; }
        }

        public void RegisterLocalImageFile(string path)
        {
            // This is the only way to set the image, and it notifies only when the path differs.
            Set(ref localImageFile, path, "LocalImageFile");
        }

        #endregion

        #region Details and images

        protected Details DetailsGot
        {
            get { return detailsGot; }
        }

        /// <summary>The details asked of the network, those got included.</summary>
        protected Details DetailsAttempted
        {
            get { return detailsAttempted; }
        }

        protected abstract void Provider_GetDetails(Details getFromNetwork, bool allowCredUI);

        /// <summary>
        /// Asks the provider for the details that were neither got nor asked for before. Icon256
        /// is never asked for: the server has no such size.
        /// </summary>
        public void GetDetails(Details d, bool allowCredUI)
        {
            // Example: asking for Icon16|Icon32|Icon256, with Icon16 got and Icon48 attempted,
            // leaves only Icon32 to fetch; Icon256 is always masked out.
            Details missing = d & ~(detailsGot | detailsAttempted | Details.Icon256);
            if (missing == Details.None)
                return;
            // The masks are not updated here. Only the subclass's calls to NoteDetailsGot or
            // NoteCheckedFromNetwork mark details, so a fetch that throws before either call is
            // asked for again next time.
            try
            {
                Provider_GetDetails(missing, allowCredUI);
            }
            catch (Exception e)
            {
                // Failures are logged, not rethrown, so callers see only which details are still
                // missing.
                Tracer.Misc.Error(e, "Getting details {0} of {1} failed", missing, RID);
            }
        }

        protected void NoteDetailsGot(Details d)
        {
            detailsGot |= d;
            detailsAttempted |= d;
        }

        protected void NoteCheckedFromNetwork(Enum details)
        {
            // Takes any enum and uses its numeric value as Details bits, so the argument's flags
            // must match Details' bit values.
            detailsAttempted |= (Details)Convert.ToUInt32(details);
        }

        /// <summary>Forgets the details, so that the next GetDetails fetches them again.</summary>
        protected void ResetDetailsToGetFromNetwork(Details d)
        {
            // Clears both masks, so GetDetails treats these details as never asked for; cached
            // image files stay on disk.
            detailsGot &= ~d;
            detailsAttempted &= ~d;
        }

        /// <summary>The cache key of an image file.</summary>
        protected abstract string iconKey(Details type);

        private string ImageFile(Details size)
        {
            // Gives, for example, CacheDirectory\Images\<key>.png. The name depends only on
            // iconKey, so two sizes with the same key share one file.
            return Path.Combine(Config.CacheDirectory, "Images", iconKey(size) + ".png");
        }

        public string ImageFile16
        {
            get { return ImageFile(Details.Icon16); }
        }

        public string ImageFile32
        {
            get { return ImageFile(Details.Icon32); }
        }

        public string ImageFile48
        {
            get { return ImageFile(Details.Icon48); }
        }

        /// <summary>
        /// A path is returned even though GetDetails never fetches Icon256; the file exists only if
        /// CacheImage was called with Icon256.
        /// </summary>
        public string ImageFile256
        {
            get { return ImageFile(Details.Icon256); }
        }

        /// <summary>Saves the image as the cache file of its size, which is then got.</summary>
        protected void CacheImage(Details size, Image image)
        {
            string file = ImageFile(size);
            // Creates the Images folder on first use; it does nothing if the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Overwrites any earlier file of this size.
            image.Save(file, ImageFormat.Png);
            NoteDetailsGot(size);
            // Builds the property name from the flag name, so Icon32 gives "ImageFile32". Only a
            // single IconNN flag maps to a real property, and this path skips CheckName.
            NotifyPropertyChanged_NoCheck("ImageFile" + size.ToString().Substring("Icon".Length));
        }

        #endregion

        #region Property changes and dumps

        private void Set<T>(ref T field, T value, string name)
        {
            // Uses default equality: ordinal for strings, by value for enums and nullables. An
            // equal value changes nothing and raises nothing.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                NotifyPropertyChanged(name);
            }
        }

        /// <summary>Runs on every property change, gathering the names to announce.</summary>
        protected virtual void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
            // Overrides can add the names of properties derived from this one before the block is
            // raised. The base adds only the name itself.
            block.Add(name);
        }

        protected void NotifyPropertyChanged(string name)
        {
            // CheckName runs on every change that comes through Set; CacheImage bypasses it by
            // calling NotifyPropertyChanged_NoCheck.
            PropertyChangeBlock.CheckName(this, name);
            NotifyPropertyChanged_NoCheck(name);
        }

        protected void NotifyPropertyChanged_NoCheck(string name)
        {
            // Each change gets a fresh block, so the names gathered for one change are raised
            // together and never mixed with another change.
            var block = new PropertyChangeBlock();
            OnPropertyChanges(ref block, name);
            block.Raise(this, PropertyChanged);
        }

        public abstract void DbDumpChild(XmlElement parent, string options);

        public virtual void DbDumpSelf(XmlElement e, string options)
        {
            // Unlike saving, the dump includes the full State and the got mask as flag names, such
            // as "Icon16|Icon32".
            e.SetAttribute("RID", RID);
            e.SetAttribute("State", State.ToString());
            e.SetAttribute("DetailsGot", Utils.FlagEnumToString(typeof(Details), (uint)detailsGot));
            WriteState(e);
        }

        #endregion
    }
}
