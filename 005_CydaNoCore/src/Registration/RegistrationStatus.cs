/*
 * Registration progress states; an unset value defaults to Unknown.
 */
namespace CydaNo.Core.Registration;

public enum RegistrationStatus
{
    Unknown = 0,
    CheckoutCreated,
    PaymentPending,
    PaymentFailed,
    Expired,
    Provisioning,
    ManualReview,
    Completed
}
