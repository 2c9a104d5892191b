using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
    /// <summary>Details of a resource that are fetched when needed.</summary>
    [Flags]
    public enum Details : uint
    {
        None = 0,
        Icon16 = 1,
        Icon32 = 2,
        Icon48 = 4,
        Icon256 = 8,
        RawIcon16 = 16,
        RawIcon32 = 32,
        RawIcon48 = 64,
        FileTypes = 128
    }

    /// <summary>
    /// The clients that can start a resource, such as rade (streamed) or ica30 (remote), written
    /// as "rade,ica30".
    /// </summary>
    public class ClientTypes : List<string>
    {
        public static ClientTypes Parse(string s)
        {
            var types = new ClientTypes();
            if (!string.IsNullOrEmpty(s))
                types.AddRange(s.Split(','));
            return types;
        }

        public override string ToString()
        {
            return string.Join(",", this);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ClientTypes;
            return other != null && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public string ToExtensionClientTypes(bool supportsOfflineUse)
        {
            return string.Join(",", ToInstallerClientTypes(supportsOfflineUse));
        }

        /// <summary>The types an install may use: streaming (rade) only where offline use is supported.</summary>
        public IList<string> ToInstallerClientTypes(bool supportsOfflineUse)
        {
            return this.Where(type => supportsOfflineUse || type != "rade").ToList();
        }
    }

    public static class PNProviderConstants
    {
        /// <summary>The server folder of the resources that are prelaunched.</summary>
        public const string PrelaunchPNFolder = "Prelaunch";
    }

    public static class ImageFileCache
    {
        /// <summary>A file-name-safe cache key prefix for a resource.</summary>
        public static string GetKey(string rid)
        {
            return Utils.BigHash(rid).Substring(0, 16);
        }
    }

    public static class ResourceUtils
    {
        public static string RelativePathUnderProgramsMenu(IResource r)
        {
            var resource = (ResourceImageCacheBase)r;
            string folder = resource.StartmenuFolder;
            if (string.IsNullOrEmpty(folder) && r.Provider.Settings.UseCategoryAsStartMenuPath)
                folder = resource.PublishedCategories.FirstOrDefault();
            return Combine(r.Provider.Settings.StartMenuRootUnderPrograms, folder);
        }

        public static string RelativePathUnderDesktop(IResource r)
        {
            var resource = (ResourceImageCacheBase)r;
            return Combine(r.Provider.Settings.DesktopRoot,
                r.Provider.Settings.UseCategoryAsDesktopPath ? resource.PublishedCategories.FirstOrDefault() : null);
        }

        private static string Combine(string root, string folder)
        {
            return Path.Combine(root ?? "", (folder ?? "").Replace('\\', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar));
        }

        /// <summary>The shortcut's file name: the format with {0} the resource's name.</summary>
        public static string ShortcutName(IResource r, string formatString)
        {
            string name = string.Format(formatString, ((ResourceImageCacheBase)r).FriendlyName);
            return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }

        /// <summary>The resource ID across stores; either part may be null.</summary>
        public static string RIDFromParts(string providerId, string idWithinFarm)
        {
            return (providerId ?? "") + "." + (idWithinFarm ?? "");
        }
    }

    public static class ResourceSubscriptionStateUtils
    {
        public static void MarkRequestedSubscription(IResource r)
        {
            r.State = (r.State | SubscriptionState.SubscriptionRequested) & ~SubscriptionState.SubscriptionFailed;
        }

        /// <summary>Subscribed and installed; whether the app was also launched is not kept.</summary>
        public static void MarkSubscriptionSucceeded(IResource r, bool launched)
        {
            r.State = (r.State | SubscriptionState.Subscribed | SubscriptionState.LocallyInstalled) & ~SubscriptionState.SubscriptionRequested;
        }

        public static void MarkSubscriptionFailed(IResource r)
        {
            r.State = (r.State | SubscriptionState.SubscriptionFailed) & ~SubscriptionState.SubscriptionRequested;
        }
    }
}
