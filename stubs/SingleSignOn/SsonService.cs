// Stand-in for the single sign-on service, which hands over the credentials of the logged-on user.
// Here that user comes from the environment: SSON_USER (user or domain\user) and SSON_PASSWORD.
using System;
using System.Net;

namespace SingleSignOn
{
    public static class SsonService
    {
        /// <summary>The logged-on user's credentials, or null when there is no such user.</summary>
        public static NetworkCredential GetLogonCredentials()
        {
            string user = Environment.GetEnvironmentVariable("SSON_USER");
            if (string.IsNullOrEmpty(user))
                return null;
            int slash = user.IndexOf('\\');
            return new NetworkCredential(user.Substring(slash + 1), Environment.GetEnvironmentVariable("SSON_PASSWORD") ?? "",
                slash < 0 ? "" : user.Substring(0, slash));
        }
    }
}
