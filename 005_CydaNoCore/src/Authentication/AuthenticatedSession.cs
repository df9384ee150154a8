using System;

namespace CydaNo.Core.Authentication;

/// <summary>
/// Represents an authenticated session returned by the API for internal processing.
/// </summary>
public sealed record AuthenticatedSession(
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
    public override string ToString() => "AuthenticatedSession";
}
