using System.Net;
using Dazzle.Credentials;

namespace Dazzle.PNAgent.PnaService
{
    /// <summary>
    /// The single sign-on service as the PNAgent provider uses it.
    /// </summary>
    internal static class PnaSsonService
    {
        /// <summary>
        /// The logged-on user's credentials; PnaSSOnException when the service has none.
        /// </summary>
        internal static NetworkCredential GetCredentials()
        {
            NetworkCredential credentials = SingleSignOn.SsonService.GetLogonCredentials();
            if (credentials == null)
                throw new PnaSSOnException("The single sign-on service has no credentials", new WebHeaderCollection(), true);
            return credentials;
        }
    }
}
