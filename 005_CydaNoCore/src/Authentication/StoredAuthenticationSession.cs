using System;

namespace CydaNo.Core.Authentication;

/// <summary>
/// Represents the authenticated session stored on the device.
/// </summary>
public sealed record StoredAuthenticationSession(
    string TokenType,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAtUtc,
    DateTimeOffset RefreshExpiresAtUtc,
    string SessionId,
    string DeviceId,
    string Platform,
    string AccountEmail)
{
    /// <summary>
    /// Returns only the type name so that tokens are never printed.
    /// </summary>
    public override string ToString() => "StoredAuthenticationSession";
}
