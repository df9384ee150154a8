namespace CydaNo.Core.Authentication;

/// <summary>
/// The tokens of one signed-in session, without the account and device details.
/// </summary>
public sealed record AuthenticationTokenSet(
    string TokenType,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAtUtc,
    DateTimeOffset RefreshExpiresAtUtc)
{
    /// <summary>
    /// Returns only the type name so that tokens are never printed.
    /// </summary>
    public override string ToString() => "AuthenticationTokenSet";
}
