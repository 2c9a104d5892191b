using System;

namespace Dazzle.Model
{
    /// <summary>The result of validating a store URL that a user typed.</summary>
    public enum ValidateURLStatus
    {
        InvalidURL,
        ValidationSucceeded,
        FailedToDownload,
        SSLTrustFailure
    }

    public enum ReconnectStatus
    {
        Failed,
        TryToProceedWithReconnection,
        FoundInternalApp,
        PresentLoginPrompt
    }

    /// <summary>Where a store stands in its discovery; a stored value that does not parse reads as Configured.</summary>
    public enum StoreConfigurationStatus
    {
        Configured = 0,
        Unconfigured
    }

    /// <summary>The local subscription flags of a resource.</summary>
    [Flags]
    public enum SubscriptionState
    {
        None = 0,
        Subscribed = 1,
        LocallyInstalled = 2,
        Disabled = 4,
        SubscriptionRequested = 8,
        SubscriptionFailed = 16
    }

    /// <summary>How the server tags a resource.</summary>
    public enum ServerSubscriptionState
    {
        Untagged,
        Subscribed
    }

    public enum RecommendedMode
    {
        None,
        Recommended,
        Mandatory,
        RecommendedUpdateOnly
    }

    public enum ResourceType
    {
        Unknown,
        Application,
        Desktop,
        Content
    }

    /// <summary>Whether the user is asked before an app is started online; set by the ObrotroOnlinePromptMode property of a description.</summary>
    public enum ObrotroOnlinePromptMode
    {
        Prompt,
        NoPrompt
    }

    public enum ErrorType
    {
        None,
        ServerRemoved
    }
}
