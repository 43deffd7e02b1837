/*
 * Immutable session state and an API error type: cookies, CSRF tokens and expiry times for three
 * separate channels, identifiers for pending refresh and enrollment steps, and an optional device
 * setup in progress. Because the members are init-only, changing the state means making a copy,
 * for example with a with-expression.
 */
namespace Jalvitec.Core;

public sealed record ApiSession
{
    /// <summary>
    /// Unset string fields default to an empty string, never null.
    /// </summary>
    public string InstallationId { get; init; } = "";
    public string NativeCookie { get; init; } = "";
    public string NativeCsrf { get; init; } = "";
    public string AccountKey { get; init; } = "";
    public string PayCookie { get; init; } = "";
    public long PayExpiresAt { get; init; }
    public string PayCsrf { get; init; } = "";
    public string MiniCookie { get; init; } = "";
    public long MiniExpiresAt { get; init; }
    public string MiniCsrf { get; init; } = "";
    public string PendingRefreshId { get; init; } = "";
    public string PendingEnrollmentId { get; init; } = "";
    public string EnrollmentRecoverySecret { get; init; } = "";
    public PendingDeviceSetup? DeviceSetup { get; init; }
}

public sealed record PendingDeviceSetup(string AccountKey, string DisplayName, string CreateOperation, string ActivateOperation, string? DeviceId = null, bool Complete = false);

/// <summary>
/// RetryAfterSeconds stays 0 unless the caller supplies a wait.
/// </summary>
public sealed class ApiException(int statusCode, string code, string message, int retryAfterSeconds = 0) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Code { get; } = code;
    public int RetryAfterSeconds { get; } = retryAfterSeconds;
}
