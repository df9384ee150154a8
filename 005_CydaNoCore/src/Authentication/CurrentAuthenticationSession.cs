using System;

namespace CydaNo.Core.Authentication;

/// <summary>
/// Represents the canonical information about the currently authenticated user and their session.
/// </summary>
public sealed record CurrentAuthenticationSession(
    string AccountEmail,
    string DeviceId,
    string Platform,
    string SessionId,
    DateTimeOffset AccessExpiresAtUtc);
