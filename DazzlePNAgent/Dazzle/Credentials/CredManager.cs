using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using Dazzle.BaseClassLibrary.Net;
using Dazzle.PNAgent.PnaService;

namespace Dazzle.Credentials
{
    /// <summary>
    /// The credentials of one store, and the sending of requests with them.
    /// </summary>
    public interface ICredManager : IDisposable
    {
        /// <summary>The type of the credentials held, or Unavailable.</summary>
        CredentialType CredentialType { get; }
        SSOMode SSOMode { get; set; }
        string UserName { get; }
        /// <summary>
        /// POSTs the request with the credentials filled into its &lt;Credentials/&gt; element; a
        /// file URL is read instead. Throws WebException or PnaSSOnException.
        /// </summary>
        Response ProxyRequest(CallType callType, Request request);
        bool IsValidFor(Uri enumerationUrl);
        void ScrubCredentials(bool scrubPassword, bool keepUsername);
        CredChangeStatus PromptUser();
        CredChangeStatus PromptForNewPassword();
    }

    public static class CredManager
    {
        private static readonly Dictionary<string, StoreCredentials> stores = new Dictionary<string, StoreCredentials>();

        /// <summary>
        /// Sends the request through the smartcard middleware, which logs on with the card, and
        /// returns the reply.
        /// </summary>
        public static string SmartcardSendAndReceiver(Uri url, StringBuilder request)
        {
            return Smartcard.SmartcardMiddleware.SendAndReceive(url, request.ToString());
        }

        /// <summary>
        /// The store's credential manager: the one it had while it still fits, else a new one
        /// that holds no credentials yet.
        /// </summary>
        public static ICredManager GetForStore(string storeId, string storeName, Uri enumerationUrl, CredentialType allowedTypes,
            CallType callType, ChangePasswordMethod changePasswordMethod, Uri changePasswordUrl, bool allowSavePassword, bool allowSSO)
        {
            lock (stores)
            {
                StoreCredentials manager;
                if (storeId != null && stores.TryGetValue(storeId, out manager) && manager.IsValidFor(enumerationUrl)
                    && manager.AllowedTypes == allowedTypes && manager.ChangePasswordUrl == changePasswordUrl)
                {
                    return manager;
                }
                manager = new StoreCredentials(storeName, enumerationUrl, allowedTypes, changePasswordMethod, changePasswordUrl, allowSSO);
                if (storeId != null)
                    stores[storeId] = manager;
                return manager;
            }
        }

        internal static void Forget(StoreCredentials manager)
        {
            lock (stores)
            {
                foreach (var entry in stores)
                {
                    if (entry.Value == manager)
                    {
                        stores.Remove(entry.Key);
                        break;
                    }
                }
            }
        }
    }

    internal sealed class StoreCredentials : ICredManager
    {
        private readonly string storeName;
        private readonly Uri enumerationUrl;
        private readonly ChangePasswordMethod changePasswordMethod;
        private string userName;
        private string domain;
        private string password;

        internal StoreCredentials(string storeName, Uri enumerationUrl, CredentialType allowedTypes,
            ChangePasswordMethod changePasswordMethod, Uri changePasswordUrl, bool allowSSO)
        {
            this.storeName = storeName;
            this.enumerationUrl = enumerationUrl;
            AllowedTypes = allowedTypes;
            this.changePasswordMethod = changePasswordMethod;
            ChangePasswordUrl = changePasswordUrl;
            SSOMode = allowSSO ? SSOMode.On : SSOMode.Off;
        }

        internal CredentialType AllowedTypes { get; }

        internal Uri ChangePasswordUrl { get; }

        public CredentialType CredentialType
        {
            get { return password == null ? CredentialType.Unavailable : CredentialType.Explicit; }
        }

        public SSOMode SSOMode { get; set; }

        public string UserName
        {
            get
            {
                if (userName == null && SSOMode == SSOMode.On)
                {
                    NetworkCredential sso = SingleSignOn.SsonService.GetLogonCredentials();
                    return sso == null ? null : Qualified(sso.UserName, sso.Domain);
                }
                return userName == null ? null : Qualified(userName, domain);
            }
        }

        private static string Qualified(string user, string domain)
        {
            return string.IsNullOrEmpty(domain) ? user : domain + @"\" + user;
        }

        public Response ProxyRequest(CallType callType, Request request)
        {
            var url = new Uri(request.Url);
            if (url.IsFile)
                return new Response(File.ReadAllBytes(url.LocalPath));

            if (password == null && SSOMode == SSOMode.On)
            {
                NetworkCredential sso = PnaSsonService.GetCredentials();
                userName = sso.UserName;
                domain = sso.Domain;
                password = sso.Password;
            }
            string body = request.StringContent;
            if (password != null)
            {
                body = body.Replace("<Credentials/>", "<Credentials><UserName>" + SecurityElement.Escape(userName) +
                    "</UserName><Password encoding=\"cleartext\">" + SecurityElement.Escape(password) +
                    "</Password><Domain type=\"NT\">" + SecurityElement.Escape(domain ?? "") + "</Domain></Credentials>");
            }
            var web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = "POST";
            web.ContentType = "text/xml; charset=utf-8";
            web.Timeout = Config.ServerTimeoutShort;
            Utils.UpdateUserAgent(web, false);
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = web.GetRequestStream())
                stream.Write(data, 0, data.Length);
            using (WebResponse response = web.GetResponse())
            using (var content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                return new Response(content.ToArray());
            }
        }

        public bool IsValidFor(Uri url)
        {
            return url == enumerationUrl;
        }

        public void ScrubCredentials(bool scrubPassword, bool keepUsername)
        {
            if (scrubPassword)
                password = null;
            if (!keepUsername)
            {
                userName = null;
                domain = null;
            }
        }

        public CredChangeStatus PromptUser()
        {
            string[] answers = CredentialsDialog.Show("Log on to " + storeName, Qualified(userName, domain), "User name (domain\\user)", "Password");
            if (answers == null)
                return CredChangeStatus.NewValidationRequired;
            int slash = answers[0].IndexOf('\\');
            domain = slash < 0 ? null : answers[0].Substring(0, slash);
            userName = answers[0].Substring(slash + 1);
            password = answers[1];
            return CredChangeStatus.UpdatedAndValidated;
        }

        /// <summary>
        /// Asks for a new password and has the store's change-password service set it.
        /// </summary>
        public CredChangeStatus PromptForNewPassword()
        {
            string[] answers = CredentialsDialog.Show("Change the password for " + storeName, null, "New password", "Confirm new password");
            if (answers == null || answers[0] != answers[1] || ChangePasswordUrl == null || changePasswordMethod == ChangePasswordMethod.None)
                return CredChangeStatus.NewValidationRequired;
            var request = new Request(ChangePasswordUrl.ToString())
            {
                StringContent = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<NFuseProtocol version=\"4.1\"><RequestChangePassword><Credentials/><NewPassword>" +
                    SecurityElement.Escape(answers[0]) + "</NewPassword></RequestChangePassword></NFuseProtocol>"
            };
            ProxyRequest(CallType.PNA, request);
            password = answers[0];
            return CredChangeStatus.UpdatedAndValidated;
        }

        public void Dispose()
        {
            CredManager.Forget(this);
        }
    }
}
