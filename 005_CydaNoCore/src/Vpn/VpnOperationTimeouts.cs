/*
 * Holds three time limits for whole VPN workflows and live confirmation, with defaults and a check
 * that every limit is positive.
 */
using System;

namespace CydaNo.Core.Vpn;

public sealed record VpnOperationTimeouts(
    TimeSpan ForegroundWorkflow,
    TimeSpan RestoreWorkflow,
    TimeSpan LiveConfirmation)
{
    /// <summary>
    /// Default allows 150 s for each workflow and 60 s for live confirmation.
    /// </summary>
    public static VpnOperationTimeouts Default { get; } =
        new(
            ForegroundWorkflow: TimeSpan.FromSeconds(150),
            RestoreWorkflow: TimeSpan.FromSeconds(150),
            LiveConfirmation: TimeSpan.FromSeconds(60));

    public void Validate()
    {
        if (ForegroundWorkflow <= TimeSpan.Zero ||
            RestoreWorkflow <= TimeSpan.Zero ||
            LiveConfirmation <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(VpnOperationTimeouts));
        }
    }
}
