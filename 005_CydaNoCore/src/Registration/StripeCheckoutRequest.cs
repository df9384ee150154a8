/*
 * Record of a registration id plus device and app details, unvalidated.
 */
namespace CydaNo.Core.Registration;

public sealed record StripeCheckoutRequest(
    string RegistrationId,
    string DeviceId,
    string DeviceName,
    string Platform,
    string AppVersion);
