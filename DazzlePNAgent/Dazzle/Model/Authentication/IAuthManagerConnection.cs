using Obrotro.DeliveryServices.Clients.AuthManager;

namespace Dazzle.Model.Authentication
{
    /// <summary>
    /// The application's connection to the authentication manager, handed to the provider factory.
    /// </summary>
    public interface IAuthManagerConnection
    {
        /// <summary>An authentication context for one request to the URL.</summary>
        IAuthRequestContext CreateRequestContext(string url, string serviceType, AuthenticationFlags flags);
    }

    /// <summary>Why a server refused the credentials; None when it did not.</summary>
    public enum CredentialsFailure
    {
        None,
        BadCredentials,
        PasswordExpired,
        AccountExpired,
        AccountLockedOut,
        AccountDisabled,
        OutsideLogonHours,
        Unknown,
        NoCredentials
    }
}
