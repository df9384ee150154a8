/*
 * Record pairing an email with a product id; neither is validated.
 */
namespace CydaNo.Core.Registration;

public sealed record RegistrationPrepareRequest(string Email, string ProductId);
