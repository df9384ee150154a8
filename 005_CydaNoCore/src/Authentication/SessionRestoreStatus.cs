/*
 * Three restore outcomes; the default zero value means SignedOut.
 */
namespace CydaNo.Core.Authentication;

public enum SessionRestoreStatus
{
    SignedOut = 0,
    Authenticated,
    TemporarilyUnavailable
}
