/*
 * Lists sign-in outcomes. Unknown is zero, so a default value reads as Unknown.
 */
namespace CydaNo.Core.Authentication;

public enum AuthenticationStatus
{
    Unknown = 0,
    Pending,
    Processing,
    Provisioning,
    Confirmed,
    Authenticated,
    Completed,
    Expired,
    DeviceLimitReached,
    DeviceRegisteredToAnotherAccount,
    Failed,
    Denied,
    Rejected,
    Cancelled
}
