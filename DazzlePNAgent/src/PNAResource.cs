/*
 * Represents one resource published through a PNAgent client: its client types, content address,
 * offline licensing fields, file type associations and icon encodings. Data arrives in one of two
 * ways: the client pushes network responses through the internal setters (SetIcon, AddFileType,
 * AddClientType and others), or the XML constructor reloads what SaveServerStateToXml wrote.
 * GetThumbprint hashes everything that shapes the installed shortcuts into a fingerprint. Install
 * records that fingerprint with the installer job, and RequiresReinstall compares it with
 * LocalThumbprint. Icons flow from SetIcon, SetImageFromURL and SetIcoFromURL into the image cache
 * and into WriteIconFile, which Install uses to build the program icon. The cached fingerprint is
 * dropped on every property change and on every merge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Xml;

using Dazzle;
using Dazzle.Install;
using Dazzle.Logger;
using Dazzle.Model;
using Dazzle.PNAgent.Icons;
using Dazzle.PNAgent.LegacyImage;
using Dazzle.PNAgent.PnaService;
using Dazzle.ResourceProvider;
using ClientTypes = Dazzle.ResourceProvider.ClientTypes;

namespace Dazzle.PNAgent
{
    public class PNAResource : ResourceImageCacheBase, IResource, IDbDump
    {
        /// <summary>
        /// Cached result of GetThumbprint; null means the next call rebuilds it.
        /// </summary>
        private string _Thumbprint;
        /// <summary>
        /// Raw 16-pixel icon encoding as received by SetIcon; WriteIconFile packs whichever of the
        /// three raw sizes are non-empty into one multi-size icon.
        /// </summary>
        private string _Icon16;
        private string _Icon32;
        private string _Icon48;
        /// <summary>
        /// Hash of the 16-pixel raw encoding, or of another encoding when SetIcon found none; it
        /// serves both as the icon cache key prefix and as part of the fingerprint text.
        /// </summary>
        private string _IconThumb;
        /// <summary>
        /// Owning client, supplying the settings read by GetThumbprint and Install, the provider ID
        /// used in RID, and the network fetch for details.
        /// </summary>
        private PNAgentClient pnaclient;
        private IList<FileType> fileTypes;
        /// <summary>
        /// Cache key prefix built once from RID, used only while IconThumb is still unknown.
        /// </summary>
        private string datacachekey;
        private string inName;
        /// <summary>
        /// Content address; a value ending in ".osd" (any case) is enough on its own to make
        /// SupportsOfflineUse and ShowAsOfflineInUI true.
        /// </summary>
        internal string contentAddress;
        /// <summary>
        /// Compared against "offline" in SupportsOfflineUse; RadeOfflineMode must differ from
        /// "none" there.
        /// </summary>
        internal string RadeLicenseType;
        internal string RadeOfflineMode;
        /// <summary>
        /// Ordered client type list; AddClientType puts "rade" at the front, the XML constructor
        /// replaces the list, and MergeFromNewerVersion refills it in place.
        /// </summary>
        public readonly ClientTypes clientTypes = new ClientTypes();

        /// <summary>
        /// Builds an empty resource for a network response; the client fills the remaining fields
        /// through the internal setters.
        /// </summary>
        internal PNAResource(PNAgentClient c)
        {
            pnaclient = c;
        }

        /// <summary>
        /// The text is built by plain concatenation: for FriendlyName "Calc", Description "Math",
        /// client types "ica30", IconThumb "H" and command line "-x", it starts
        /// "Calc-Math-ica30H-x". Marker words follow for each shortcut-related setting that is on.
        /// A change in any of these inputs therefore changes the hash.
        /// </summary>
        public override string GetThumbprint()
        {
            // The fingerprint is cached until a property change or a merge clears it. It stays
            // null while IconThumb is unknown, so callers must treat null as "cannot tell yet"
            // rather than "changed".
            if (_Thumbprint == null) {
                if (IconThumb == null) {
                    return null;
                }
                String commandline = LaunchCommandLine;
                if (String.IsNullOrEmpty(commandline))
                {
                    // With no stored launch command line, the arguments the installer would
                    // generate are used, so a change in the launch setup still alters the
                    // fingerprint.
                    commandline = generateCommandline();
                }
                String txt = this.FriendlyName + "-" + this.Description + "-" + this.ExtensionClientTypes + IconThumb + commandline;
                txt += contentAddress != null ? contentAddress : "";
                // Only the first published category counts; later categories never affect the
                // fingerprint.
                txt += (this.PublishedCategories.Count == 0) ? "" : this.PublishedCategories[0];
                if (pnaclient.Settings.UseCategoryAsStartMenuPath)
                {
                    txt += "SMCat";
                }
                if (pnaclient.Settings.UseCategoryAsDesktopPath)
                {
                    txt += "DTCat";
                }
                if (pnaclient.Settings.UseDifferentPathsforStartmenuAndDesktop)
                {
                    txt += "DifferentCat";
                }
                bool? overrideShowOnDesk = pnaclient.Settings.PutShortcutsOnDesktop;
                // Same desktop rule as Install. An explicit true setting always adds the marker.
                // With ProviderSettingOverride, an explicit false suppresses the resource's own
                // flag; without it, the resource's flag decides. Example: setting false, override
                // on, ShowOnDesktop true gives no marker.
                if (overrideShowOnDesk == true
                    || (Config.ProviderSettingOverride ? (!overrideShowOnDesk.HasValue && ShowOnDesktop) : ShowOnDesktop))
                {
                    txt += "ShowOnDesktop";
                }
                if (ShowOnStartmenu || pnaclient.Settings.PutShortcutsInStartMenu)
                {
                    txt += "ShowOnStartmenu";
                }
                if (!String.IsNullOrEmpty(StartmenuFolder)) {
                    txt += StartmenuFolder;
                }
                if (!String.IsNullOrEmpty(pnaclient.Settings.StartMenuRootUnderPrograms)) {
                    txt += pnaclient.Settings.StartMenuRootUnderPrograms;
                }
                if (!String.IsNullOrEmpty(pnaclient.Settings.DesktopRoot)) {
                    txt += pnaclient.Settings.DesktopRoot;
                }
                bool hasFTAs = fileTypes != null && fileTypes.Count > 0;
                // "DontCreateStub" is added only when stubs are not forced and either there are no
                // file types or stub creation is disabled.
                if (!Config.AlwaysUseStubs)
                {
                    if (!hasFTAs || Config.DisableStubCreation)
                    {
                        txt += "DontCreateStub";
                    }
                }
                if (hasFTAs)
                {
                    // Extension names from every file type are gathered and sorted, so arrival
                    // order does not matter: {".txt", ".doc"} and {".doc", ".txt"} both append
                    // ".doc.txt", with no separators between names.
                    List<string> sortedExts = new List<string>();
                    foreach(FileType fta in FileTypes)
                    {
                        foreach(FileExtension ext in fta.Extensions)
                        {
                            sortedExts.Add(ext.Name);
                        }
                    }
                    sortedExts.Sort();
                    foreach (string s in sortedExts)
                        txt += s;
                }

               // The fingerprint hash is cached here. OnPropertyChanges and MergeFromNewerVersion
               // clear it so the next call rebuilds it.
               _Thumbprint = Utils.BigHash(txt);

                Tracer.DServices.Trace("GetThumbprint _Thumbprint = {0}, txt = {1}", _Thumbprint, txt);
            }
            return _Thumbprint;
        }

        /// <summary>
        /// Any property change invalidates the cached fingerprint before the base class handles the
        /// change.
        /// </summary>
        protected override void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
            _Thumbprint = null;
            base.OnPropertyChanges(ref block, name);
        }

        /// <summary>
        /// With a known IconThumb the key looks like "&lt;thumb&gt;-Icon16", so two resources with
        /// the same 16-pixel encoding get the same key. Otherwise the key comes from the RID-based
        /// prefix, which is computed once and reused.
        /// </summary>
        protected override String iconKey(Details type)
        {
            if (IconThumb != null)
            {
                return IconThumb + "-" + type.ToString();
            }
            if (datacachekey == null)
            {
                datacachekey = ImageFileCache.GetKey(RID) + "-";
            }
            return datacachekey + type.ToString();
        }

        /// <summary>
        /// The base class passes generic Details; they are cast to PNADetails so the client can
        /// fetch exactly those parts, inside a traced block.
        /// </summary>
        protected override void Provider_GetDetails(Details getFromNetwork, bool allowCredUI)
        {
            PNADetails d = (PNADetails)getFromNetwork;
            using (Tracer.PNA.Block("GetDetails from Network for {0} {1}", RID, d)) {
                pnaclient.GetResourceDetails(this, d, allowCredUI);
            }
        }

        public override void DbDumpChild(XmlElement parent, string options)
        {
            XmlElement e = Utils.AppendChild(parent, "PNAResource");
            DbDumpSelf(e, options);
        }

        /// <summary>
        /// Any exception while dumping is written as an "Exception" element instead of propagating,
        /// so one failing resource does not abort a whole dump.
        /// </summary>
        public override void DbDumpSelf(XmlElement e, string options)
        {
            try
            {
                base.DbDumpSelf(e, options);

                Utils.AppendChild(e, "ClientTypes").InnerText = clientTypes.ToString();
            }
            catch (Exception ex)
            {
                Utils.AppendChild(e, "Exception").InnerText = ex.Message;
            }
        }

        /// <summary>
        /// Depends on SupportsOfflineUse, so the string changes whenever the computed offline
        /// support changes.
        /// </summary>
        public override String ExtensionClientTypes
        {
            get
            {
                return clientTypes.ToExtensionClientTypes(SupportsOfflineUse);
            }
        }

        /// <summary>
        /// Writes exactly what the XML constructor reads back. ImageThumb is written only when
        /// known. The FileTypes element is written whenever file types were attempted, even if
        /// empty, so a reload still marks them as fetched.
        /// </summary>
        public override void SaveServerStateToXml(XmlElement e)
        {
            base.SaveServerStateToXml(e);
            Utils.AppendChild(e, "inName").InnerText = inName;
            Utils.AppendChild(e, "ContentAddress").InnerText = contentAddress;
            Utils.AppendChild(e, "ClientTypes").InnerText = clientTypes.ToString();
            Utils.AppendChild(e, "RadeLicenseType").InnerText = RadeLicenseType;
            Utils.AppendChild(e, "RadeOfflineMode").InnerText = RadeOfflineMode;
            if (IconThumb != null)
            {
                Utils.AppendChild(e, "ImageThumb").InnerText = IconThumb;
            }
            if ((DetailsAttempted & Details.FileTypes) == Details.FileTypes)
            {
                XmlElement ftas = Utils.AppendChild(e, "FileTypes");
                if (FileTypes != null)
                {
                    foreach (FileType ft in FileTypes)
                    {
                        XmlElement fta = Utils.AppendChild(ftas, "FTA");
                        Utils.AppendChild(fta, "Name").InnerText = ft.Name;
                        Utils.AppendChild(fta, "Description").InnerText = ft.Description;
                        Utils.AppendChild(fta, "Parameters").InnerText = ft.Parameters;
                        foreach (FileExtension ext in ft.Extensions)
                        {
                            Utils.AppendChild(fta, "Ext").InnerText = ext.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The five plain fields are read directly and are expected to be present; ImageThumb and
        /// FileTypes are optional.
        /// </summary>
        internal PNAResource(PNAgentClient c, XmlElement e)
            : base(e)
        {
            pnaclient = c;

            inName = Utils.GetChildByTagName(e, "inName").InnerText;
            contentAddress = Utils.GetChildByTagName(e, "ContentAddress").InnerText;

            clientTypes = ClientTypes.Parse(Utils.GetChildByTagName(e, "ClientTypes").InnerText);
            RadeLicenseType = Utils.GetChildByTagName(e, "RadeLicenseType").InnerText;
            RadeOfflineMode = Utils.GetChildByTagName(e, "RadeOfflineMode").InnerText;

            XmlElement thumb = Utils.GetChildByTagName(e, "ImageThumb");
            // At this point the backing field is still null, so the IconThumb setter does not
            // queue an icon refresh.
            IconThumb = ((thumb == null) ? null : thumb.InnerText);
            if (Utils.GetChildByTagName(e, "FileTypes") != null)
            {
                // The presence of the FileTypes element alone marks file types as fetched, even
                // when it holds no FTA children.
                NoteDetailsGot(PNADetails.FileTypes);
                if (fileTypes == null)
                {
                    fileTypes = new List<FileType>();
                }
                // GetElementsByTagName searches all descendants of e, not only the FileTypes
                // element.
                foreach (XmlElement fta in e.GetElementsByTagName("FTA"))
                {
                    string name = Utils.GetChildByTagName(fta, "Name").InnerText;
                    string desc = Utils.GetChildByTagName(fta, "Description").InnerText;
                    string parms = Utils.GetChildByTagName(fta, "Parameters").InnerText;

                    FileType newft = new FileType(name, desc, parms);
                    foreach (XmlElement ext in fta.GetElementsByTagName("Ext"))
                    {
                        string newext = ext.InnerText;
                        newft.Extensions.Add(new FileExtension(newext));
                    }
                    fileTypes.Add(newft);
                }
            }
        }

        /// <summary>
        /// The setter reacts only when a known value changes to a different one. It then resets the
        /// icon sizes already fetched and queues a low-priority refetch job named after RID. A
        /// first assignment from null does nothing beyond storing the value.
        /// </summary>
        private string IconThumb
        {
            get
            {
                return _IconThumb;
            }
            set
            {
                string oldT = _IconThumb;
                _IconThumb = value;
                if (oldT != null && oldT != value)
                {
                    // Icon must have changed
                    Details toGet = DetailsGot & (Details.Icon16 | Details.Icon32 | Details.Icon48 | Details.Icon256);
                    ResetDetailsToGetFromNetwork(toGet);
                    BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("RenewIcons-" + RID, () => GetDetails(toGet, false));
                }
            }
        }

        public String IdWithinFarm
        {
            get
            {
                return inName;
            }
            // Both notifications are raised because RID is derived from this value.
            internal set
            {
                if (inName != value)
                {
                    inName = value;
                    NotifyPropertyChanged("IdWithinFarm");
                    NotifyPropertyChanged_NoCheck("RID");
                }
            }
        }

        /// <summary>
        /// Explicit .ico location stored by SetIcoFromURL; WriteIconFile tries it before anything
        /// else.
        /// </summary>
        private String _icoURL;

        /// <summary>
        /// Fetches the raw icons first, then tries the explicit .ico URL (local file or web
        /// download). If that is missing or fails, it converts one cached image when no raw
        /// encodings exist (preferring 32, then 48, 16, 256). Otherwise it packs the raw encodings.
        /// Returns false only when nothing could be written.
        /// </summary>
        private bool WriteIconFile(Stream output, bool allowCredUi)
        {
            GetDetails(PNADetails.AllRawIcons, allowCredUi);
            if (_icoURL != null)
            {
                try {
                    Uri urlImage = new Uri(_icoURL);
                    if (urlImage.IsFile)
                    {
                        byte[] data = File.ReadAllBytes(urlImage.LocalPath);
                        output.Write(data, 0, data.Length);
                        return true;
                    }
                    else {
                        WebRequest imreq = WebRequest.Create(urlImage);
                        Utils.UpdateUserAgent(imreq, false);
                        using (WebResponse imresp = imreq.GetResponse()) {
                            Stream imst = imresp.GetResponseStream();
                            int count;
                            // Copies the response in 64 KiB chunks until Read returns 0.
                            const int bufsiz = 65536;
                            byte[] buf = new byte[bufsiz];
                            do {
                                count = imst.Read(buf, 0, bufsiz);
                                if (count == 0) break;
                                output.Write(buf, 0, count);
                            } while (true);
                            imst.Close();
                            return true;
                        }
                    }
                }
                catch (Exception e) {
                    Tracer.PNA.Error(e, "Failed to use explicit .ico file");
                }
            }
            // Without any raw encoding, only a single cached bitmap can be turned into an icon.
            if (string.IsNullOrEmpty(_Icon16) && string.IsNullOrEmpty(_Icon32) && string.IsNullOrEmpty(_Icon48)) {
                String sourceFilename;
                if ((DetailsGot & Details.Icon32) == Details.Icon32) {
                        sourceFilename = ImageFile32;
                }
                else if ((DetailsGot & Details.Icon48) == Details.Icon48) {
                        sourceFilename = ImageFile48;
                }
                else if ((DetailsGot & Details.Icon16) == Details.Icon16) {
                        sourceFilename = ImageFile16;
                }
                else if ((DetailsGot & Details.Icon256) == Details.Icon256) {
                        sourceFilename = ImageFile256;
                }
                else
                {
                        sourceFilename = null;
                }
                if (sourceFilename != null)
                {
                    try {
                        using (Bitmap bm = new Bitmap(sourceFilename)) {
                            using (Icon icon = Icon.FromHandle(bm.GetHicon())) {
                                icon.Save(output);
                            }
                        }
                        return true;
                    } catch (Exception e) {
                        Tracer.PNA.Error(e, "error generating icon from single image ");
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Each available raw size becomes one entry at 32 bits per pixel; missing sizes
                // are simply left out, so the icon may hold one, two or three images.
                IList<IconWriter.IconInfo> icons = new List<IconWriter.IconInfo>();
                if (!String.IsNullOrEmpty(_Icon16)) {
                    icons.Add(new IconWriter.IconInfo(_Icon16, 16, 32, "raw"));
                }
                if (!String.IsNullOrEmpty(_Icon32)) {
                    icons.Add(new IconWriter.IconInfo(_Icon32, 32, 32, "raw"));
                }
                if (!String.IsNullOrEmpty(_Icon48)) {
                    icons.Add(new IconWriter.IconInfo(_Icon48, 48, 32, "raw"));
                }
                IconWriter.SaveMultipleIcons(output, icons);
                return true;
            }
        }

        /// <summary>
        /// Both helpers only cast PNADetails to the base Details type, so callers in this class can
        /// use the PNA flags.
        /// </summary>
        private void NoteDetailsGot(PNADetails d)
        {
            base.NoteDetailsGot((Details)d);
        }

        private void GetDetails(PNADetails d, bool allowCredUI)
        {
            base.GetDetails((Details)d, allowCredUI);
        }

        /// <summary>
        /// "rade" always goes to the front, and other types are appended in arrival order;
        /// duplicates are not checked.
        /// </summary>
        internal void AddClientType(String newClientType)
        {
            if (newClientType == "rade")
            {
                clientTypes.Insert(0, newClientType); // Want RADE first
            }
            else
            {
                clientTypes.Add(newClientType);
            }
        }

        /// <summary>
        /// Legacy single-image path: it converts the value only when no 32-pixel icon is already
        /// recorded, so a raw 32-pixel icon from the other overload wins. Errors are logged and
        /// swallowed.
        /// </summary>
        internal void SetIcon(String value) // Backward compatible way
        {
            try
            {
                if (value != null && (DetailsGot & Details.Icon32) != Details.Icon32) {
                    using (Bitmap image = ImgConverter.ConvertImage(value)) {
                        CacheImage(Details.Icon32, image);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "SetIcon (old) threw exception");
            }
        }

        /// <summary>
        /// Accepts only 32 bpp "raw" encodings at 16, 32 or 48 pixels and returns true for them.
        /// Any other input returns false, but still sets IconThumb from its encoding if none exists
        /// yet, so a fingerprint can be formed. Example: size 256 raw gives false plus a thumb.
        /// </summary>
        internal bool SetIcon(String encoding, int size, int bpp, String format)
        {
            try
            {
                if (bpp == 32 && format == "raw" && encoding != null)
                {
                    if (size == 48)
                    {
                        _Icon48 = encoding;
                        base.NoteDetailsGot(Details.RawIcon48);
                        using (Bitmap image = IconWriter.GenBitmap(encoding, 48, 32)) {
                            CacheImage(Details.Icon48, image);
                        }
                        return true;
                    }
                    else if (size == 32)
                    {
                        _Icon32 = encoding;
                        base.NoteDetailsGot(Details.RawIcon32);
                        using (Bitmap image = IconWriter.GenBitmap(encoding, 32, 32)) {
                            CacheImage(Details.Icon32, image);
                        }
                        return true;
                    }
                    else if (size == 16)
                    {
                        _Icon16 = encoding;
                        base.NoteDetailsGot(Details.RawIcon16);
                        // Only the 16-pixel encoding defines IconThumb, so a changed 16-pixel icon
                        // triggers the setter's refetch of the other sizes.
                        IconThumb = Utils.BigHash(encoding);
                        if (!pnaclient.GettingThumbprint) // Don't waste bandwidth & resources if we are just doing the thumbprint thing
                        {
                            using (Bitmap image = IconWriter.GenBitmap(encoding, 16, 32)) {
                                CacheImage(Details.Icon16, image);
                            }
                        }

                        return true;
                    }
                }

                if (IconThumb == null)
                {
                    IconThumb = Utils.BigHash(encoding);
                    Tracer.PNA.Trace("PNAResource.SetIcon: The thumbprint is still null, set thumbprint for {0} to {1}", FriendlyName, IconThumb);
                }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "PNAResource.SetIcon threw exception");
            }
            return false;
        }

        /// <summary>
        /// File types count as fetched even when t is null, leaving an empty list, so a response
        /// with no associations is not requested again.
        /// </summary>
        internal void AddFileType(FileType t)
        {
            NoteDetailsGot(PNADetails.FileTypes);
            if (fileTypes == null)
            {
                fileTypes = new List<FileType>();
            }
            if (t != null)
            {
                fileTypes.Add(t);
            }
        }

        private IList<FileType> FileTypes
        {
            get
            {
                return fileTypes;
            }
        }

        internal void set_FriendlyName(String value)
        {
            FriendlyName = value;
        }

        internal void set_Description(String description)
        {
            Description = description;
        }

        internal void set_ShowOnDesktop(bool showondesktop)
        {
            ShowOnDesktop = showondesktop;
        }

        internal void set_ShowOnStartmenu(bool showonstartmenu)
        {
            ShowOnStartmenu = showonstartmenu;
        }

        internal void set_StartmenuFolder(string startmenufolder)
        {
            StartmenuFolder = startmenufolder;
        }

        /// <summary>
        /// Forwards to the base class with the PNA flags, recording which details the network was
        /// asked for.
        /// </summary>
        internal void NoteCheckedOnNetwork(PNADetails requestedDetails)
        {
            base.NoteCheckedFromNetwork(requestedDetails);
        }

        /// <summary>
        /// Self-service mode turns off server-side subscription; in every other mode it is
        /// supported.
        /// </summary>
        public override bool SupportsServerSideSubscription
        {
            get
            {
                if (Config.SelfServiceMode)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Composed from the provider ID and IdWithinFarm, so it changes whenever IdWithinFarm
        /// does.
        /// </summary>
        public override String RID
        {
            get {
                return ResourceUtils.RIDFromParts(Provider.ID, IdWithinFarm);
            }
        }

        public override IProvider Provider
        {
            get
            {
                return pnaclient;
            }
        }

        /// <summary>
        /// Asks the installer with the client types converted for the current offline support.
        /// </summary>
        public override bool HaveSuitableClient
        {
            get
            {
                if (InstallAPI.HaveSuitableClient(this, clientTypes.ToInstallerClientTypes(SupportsOfflineUse)))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// A ".osd" content address is enough. Otherwise all of these must hold: a "rade" client
        /// type, license "offline", a mode other than "none", and the base flag set by the server.
        /// Example: rade, "offline", mode "none" gives false.
        /// </summary>
        public override bool SupportsOfflineUse
        {
            get
            {
                if (contentAddress != null && contentAddress.EndsWith(".osd", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                return
                    clientTypes.Contains("rade")
                    && (RadeLicenseType != null && RadeLicenseType == "offline")
                    && (RadeOfflineMode != null && RadeOfflineMode != "none")
                    && base.SupportsOfflineUse;
            }
            set
            {
                // Server states that offline use is allowed.  User may still choose to ignore offline.
                base.SupportsOfflineUse = value;
            }
        }

        /// <summary>
        /// Same rule as SupportsOfflineUse, but ending with the base class's UI flag instead of the
        /// server flag.
        /// </summary>
        protected override bool ShowAsOfflineInUI
        {
            get
            {
                if (contentAddress != null && contentAddress.EndsWith(".osd", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                return
                    clientTypes.Contains("rade")
                    && (RadeLicenseType != null && RadeLicenseType == "offline")
                    && (RadeOfflineMode != null && RadeOfflineMode != "none")
                    && base.ShowAsOfflineInUI;
            }
        }

        /// <summary>
        /// Falling back from offline needs both "rade" and "ica30" and an ICA launch method other
        /// than None.
        /// </summary>
        public override bool SupportsFallbackFromOffline
        {
            get
            {
                return clientTypes.Contains("rade") && clientTypes.Contains("ica30") &&
                    Config.ICALaunchMethod != Config.ICALaunchMethodEnum.None;
            }
        }

        /// <summary>
        /// The base merge runs first. Client types are replaced in place only when they differ, and
        /// the content address is always taken. The RADE fields are copied only when the two
        /// computed offline supports differ, and this one is evaluated after the new content
        /// address is applied.
        /// </summary>
        public override void MergeFromNewerVersion(IResource newVersion)
        {
            base.MergeFromNewerVersion(newVersion);
            PNAResource newPnaRes = newVersion as PNAResource;
            if (newPnaRes != null)
            {
                if (!clientTypes.Equals(newPnaRes.clientTypes))
                {
                    clientTypes.Clear();
                    clientTypes.AddRange(newPnaRes.clientTypes);
                }

                contentAddress = newPnaRes.contentAddress;

                if (SupportsOfflineUse != newPnaRes.SupportsOfflineUse)
                {
                    RadeLicenseType = newPnaRes.RadeLicenseType;
                    RadeOfflineMode = newPnaRes.RadeOfflineMode;
                }
                // These fields change without a property change, so the cached fingerprint is
                // dropped here.
                _Thumbprint = null;
            }
        }

        /// <summary>
        /// The resource is marked as requested before any work. Any status other than Success or
        /// FTAModified, and any exception, marks the subscription failed; exceptions are rethrown.
        /// </summary>
        public override InstallerJob.Status Install(bool isAlsoSubscribe, bool allowCredUi)
        {
            ResourceSubscriptionStateUtils.MarkRequestedSubscription(this);

            try {
                InstallerJob job = new InstallerJob();
                job.CtxId = RID;
                job.ProgramName = FriendlyName;
                job.StartMenuEntry.PathUnderProgramsMenu = ResourceUtils.RelativePathUnderProgramsMenu(this);
                job.StartMenuEntry.PathUnderDesktop = ResourceUtils.RelativePathUnderDesktop(this);
                // The start menu name is set when either the provider setting or the resource asks
                // for it; the desktop test below matches GetThumbprint so the installed shortcuts
                // and the fingerprint agree.
                if (Provider.Settings.PutShortcutsInStartMenu || ShowOnStartmenu)
                {
                    job.StartMenuEntry.StartMenuName = ResourceUtils.ShortcutName(this, Provider.Settings.StartMenuNameFormatString);
                }
                bool? overrideShowOnDesk = Provider.Settings.PutShortcutsOnDesktop;
                if (overrideShowOnDesk == true
                    || (Config.ProviderSettingOverride ? (!overrideShowOnDesk.HasValue && ShowOnDesktop) : ShowOnDesktop))
                {
                    job.StartMenuEntry.DesktopName = ResourceUtils.ShortcutName(this, Provider.Settings.DesktopNameFormatString);
                }


                // No uninstall entry is made for update-only recommended resources or when the
                // provider settings forbid it.
                if (Recommended == RecommendedMode.RecommendedUpdateOnly || Provider.Settings.DontCreateAddRemoveEntry)
                {
                    job.CreateUninstallEntry = false;
                }

                // With FTA on, file types and all raw icons are fetched up front, so WriteIconFile
                // and the file type loop below see them.
                if (Config.EnableFTA)
                {
                    Tracer.PNA.Trace("FTA is enabled.");
                    GetDetails(PNADetails.Icon32 | PNADetails.FileTypes | PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48, allowCredUi);
                }
                else
                {
                    Tracer.PNA.Trace("FTA is disabled.");
                }
                MemoryStream iconFileData = new MemoryStream();
                // The result is ignored; when no icon could be written, the icon is built from an
                // empty byte array. ToArray still works after Close on a MemoryStream.
                WriteIconFile(iconFileData, allowCredUi);
                iconFileData.Close();
                job.ProgramIcon = new IconFromRawBytes(iconFileData.ToArray(), FriendlyName);

                if (FileTypes != null)
                {
                    foreach (FileType ft in FileTypes)
                    {
                        job.FileTypes.Add(ft);
                    }
                }

                // Give information to installer job for making registry entry..
                job.IsInitialSubscribe = isAlsoSubscribe;
                job.ProgramDescription = Description;
                job.IDForRadeLaunch = IdWithinFarm;
                job.IDForICALaunch = IdWithinFarm;
                job.ContentAddress = contentAddress;
                // Concatenating with "" turns a null DisplayOrder into an empty string.
                job.DisplayOrder = "" + DisplayOrder; // DisplayOrder can be null
                job.Resource = this;

                job.ClientTypes = clientTypes.ToInstallerClientTypes(SupportsOfflineUse);

                // Records the current fingerprint with the install, alongside the shortcut
                // settings it was derived from.
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("Thumbprint", GetThumbprint()));
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("ShowOnDesktop", ShowOnDesktop.ToString()));
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("ShowOnStartmeu", ShowOnStartmenu.ToString()));
                job.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("StartmenuFolder", StartmenuFolder));

                InstallerJob.Status result = InstallAPI.Install(job);

                if (result == InstallerJob.Status.FTAModified ||
                    result == InstallerJob.Status.Success)
                { // Ignore everything else
                    LocalRegistryKey = job.AddRemoveProgramsRegistryKey;
                    // FTAModified still counts as a successful subscription but never as launched;
                    // only Success with isAlsoSubscribe does.
                    bool launched = (isAlsoSubscribe && result == InstallerJob.Status.Success);
                    ResourceSubscriptionStateUtils.MarkSubscriptionSucceeded(this, launched);
                }
                else
                {
                    ResourceSubscriptionStateUtils.MarkSubscriptionFailed(this);
                }
                return result;
            } catch (Exception ) {
                ResourceSubscriptionStateUtils.MarkSubscriptionFailed(this);
                throw;
            }
        }

        /// <summary>
        /// Checks in order: not locally installed gives false, auto-reinstall off gives false, the
        /// marker thumbprint gives true, then any extension whose default app is no longer this
        /// program gives true, and finally a fingerprint mismatch.
        /// </summary>
        public override bool RequiresReinstall()
        {
            if (!SubscriptionStateUtils.LocallyInstalled(State))
            {
                return false;
            }
            if (!Provider.Settings.AutoReinstallModifiedApps)
            {
                return false;
            }
            // Case-insensitive match against a fixed marker string stored as the local thumbprint.
            if (string.Compare("reinstall-to-recreate-shortucts", LocalThumbprint, true) == 0)
            {
                return true;
            }

            if (Config.EnableFTA)
            {
                //Check that FTAs are registered  (may be overwritten by other apps after installation)
                foreach (string ext in this.FileExtensions)
                {
                    DazzleFileTypeAssociation dazzleProgid = new DazzleFileTypeAssociation(ext);
                    // An extension counts as still owned when its default app starts with
                    // "Dazzle." plus FriendlyName, ignoring case, or when IsFTAReinstall accepts
                    // it.
                    if (dazzleProgid.DefaultApp == null ||
                        !(dazzleProgid.DefaultApp.StartsWith("Dazzle." + FriendlyName, StringComparison.OrdinalIgnoreCase) ||
                          dazzleProgid.IsFTAReinstall(FriendlyName)))
                    {
                        Tracer.Misc.Trace("RequiresReinstall Extension {0} DefaultApp = {1}", ext, dazzleProgid.DefaultApp);
                        return true;
                    }
                }
            }

            //Getting thumbnail setting is not guaranteed to return the same value every time so also check our "registry"
            if (!String.IsNullOrEmpty(LocalThumbprint))
            {
                String thumbprint = GetThumbprint();
                // A null fingerprint means IconThumb is still unknown, which is treated as "no
                // change" rather than forcing a reinstall.
                bool requires = (thumbprint != null) && thumbprint != LocalThumbprint;
                if (requires)
                {
                    Tracer.Install.Trace("{0} requires reinstall (thumbprint mismatch)", this);
                }
                return requires;
            }
            return false;
        }

        /// <summary>
        /// This is an iterator, so the GetDetails call runs only when enumeration starts, not when
        /// the property is read.
        /// </summary>
        public override IEnumerable<String> FileExtensions
        {
            get
            {
                GetDetails(PNADetails.FileTypes, false);
                if (FileTypes != null) {
                    foreach (FileType ft in FileTypes) {
                        foreach (FileExtension ext in ft.Extensions) {
                            yield return ext.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// File URLs must point to an existing file, and web images are copied into memory first.
        /// Any failure logs, returns false and leaves the cache unchanged.
        /// </summary>
        internal bool SetImageFromURL(String url)
        {
            Image image;
            try
            {
                Uri urlImage = new Uri(url);
                if (urlImage.IsFile)
                {
                    String filename = urlImage.LocalPath;
                    if (!File.Exists(filename))
                    {
                        return false;
                    }
                    image = Image.FromFile(filename);
                }
                else
                {
                    WebRequest imreq = WebRequest.Create(urlImage);
                    Utils.UpdateUserAgent(imreq, false);
                    using (WebResponse imresp = imreq.GetResponse()) {
                        // The image needs its stream for as long as it lives, so it is read
                        // from a copy that outlives the response.
                        var imdata = new MemoryStream();
                        imresp.GetResponseStream().CopyTo(imdata);
                        image = Image.FromStream(imdata);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "Failed to load image from {0}", url);
                return false;
            }
            
            // The one downloaded image fills all three icon sizes, and is then released.
            using (image)
            {
                CacheImage(Details.Icon16, image);
                CacheImage(Details.Icon32, image);
                CacheImage(Details.Icon48, image);
            }

            return true;
        }

        /// <summary>
        /// Only stores the URL without checking it, and always returns true; it is used at the next
        /// WriteIconFile.
        /// </summary>
        internal bool SetIcoFromURL(String icoURL)
        {
            _icoURL = icoURL;
            return true;
        }

        /// <summary>
        /// Builds a throwaway job with the same launch fields that Install sets and lets the
        /// matching installer fill it. Content resources use ContentInstaller; all others use
        /// XenAppInstaller. Returns an empty string when no suitable client is found, so the
        /// fingerprint then has no launch arguments.
        /// </summary>
        private String generateCommandline()
        {
            InstallerJob job = new InstallerJob();
            job.CtxId = RID;
            job.IDForRadeLaunch = IdWithinFarm;
            job.IDForICALaunch = IdWithinFarm;
            job.ContentAddress = contentAddress;
            job.ClientTypes = clientTypes.ToInstallerClientTypes(SupportsOfflineUse);

            bool clientfound = false;
            if (ResourceType == ResourceType.Content)
            {
                clientfound = ContentInstaller.ConfigureTemplate(job);
            }
            else
            {
                bool isPublished = false;
                clientfound = XenAppInstaller.ConfigureTemplate(job, ref isPublished);
            }

            if (!clientfound)
            {
                return string.Empty;
            }
            else
            {
                return Utils.ToArgList(job.LauncherProgramArgs);
            }
        }
    }
}
