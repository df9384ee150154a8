namespace CydaNo.Core.Authentication;

/// <summary>
/// Represents the result of restoring an authenticated session from the device.
/// </summary>
public sealed record SessionRestoreResult(
    SessionRestoreStatus Status,
    StoredAuthenticationSession? Session = null);
