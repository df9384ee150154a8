namespace CydaNo.Core.Authentication;

/// <summary>
/// Represents the result of restoring an authenticated session from the device.
/// </summary>
public sealed record SessionRestoreResult(
    SessionRestoreStatus Status,
    StoredAuthenticationSession? Session = null);

/// <summary>
/// Describes the possible outcomes of attempting to restore an authentication session.
/// </summary>
public enum SessionRestoreStatus
{
    /// <summary>
    /// A valid session was successfully restored.
    /// </summary>
    Restored,

    /// <summary>
    /// The access token has expired, but the session can likely be restored by acquiring a new one via a refresh flow.
    /// </summary>
    NeedsRefresh,

    /// <summary>
    /// No valid session could be restored from the device.
    /// </summary>
    NoSession
}
