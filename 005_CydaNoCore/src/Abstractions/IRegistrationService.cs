/*
 * Declares the registration flow. A check returns its own result type, while preparing, creating a
 * Stripe checkout and querying status by registration id each return a RegistrationState.
 */
using CydaNo.Core.Registration;

namespace CydaNo.Core.Abstractions;

public interface IRegistrationService
{
    Task<RegistrationCheckResult> CheckRegistrationAsync(
        RegistrationCheckRequest request,
        CancellationToken cancellationToken = default);

    Task<RegistrationState> PrepareRegistrationAsync(
        RegistrationPrepareRequest request,
        CancellationToken cancellationToken = default);

    Task<RegistrationState> CreateStripeCheckoutAsync(
        StripeCheckoutRequest request,
        CancellationToken cancellationToken = default);

    Task<RegistrationState> GetRegistrationStatusAsync(
        string registrationId,
        CancellationToken cancellationToken = default);
}
