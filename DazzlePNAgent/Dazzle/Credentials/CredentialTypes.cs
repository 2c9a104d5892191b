using System;
using System.Net;

namespace Dazzle.Credentials
{
    /// <summary>Ways of logging on to a store; Unavailable is none.</summary>
    [Flags]
    public enum CredentialType
    {
        Unavailable = 0,
        Explicit = 1,
        Integrated = 2,
        Smartcard = 4
    }

    /// <summary>The outcome of asking the user for credentials.</summary>
    public enum CredChangeStatus
    {
        NotAvailable,
        UpdatedAndValidated,
        NewValidationRequired
    }

    /// <summary>Whether the logged-on user's credentials are passed through.</summary>
    public enum SSOMode
    {
        Off,
        On
    }

    public enum ChangePasswordMethod
    {
        None,
        Proxy,
        DirectWithFallback,
        DirectOnly
    }

    public enum CallType
    {
        PNA
    }

    /// <summary>
    /// A request on the single sign-on path failed: ErrorHeaders carry the server's DPErrorId, and
    /// WasNoCredentials says that the single sign-on service had no credentials.
    /// </summary>
    public class PnaSSOnException : Exception
    {
        public PnaSSOnException(string message, WebHeaderCollection errorHeaders, bool wasNoCredentials)
            : base(message)
        {
            ErrorHeaders = errorHeaders;
            WasNoCredentials = wasNoCredentials;
        }

        public WebHeaderCollection ErrorHeaders { get; }

        public bool WasNoCredentials { get; }
    }
}
