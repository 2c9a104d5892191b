using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using Dazzle;
using Dazzle.BaseClassLibrary.Collections.Generic;
using Dazzle.BaseClassLibrary.Net;
using Dazzle.BaseClassLibrary.Registry;
using Dazzle.CustomMessageBox;
using Dazzle.Credentials;
using Dazzle.Install;
using Dazzle.Logger;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Dazzle.PNAgent.Parsing;
using Dazzle.ResourceProvider;
using Dazzle.LaunchUtils;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Microsoft.Win32;
using BrandingHelper;
using System.Windows;

namespace Dazzle.PNAgent
{
    /// <summary>
    /// Provider for a single store. It holds the URLs and logon options parsed from the store's
    /// configuration document, a lazily built credential manager and the persisted store
    /// properties. The launch-file interfaces are served by the same request and error-handling
    /// path as enumeration.
    /// </summary>
    public class PNAgentClient : ProviderBase, IRADProvider, IICAProvider
    {
        #region Private fields

        /// <summary>
        /// The default URLs come from each Request section's Location element. DoRequestOnce uses
        /// them for explicit credentials and for single sign-on, and the cred property checks the
        /// credential manager against enumURL_default.
        /// </summary>
        private Uri enumURL_default;
        private Uri launchURL_default;
        private Uri reconnectURL_default;

        /// <summary>
        /// Filled from the Integrated_Location elements. DoRequestOnce uses them only when the
        /// credential manager reports integrated credentials.
        /// </summary>
        private Uri enumURL_integrated;
        private Uri launchURL_integrated;
        private Uri reconnectURL_integrated;

        /// <summary>
        /// Filled from the Smartcard_Location elements. Only the smartcard branches read them,
        /// sending through CredManager.SmartcardSendAndReceiver instead of DoRequest.
        /// </summary>
        private Uri enumURL_smartcard;
        private Uri launchURL_smartcard;
        private Uri reconnectURL_smartcard;

        /// <summary>
        /// Both values are passed to CredManager.GetForStore. The method stays None unless the
        /// configuration's ChangePassword section allows changes and names a known method.
        /// </summary>
        private Uri changePasswordURL = null;
        private ChangePasswordMethod changePasswordMethod = ChangePasswordMethod.None;

        /// <summary>
        /// ReadConfigURL records where the last fully parsed configuration came from. None means
        /// nothing is loaded, Cached means the cache file was used, and Network means it was
        /// downloaded. InitFromConfigURL compares it with its allowCache argument to decide whether
        /// to read the configuration again.
        /// </summary>
        private Uri configURL;
        private ConfigMode ReadConfigURL = ConfigMode.None;

        /// <summary>
        /// Flag set of the logon types the configuration permits. While it stays Unavailable, the
        /// cred property creates no credential manager and returns null.
        /// </summary>
        private CredentialType AllowedCredTypes = CredentialType.Unavailable;

        /// <summary>
        /// Serves as FriendlyName. If it is still null when the configuration is downloaded,
        /// InitFromConfigURL sets it to the config URL's host.
        /// </summary>
        private string farmName;
        
        /// <summary>
        /// Backing value for StoreConfigurationStatus. It is persisted by name in the registry and
        /// read back by LoadPNAgentClient.
        /// </summary>
        private StoreConfigurationStatus storeConfigurationStatus;

        private string id;

        /// <summary>
        /// Cached credential manager, reached through the cred property. It is disposed and cleared
        /// when the URLs or credential settings it was built from change.
        /// </summary>
        private ICredManager _cred;

        private String description = "";

        /// <summary>
        /// These three flags are filled from the Logon section of the configuration. The code here
        /// only ever sets allowSSO and bSmartcardLogon to true, while allowSavePassword follows the
        /// parsed EnableSavePassword text.
        /// </summary>
        private bool allowSavePassword = false;
        private bool allowSSO = false;
        private bool bSmartcardLogon = false;
        /// <summary>
        /// Service record id of this store. InitFromConfigXML compares it with the primary store id
        /// before it writes the reconnect options.
        /// </summary>
        private String StoreId = "";

        /// <summary>
        /// Names of the HTTP response headers that HandleError reads from a failed reply.
        /// </summary>
        private const String dpErrorIdHeader = "DPErrorId";
        private const String retryAfterHeader = "Retry-After";
        private const String retryKeyHeader = "RetryKey";

        /// <summary>
        /// The first six ids are mapped to credential failures through _errorLookupTable.
        /// ResourceUnavailable and AppRemoved have their own cases in HandleError.
        /// </summary>
        private const string errorIdBadCredentials = "CharlotteErrorBadCredentials";
        private const string errorIdPasswordExpired = "CharlotteErrorCredentialsMustChange";
        private const string errorIdAccountExpired = "CharlotteErrorCredentialsExpired";
        private const string errorIdAccountLockedOut = "CharlotteErrorAccountLockedOut";
        private const string errorIdAccountDisabled = "CharlotteErrorAccountDisabled";
        private const string errorIdOutsideOfLogonHours = "CharlotteErrorInvalidLogonHours";
        private const string errorIdResourceUnavailable = "ResourceUnavailable";
        private const string errorIdAppRemoved = "AppRemoved";

        /// <summary>
        /// Set while EnumResources(bool) runs with RawIcon16 requested, and cleared after the
        /// pre-launch pass.
        /// </summary>
        internal bool GettingThumbprint = false;

        public override string Email { get; set; } = String.Empty;

        #region Error Codes

        /// <summary>
        /// Maps a DPErrorId header value to the credential failure it reports. HandleError checks
        /// ContainsKey before indexing, so an unknown id never throws here.
        /// </summary>
        private static readonly Dictionary<string, CredentialsFailure> _errorLookupTable = new Dictionary<string, CredentialsFailure>()
        {
            {errorIdBadCredentials, CredentialsFailure.BadCredentials},
            {errorIdPasswordExpired, CredentialsFailure.PasswordExpired},
            {errorIdAccountExpired, CredentialsFailure.AccountExpired},
            {errorIdAccountLockedOut, CredentialsFailure.AccountLockedOut},
            {errorIdAccountDisabled, CredentialsFailure.AccountDisabled},
            {errorIdOutsideOfLogonHours, CredentialsFailure.OutsideLogonHours}
        };

        #endregion

        #endregion


        #region string constants

        /// <summary>
        /// Common start tag for all request strings to Xml-Based PNAgent protocol sites.
        /// </summary>
        private const string ctxs_NFUSE_HEADER = @"<?xml version=""1.0"" encoding=""utf-8""?>
<!DOCTYPE NFuseProtocol SYSTEM ""NFuse.dtd"">
<NFuseProtocol version=""4.1"">
";

        /// <summary>
        /// Common end tag for all request strings to Xml-Based PNAgent protocol sites.
        /// </summary>
        private const string ctxs_NFUSE_FOOTER = @"</NFuseProtocol>";
        private string lastConfigText;

        #endregion

        /// <summary>
        /// The constructor only hands state, registry key and tracer to the base class.
        /// LoadPNAgentClient fills id, configURL and the other persisted fields through an object
        /// initializer right after it.
        /// </summary>
        public PNAgentClient(IGlobalState state, IRegistryKey key)
            : base(state, key, Tracer.PNA)
        {
        }

        #region Enumerating Resources

        /// <summary>
        /// Builds the full resource list. It picks the detail flags from the settings, runs the
        /// main enumeration, and can then swap in launch strings for unsubscribed resources and
        /// append pre-launch resources. Finally it can force every resource to Mandatory. For
        /// example, with AutoReinstallModifiedApps and EnabledDefaultFTAs both on, the request asks
        /// for BasicDetails, RadeOfflineMode, RawIcon16 and FileTypes.
        /// </summary>
        private IList<IResource> EnumResources(bool allowCredUI)
        {
            using (Tracer.PNA.Block("PNA Enum {0}", ID))
            {
                IList<IResource> ret;
                // Basic details and offline mode are always requested; icons and file types are
                // added below only when the settings need them.
                var details = PNADetails.BasicDetails | PNADetails.RadeOfflineMode;
                if (Settings.AutoReinstallModifiedApps)
                {
                    details |= PNADetails.RawIcon16;
                    GettingThumbprint = true;
                }
                if (Config.EnabledDefaultFTAs)
                {
                    details |= PNADetails.FileTypes;
                }
                // The main enumeration is not wrapped in a try, so a CommsError from DoRequest
                // leaves this method. Only the pre-launch pass below is guarded.
                ret = EnumResources(details, allowCredUI, false);
                if (Config.SupportUnsubscribedICALaunch)
                {
                    // Every entry in ret is a PNAResource, because the enumeration overload only
                    // creates that type, so the cast in the foreach holds.
                    foreach (PNAResource r in ret)
                    {
                        // Supply the ica launch string for any resources that can be launched using an ICA file - 
                        // this overrides what virtually all PNA servers supply, which is an rdp launch string.
                        // We use rdp launches instead of ica launches for unsubscribed resources when possible
                        // because rdp is handled specially on the client: rdp launches being faster and more reliable.

                        // To accomodate PNas that we can't change (should not happen for I-AM PNAs) we also make
                        // certain we can launch rdp resources when connecting to the I-AM backend by supplying this ICA
                        // info.
                        if (!SubscriptionStateUtils.IsLogicallySubscribed(r.State) &&
                            r.clientTypes.Contains("ica30"))
                        {
                            // The last argument is false here and true for the pre-launch
                            // resources below, which keeps the two kinds of launch string apart.
                            r.LaunchCommandLine = XenAppInstaller.GetIcaLaunchString(r.RID, r.IdWithinFarm, null, false);
                        }
                    }
                }
                if (Config.PreLaunchIsEnabled)
                {
                    // A failed pre-launch enumeration is traced and dropped, so the normal
                    // resources are still returned.
                    try
                    {
                        // Same detail flags as the main call, but the request is scoped to the
                        // pre-launch folder. Resources that come back are flagged and appended to
                        // ret.
                        var prelaunch = EnumResources(details, allowCredUI, true);
                        foreach (PNAResource r in prelaunch)
                        {
                            //Aggregator will hide remote resources when connected directly to DDC
                            //mark the resources as unsubscribed to bypass this.
                            if (!Config.SelfServiceMode)
                            {
                                r.ServerState = ServerSubscriptionState.Untagged;
                            }
                            r.IsPreLaunchResource = true;
                            r.LaunchCommandLine = XenAppInstaller.GetIcaLaunchString(r.RID, r.IdWithinFarm, null, true);
                            ret.Add(r);
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.DServices.UninterestingError(e, "Prelaunch resource enumeration failed and was suppressed");
                    }
                }
                // Cleared only after both passes, so GettingThumbprint stays true during the
                // pre-launch enumeration as well.
                GettingThumbprint = false;
                // ParseRecommendedModeFromKeywords already returns Mandatory under
                // TreatAsMandatory, but only for resources that had a Settings element. This loop
                // also covers the rest, including the pre-launch resources.
                if (Settings.TreatAsMandatory)
                {
                    //Workspace control not enabled and the db has set apps as required. If this happens to be a mandatory app
                    //we do not want to highlight settings changed in the UI
                    foreach (IResource r in ret)
                    {
                        ((PNAResource)r).Recommended = RecommendedMode.Mandatory;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Sends one enumeration request and turns each AppData element of the reply into a
        /// PNAResource. Passing !allowCredUI means the cached configuration may be used only when
        /// no credential prompt can be shown. Parse errors are traced, and the resources gathered
        /// before the error are still returned.
        /// </summary>
        private IList<IResource> EnumResources(PNADetails requiredDetails, bool allowCredUI, bool isRequestForPreLaunch)
        {
            InitFromConfigURL(!allowCredUI);
            // A file: enumeration URL never serves pre-launch resources, so an empty array is
            // returned without sending anything.
            if (isRequestForPreLaunch && 
                (enumURL_default != null) &&
                enumURL_default.Scheme.Equals(Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
            {
                return new IResource[0];
            }
            var reply = "";
            using (Tracer.PNA.Block("PNAgent.DoEnum"))
            {
                // The smartcard request is a fixed string with one-level scope and empty
                // credential fields; requiredDetails is not used in it. A send failure is only
                // traced and leaves reply empty, so LoadXml below throws and an empty list is
                // returned.
                if (bSmartcardLogon)
                {
                    var strIP = HostIPAddr.GetClientIPAddress();
                    var szRequest = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?><!DOCTYPE NFuseProtocol SYSTEM ""NFuse.dtd""><NFuseProtocol version=""4.6""><RequestAppData><Scope traverse=""onelevel"" type=""PNFolder"">{0}</Scope><DesiredDetails>permissions</DesiredDetails><DesiredDetails>icon-info</DesiredDetails><DesiredDetails>all</DesiredDetails><ServerType>x</ServerType><ServerType>win32</ServerType><ClientType>ica30</ClientType><ClientType>content</ClientType><Credentials><UserName></UserName><Password encoding=""ctx1""></Password><Domain type=""NT""></Domain></Credentials><ClientName>{1}</ClientName><LogonMethod>smartcard_prompt</LogonMethod><ClientAddress>{2}</ClientAddress></RequestAppData></NFuseProtocol>",
                                                      (isRequestForPreLaunch ? PNProviderConstants.PrelaunchPNFolder : "" ),
                                                      Dns.GetHostName(),
                                                      strIP);
                    StringBuilder request = new StringBuilder(szRequest.Length + 1);
                    request.Append(szRequest);
                    try
                    {
                        Tracer.PNA.Trace("Do Smartcard Enum Apps");
                        reply = CredManager.SmartcardSendAndReceiver(enumURL_smartcard, request);
                    }
                    catch (Exception exc) 
                    {
                        Tracer.PNA.Trace(exc.Message);
                    }
                }
                else
                {
                    Tracer.PNA.Trace(TraceKind.Verbose, "Details: {0}", Utils.FlagEnumToString(typeof (PNADetails), (uint) requiredDetails));
                    // The header part and footer are kept separate so that DoRequestOnce can
                    // insert a Credentials element, and a pre-launch cookie when needed, between
                    // them. With pre-launch, the subtree scope is limited to the pre-launch
                    // folder.
                    var body = ctxs_NFUSE_HEADER +
                               "  <RequestAppData>\n" +
                               (isRequestForPreLaunch ? "    <Scope traverse=\"subtree\">" + PNProviderConstants.PrelaunchPNFolder + "</Scope>\n" : "    <Scope traverse=\"subtree\"/>\n") +
                               DetailsRequestFragment(requiredDetails) +
                               "    <ServerType>all</ServerType>\n" +
                               "    <ClientType>all</ClientType>\n";
                    var footer = "  </RequestAppData>\n" + ctxs_NFUSE_FOOTER;
                    using (Tracer.PNA.Block("call DoRequest"))
                    {
                        reply = DoRequest(enumURL_integrated, enumURL_default, body, footer, allowCredUI, isRequestForPreLaunch);
                    }
                }
                // Called after every enumeration attempt on this path, whether or not the send
                // succeeded.
                InvalidateCacheFile();
            }
            if (Config.LogCalls)
            {
                // Logs the raw reply only when LogCalls is set, for both the smartcard and the
                // normal path.
                Utils.DumpToFile(Config.SelfServiceAppDataFolder, "pnagent_enum.log", reply);
            }
            var enumeratedResources = new List<IResource>();
            using (Tracer.PNA.Block("XML handling"))
            {
                try
                {
                    var doc = new XmlDocument();
                    // With a null XmlResolver, the DTD named in the reply's DOCTYPE is not fetched
                    // while the document loads.
                    doc.XmlResolver = null;
                    reply = RemoveNonXMLPrefix(reply);
                    doc.LoadXml(reply);
                    Tracer.PNA.Trace("loaded xml");
                    foreach (XmlElement resourcelist in doc.GetElementsByTagName("AppDataSet"))
                    {
                        // Each AppDataSet can carry its own RadeLicenseType; when the element is
                        // missing, "online" is used for every resource in that set.
                        var licenseType = GetValueFromElement(resourcelist, "RadeLicenseType");
                        if (licenseType == null)
                        {
                            licenseType = "online";
                        }
                        var appList = resourcelist.GetElementsByTagName("AppData");
                        Tracer.PNA.Trace("got applist");
                        foreach (XmlElement resource in appList)
                        {
                            var newResource = new PNAResource(this);
                            newResource.RadeLicenseType = licenseType;
                            // Outside self-service mode every enumerated resource counts as
                            // subscribed on the server; in self-service mode the state is left
                            // untagged.
                            if (!Config.SelfServiceMode)
                            {
                                newResource.ServerState = ServerSubscriptionState.Subscribed;
                            }
                            else
                            {
                                newResource.ServerState = ServerSubscriptionState.Untagged;
                            }
                            // A resource whose details fail to parse is dropped instead of being
                            // added half-filled.
                            if (ProcessXMLReplyForResource(resource, newResource, requiredDetails))
                            {
                                enumeratedResources.Add(newResource);
                            }
                        }
                    }
                    Tracer.PNA.Trace("finished processing reply");
                }
                catch (Exception e)
                {
                    Tracer.PNA.Error(e, "PNAgentClient XML handling threw exception");
                }
            }
            return enumeratedResources;
        }

        /// <summary>
        /// Strips any characters that precede the first '&lt;' of an XML reply.
        /// </summary>
        private string RemoveNonXMLPrefix(string reply)
        {
            // Walks to the first '<' and drops what comes before it. For example, three whitespace
            // characters before "<?xml" give start = 3. A reply with no '<' at all becomes an
            // empty string, and null is returned unchanged.
            try
            {
                if (reply != null)
                {
                    int start = 0;
                    while (start < reply.Length && reply[start] != '<')
                    {
                        start++;
                    }
                    if (start != 0)
                    {
                        reply = reply.Substring(start);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "error removing nonxml prefix (ignored)");
            }
            return reply;
        }

        #endregion

        #region IRADProvider Implementation

        /// <summary>
        /// Retreives the RAD file (xml-encoded launch information) for a particular resource.
        /// Information may be retreived from the local cache, or from a PNAgent or LPS site.
        /// </summary>
        /// <param name="r">The resource to retreive the launch information for.</param>
        /// <param name="allowCredUi">true if the caller is prepared to handle receiving a
        /// RequestCredentialsException; otherwise, false to indicate that the caller intends
        /// not to handle such an exception.</param>
        /// <returns>The xml-encoded launch information as a string,</returns>
        /// <remarks>If launch information cannot be retreived, null is returned.</remarks>
        string IRADProvider.GetRadFile(IResource r, bool allowCredUi)
        {
            // Only resources created by this provider are served. A LocalResource gets null
            // without an assertion, and any other foreign type also gets null but trips an
            // assertion first.
            var res = r as PNAResource;
            if (res == null || res.Provider != this)
            {
                if (!(r is LocalResource))
                {
                    Tracer.PNA.AssertFailed("GetRadFile - not ours");
                }
                return null;
            }

            // Resources are addressed on the server by IdWithinFarm, which
            // ProcessXMLReplyForResource set from the InName element.
            return ((IRADProvider)this).GetRadFile(res.IdWithinFarm, allowCredUi);
        }

        /// <summary>
        /// Requests the rade client type for one resource. The name is XML-escaped so that
        /// characters such as '&amp;' or '&lt;' cannot break the request. The request is split into
        /// two parts so that DoRequestOnce can insert the Credentials element between them.
        /// </summary>
        string IRADProvider.GetRadFile(String resourceInName, bool allowCredUI)
        {
            InitFromConfigURL(!allowCredUI);

            var content = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\"[]>\n" +
                "  <PNAgentResourceRequest>\n" +
                "  <Resource>" + SecurityElement.Escape(resourceInName) + "</Resource>\n" +
                "    <ClientType>rade</ClientType>\n";

            var body =
                "    <LogonMethod>prompt</LogonMethod>\n" +
                " </PNAgentResourceRequest>\n";

            // Launch-file requests from this path are never pre-launch requests.
            return DoRequest(launchURL_integrated, launchURL_default, content, body, allowCredUI, false);
        }

        #endregion

        #region IICAProvider Implementation

        /// <summary>
        /// Retreives an ICA file (an ascii configuration file for launching an Original ICA
        /// client or resource) for a particular resource.
        /// Information may be retreived from the local cache, or from a PNAgent or LPS site.
        /// </summary>
        /// <param name="InName">The InName attribute of the resource to retreive the launch
        /// information for.</param>
        /// <param name="retryKey">[In Relay mode only] If the launching server is requesting a
        /// retry due to a resource load, a request must be retried with this retry key</param>
        /// <param name="allowCredUI">true if the caller is prepared to handle receiving a
        /// RequestCredentialsException; otherwise, false to indicate that the caller intends
        /// not to handle such an exception.</param>
        /// <returns>The ICA file as a string,</returns>
        /// <remarks>If launch information cannot be retreived, null is returned.</remarks>
        string IICAProvider.GetICAFile(string InName, string retryKey, bool allowCredUI, out String url, bool isRequestForPreLaunch, string transactionId)
        {
            // Allowing the cached configuration only when no prompt may be shown matches the
            // enumeration path, so a call with UI allowed reloads the configuration from the
            // network once.
            InitFromConfigURL(!allowCredUI);

            string ret = null;
            // A non-null retryKey comes from a RetryException that HandleError raised after a
            // ResourceUnavailable reply. It is sent back so the server can match the retried
            // launch to the earlier request.
            var retryTag = (retryKey == null) ? "" : "<retryKey>" + retryKey + "</retryKey>\n";
            var header = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\"[]>\n" +
                "  <PNAgentResourceRequest>\n" +
                "  <Resource>" + SecurityElement.Escape(InName) + "</Resource>\n" +
                "    <ClientType>ica30</ClientType>\n";
            // The body ends the request after the options, so DoRequestOnce places Credentials
            // between the resource header and these options.
            var body = "   <ICA_Options>\n" +
                "    <ICA_TemplateFile>default.ica</ICA_TemplateFile>\n" +
                "  </ICA_Options>\n" +
                retryTag +
                " </PNAgentResourceRequest>\n";

            // In smartcard mode, send errors are only traced and null is returned.
            if (bSmartcardLogon)
            {
                // The smartcard request carries empty credential fields plus this machine's name
                // and address, and it turns off special folder redirection.
                var strIP = HostIPAddr.GetClientIPAddress();
                var szRequest = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?><!DOCTYPE PNAgentResourceRequest SYSTEM ""NFuse.dtd""><PNAgentResourceRequest><Resource>{0}</Resource><Credentials><UserName></UserName><Password encoding=""ctx1""></Password><Domain type=""NT""></Domain></Credentials><ClientName>{1}</ClientName><ClientAddress>{2}</ClientAddress><LogonMethod>smartcard_prompt</LogonMethod><ClientType>ica30</ClientType><ICA_Options><SpecialFolderRedirection><Enabled>false</Enabled></SpecialFolderRedirection></ICA_Options></PNAgentResourceRequest>", SecurityElement.Escape(InName), Dns.GetHostName(), strIP);
                StringBuilder request = new StringBuilder(szRequest.Length + 1); 
                request.Append(szRequest);
                try
                {
                    Tracer.PNA.Trace("Do Smartcard App Launch");
                    ret = CredManager.SmartcardSendAndReceiver(launchURL_smartcard, request);
                }
                catch (Exception exc)
                {
                    Tracer.PNA.Trace(exc.Message);
                }
            }
            else
            {
                ret = DoRequest(launchURL_integrated, launchURL_default, header, body, allowCredUI, isRequestForPreLaunch);
            }
            // The out url reports the endpoint the request actually went to: the smartcard launch
            // URL in smartcard mode, otherwise the default launch URL, even when integrated
            // credentials chose the integrated URL.
            url = bSmartcardLogon ? launchURL_smartcard.ToString() : launchURL_default.ToString();
            return ret;
        }

        /// <summary>
        /// The launch parameter is ignored here, and true is returned for any input.
        /// </summary>
        public Boolean SetLaunchParam(String strJsonLaunchParam)
        {
            return true; 
        }

        #endregion

        #region Web Requests

        /// <summary>
        /// Repeats DoRequestOnce until it succeeds or throws an error that cannot be settled by
        /// prompting. When the error asks for new credentials and prompting is allowed,
        /// GetCredentials runs on the UI dispatcher. UpdatedAndValidated loops back and sends the
        /// same request again; NotAvailable and NewValidationRequired become CommsErrors. Any other
        /// result, and any error that does not ask for new credentials, is rethrown unchanged.
        /// </summary>
        private string DoRequest(Uri iurl, Uri nurl, string request, string requestB, bool allowCredUI, bool isRequestForPreLaunch)
        {
            // The DisableInteractiveLogon setting overrides the caller, so no credential prompt is
            // ever shown while it is set.
            if (Config.DisableInteractiveLogon)
            {
                allowCredUI = false;
            }
            while (true)    // loop for change pwd
            {
                try
                {
                    return DoRequestOnce(iurl, nurl, request, requestB, isRequestForPreLaunch);
                }
                catch (CommsError e)
                {
                    if (e.UpdateCredentialsAndRetry && allowCredUI)
                    {
                        // SecondaryDialogOpen marks the global state as busy with this credential
                        // dialog for as long as GetCredentials runs.
                        mstate.SecondaryDialogOpen = true;
                        var r = GetCredentials(e.CredentialsProblem, mstate.Dispatcher);
                        mstate.SecondaryDialogOpen = false;
                        if (r == CredChangeStatus.NotAvailable)
                        {
                            Tracer.PNA.Error("Store '{0}' is not configured with any allowed authentication methods", FriendlyName);
                            throw new CommsError(this, "No available login methods");
                        }
                        else if (r == CredChangeStatus.UpdatedAndValidated)
                        {
                            continue;
                        }
                        else if (r == CredChangeStatus.NewValidationRequired)
                        {
                            // A cancelled prompt is reported with CredentialsFailure.Unknown.
                            // GetAvailableSessions turns that failure into PresentLoginPrompt.
                            throw new CommsError(this, "Cancelled by user", CredentialsFailure.Unknown);
                        }
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps "launch", "enum" and "reconnect" to their URL pairs; any other type returns null.
        /// The body is sent as given, because a null second part tells DoRequestOnce not to insert
        /// a Credentials element. This overload does not call InitFromConfigURL itself, so the URL
        /// fields are read as they stand when it is called.
        /// </summary>
        public String DoRequest(string type, String body, Boolean allowCredUI)
        {
            if (type == "launch")
            {
                return DoRequest(launchURL_integrated, launchURL_default, body, null, allowCredUI, false);
            }
            else if (type == "enum")
            {
                return DoRequest(enumURL_integrated, enumURL_default, body, null, allowCredUI, false);
            }
            else if (type == "reconnect")
            {
                return DoRequest(reconnectURL_integrated, reconnectURL_default, body, null, allowCredUI, false);
            }

            return null;
        }

        /// <summary>
        /// Sends one request with no retry. The URL is chosen from the credential manager, a file:
        /// URL is proxied without an authentication context, and any other URL goes through the
        /// auth connection. Every failure leaves as a CommsError or a RetryException.
        /// </summary>
        private string DoRequestOnce(Uri iurl, Uri nurl, string request, string requestB, bool isRequestForPreLaunch)
        {
            var response = "";
            Uri url;
            // Reading cred may load the configuration and create the credential manager. It
            // returns null when the configuration allows no logon type.
            ICredManager credManager = cred;
            if (credManager == null)
            {
                throw new CommsError(this, "No allowed logon methods");
            }
            // Integrated credentials use the integrated URL; explicit credentials and single
            // sign-on use the default URL.
            if (credManager.CredentialType == CredentialType.Integrated)
            {
                url = iurl;
            }
            else if (credManager.CredentialType == CredentialType.Explicit)
            {
                url = nurl;
            }
            else if (credManager.SSOMode == SSOMode.On)
            {
                url = nurl;
                Tracer.PNA.Trace("PNA SSOn functionality being used. Suppressing credential request from user.");
            }
            else
            {
                // With no usable credential type, BadCredentials is reported so that the caller
                // treats this as a credential problem.
                throw new CommsError(this, "No credentials", CredentialsFailure.BadCredentials);
            }
            if (url == null)
            {
                throw new CommsError(this, "No url");
            }
            try
            {
                // For a file: URL, the two request parts are joined around an empty Credentials
                // element and sent through the credential manager's proxy with no authentication
                // context.
                if (url.Scheme == Uri.UriSchemeFile)
                {
                    Request req = new Request(url.ToString());
                    req.StringContent = (requestB != null) ? request + "<Credentials/>\n" + requestB : request;
                    Response res = credManager.ProxyRequest(CallType.PNA, req);

                    // StreamReader reads the reply bytes as UTF-8 unless a byte-order mark names
                    // another encoding.
                    using (TextReader s = new StreamReader(new MemoryStream(res.Content)))
                    {
                        response = s.ReadToEnd();
                    }
                }
                else
                {
                    // If Prepare does not return Success, nothing is sent and the empty response
                    // is returned. Callers then fail when they parse it as XML.
                    using (var requestContext = PNAProviderFactory.AuthConnection.CreateRequestContext(url.ToString(), "PNA", AuthenticationFlags.Default))
                    {
                        if (requestContext.Prepare() == AuthenticationResult.Success)
                        {
                            // The request goes to the translated URL from the request context, not
                            // to url itself.
                            Request req = new Request(requestContext.GetTranslatedUrl());
                            if (requestB == null)
                            {
                                // A null second part means the caller built the whole body, so the
                                // pre-launch scope cookie is spliced in right at the position
                                // Utils.IndexOfEnd reports for an existing Credentials element.
                                // The cookie is skipped when the tag is absent (-1).
                                if(isRequestForPreLaunch)
                                {
                                    int credsEndPos = Utils.IndexOfEnd(request, "<Credentials/>");
                                    if (credsEndPos != -1)
                                    {
                                        request = request.Substring(0, credsEndPos) + "\n<ClientCookie name=\'Scope\' target=\'\'>" + PNProviderConstants.PrelaunchPNFolder + "</ClientCookie>" + request.Substring(credsEndPos);
                                    }
                                }
                                req.StringContent = request;
                            }
                            else
                            {
                                // The order is first part, empty Credentials element, optional
                                // pre-launch scope cookie, then the second part.
                                req.StringContent = request + "<Credentials/>\n" + (isRequestForPreLaunch ? " <ClientCookie name=\'Scope\' target=\'\'>" + PNProviderConstants.PrelaunchPNFolder + "</ClientCookie> ": " ") + requestB;
                            }

                            using (TextReader s = new StreamReader(new MemoryStream(credManager.ProxyRequest(CallType.PNA, req).Content)))
                            {
                                response = s.ReadToEnd();
                            }
                        }
                    }
                }
                return response;
            }
            catch (WebException e)
            {
                var descr = "";
                if (e.Response != null)
                {
                    // HandleError runs inside this catch, so any exception it throws leaves
                    // DoRequestOnce at once. The trace and wrapping below run only when
                    // HandleError returns, which happens only for ResourceUnavailable without a
                    // positive Retry-After.
                    HandleError(e.Response.Headers, credManager);
                }
                Tracer.PNA.Error(e, "DoRequest threw exception");
                throw new CommsError(this, e.Message, descr);
            }
            catch (PnaSSOnException e)
            {
                // The single sign-on exception carries the server's error headers and whether the
                // failure was a lack of credentials, so both go on to the same error mapping.
                HandleError(e.ErrorHeaders, credManager, e.WasNoCredentials);
                Tracer.PNA.Error(e, "DoRequest threw exception");
                throw new CommsError(this, e.Message);
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "DoRequest threw exception");
                throw new CommsError(this, e.Message);
            }
        }

        /// <summary>
        /// Turns the DPErrorId header into an exception. For example, ResourceUnavailable with
        /// Retry-After "30" and RetryKey "k" throws a RetryException with a 30-second span and key
        /// "k". If Retry-After is "0", negative or not a number, the method returns normally. Every
        /// other id, including a missing one, ends in a CommsError.
        /// </summary>
        private void HandleError(WebHeaderCollection headers, ICredManager creds, bool wasNoCredentialsError = false)
        {
            var errorId = headers[dpErrorIdHeader];
            Tracer.PNA.Trace("DoRequest exception: PNA site errorId is {0}", errorId);

            switch (errorId)
            {
                case errorIdResourceUnavailable:
                    int retryAfter;
                    if (Int32.TryParse(headers[retryAfterHeader], out retryAfter))
                    {
                        if (retryAfter > 0)
                        {
                            var e = new RetryException()
                            {
                                retrySpan = TimeSpan.FromSeconds(retryAfter),
                                retryKey = headers[retryKeyHeader]
                            };
                            Tracer.PNA.Trace("DoRequest exception: {0}", e.Message);
                            throw e;
                        }
                    }
                    break;
                case errorIdAppRemoved:
                    // ServerRemoved tells the caller that the resource itself is gone, not that
                    // the request failed.
                    throw new CommsError(this, "Application removed", errorId) { FailureType = ErrorType.ServerRemoved };
                default:
                    // A single sign-on failure for missing credentials can switch the credential
                    // manager to explicit logon before BadCredentials is reported. That only
                    // happens when FallbackToExplictOnSSONFailure is set, so a retry would then
                    // prompt instead of trying sign-on again.
                    if (wasNoCredentialsError)
                    {
                        Tracer.PNA.Trace("Got no sso creds error");
                        //Fallback_to_explicit
                        if (creds.SSOMode == SSOMode.On && Config.FallbackToExplictOnSSONFailure)
                        {
                            creds.SSOMode = SSOMode.Off;
                        }
                        throw new CommsError(this, "No SSOn credentials", CredentialsFailure.BadCredentials);
                    }

                    // For a known credential failure, saved credentials and the user name are
                    // flushed, except on PasswordExpired, where they are kept. Single sign-on
                    // falls back to explicit logon only if the resulting error asks for new
                    // credentials.
                    if (!String.IsNullOrEmpty(errorId) && _errorLookupTable.ContainsKey(errorId))
                    {
                        Tracer.PNA.Trace("Got known error id");
                        var credsFailure = _errorLookupTable[errorId];
                        if (credsFailure != CredentialsFailure.PasswordExpired)
                        {
                            FlushCredentials(false);
                        }
                        var e = new CommsError(this, "Invalid credentials", credsFailure);
                        //Fallback_to_explicit
                        if (e.UpdateCredentialsAndRetry && creds.SSOMode == SSOMode.On && Config.FallbackToExplictOnSSONFailure)
                        {
                            creds.SSOMode = SSOMode.Off;
                        }
                        throw e;
                    }
                    Tracer.PNA.Trace("Default error case");
                    // An unknown or missing id is reported as a general failure that carries the
                    // raw id.
                    throw new CommsError(this, "General failure", errorId);
            }
        }

        #endregion

        #region private convenience members

        /// <summary>
        /// One cache file per store, named after the store ID, in the configured cache directory.
        /// </summary>
        private String ConfigCacheFile { get { return Path.Combine(Config.CacheDirectory, ID + "_Config.xml"); } }

        /// <summary>
        /// Loads the configuration only when needed. With allowCache true it reads only while
        /// nothing is loaded; with allowCache false it reads unless the current copy came from the
        /// network. For example, a first call with allowCache true and a cache file present gives
        /// Cached; a later call with allowCache false downloads and gives Network; after that every
        /// call does nothing.
        /// </summary>
        private void InitFromConfigURL(bool allowCache)
        {
            if (configURL != null)
            {
                // && binds tighter than ||, so this reads as (allowCache and nothing loaded) or
                // (no cache allowed and not yet from the network).
                if (allowCache && ReadConfigURL == ConfigMode.None ||
                    !allowCache && ReadConfigURL != ConfigMode.Network)
                {
                    using (Tracer.PNA.Block("InitFromConfigXML for {0}", FriendlyName))
                    {
                        try
                        {
                            string szConfigXML = null;
                            var mode = ConfigMode.None;
                            // A cache file that is missing or cannot be read falls through to the
                            // download below.
                            if (allowCache && File.Exists(ConfigCacheFile))
                            {
                                try
                                {
                                    szConfigXML = File.ReadAllText(ConfigCacheFile);
                                    mode = ConfigMode.Cached;
                                }
                                catch (Exception e)
                                {
                                    Tracer.PNA.Error(e, "Failed to read PNA Config to file (ignore)");
                                }
                            }
                            if (szConfigXML == null)
                            {
                                var url = configURL;
                                if (farmName == null)
                                {
                                    farmName = url.Host;
                                }
                                // The download uses the short server timeout. A failure here is
                                // traced below and leaves ReadConfigURL unchanged, so the next
                                // call tries again.
                                szConfigXML = Utils.TimedWebClientDownloadString(configURL, Config.ServerTimeoutShort);
                                mode = ConfigMode.Network;
                            }
                            // InitFromConfigXML reports failure through its return value, which is
                            // not checked here. ReadConfigURL then stays as it was, so a later
                            // call reads the configuration again.
                            InitFromConfigXML(szConfigXML, mode);
                            return;
                        }
                        catch (Exception e)
                        {
                            Tracer.PNA.NetworkError(e, "Error during init");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses one configuration document into this provider's URLs, credential types,
        /// password-change method and registry settings. ReadConfigURL is updated and, for a
        /// downloaded copy, the cache file is written only after every step has succeeded. Any
        /// exception returns false and leaves the fields already assigned in place.
        /// </summary>
        internal bool InitFromConfigXML(String xmlString, ConfigMode mode)
        {
            try
            {
                if (xmlString != null)
                {
                    //this trimming appears to be necessary because the server side does not recognise (or ignore) whitespace
                    //that appears before the leading XML declaration (even though it is legal xml).
                    //So we clean out the prefix of the string up to any leading '<' char before attempting to process it
                    int sub = xmlString.IndexOf('<');
                    // Cuts everything before the first '<'; for example, two leading spaces give
                    // sub = 2, and the string then starts at the XML declaration.
                    if (sub != 0)
                    {
                        xmlString = xmlString.Substring(sub);
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    xmlString = RemoveNonXMLPrefix(xmlString);
                    doc.LoadXml(xmlString);
                    // Each URL is read from its element, turned into a Uri, and forced onto the
                    // config URL's host and port by SanitizeURI. A missing element gives null,
                    // which replaces any value left from an earlier configuration.
                    enumURL_default = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Enumeration", "Location")));
                    launchURL_default = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Resource", "Location")));
                    reconnectURL_default = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Reconnect", "Location")));
                    enumURL_integrated = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Enumeration", "Integrated_Location")));
                    launchURL_integrated = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Resource", "Integrated_Location")));
                    reconnectURL_integrated = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Reconnect", "Integrated_Location")));
                    enumURL_smartcard = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Enumeration", "Smartcard_Location")));
                    launchURL_smartcard = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Resource", "Smartcard_Location")));
                    reconnectURL_smartcard = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Reconnect", "Smartcard_Location")));
                    changePasswordURL = SanitizeURI(newUri(GetValueFromElement(doc.DocumentElement, "Request", "Change_Password", "Location")));

                    // Logon methods are collected into credTypes; AllowedCredTypes is assigned
                    // once, after the URL check and the AllowPassword option.
                    var credTypes = CredentialType.Unavailable;

                    // With no Logon element, GetChildByName returns null and FirstChild throws, so
                    // the whole parse fails and returns false.
                    var logonSection = GetChildByName(doc.DocumentElement, "Logon").FirstChild;
                    for (var current = logonSection; current != null; current = current.NextSibling)
                    {
                        if (current is XmlElement)
                        {
                            var el = current as XmlElement;
                            // Element names and values are compared in lower case. prompt adds
                            // Explicit. sson turns on single sign-on and adds Explicit unless
                            // Logon/EnableKerberos is "true". smartcard_prompt selects smartcard
                            // logon. Other values are ignored. For example, prompt plus sson with
                            // EnableKerberos "true" gives only Explicit, from prompt.
                            if (el.Name.ToLower() == "logonmethod")
                            {
                                switch (el.InnerText.ToLower())
                                {
                                    case "prompt":
                                        credTypes |= CredentialType.Explicit;
                                        break;
                                    default:
                                        break;
                                    case "sson":
                                        allowSSO = true;
                                        var sso = GetValueFromElement(doc.DocumentElement, "Logon", "EnableKerberos");
                                        if (sso == null || sso.ToLower() != "true")
                                        {
                                            credTypes |= CredentialType.Explicit;
                                        }
                                        break;
                                    case "smartcard_prompt":
                                        bSmartcardLogon = true;
                                        credTypes |= CredentialType.Smartcard;
                                        break;
                                }
                            }
                            else if (el.Name.Equals("enablesavepassword", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // Boolean.Parse accepts "true" or "false" in any case, with
                                    // surrounding whitespace; any other text falls back to false.
                                    allowSavePassword = Boolean.Parse(el.InnerText);
                                }
                                catch (Exception)
                                {
                                    allowSavePassword = false;
                                }
                            }
                            else if (el.Name.Equals("EnableSmartcardPromptAutoLogon", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only the element's first attribute is checked.
                                // onremove="disconnect" selects DisconnectSession, any other
                                // attribute or none selects LogoffSession, and text other than
                                // "true" selects NoAction. The choice is written to the registry
                                // straight away.
                                if (el.InnerText.ToLower().Equals("true"))
                                {
                                    var attribute = el.Attributes.Item(0);
                                    if (attribute != null && attribute.Name == "onremove" && attribute.Value == "disconnect")
                                    {
                                        setSmartcardRemovalAction(SmartcardRemovalAction.DisconnectSession);
                                    }
                                    else
                                    {
                                        setSmartcardRemovalAction(SmartcardRemovalAction.LogoffSession);
                                    }
                                }
                                else
                                {
                                    setSmartcardRemovalAction(SmartcardRemovalAction.NoAction);
                                }
                            }
                        }
                    }

                    // Explicit logon needs both default URLs, so the method is removed when either
                    // one is missing.
                    if (enumURL_default == null || launchURL_default == null)
                    {
                        Tracer.PNA.Error("enumURL_default/launchURL_default is not configured");
                        credTypes &= ~CredentialType.Explicit;
                    }

                    // The AllowPassword setting adds Explicit after that check. For example, with
                    // both default URLs missing and AllowPassword on, AllowedCredTypes still
                    // contains Explicit.
                    var explicitOptional = Config.AllowPassword ? CredentialType.Explicit : CredentialType.Unavailable;
                    AllowedCredTypes = credTypes | explicitOptional;
                    Tracer.PNA.Trace("AllowedCredTypes={0} for provider '{1}'", AllowedCredTypes, FriendlyName);
                    // With no allowed type, a warning naming the store and its config URL is
                    // written to the event log. The cred property will then return null.
                    if (AllowedCredTypes == CredentialType.Unavailable)
                    {
                        Tracer.PNA.Error("No allowed credential types for provider '{0}'", FriendlyName);
                        Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgNoAuthMethod, FriendlyName, ID, configURL);
                    }

                    // Both values are lowercased before they are compared. For example, Allow
                    // "Expired-Only" with Method "Proxy" gives Proxy, and Allow "never" leaves
                    // None whatever Method says.
                    String paswdMethod = GetValueFromElement(doc.DocumentElement, "ChangePassword", "Method");
                    if (paswdMethod != null)
                    {
                        paswdMethod = paswdMethod.ToLower();
                    }

                    String allowChangePswd = GetValueFromElement(doc.DocumentElement, "ChangePassword", "Allow");
                    if (allowChangePswd != null)
                    {
                        allowChangePswd = allowChangePswd.ToLower();
                    }

                    changePasswordMethod = ChangePasswordMethod.None;

                    if ((allowChangePswd == "always") || (allowChangePswd == "expired-only"))
                    {
                        if (paswdMethod == "proxy")
                        {
                            changePasswordMethod = ChangePasswordMethod.Proxy;
                        }
                        else if (paswdMethod == "direct-with-fallback")
                        {
                            changePasswordMethod = ChangePasswordMethod.DirectWithFallback;
                        }
                        else if (paswdMethod == "direct-only")
                        {
                            changePasswordMethod = ChangePasswordMethod.DirectOnly;
                        }
                    }

                    Tracer.PNA.Trace("InitFromConfigXML: changePasswordMethod={0}", changePasswordMethod);

                    // StartMenuDisplay/Enabled must be present: Boolean.Parse(null) throws, and
                    // the whole parse fails.
                    var bPutStartmenu = Boolean.Parse(GetValueFromElement(doc.DocumentElement, "FolderDisplay", "StartMenuDisplay", "Enabled"));
                    var rootFolderStartmenu = GetValueFromElement(doc.DocumentElement, "FolderDisplay", "StartMenuDisplay", "RootFolder");
                    if (bPutStartmenu)
                    {
                        // The flags are written as the string "true" under the Properties subkey.
                        // The root folder is stored only if it is still non-empty after
                        // EnsureDirectoryIsNotUnderStartup has processed it.
                        using (var subkey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (subkey != null)
                            {
                                using (var properties = subkey.CreateSubKey("Properties"))
                                if (properties != null)
                                {
                                    properties.SetValue("PutShortcutsInStartMenu", "true");
                                    if (!String.IsNullOrEmpty(rootFolderStartmenu))
                                    {
                                        rootFolderStartmenu = ProviderSettings.EnsureDirectoryIsNotUnderStartup(rootFolderStartmenu);
                                        if (!String.IsNullOrEmpty(rootFolderStartmenu))
                                        {
                                            properties.SetValue("StartMenuDir", rootFolderStartmenu);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if ((Config.LegacySupport & 1) != 0)
                    {
                        // Only when the lowest bit of Config.LegacySupport is set is a disabled
                        // display option actively removed. Windows registry key names ignore case,
                        // so "properties" here and "Properties" above name the same subkey. A
                        // missing value makes DeleteValue throw, and that is traced and ignored.
                        using (var subkey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU + @"\" + "properties", true))
                        {
                            if (subkey != null)
                            {
                                try
                                {
                                    subkey.DeleteValue("PutShortcutsInStartMenu");
                                }
                                catch (Exception e)
                                {
                                    Tracer.PNA.Error(e, "Error - ignore");
                                }
                            }
                        }
                    }

                    // Same handling as the start-menu option, for the desktop, and
                    // DesktopDisplay/Enabled is required in the same way.
                    var bPutDesktop = Boolean.Parse(GetValueFromElement(doc.DocumentElement, "FolderDisplay", "DesktopDisplay", "Enabled"));
                    if (bPutDesktop)
                    {
                        using (var subkey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (subkey != null)
                            {
                                using (var properties = subkey.CreateSubKey("properties"))
                                if (properties != null)
                                {
                                    properties.SetValue("PutShortcutsOnDesktop", "true");
                                }
                            }
                        }
                    }
                    else  if ((Config.LegacySupport & 1) != 0)
                    {
                        using (var subkey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU + @"\" + "properties", true))
                        {
                            if (subkey != null)
                            {
                                try
                                {
                                    subkey.DeleteValue("PutShortcutsOnDesktop");
                                }
                                catch (Exception e)
                                {
                                    Tracer.PNA.Error(e, "Error - ignore");
                                }
                            }
                        }
                    }

                    // GetPrimaryStore fills the buffer only when it can ask the native side.
                    // Otherwise the buffer stays empty, and the reconnect options below are
                    // skipped.
                    var primaryStoreID = new StringBuilder(256);
                    GetPrimaryStore(primaryStoreID, 256);
                    // No primary store is known while the buffer stays empty.
                    if (primaryStoreID.Length > 0 && primaryStoreID.ToString().Equals(StoreId))
                    {
                        ServiceRecordId = StoreId;
                        WhenToReconnectEnum iReconnect = WhenToReconnectEnum.Never;
                        // Each of these four elements is required only for the primary store,
                        // because a missing one makes Boolean.Parse throw and fails the whole
                        // parse.
                        var bReconnectAtLogonDisconnected = Boolean.Parse(GetValueFromElement(doc.DocumentElement, "ReconnectOptions", "ReconnectFromLogon", "Disconnected"));
                        var bReconnectAtLogonActive = Boolean.Parse(GetValueFromElement(doc.DocumentElement, "ReconnectOptions", "ReconnectFromLogon", "Active"));
                        var bReconnectAtButtonDisconnected = Boolean.Parse(GetValueFromElement(doc.DocumentElement, "ReconnectOptions", "ReconnectFromButton", "Disconnected"));
                        var bReconnectAtButtonActive = Boolean.Parse(GetValueFromElement(doc.DocumentElement, "ReconnectOptions", "ReconnectFromButton", "Active"));
                        // Each mode is switched on only when both its Disconnected and its Active
                        // flags are true. For example, logon flags true/false and button flags
                        // true/true give ManualWithWorkspaceControl_All alone.
                        iReconnect = bReconnectAtLogonDisconnected && bReconnectAtLogonActive ? WhenToReconnectEnum.AutomaticAtLogOn_All : WhenToReconnectEnum.Never;
                        iReconnect |= bReconnectAtButtonDisconnected && bReconnectAtButtonActive ? WhenToReconnectEnum.ManualWithWorkspaceControl_All : WhenToReconnectEnum.Never;
                        using (var subkey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (subkey != null)
                            {
                                using (var properties = subkey.CreateSubKey("properties"))
                                if (properties != null)
                                {
                                    // The mode is stored as the decimal text of its integer value,
                                    // and the config object is then told to read it again.
                                    properties.SetValue("WSCReconnectMode", ((int)iReconnect).ToString());
                                    //Force reacquisition of the reconnect mode
                                    Config.RefreshWorkspaceControlReconnectMode();
                                }
                            }
                        }
                    }

                    // ReInitSettings reloads config from the Properties subkey, so the values
                    // written above take effect before this method returns.
                    ReInitSettings();
                    // Set only here, after every step above has succeeded, so a failed parse
                    // leaves InitFromConfigURL free to try again.
                    this.ReadConfigURL = mode;
                    // Only downloaded text is cached, already trimmed to its first '<'; a
                    // configuration read from the cache is never written back.
                    if (mode == ConfigMode.Network)
                    {
                        try
                        {
                            File.WriteAllText(ConfigCacheFile, xmlString);
                        }
                        catch (Exception e)
                        {
                            Tracer.PNA.Error(e, "Failed to write PNA Config to file (ignore)");
                        }
                    }
                    return true;
                }

            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "Error while reading config.xml");
            }
            return false;
        }

        #region SanitizeURI

        /// <summary>
        /// Screen a Feature Discovery URI for security.
        /// The host name and port number are replaced with those of the config URL, and when the
        /// config URL uses https its scheme is used as well.
        /// </summary>
        /// <remarks>
        /// This is intended to improve security by preventing a malicious server from spoofing the
        /// Feature Discovery URIs to point to a different server or a different protocol.
        /// </remarks>
        private Uri SanitizeURI(Uri uri)
        {
            if (uri == null) { return null; }
            var scheme = configURL.Scheme.ToUpper() == "HTTPS" ? configURL.Scheme : uri.Scheme;
            return new Uri(scheme + "://" + configURL.Authority + uri.PathAndQuery);
        }

        /// <summary>
        /// Take  the bits from the source that don't conflict with our current definition. 
        /// </summary>
        /// <remarks>
        /// Since logon method seems to be the server expectations, not the client abilities, we will just use the source.
        /// </remarks>
        private void UpdateConfig(PNAgentClient newClient)
        {
            // Copies the credential-related fields from another instance. Uri's == compares
            // values, so an equal URL in a different Uri object is not counted as a change. The
            // reconnect and smartcard URLs are not compared. Any change disposes the credential
            // manager, so the next cred access builds one from the new values.
            var changedCredentialState = false;

            if (this.AllowedCredTypes != newClient.AllowedCredTypes)
            {
                this.AllowedCredTypes = newClient.AllowedCredTypes;
                changedCredentialState = true;
            }

            if (this.enumURL_default != newClient.enumURL_default)
            {
                this.enumURL_default = newClient.enumURL_default;
                changedCredentialState = true;
            }

            if (this.launchURL_default != newClient.launchURL_default)
            {
                this.launchURL_default = newClient.launchURL_default;
                changedCredentialState = true;
            }

            if (this.enumURL_integrated != newClient.enumURL_integrated)
            {
                this.enumURL_integrated = newClient.enumURL_integrated;
                changedCredentialState = true;
            }

            if (this.launchURL_integrated != newClient.launchURL_integrated)
            {
                this.launchURL_integrated = newClient.launchURL_integrated;
                changedCredentialState = true;
            }

            if (this.changePasswordURL != newClient.changePasswordURL)
            {
                this.changePasswordURL = newClient.changePasswordURL;
                changedCredentialState = true;
            }

            if (this.changePasswordMethod != newClient.changePasswordMethod)
            {
                this.changePasswordMethod = newClient.changePasswordMethod;
                changedCredentialState = true;
            }

            if (changedCredentialState && this._cred != null)
            {
                _cred.Dispose();
                _cred = null;
            }
        }

        #endregion

        /// <summary>
        /// Null text passes through as null. Malformed text throws UriFormatException, which makes
        /// InitFromConfigXML fail and return false.
        /// </summary>
        private static Uri newUri(String text)
        {
            if (text == null) { return null; }
            return new Uri(text);
        }
        /// <summary>
        /// Determine if the specified credentials are valid, and throw NotAuthorisedException
        /// if not.
        /// </summary>
        /// <param name="allowLogin">true if onscreen prompts are permitted to ask for login credentials,
        /// otherwise false</param>
        /// <remarks>
        /// The UI must ensure that credentials for the PNA site are set before calling this function.
        /// </remarks>
        private void ValidateCredentials(Boolean allowLogin)
        {
            // Checks credentials with a cheap one-level enumeration of a dummy application with
            // basic details only. The reply is discarded: success means DoRequest did not throw,
            // and a credential failure comes back as a CommsError.
            using (Tracer.PNA.Block("ValidateCredentials"))
            {
                InitFromConfigURL(!allowLogin);

                var body = ctxs_NFUSE_HEADER +
                        "  <RequestAppData>\n    <Scope traverse=\"onelevel\"/>\n     <AppName>DummyAppForCredentialValidationOnly</AppName>\n" +
                        DetailsRequestFragment(PNADetails.BasicDetails) +
                       "    <ServerType>all</ServerType>\n" +
                       "    <ClientType>all</ClientType>\n";
                var footer = "  </RequestAppData>\n" + ctxs_NFUSE_FOOTER;
                {
                    Tracer.PNA.Trace("Do http request");
                    DoRequest(enumURL_integrated, enumURL_default, body, footer, allowLogin, false);
                }
            }
        }

        /// <summary>
        /// Every read runs InitFromConfigURL(true), so the first access may download the
        /// configuration. The cached manager is kept while IsValidFor accepts enumURL_default;
        /// otherwise it is disposed and rebuilt. When the configuration allows no logon type, null
        /// is returned and _cred stays null.
        /// </summary>
        private ICredManager cred
        {
            get
            {
                InitFromConfigURL(true);
                if (_cred != null)
                {
                    if (_cred.IsValidFor(enumURL_default))
                    {
                        return _cred;
                    }
                    _cred.Dispose();
                    _cred = null;
                }
                if (AllowedCredTypes != CredentialType.Unavailable)
                {
                    _cred = CredManager.GetForStore(id, farmName, enumURL_default, AllowedCredTypes, CallType.PNA, changePasswordMethod, changePasswordURL, allowSavePassword, allowSSO);
                }
                return _cred;
            }
        }

        #endregion

        #region Enum Resources

        /// <summary>
        /// Fetches details for one resource with a one-level request for its IdWithinFarm and
        /// applies the matching AppData elements to r. A send failure or a parse failure returns
        /// false. A reply with no matching AppData, or one whose details fail to parse, still
        /// returns true, because the result of ProcessXMLReplyForResource is not checked here.
        /// </summary>
        internal bool GetResourceDetails(PNAResource r, PNADetails requiredDetails, bool allowCredUI)
        {
            var success = true;
            var reply = "";
            InitFromConfigURL(!allowCredUI);
            using (Tracer.PNA.Block("DoGetDetails r={0} details={1}", this, requiredDetails))
            {
                var body = ctxs_NFUSE_HEADER +
                        "  <RequestAppData>\n    <Scope traverse=\"onelevel\"/>\n     <AppName>" + SecurityElement.Escape(r.IdWithinFarm) + "</AppName>\n" +
                        DetailsRequestFragment(requiredDetails) +
                       "    <ServerType>all</ServerType>\n" +
                       "    <ClientType>all</ClientType>\n";
                var footer = "  </RequestAppData>\n" + ctxs_NFUSE_FOOTER;
                {
                    Tracer.PNA.Trace("Do http request");
                    try
                    {
                        if (bSmartcardLogon)
                        {
                            // The smartcard path skips DoRequestOnce, so it inserts the empty
                            // Credentials element itself.
                            var request_xml = body + "<Credentials/>" + footer;
                            StringBuilder request = new StringBuilder(request_xml.Length + 1);
                            request.Append(request_xml);
                            Tracer.PNA.Trace("Do smartcard enumeration");
                            reply = CredManager.SmartcardSendAndReceiver(enumURL_smartcard, request);
                        }
                        else
                        {
                            reply = DoRequest(enumURL_integrated, enumURL_default, body, footer, allowCredUI, false);
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Trace(e.Message);
                        // After a send failure, processing continues with whatever reply holds,
                        // normally empty, so the LoadXml below also fails and is traced.
                        success = false;
                    }
                }
                InvalidateCacheFile();
                if (Config.LogCalls)
                {
                    Utils.DumpToFile(Config.SelfServiceAppDataFolder, "pnagent_details.log", reply);
                }
                Tracer.PNA.Trace("Start XML processing");
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    reply = RemoveNonXMLPrefix(reply);
                    doc.LoadXml(reply);
                    var appList = doc.GetElementsByTagName("AppData");

                    using (Tracer.PNA.Block("Process XML for applications"))
                    {
                        foreach (XmlElement resource in appList)
                        {
                            // Only AppData elements whose InName matches the resource exactly are
                            // applied.
                            if (GetValueFromElement(resource, "InName") == r.IdWithinFarm)
                            {
                                ProcessXMLReplyForResource(resource, r, requiredDetails);

                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Tracer.PNA.Error(e, "XML processing threw exception");
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Maps each single detail flag to the request lines that ask for it. The static
        /// constructor fills the table before any instance can build a request.
        /// </summary>
        private static Dictionary<PNADetails, string> ResourceDetails = new Dictionary<PNADetails, string>();
        static PNAgentClient()
        {
            ResourceDetails.Add(PNADetails.None, "");
            ResourceDetails.Add(PNADetails.BasicDetails, "    <DesiredDetails>defaults</DesiredDetails>\n");
            ResourceDetails.Add(PNADetails.AllIcons, "    <DesiredIconData size=\"48\"/>\n" +
                                                     "    <DesiredIconData size=\"32\"/>\n" +
                                                     "    <DesiredIconData size=\"16\"/>\n" +
                                                     "    <DesiredDetails>icon</DesiredDetails>\n");
            ResourceDetails.Add(PNADetails.Icon48, "    <DesiredIconData size=\"48\"/>\n");
            ResourceDetails.Add(PNADetails.Icon32, "    <DesiredIconData size=\"32\"/>\n");
            ResourceDetails.Add(PNADetails.Icon16, "    <DesiredIconData size=\"16\"/>\n");
            ResourceDetails.Add(PNADetails.RawIcon48, "    <DesiredIconData size=\"48\"/>\n");
            ResourceDetails.Add(PNADetails.RawIcon32, "    <DesiredIconData size=\"32\"/>\n");
            ResourceDetails.Add(PNADetails.RawIcon16, "    <DesiredIconData size=\"16\"/>\n");
            ResourceDetails.Add(PNADetails.LegacyIcon, "    <DesiredDetails>icon</DesiredDetails>\n");
            ResourceDetails.Add(PNADetails.FileTypes, "    <DesiredDetails>file-type</DesiredDetails>\n");
            ResourceDetails.Add(PNADetails.RadeOfflineMode, "    <DesiredDetails>rade-offline-mode</DesiredDetails>\n");
        }

        /// <summary>
        /// Builds the detail lines of a request from the flag set. For example,
        /// BasicDetails|RadeOfflineMode|RawIcon16 gives one icon-info line followed by the
        /// defaults, rade-offline-mode and 16-pixel icon lines, emitted in ascending order of flag
        /// value.
        /// </summary>
        private static String DetailsRequestFragment(PNADetails requiredDetails)
        {
            var ret = "";
            // When both 32-pixel flags are requested, the legacy icon request is dropped, since
            // those flags already cover a 32-pixel icon.
            if ((requiredDetails & (PNADetails.Icon32 | PNADetails.RawIcon32)) == (PNADetails.Icon32 | PNADetails.RawIcon32))
            {
                requiredDetails &= ~PNADetails.LegacyIcon;
            }
            // Any sized-icon flag adds a single icon-info line, however many sizes are requested.
            if ((requiredDetails & (PNADetails.Icon16 | PNADetails.Icon32 | PNADetails.Icon48 | PNADetails.Icon256 | PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48)) != 0)
            {
                ret += "    <DesiredDetails>icon-info</DesiredDetails>\n";
            }
            // This loop emits one request fragment per set flag, taking the lowest set bit each
            // time. d & (d - 1) clears the lowest bit, and XOR with d isolates it. For example,
            // d = 0b1010 gives withoutLowest = 0b1000 and lowest = 0b0010; then d becomes 0b1000
            // and the next pass yields 0b1000. Every single flag that can reach this loop must
            // have an entry in ResourceDetails, or the lookup throws KeyNotFoundException.
            var d = (uint)requiredDetails;
            while (d != 0)
            {
                var withoutLowest = d & (d - 1);
                var lowest = withoutLowest ^ d;
                var details = (PNADetails)lowest;
                var det = ResourceDetails[details];
                ret += det;
                d = d & ~lowest;
            }
            return ret;
        }

        /// <summary>
        /// Parse the data returned by the enumResources function.
        /// Return true if success
        /// </summary>
        private bool ProcessXMLReplyForResource(XmlElement e, PNAResource r, PNADetails requestedDetails)
        {
            // Copies one AppData element into r: type and state, then the basic fields when
            // requested, then icons, file types and offline mode. An exception returns false, and
            // any fields already set on r stay set.
            using (Tracer.PNA.Block(TraceKind.Verbose, "ProcessXMLReply for {0}", r))
            {
                var returnedDetails = PNADetails.None;
                try
                {

                    // GetChildByName accepts null, so a missing Details element simply leaves
                    // settings null and gives ResourceType.Unknown below.
                    var details = GetChildByName(e, "Details");
                    var settings = GetChildByName(details, "Settings");

                    //Set resource type + state
                    if (settings != null)
                    {
                        if (settings.GetAttribute("appisdisabled") == "true")
                        {
                            // The Disabled state is only ever added here, never removed.
                            r.State |= SubscriptionState.Disabled;
                        }
                        if (settings.GetAttribute("appisdesktop") == "true")
                        {
                            r.ResourceType = ResourceType.Desktop;
                        }
                        else
                        {
                            r.ResourceType = ResourceType.Application;
                        }
                    }
                    else
                    {
                        // When ContentSettings is found, settings now refers to it, so the folder,
                        // description and ContentAddress reads below come from that element.
                        settings = GetChildByName(details, "ContentSettings");
                        if (settings == null)
                        {
                            r.ResourceType = ResourceType.Unknown;
                        }
                        else
                        {
                            r.ResourceType = ResourceType.Content;
                        }
                    }

                    if ((requestedDetails & PNADetails.BasicDetails) == PNADetails.BasicDetails)
                    {
                        returnedDetails |= PNADetails.BasicDetails;  // We got what we asked for.
                        var InName = GetValueFromElement(e, "InName");
                        if (r.IdWithinFarm == null)
                        {
                            Tracer.PNA.Trace(TraceKind.Verbose, "ID={0}", InName);
                        }
                        // InName is assigned even when missing, which sets IdWithinFarm to null;
                        // the trace above fires only on the first assignment.
                        r.IdWithinFarm = InName;
                        r.FriendlyName = GetValueFromElement(e, "FName");
                        var haveDescription = false;
                        if (settings != null)
                        {
                            // Keeps the category list at most one entry long. A missing Folder
                            // clears it, a single entry is replaced only if it differs, and
                            // anything else is reset. For example, ["A","B"] with Folder "C"
                            // becomes ["C"].
                            var folder = GetValueFromElement(settings, "Folder");
                            if (folder == null)
                            {
                                r.PublishedCategories.Clear();
                            }
                            else if (r.PublishedCategories.Count == 1)
                            {
                                if (r.PublishedCategories[0] != folder)
                                {
                                    r.PublishedCategories[0] = folder;
                                }
                            }
                            else
                            {
                                r.PublishedCategories.Clear();
                                r.PublishedCategories.Add(folder);
                            }
                            r.StartmenuFolder = GetValueFromElement(settings, "AppInStartmenu");
                            XmlElement ae = GetChildByName(settings, "AppOnDesktop");
                            if (ae != null)
                            {
                                // GetAttribute returns an empty string when value is missing, and
                                // Convert.ToBoolean throws on an empty string. Such a resource
                                // fails to parse and is dropped by the enumeration.
                                r.ShowOnDesktop = Convert.ToBoolean(ae.GetAttribute("value"));
                            }
                            XmlElement ase = GetChildByName(settings, "AppInStartmenu");
                            if (ase != null)
                            {
                                r.ShowOnStartmenu = Convert.ToBoolean(ase.GetAttribute("value"));
                            }
                            // The parsed description provides the displayed text, the keywords
                            // that decide the recommended mode and client type, and the properties
                            // that carry the online prompt mode.
                            var parsedDescription = ParseDescription(GetValueFromElement(settings, "Description"));
                            r.Description = parsedDescription.CleanedDescription;
                            r.Recommended = ParseRecommendedModeFromKeywords(parsedDescription.Keywords);
                            r.ObrotroOnlinePromptMode = ParseObrotroOnlinePromptMode(parsedDescription.Properties);
                            r.Keywords = parsedDescription.KeywordAndPropertyString;
                            r.contentAddress = GetValueFromElement(settings, "ContentAddress");
                            // A client type implied by the keywords replaces the ClientType
                            // elements; those elements are read only when the keywords imply none.
                            var clientTypeFromKeywords = InstallAPI.ImpliedClientTypeFromKeywords(parsedDescription.Keywords);
                            if (clientTypeFromKeywords != null)
                            {
                                r.AddClientType(clientTypeFromKeywords);
                                haveDescription = true;
                            }
                        }
                        if (haveDescription == false)
                        {
                            // Only direct ClientType children of the AppData element are added.
                            for (var current = e.FirstChild; current != null; current = current.NextSibling)
                            {
                                if (current is XmlElement)
                                {
                                    if (((XmlElement)current).Name == "ClientType")
                                    {
                                        r.AddClientType(current.InnerText);
                                    }
                                }
                            }
                        }
                    }

                    // A usable image URL counts as all three standard icon sizes, while an ico URL
                    // counts as all three raw sizes.
                    var image = GetValueFromElement(details, "ImageURL");
                    if (image != null)
                    {
                        if (r.SetImageFromURL(image))
                        {
                            returnedDetails |= PNADetails.Icon48 | PNADetails.Icon32 | PNADetails.Icon16;
                        }
                    }
                    var ico = GetValueFromElement(details, "IcoURL");
                    if (ico != null)
                    {
                        if (r.SetIcoFromURL(ico))
                        {
                            returnedDetails |= PNADetails.RawIcon48 | PNADetails.RawIcon32 | PNADetails.RawIcon16;
                        }
                    }

                    foreach (XmlElement iconData in e.GetElementsByTagName("IconData"))
                    {
                        var data = iconData.InnerText;
                        // Int32.Parse throws if size or bpp is missing or not a number, which
                        // fails the whole resource. Icons of sizes other than 16, 32 and 48 are
                        // still passed to SetIcon but set no flags.
                        var size = Int32.Parse(iconData.GetAttribute("size"));
                        var bpp = Int32.Parse(iconData.GetAttribute("bpp"));
                        var format = iconData.GetAttribute("format");
                        if (r.SetIcon(data, size, bpp, format))
                        {
                            if (size == 32)
                            {
                                returnedDetails |= PNADetails.Icon32 | PNADetails.RawIcon32;
                            }
                            else if (size == 48)
                            {
                                returnedDetails |= PNADetails.Icon48 | PNADetails.RawIcon48;
                            }
                            else if (size == 16)
                            {
                                returnedDetails |= PNADetails.Icon16 | PNADetails.RawIcon16;
                            }
                        }
                    }
                    // The legacy Details/Icon element is applied only if no 32-pixel icon was set
                    // above. Its flags are recorded either way.
                    var legacyIcon = GetValueFromElement(e, "Details", "Icon");
                    if (legacyIcon != null)
                    {
                        if ((returnedDetails & PNADetails.Icon32) == 0)
                        {
                            r.SetIcon(legacyIcon);
                        }
                        returnedDetails |= PNADetails.Icon32 | PNADetails.RawIcon32 | PNADetails.LegacyIcon;
                    }

                    // GetElementsByTagName searches all descendants, so FileType elements are
                    // found at any depth below AppData.
                    foreach (XmlElement ft in e.GetElementsByTagName("FileType"))
                    {
                        returnedDetails |= PNADetails.FileTypes;
                        var name = ft.GetAttribute("name");
                        var desc = GetValueFromElement(ft, "Description");
                        var parms = GetValueFromElement(ft, "Parameters");
                        var f = new FileType(name, desc, parms);
                        foreach (XmlNode x in ft.GetElementsByTagName("FileExtension"))
                        {
                            f.Extensions.Add(new FileExtension(((XmlElement)x).InnerText));
                        }
                        r.AddFileType(f);
                    }
                    // When offline mode was requested but not returned, "none" is stored, so the
                    // field is never left null after such a request.
                    if ((requestedDetails & PNADetails.RadeOfflineMode) != 0)
                    {
                        r.RadeOfflineMode = GetValueFromElement(e, "RadeOfflineMode");
                        if (r.RadeOfflineMode == null)
                        {
                            r.RadeOfflineMode = "none";
                        }
                    }
                    // The requested flags, not the flags actually found, are passed on as checked
                    // on the network.
                    r.NoteCheckedOnNetwork(requestedDetails);
                    return true;
                }
                catch (Exception ex)
                {
                    Tracer.PNA.Error(ex, "Exception parsing resource details {0} ", r);
                    return false;
                }
            }
        }

        private static ParsedDescription ParseDescription(String rawDescription)
        {
            var parser = new DescriptionParser();
            return parser.ParseDescription(rawDescription);
        }

        private RecommendedMode ParseRecommendedModeFromKeywords(IEnumerable<string> keywords)
        {
            // "mandatory" must match exactly in case, while the recommended keywords match in any
            // case; for example, "featured" gives Recommended but "Mandatory" does not give
            // Mandatory. Mandatory wins when both apply.
            var isMandatory = Settings.TreatAsMandatory || (keywords != null && keywords.Contains("mandatory"));
            var isRecommended = keywords != null && keywords.ContainsAny(recommendedKeywords, StringComparer.OrdinalIgnoreCase);
            if(isMandatory)
            {
                return RecommendedMode.Mandatory;
            }
            
            if (isRecommended)
            {
                return RecommendedMode.Recommended;
            }
            return RecommendedMode.None;
        }

        private static readonly IEnumerable<string> recommendedKeywords = new[] { "Recommended", "Featured" };

        private static ObrotroOnlinePromptMode? ParseObrotroOnlinePromptMode(Properties descriptionFieldProperties)
        {
            // With no properties, an empty sequence is passed, so the parser always receives a
            // non-null input.
            var vals = descriptionFieldProperties != null
                ? descriptionFieldProperties.GetPropertyValues("ObrotroOnlinePromptMode") : Enumerable.Empty<String>();

            return ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(vals, Tracer.PNA);
        }

       

        /// <summary>
        /// Follows a path of names, taking at each step the first direct child element whose name
        /// matches exactly, with case. For example, Request, Enumeration, Location selects
        /// Request/Enumeration/Location. Null input or a missing step returns null; an empty path
        /// returns e itself.
        /// </summary>
        internal static XmlElement GetChildByName(XmlElement e, params String[] names)
        {
            if (e == null) { return null; }
            for (int i = 0; i < names.Length; i++)
            {
                bool found = false;
                for (var child = e.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child is XmlElement)
                    {
                        if (((XmlElement)child).Name == names[i])
                        {
                            e = (XmlElement)child;
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    return null;
                }
            }
            return e;
        }

        /// <summary>
        /// InnerText joins the text of all descendants. A missing element gives null, while an
        /// element that is present but empty gives "".
        /// </summary>
        private static string GetValueFromElement(XmlElement e, params String[] names)
        {
            e = GetChildByName(e, names);
            if (e == null) { return null; }
            return e.InnerText;
        }

        #endregion

        #region ProviderBase Implementation

        public override IProviderFactory Factory { get { return PNAProviderFactory.Static; } }

        public override String ID { get { return id; } }

        /// <summary>
        /// Writes to the store's key under the current user. When that key name is null or the key
        /// cannot be opened, the value is not saved and no error is raised.
        /// </summary>
        private void SaveStringToRegistry(String key, String value)
        {
            if (RegistryKeyUnderCU == null)
            {
                return;
            }

            using (var subkey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
            {
                if (subkey == null) { return; }
                subkey.SetValue(key, value);
            } // using (subkey)
        }


        /// <summary>
        /// The setter persists and raises the change event only when the name actually changes. The
        /// same holds for Description below.
        /// </summary>
        public override String FriendlyName
        {
            get { return farmName; }
            set
            {
                if (farmName != value)
                {
                    farmName = value;
                    SaveStringToRegistry("name", farmName);
                    NotifyPropertyChanged("FriendlyName");
                }
            }
        }

        public override String Description
        {
            get { return description; }
            set
            {
                if (description != value)
                {
                    description = value;
                    SaveStringToRegistry("description", description);
                    NotifyPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// On a change to Configured, the discovery handlers run once and are then removed, so they
        /// never run a second time. The new status is saved by its enum name.
        /// </summary>
        public override StoreConfigurationStatus StoreConfigurationStatus
        {
            get
            {
                return storeConfigurationStatus;
            }
            set
            {
                if (value != storeConfigurationStatus)
                {
                    storeConfigurationStatus = value;
                    if (value == StoreConfigurationStatus.Configured)
                    {
                        OnSuccessfulStoreDiscovery?.Invoke(this, new EventArgs());
                        OnSuccessfulStoreDiscovery = null;
                    }
                    SaveStringToRegistry("storeConfigurationStatus", storeConfigurationStatus.ToString());
                }
            }
        }

        /// <summary>
        /// The setter compares string forms, so setting the same URL again neither persists nor
        /// notifies. A malformed value throws UriFormatException from the Uri constructor.
        /// </summary>
        public override String ConfigURL
        {
            get { return configURL.ToString(); }
            set
            {
                if (configURL == null || value != configURL.ToString())
                {
                    configURL = new Uri(value);
                    SaveStringToRegistry("configUrl", configURL.ToString());
                    NotifyPropertyChanged("ConfigURL");
                }
            }
        }

        public override bool IsDiscoveredByEmail { get; set; }

        /// <summary>
        /// A changed service record id is saved and the settings are reloaded, since they are read
        /// from the store's registry key.
        /// </summary>
        public override String ServiceRecordId
        {
            get { return StoreId; }
            set
            {
                if (value != StoreId)
                {
                    StoreId = value;
                    SaveStringToRegistry("serviceRecordId", value);
                    ReInitSettings();
                }
            }
        }

        public override String UserName { get; set; }
        public override String UserGuid { get; set; }
        public override String StoreGuid { get; set; }
        
        private bool _enabledByAdmin = true;
        /// <summary>
        /// Enabled is computed from this flag and EnabledUserOverride, so the change event fires
        /// only when the combined value actually flips.
        /// </summary>
        public override bool EnabledByAdmin
        {
            get { return _enabledByAdmin; }
            set
            {
                if (_enabledByAdmin != value)
                {
                    bool oldEnabled = Enabled;
                    _enabledByAdmin = value;
                    SaveStringToRegistry("enabledByAdmin", _enabledByAdmin.ToString());
                    if (oldEnabled != Enabled)
                    {
                        NotifyPropertyChanged("Enabled");
                    }
                }
            }
        }

        private Boolean? _enabledUserOverride;
        /// <summary>
        /// A null override is saved as an empty string, since Nullable ToString gives "" when there
        /// is no value; CreatePNAgentClient writes the same empty value for a new store.
        /// </summary>
        public override Boolean? EnabledUserOverride
        {
            get { return _enabledUserOverride; }
            set
            {
                if (_enabledUserOverride != value)
                {
                    bool oldEnabled = Enabled;
                    _enabledUserOverride = value;
                    SaveStringToRegistry("enabledUserOverride", _enabledUserOverride.ToString());
                    if (oldEnabled != Enabled)
                    {
                        NotifyPropertyChanged_NoCheck("Enabled");
                    }
                }
            }
        }

        private string configuredByAdministrator;

        public override string ConfiguredByAdministator
        {
            get
            {
                // When the install-time configuration lists this store, "CLI" is reported instead
                // of the stored value.
                if(Config.IsStoreAdminConfiguredAtInstall(FriendlyName, configURL))
                {
                    return "CLI";
                }
                else
                {
                    return configuredByAdministrator;
                }                
            }
            set 
            {
                if (value != configuredByAdministrator)
                {
                    configuredByAdministrator = value;
                    SaveStringToRegistry("ConfiguredByAdministrator", value);
                }
            }
        }

        /// <summary>
        /// Reading this creates the credential manager if needed, so it can load the configuration
        /// as a side effect.
        /// </summary>
        public Boolean GotCredentials
        {
            get
            {
                var credManager = this.cred;
                return credManager != null && credManager.CredentialType != CredentialType.Unavailable;
            }
        }

        public override void Reset(bool clearPersistentCaches)
        {
            base.Reset(clearPersistentCaches);
            cred.ScrubCredentials(true, false);
        }

        protected override void ReInitSettings()
        {
            config.ReInit(RegistryKeyUnderCU + @"\Properties");
        }

        #region GetCredentials

        /// <summary>
        /// Runs func on the dispatcher's thread when there is one, otherwise inline, and hands back
        /// its typed result.
        /// </summary>
        private T ShowUI<T>(IDispatcher dispatcher, Func<T> func)
        {
            if (dispatcher == null)
            {
                return func();
            }
            return (T)dispatcher.Invoke(func);
        }

        private void LoginMessage(IDispatcher dispatcher, String message, MessageBoxImage icon)
        {
            ShowUI(dispatcher, () => MessageBoxProvider.ShowTopMost(message, MessageBoxButton.OK, icon));
        }

        /// <summary>
        /// Prompts until the user cancels or the credentials validate. The first round shows no
        /// error message, since the failure that led here was already reported by the caller; later
        /// rounds show one for the new failure before prompting. For example, a wrong password
        /// twice gives a prompt, then a BadCredentials message and a second prompt. A
        /// non-credential error shows the generic login failure and returns NewValidationRequired.
        /// </summary>
        private CredChangeStatus GetCredentials(CredentialsFailure credentialsProblem, IDispatcher dispatcher)
        {
            using (Tracer.PNA.Block("GetCredentials ID={0} credentialsProblem={1}", ID, credentialsProblem))
            {
                // With no credential manager, NotAvailable is returned, and DoRequest turns that
                // into "No available login methods".
                if (cred == null)
                {
                    return CredChangeStatus.NotAvailable;
                }
                var problem = credentialsProblem;
                var initial = true;
                // loop funnily enough has two exit paths, cancel or complete.
                while (true)
                {
                    CredChangeStatus result;
                    switch (problem)
                    {
                        case CredentialsFailure.NoCredentials:      // sso
                            result = ShowUI(dispatcher, () => cred.PromptUser());
                            break;
                        case CredentialsFailure.PasswordExpired:
                            // With password change disabled, an expired password only gets a plain
                            // prompt, with the not-allowed message shown from the second round on.
                            // Otherwise the user is told and asked for a new password.
                            if (changePasswordMethod == ChangePasswordMethod.None)
                            {
                                if (!initial)
                                {
                                    LoginMessage(dispatcher, CommonResource.PasswordExpiredChangePasswordNotAllowed, MessageBoxImage.Error);
                                }
                                result = ShowUI(dispatcher, () => cred.PromptUser());
                            }
                            else
                            {
                                LoginMessage(dispatcher, CommonResource.PasswordExpiredChangePassword, MessageBoxImage.Information);
                                result = ShowUI(dispatcher, () => cred.PromptForNewPassword());
                            }
                            break;
                        default:
                            if (!initial)
                            {
                                // If the token is not set, we show a generic message
                                string localizedMessage =
                                    CommonResource.ResourceManager.GetString("LoginFailed" + problem) ??
                                    string.Format(CommonResource.LoginFailure, BrandingHelper.BrandingHelper.BrandName);
                                LoginMessage(dispatcher, localizedMessage, MessageBoxImage.Error);
                            }
                            result = ShowUI(dispatcher, () => cred.PromptUser());
                            break;
                    }
                    initial = false;
                    if (result == CredChangeStatus.NewValidationRequired)
                    {
                        Tracer.PNA.Trace("User cancelled login");
                        return result;
                    }
                    try
                    {
                        // Validation runs with prompting off, so a failure comes back here as a
                        // CommsError instead of opening a nested prompt loop.
                        ValidateCredentials(false);
                        Tracer.PNA.Trace("User supplied valid credentials");
                        return CredChangeStatus.UpdatedAndValidated;
                    }
                    catch (CommsError e)
                    {
                        if (e.UpdateCredentialsAndRetry)
                        {
                            // Another credential failure starts a new round with that failure's
                            // message and prompt.
                            problem = e.CredentialsProblem;
                        }
                        else
                        {
                            Tracer.PNA.Error(e, "Exception thrown");
                            LoginMessage(dispatcher, String.Format(CommonResource.LoginFailure, BrandingHelper.BrandingHelper.BrandName), MessageBoxImage.Error);
                            return CredChangeStatus.NewValidationRequired;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Error(e, "Exception thrown");
                        LoginMessage(dispatcher, String.Format(CommonResource.LoginFailure, BrandingHelper.BrandingHelper.BrandName), MessageBoxImage.Error);
                        return CredChangeStatus.NewValidationRequired;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Discards the stored credentials through the credential manager; keepUsername decides
        /// whether the user name survives. Nothing happens when no manager can be created.
        /// </summary>
        public override void FlushCredentials(Boolean keepUsername)
        {
            var credManager = this.cred;
            if (credManager != null)
            {
                credManager.ScrubCredentials(true, keepUsername);
            }
        }

        protected override IList<IResource> GetResources(Boolean allowCredUi)
        {
            return EnumResources(allowCredUi);
        }

        /// <summary>
        /// Keeps this instance and takes the name, config URL and enabled flags from the newer one.
        /// A new config URL resets ReadConfigURL, so the next InitFromConfigURL reloads. Either
        /// change disposes the credential manager so it is rebuilt. The enabled flags go through
        /// their setters, which persist them and raise change events.
        /// </summary>
        public override IProvider MergeChanges(IProvider newVersion)
        {
            if (newVersion is PNAgentClient)
            {
                var pnanewVersion = (PNAgentClient)newVersion;
                var needClear = false;
                if (farmName != pnanewVersion.FriendlyName)
                {
                    farmName = pnanewVersion.FriendlyName;
                    NotifyPropertyChanged("FriendlyName");
                    needClear = true;
                }

                if (pnanewVersion.configURL != configURL)
                {
                    configURL = pnanewVersion.configURL;
                    NotifyPropertyChanged("ConfigURL");
                    ReadConfigURL = ConfigMode.None;
                    needClear = true;
                }

                EnabledByAdmin = pnanewVersion.EnabledByAdmin;
                EnabledUserOverride = pnanewVersion.EnabledUserOverride;
                if (needClear && _cred != null)
                {
                    _cred.Dispose();
                    _cred = null;
                }
                return this;
            }
            return base.MergeChanges(newVersion);
        }


        /// <summary>
        /// Gives the server resource the local raw image file. An offline-capable resource is
        /// marked not offline when the installer's registry entry for the local copy reports false.
        /// </summary>
        protected override void MergeLocalResource(IResource rr, IResource ll)
        {
            var pnarr = rr as PNAResource;
            if (pnarr != null)
            {
                var localResource = ll as LocalResource;
                if (localResource != null)
                {
                    //Use the local raw image bytes when displaying the start menu
                    pnarr.RegisterLocalImageFile(localResource.RawImageFile);
                }
                if (pnarr.SupportsOfflineUse && Env.Installer.GetRadeDeployApp_ByReg(ll.LocalRegistryKey)==false)
                {
                    //don't overwrite a must-install setting from reg.
                    Tracer.PNA.Trace("Note offline capable server app is marked as not-offline on client");
                    pnarr.SupportsOfflineUse = false;
                }
            }
            base.MergeLocalResource(rr, ll);
        }

        /// <summary>
        /// Only this provider's own PNAResources are written to the cache; anything else is
        /// skipped.
        /// </summary>
        protected override void CacheResourceToXml(XmlElement parent, IResource r)
        {
            if (r is PNAResource && r.Provider == this)
            {
                var x = Utils.AppendChild(parent, "resource");
                ((PNAResource)r).SaveServerStateToXml(x);
            }
        }

        /// <summary>
        /// The cache version combines the type name with the running assembly's version, so a cache
        /// written by a different build gets a different version string.
        /// </summary>
        protected override String CachingFileVersion()
        {
            return GetType().Name + "-" + Assembly.GetExecutingAssembly().GetName().Version;
        }

        protected override IResource RestoreResourceFromXml(XmlElement el)
        {
            return new PNAResource(this, el);
        }

        #endregion

        #region 3.0 in CWA

        /// <summary>
        /// Requests a launch file that reconnects to one existing session. The request names the
        /// session's resource, host id and session id, plus this machine's name and address, and is
        /// sent to the launch URLs. Only the reply's length is traced, never its content.
        /// </summary>
        private string GetICAReconnectFile(Session sess, bool allowCredUI, out String url, bool isRequestForPreLaunch)
        {
            InitFromConfigURL(!allowCredUI);

            string ret = null;
            var header = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<!DOCTYPE PNAgentResourceRequest SYSTEM \"NFuse.dtd\"[]>\n" +
                "  <PNAgentResourceRequest>\n" +
                "  <Resource>" + SecurityElement.Escape(sess.inName) + "</Resource>\n" +
                "    <ClientType>ica30</ClientType>\n" +
                "    <HostId type=\"ima-host-id\">" + sess.hostId + "</HostId>" +
                "    <SessionId>" + sess.Id + "</SessionId>" +
                "    <ClientName>" + Environment.MachineName + "</ClientName>\n";
            // The client address is sent only when one is found.
            var ipAddress = HostIPAddr.GetClientIPAddress();
            if (!String.IsNullOrWhiteSpace(ipAddress))
                header += "    <ClientAddress>" + ipAddress + "</ClientAddress>\n";

            var body = "   <ICA_Options>\n" +
                "    <ICA_TemplateFile>default.ica</ICA_TemplateFile>\n" +
                "   </ICA_Options>\n" +
                " </PNAgentResourceRequest>\n";

            if (bSmartcardLogon)
            {
                var szRequest = header + body;
                StringBuilder request = new StringBuilder(szRequest.Length + 1);
                request.Append(szRequest);
                try
                {
                    Tracer.PNA.Trace("Do Smartcard Launch");
                    ret = CredManager.SmartcardSendAndReceiver(launchURL_smartcard, request);
                }
                catch (Exception exc)
                {
                    Tracer.PNA.Trace(exc.Message);
                }
            }
            else
            {
                ret = DoRequest(launchURL_integrated, launchURL_default, header, body, allowCredUI, isRequestForPreLaunch);
            }
            // An HTML page in place of a launch file is turned into a WebException, which
            // ReconnectUserSessions counts as a failed session.
            if (ret.StartsWith("<!DOCTYPE html"))
            {
                throw new WebException("Unexpected invalid respose from the server. Content was HTML.");
            }
            url = bSmartcardLogon ? launchURL_smartcard.ToString() : launchURL_default.ToString();
            using (Tracer.PNA.Block("GetICAReconnectFile"))
            {
                Tracer.PNA.Trace("Reply is:");
                Tracer.PNA.Trace("{0} characters (content not logged)", ret.Length);
            }
            return ret;        
        }

        /// <summary>
        /// Lists sessions for the allowed states and launches a reconnection file for each.
        /// FoundInternalApp takes precedence, and Failed is returned only when every listed session
        /// failed. For example, three sessions with three failures give Failed, while two sessions
        /// with one skipped and one failed give TryToProceedWithReconnection, because skipped
        /// sessions are not counted as failures.
        /// </summary>
        public override ReconnectStatus ReconnectUserSessions(bool allowCredUi, String internalAppToLookFor)
        {
            using (Tracer.PNA.Block("ReconnectUserSessions"))
            {
                bool foundInternalApp = false;
                int failures = 0;
                if (!Config.SupportWorkspaceControl)
                {
                    Tracer.PNA.Trace("ReconnectUserSessions: Workspace control is not enabled");
                    return ReconnectStatus.Failed;
                }
                var sessionType = ProviderBase.SessionState.All;
                // Without the reconnect-all setting, only disconnected sessions are requested.
                if (!Config.WorkspaceControlReconnectAll)
                {
                    sessionType = ProviderBase.SessionState.DisconnectedOnly;
                    Tracer.PNA.Trace("Reconnecting only disconnected sessions");
                }

                IList<PNAgentClient.Session> sessList;
                var reconnectResult = GetAvailableSessions(allowCredUi, sessionType, out sessList);
                // Any status other than TryToProceedWithReconnection comes from
                // GetAvailableSessions, which leaves sessList null in those cases, so it must
                // return before the list is used.
                if (reconnectResult != ReconnectStatus.TryToProceedWithReconnection)
                {
                    return reconnectResult;
                }

                if (Config.FastConnectAPISupportEnabled)
                {
                    FastConnectAPISupport.FastConnectSupport.InitialiseFcIsReconnectInProgressSessionSupport(sessList.Count);
                }

                Tracer.PNA.Trace("SessionList contains:");
                foreach (var sess in sessList)
                {
                    Tracer.PNA.Trace("SessionId = {0}", sess.Id);
                    Tracer.PNA.Trace("    inName = {0}", sess.inName);
                    Tracer.PNA.Trace("    hostId = {0}", sess.hostId);
                    try
                    {
                        // Sessions whose resource the passthrough helper does not allow are
                        // skipped without counting as failures.
                        if (!mstate.PassthroughHelper.IsAppLaunchAllowed(sess.inName))
                            continue;

                        // Launch time is the number of milliseconds since the Unix epoch in UTC,
                        // formatted with no decimals.
                        TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1));
                        var launchTime = String.Format("{0:0}", t.TotalMilliseconds);
                        var urlExtra = String.Empty;
                        var icafileContent = GetICAReconnectFile(sess, allowCredUi, out urlExtra, false);
                        var launcher = ICALauncherFactory.GetICALauncher(ICALauncherFactory.ICALauncherType.Selfservice);

                        // Only the file content and launch time are filled in; every other context
                        // field is an empty string.
                        LauncherContext context = new LauncherContext();
                        context.Content = icafileContent;
                        context.CmdLine = string.Empty;
                        context.StoreURL = string.Empty;
                        context.StoreSR = string.Empty;
                        context.Username = string.Empty;
                        context.LaunchTime = launchTime;
                        context.FileLocation = string.Empty;                        
                        launcher.PrepareICA(context);

                        // Each reconnection launch gets its own transaction id.
                        var transactionId = Guid.NewGuid().ToString();
                        Tracer.PNA.Trace("TransactionId created in PNAgent: {0}", transactionId);

	                    launcher.Launch(urlExtra, transactionId);

                        var internalAppName = ICALaunchUtils.GetInternalNameFromICAFileContent(icafileContent);

                        // Checks for the internal application only until it has been found once,
                        // using an exact string match on the name taken from the launch file.
                        if (!foundInternalApp && internalAppToLookFor != null && internalAppName != null)
                        {
                            if (internalAppToLookFor == internalAppName)
                            {
                                Tracer.PNA.Trace("Found internalApp: {0}", internalAppToLookFor);
                                foundInternalApp = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.PNA.Error(e, "Error launching the ICA file");
                        failures++;
                    }
                }

                if (foundInternalApp)
                {
                    return ReconnectStatus.FoundInternalApp;
                }

                if ((failures == sessList.Count && failures > 0))
                {
                    return ReconnectStatus.Failed;
                }

                return ReconnectStatus.TryToProceedWithReconnection;
            }
        }

        public override void ShowReconnectionPrompt()
        {
            
        }

        /// <summary>
        /// The display name comes from the credential manager, which the cred property may have to
        /// create first; the email address is always empty.
        /// </summary>
        public override UserInfo GetUserInfo(bool allowCredUi)
        {
            return new UserInfo()
                   {
                       DisplayName = cred.UserName,
                       EmailAddress = String.Empty
                   };
        }

        /// <summary>
        /// Sends a reconnect-session request and collects one Session per AppData element in the
        /// reply. SessionType tags follow the requested state: All sends both disconnected and
        /// active, DisconnectedOnly only disconnected, ActiveOnly only active. A CommsError with an
        /// Unknown credential failure, such as a cancelled prompt, gives PresentLoginPrompt; any
        /// other CommsError gives Failed, with sessions set to null in both cases.
        /// </summary>
        public ReconnectStatus GetAvailableSessions(bool allowCredUi, SessionState sessionType, out IList<Session> sessions)
        {
            IList<Session> sessList = new List<Session>();

            using (Tracer.PNA.Block("GetAvailableSessions"))
            {
                InitFromConfigURL(!allowCredUi);

                String reply = "";
                var body = ctxs_NFUSE_HEADER +
                    "  <RequestReconnectSessionData>\n";

                body += "    <ClientName>" + Environment.MachineName + "</ClientName>\n";
                var ipAddress = HostIPAddr.GetClientIPAddress();
                if (!String.IsNullOrWhiteSpace(ipAddress))
                    body += "    <ClientAddress>" + ipAddress + "</ClientAddress>\n";
                if (sessionType == SessionState.All || sessionType == SessionState.DisconnectedOnly)
                    body += "    <SessionType>disconnected</SessionType>\n";
                if (sessionType == SessionState.All || sessionType == SessionState.ActiveOnly)
                    body += "    <SessionType>active</SessionType>\n";

                body += "    <ServerType>win32</ServerType>\n";
                var footer = "  </RequestReconnectSessionData>\n" + ctxs_NFUSE_FOOTER;
                {
                    Tracer.PNA.Trace("Do http request");
                    try
                    {
                        // A smartcard send error is only traced, which leaves reply empty; parsing
                        // then fails and the method returns an empty list with
                        // TryToProceedWithReconnection.
                        if (bSmartcardLogon)
                        {
                            var request_xml = body + footer;
                            StringBuilder request = new StringBuilder(request_xml.Length + 1);
                            request.Append(request_xml);
                            try
                            {
                                Tracer.PNA.Trace("Do smartcard reconnect");
                                reply = CredManager.SmartcardSendAndReceiver(reconnectURL_smartcard, request);
                            }
                            catch(Exception exc)
                            {
                                Tracer.PNA.Trace(exc.Message);
                            }
                        }
                        else
                        {
                            reply = DoRequest(reconnectURL_integrated, reconnectURL_default, body, footer, allowCredUi, false);
                        }
                    }
                    catch (CommsError e)
                    {
                        sessions = null;
                        if (e.CredentialsProblem == CredentialsFailure.Unknown)
                        {
                            return ReconnectStatus.PresentLoginPrompt;
                        }
                        else
                        {
                            return ReconnectStatus.Failed;
                        }
                    }

                    using (Tracer.PNA.Block("XML handling"))
                    {
                        try
                        {
                            var doc = new XmlDocument();
                            doc.XmlResolver = null;
                            reply = RemoveNonXMLPrefix(reply);
                            doc.LoadXml(reply);
                            Tracer.PNA.Trace("loaded xml");
                            foreach (XmlElement resourcelist in doc.GetElementsByTagName("AppDataSet"))
                            {
                                var appList = resourcelist.GetElementsByTagName("AppData");
                                Tracer.PNA.Trace("got AppData");
                                foreach (XmlElement resource in appList)
                                {
                                    // Missing elements give null values, and the three-argument
                                    // Session constructor stores them as they are, without the
                                    // property setters that replace null with "".
                                    var SessionId = GetValueFromElement(resource, "SessionId");
                                    var InName = GetValueFromElement(resource, "InName");
                                    var HostId = GetValueFromElement(resource, "HostId");

                                    var sess = new Session(SessionId, InName, HostId);
                                    sessList.Add(sess);
                                }
                            }
                            Tracer.PNA.Trace("finished processing reply");
                        }
                        catch (Exception e)
                        {
                            Tracer.PNA.Error(e, "PNAgentClient XML handling threw exception");
                        }
                    }
                }
            }
            sessions = sessList;
            return ReconnectStatus.TryToProceedWithReconnection;
        }

        #endregion

        /// <summary>
        /// Plain holder for one reconnectable session. The parameterless constructor and the
        /// setters keep every field non-null by storing "" in place of null.
        /// </summary>
        public class Session
        {
            private String _Id;
            private String _inName;
            private String _hostId;

            public Session() 
            {
                _Id = "";
                _inName = "";
                _hostId = "";
            }
            public Session(String SessionId, String inName, String hostId)
            {
                _Id = SessionId;
                _inName = inName;
                _hostId = hostId;
            }
            public String Id
            {
                get
                {
                    return _Id; 
                }
                set
                {
                    if (value == null)
                    {
                        _Id = ""; 
                    }
                    else
                    {
                        _Id = value;
                    }
                }
            }
            public String inName
            {
                get
                {
                    return _inName;
                }
                set
                {
                    if (value == null)
                    {
                        _inName = "";
                    }
                    else
                    {
                        _inName = value;
                    }
                }
            }
            public String hostId
            {
                get
                {
                    return _hostId;
                }
                set
                {
                    if (value == null)
                    {
                        _hostId = "";
                    }
                    else
                    {
                        _hostId = value;
                    }
                }
            }
        }

        #region stuff to interact with the server.

        /// <summary>
        /// Where the current configuration came from; InitFromConfigURL compares this with its
        /// allowCache argument.
        /// </summary>
        internal enum ConfigMode
        {
            None,
            Cached,
            Network
        }

        /// <summary>
        /// Builds a provider from its registry key with defaults: enabledByAdmin true,
        /// ConfiguredByAdministrator "False", an empty description and status Configured. Any
        /// exception, for example an unparsable enabledByAdmin value or a missing configUrl (which
        /// leaves configURL null so that reading Scheme throws), is traced and gives null. A config
        /// URL whose scheme the factory rejects also gives null.
        /// </summary>
        internal static PNAgentClient LoadPNAgentClient(IGlobalState state, IRegistryKey key)
        {
            try
            {
                var ret = new PNAgentClient(state, key)
                                {
                                    id = key.Name.SubStringAfterLast('\\'),
                                    configURL = newUri(GetStringValueFromRegistry(key, "configUrl", null)),
                                    farmName = GetStringValueFromRegistry(key, "name", null),
                                    _enabledUserOverride = GetStringValueFromRegistry(key, "enabledUserOverride", null).ParseTriState(),
                                    _enabledByAdmin = Boolean.Parse(GetStringValueFromRegistry(key, "enabledByAdmin", Boolean.TrueString)),
                                    configuredByAdministrator = GetStringValueFromRegistry(key, "ConfiguredByAdministrator", "False"),
                                    description = GetStringValueFromRegistry(key, "description", ""),
                                    storeConfigurationStatus = GetEnumValueFromRegistry(key, "storeConfigurationStatus", StoreConfigurationStatus.Configured),
                                    StoreId = GetStringValueFromRegistry(key, "serviceRecordId", null)
                                };
                if (!PNAProviderFactory.ValidScheme(ret.configURL.Scheme))
                {
                    return null;
                }
                return ret;
            }
            catch (Exception e)
            {
                Tracer.PNA.Error(e, "While loading provider from key {0}", key);
                return null;
            }
        }

        /// <summary>
        /// Registry values that are not strings come back as null because of the as-cast.
        /// </summary>
        private static String GetStringValueFromRegistry(IRegistryKey parent, String valueName, String defaultResult)
        {
            return parent.GetValue(valueName, defaultResult) as String;
        }

        private static StoreConfigurationStatus GetEnumValueFromRegistry(IRegistryKey parent, String valueName, StoreConfigurationStatus defaultResult)
        {
            StoreConfigurationStatus result = defaultResult;
            // When the value is missing, the default's own name is read back and parsed, so a
            // missing value yields defaultResult.
            Enum.TryParse(parent.GetValue(valueName, defaultResult.ToString()).ToString(), out result);
            return result;
        }

        /// <summary>
        /// Writes the initial registry values and then loads the provider through the same path
        /// used at startup, so new and existing stores are built the same way. The key must end up
        /// with a valid config URL scheme, or null is returned.
        /// </summary>
        internal static PNAgentClient CreatePNAgentClient(IGlobalState state, IRegistryKey key, String farmName, Uri configURL, String configuredByAdministrator)
        {
            key.SetValue("name", farmName);
            key.SetValue("type", "PNA");
            key.SetValue("configUrl", configURL.ToString());
			key.SetValue("ConfiguredByAdministrator", configuredByAdministrator);
            key.SetValue("enabledByAdmin", Boolean.TrueString);
            key.SetValue("enabledUserOverride", "");
            key.SetValue("description", "");
          
            return LoadPNAgentClient(state, key);
        }

		#endregion

        /// <summary>
        /// Asks the native side for the primary store only when registered. Failures and the
        /// unregistered case are traced and leave the buffer untouched, so callers see an empty
        /// buffer as no primary store.
        /// </summary>
        internal static void GetPrimaryStore(StringBuilder primaryStoreID, int size)
        {
            if (Config.RegisteredWithReceiver)
            {
                try
                {
                    NativeMethods.GetPrimaryStore(primaryStoreID, size);
                }
                catch (Exception e)
                {
                    Tracer.Misc.Error(e, "Error in AppReceiverShim SSP GetPrimaryStore");
                }
            }
            else
            {
                Tracer.Misc.Error("SSP not registered with Receiver");
            }
        }

        /// <summary>
        /// These values are stored as DWORD numbers under SmartcardRemovalAction, so they must keep
        /// their numbers.
        /// </summary>
        internal enum SmartcardRemovalAction
        {
            NoAction = 0,
            DisconnectSession = 1,
            LogoffSession = 2
        }

        /// <summary>
        /// Writes the action directly on the store's key, not under Properties. Nothing is written
        /// when that key cannot be opened.
        /// </summary>
        private void setSmartcardRemovalAction(SmartcardRemovalAction action)
        {
            using (var subkey = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
            {
                if (subkey != null)
                {
                    subkey.SetValue("SmartcardRemovalAction",
                        (int)action,
                        RegistryValueKind.DWord
                        );
                    Tracer.Misc.Trace("Smartcard removal policy is {0}", action);
                    subkey.Close();
                }
            }
        }
    }
}
