/*
 * Immutable records carrying an email registration check request and its result, including flow,
 * next action and paths.
 */
namespace CydaNo.Core.Registration;

public sealed record RegistrationCheckRequest(string Email);

public sealed record RegistrationCheckResult(
    bool Ok,
    string Email,
    bool AccountExists,
    string Flow,
    string NextAction,
    string AuthStartPath,
    string ProductsPath,
    string PreparePath);
