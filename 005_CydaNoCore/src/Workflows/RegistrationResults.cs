/*
 * Result records for registration entry decisions and registration polling states.
 */
using CydaNo.Core.Abstractions;
using CydaNo.Core.Registration;

namespace CydaNo.Core.Workflows;

public sealed record RegistrationEntryResult(RegistrationEntryDecision Decision);

public sealed record RegistrationPollResult(RegistrationState State, bool DeadlineReached);
