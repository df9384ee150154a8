/*
 * Record of a registration's state: the parsed Status is kept beside RawStatus, and the checkout,
 * completion and auth path fields are nullable.
 */
namespace CydaNo.Core.Registration;

public sealed record RegistrationState(
    bool Ok,
    string RegistrationId,
    string Email,
    string ProductId,
    RegistrationStatus Status,
    string RawStatus,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool CheckoutReady,
    string? CheckoutSessionId,
    Uri? CheckoutUrl,
    DateTimeOffset? CompletedAtUtc,
    bool Reused,
    string NextAction,
    string? AuthStartPath);
