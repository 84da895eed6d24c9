namespace SvcSentinel.Shared;

/// <summary>
/// Route prefix, header and failure codes of the service's local notification endpoints, shared by the
/// Service and its callers.
/// </summary>
public static class NotificationsLocalApi
{
    /// <summary>Header the UI client sends with its requests.</summary>
    public const string ClientHeader = "X-SvcSentinel-Client";

    /// <summary>All endpoints live under this prefix.</summary>
    public const string Prefix = "/api/notifications";

    /// <summary>Body <c>code</c> when the endpoints are only available locally.</summary>
    public const string LocalOnlyCode = "local_only";

    /// <summary>Body <c>code</c> when the feature is not licensed.</summary>
    public const string NotLicensedCode = "not_licensed";

    /// <summary>Body <c>code</c> when the service could not be reached.</summary>
    public const string UnreachableCode = "unreachable";

    /// <summary>Wildcard matching every event type.</summary>
    public const string AllEventTypes = "*";
}
