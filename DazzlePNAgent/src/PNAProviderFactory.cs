namespace Dazzle.PNAgent
{
    using System;
    using Dazzle.BaseClassLibrary;
    using Dazzle.BaseClassLibrary.Registry;
    using Dazzle.Logger;
    using Dazzle.Model;
    using Microsoft.Win32;
    using System.Net;
    using Dazzle.Model.Authentication;

    /// <summary>
    /// Factory that creates the PNAgent Provider.
    /// </summary>
    /// 

    public class PNAProviderFactory : IProviderFactory
    {
        public const string PROVIDER_TYPE = "PNA";
        /// <summary>
        /// Static and overwritten by each construction, so the last InitStaticReference call
        /// decides the connection for all users.
        /// </summary>
        public static IAuthManagerConnection AuthConnection;

        /// <summary>
        /// Constructor. Hidden.
        /// </summary>
        private PNAProviderFactory(IAuthManagerConnection authManagerConnection) { AuthConnection = authManagerConnection; }

        /// <summary>
        /// Suffix to add to bare urls.
        /// </summary>
        private const string PNAUrlSuffix = @"/Obrotro/PNAgent/config.xml";
        
        /// <summary>
        /// Singleton.
        /// </summary>
        public static PNAProviderFactory Static { get; private set; }

        /// <summary>
        /// Must run before Static is used; until then Static is null.
        /// </summary>
        public static void InitStaticReference(IAuthManagerConnection authManagerConnection)
        {
            Static = new PNAProviderFactory(authManagerConnection);
        }
    
        #region IProviderFactory Members

        /// <summary>
        /// Load from the registry key
        /// </summary>
        /// <param name="mstate">The global state</param>
        /// <param name="key">A provider-specific registry key</param>
        /// <returns>Created provider</returns>
        public IProvider Load(IGlobalState mstate, RegistryKey key)
        {
            object type = key.GetValue("type", null);

            // Entries without a string "type" equal to "PNA" belong to other factories, so null
            // lets the caller try another.
            if(type != null && type is string && (string)type == PROVIDER_TYPE)
            {
                return PNAgentClient.LoadPNAgentClient(mstate, LiveRegistryKey.Wrap(key));
            }

            return null;
        }
        
        /// <summary>
        /// Create a new provider given a user-specified name and url
        /// </summary>
        /// <param name="state">The global state</param>
        /// <param name="parentKey">The registry key to create the provider key under.</param>
        /// <param name="name">The name that the user gave for his portal.</param>
        /// <param name="configUrl">The url that the user entered.</param>
        /// <param name="fromAdmin">A string that identifies who the provider was created from.</param>
        /// <returns>The provider created</returns>
        public IProvider Create(IGlobalState state, RegistryKey parentKey, string name, string configUrl, string fromAdmin, bool isCloudAccount =  false, bool isCustomPortal = false, bool isDiscoveredByEmail = false, string email = "")
        {
            // Custom portals are not handled by this factory; null tells the caller no provider
            // was made.
            if(isCustomPortal){
                return null;
            }
            using (Tracer.PNA.Block("PNAProviderFactoryCreate name={0} configURL={1} parentKey={2}", name, configUrl, parentKey))
            {
                if (!ValidateURLFormat(configUrl))
                    return null;

                Uri url = new Uri(configUrl);
                string subName = Utils.StoreIdFromStoreName(name);

                string providerKeyName = subName;
                int n = 0;
                string[] existingProviders = parentKey.GetSubKeyNames();
                System.Collections.Generic.IList<String> existingProvidersL = new System.Collections.Generic.List<string>();
                foreach(string prov in existingProviders)
                    existingProvidersL.Add(prov.ToLower());

                // The names are compared lowercased, as registry key names are case-insensitive: a
                // name "Store" taken as "store" and "store1" ends up as "Store2".
                while (existingProvidersL.Contains(providerKeyName.ToLower()))
                {
                    n++;
                    providerKeyName = subName + n.ToString();
                }
                
                // CreateSubKey opens the key if it already exists, so the loop above is what keeps
                // entries from sharing a key.
                using (RegistryKey dataKey = parentKey.CreateSubKey(providerKeyName))
                {
                    Tracer.PNA.Trace("Create site at regkey {0}", dataKey == null ? null : dataKey.ToString());
                    return PNAgentClient.CreatePNAgentClient(state, LiveRegistryKey.Wrap(dataKey), name, url, fromAdmin);
                }
            }
        }

        /// <summary>
        /// Does the configURL look like it is trying to refer to a PNA config using the default URL format.
        /// doesn't go over the network.
        /// </summary>
        /// <param name="configURL">url to check</param>
        /// <returns>true if url looks like a PN Agent URL</returns>
        public bool ValidateURLFormat(string configURL)
        {
            try
            {
                if (configURL == null)
                    return false;

                Uri url;
                try
                {
                    url = new Uri(configURL);
                }
                catch (System.Exception)
                {
                    return false;
                }
                if (!ValidScheme(url.Scheme))
                    return false;

                // Only the last path segment is checked, case-insensitively; a host-only URL has
                // segment "/" and fails, unlike in ConvertToPNAUrl.
                if (url.Segments[url.Segments.Length - 1].EndsWith(@".xml", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                
                return false;
            }
            catch (System.Exception)
            {
                // if there are any exceptions, the function should return false
                return false;
            }
        }

        /// <summary>
        /// Validate a configURL entered by a user.
        /// This goes over the network, attempts to download and parse the config file will be attempted.
        /// Additional errors checks may be performed.
        /// The actualUrlValidated parameter is set to the URL that was tried, if there was a network error.
        /// </summary>
        /// <param name="configURL">URL entered by the user, of the form hostname, or http://hostname, or https://hostname,
        /// or hostname/Obrotro/PNAgent/config.xml, or http://hostname/whatever.xml, etc.</param>
        /// <param name="actualUrlValidated">The URL that was actually tried, if there was an error, will be set to the full URL.</param>
        /// <param name="useNetwork">Should this use the network, or not</param>
        /// <returns>Validation status</returns>
        public ValidateURLStatus ValidateURLEnteredByUser(string configURL, out string actualUrlValidated, bool useNetwork)
        {
            using (Tracer.Misc.Block("ValidateURLEnteredByUser {0}", configURL))
            {
                actualUrlValidated = configURL;
                try
                {
                    // When PNA stores are not supported every entered URL is rejected here, even
                    // though ValidScheme would still accept "file".
                    if (!Config.SupportPNAStores)
                        return ValidateURLStatus.InvalidURL;

                    Uri pnaUrl = ConvertToPNAUrl(configURL);
                    if (pnaUrl == null)
                        return ValidateURLStatus.InvalidURL;

                    // Set before any network access so the caller sees the expanded URL when the
                    // download fails.
                    actualUrlValidated = pnaUrl.ToString();

                    // Without the network, a URL that only has the right shape counts as valid.
                    if (!useNetwork)
                        return ValidateURLStatus.ValidationSucceeded;

                    try
                    {
                        string strConfig = Utils.TimedWebClientDownloadString(pnaUrl, Config.ServerTimeoutShort);
                        // A throwaway client with no state or registry key, used only to check
                        // that the downloaded text parses as a config; ConfigURL is the raw user
                        // text, not the expanded URL.
                        PNAgentClient tmp = new PNAgentClient(null, null) { ConfigURL = configURL };
                        if (tmp.InitFromConfigXML(strConfig, PNAgentClient.ConfigMode.Network))
                        {
                            return ValidateURLStatus.ValidationSucceeded;
                        }
                        // A download that succeeds but does not parse is reported the same as a
                        // network failure.
                        return ValidateURLStatus.FailedToDownload;
                    }
                    catch (WebException we)
                    {
                        // Certificate trust problems get their own status so the caller can report
                        // them apart from other download errors.
                        if (we.Status == WebExceptionStatus.TrustFailure)
                            return ValidateURLStatus.SSLTrustFailure;

                        return ValidateURLStatus.FailedToDownload;
                    }
                }
                catch (System.Exception)
                {
                    // Any other exception, including non-web errors from the download or parse, is
                    // reported as an invalid URL.
                    return ValidateURLStatus.InvalidURL;
                }
            }
        }

        /// <summary>
        /// Converts a raw url supplied by the user into a url that points to a provider. If we don't know about the URL format, return null.
        /// </summary>
        /// <param name="rawUrl">raw url entered by a user</param>
        /// <returns>url that is the PNA config.xml</returns>
        private static Uri ConvertToPNAUrl(string rawUrl)
        {
            if (rawUrl == null)
                return null;

            Uri url;
            try
            {
                url = new Uri(rawUrl);
            }
            catch (System.Exception)
            {
                return null;
            }
            if (!ValidScheme(url.Scheme))
                return null;

            if (url.Segments[url.Segments.Length - 1].EndsWith(@".xml", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
                
            // Only a bare host (path "/") is expanded with the default suffix; any other path not
            // ending in ".xml" is rejected with null.
            if (!string.IsNullOrEmpty(url.AbsolutePath) && url.AbsolutePath.Equals("/"))
            {
                return new Uri(url.Scheme + "://" + url.Authority + PNAUrlSuffix);
            }
            return null;
        }

        internal static bool ValidScheme(string scheme)
        {
            // With PNA support only http, https and file are accepted; without it only file.
            scheme = scheme.ToLowerInvariant();
            if (Config.SupportPNAStores)
            {
                if (scheme != "http" && scheme != "https" && scheme != "file")
                {
                    return false;
                }
            }
            else
            {
                if (scheme != "file")
                {
                    return false;
                }
            }
            return true;
        }


        #endregion

    }
}
