/*
 * Enums that pick between registration and account or authentication flows.
 */
namespace CydaNo.App.Models;

public enum LoginMode
{
    Registration,
    ExistingAccount
}

public enum WaitingMode
{
    Registration,
    Authentication
}
