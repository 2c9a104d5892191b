// Stand-in for the maker's authentication client library: a request context whose Prepare
// succeeds and whose translated URL is the URL itself (no gateway, no token exchange).
using System;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    [Flags]
    public enum AuthenticationFlags
    {
        Default = 0
    }

    public enum AuthenticationResult
    {
        Success,
        Failed
    }

    /// <summary>The authentication state of one request.</summary>
    public interface IAuthRequestContext : IDisposable
    {
        AuthenticationResult Prepare();
        string GetTranslatedUrl();
    }

    public sealed class AuthRequestContext : IAuthRequestContext
    {
        private readonly string url;

        public AuthRequestContext(string url)
        {
            this.url = url;
        }

        public AuthenticationResult Prepare()
        {
            return AuthenticationResult.Success;
        }

        public string GetTranslatedUrl()
        {
            return url;
        }

        public void Dispose()
        {
        }
    }
}
