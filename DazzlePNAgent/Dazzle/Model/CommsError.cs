using System;
using Dazzle.Model.Authentication;

namespace Dazzle.Model
{
    /// <summary>
    /// A failed exchange with a store. Built with a credentials failure, it asks for new
    /// credentials and a retry.
    /// </summary>
    public class CommsError : Exception
    {
        public CommsError(IProvider provider, string message)
            : this(provider, message, CredentialsFailure.None)
        {
        }

        public CommsError(IProvider provider, string message, CredentialsFailure problem)
            : base(message)
        {
            Provider = provider;
            CredentialsProblem = problem;
        }

        /// <summary>With the server's error ID or another description of the failure.</summary>
        public CommsError(IProvider provider, string message, string description)
            : this(provider, message)
        {
            ErrorDescription = description;
        }

        public IProvider Provider { get; }

        public string ErrorDescription { get; }

        public CredentialsFailure CredentialsProblem { get; }

        public bool UpdateCredentialsAndRetry
        {
            get { return CredentialsProblem != CredentialsFailure.None; }
        }

        public ErrorType FailureType { get; set; }
    }

    /// <summary>
    /// The server is busy with the resource: retry after retrySpan, passing retryKey back.
    /// </summary>
    public class RetryException : Exception
    {
        public RetryException()
            : base("The resource is busy; retry later")
        {
        }

        public TimeSpan retrySpan { get; set; }

        public string retryKey { get; set; }
    }

    public class UserInfo
    {
        public string DisplayName { get; set; }

        public string EmailAddress { get; set; }
    }
}
