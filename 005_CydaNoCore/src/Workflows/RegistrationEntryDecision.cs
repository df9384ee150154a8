/*
 * Two entry paths; the default zero value means NewRegistration.
 */
namespace CydaNo.Core.Workflows;

public enum RegistrationEntryDecision
{
    NewRegistration = 0,
    ExistingAccount
}
