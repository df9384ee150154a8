/*
 * Numbers workflow milestones explicitly from 0 to 25, so reordering members cannot change a
 * stage's number. The order runs through invocation, gate handling, reconciliation, profile and
 * configuration steps, tunnel start, live confirmation, publishing, cleanup and final error.
 */
namespace CydaNo.Core.Vpn;

public enum VpnWorkflowStage
{
    ConnectInvoked = 0,
    CheckStatusInvoked = 1,
    GateWaitStarted = 2,
    GateAcquired = 3,
    ReconciliationStarted = 4,
    ReconciliationCompleted = 5,
    GateReleased = 6,
    EnsureStarted = 7,
    EnsureCompleted = 8,
    ConfigStarted = 9,
    ConfigCompleted = 10,
    ConfigValidated = 11,
    StartTunnelRequested = 12,
    StartTunnelReturned = 13,
    StartTunnelTimedOut = 14,
    StatusReconciliationStarted = 15,
    LocalStarting = 16,
    LocalUp = 17,
    LivePollStarted = 18,
    LivePollCompleted = 19,
    LiveConfirmed = 20,
    ConnectedPublished = 21,
    CleanupRequested = 22,
    StopTunnelRequested = 23,
    StopTunnelConfirmed = 24,
    FinalError = 25
}
