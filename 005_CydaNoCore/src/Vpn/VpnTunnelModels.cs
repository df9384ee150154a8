/*
 * Immutable records describe VPN workflow diagnostics and tunnel status, a class wraps WireGuard
 * configuration text, and a journal implementation drops every diagnostic.
 */
using System;
using System.Runtime.CompilerServices;

namespace CydaNo.Core.Vpn;

/// <summary>
/// Optional fields default to null, ErrorCode to 0 and ExceptionClass to the text none.
/// </summary>
public sealed record VpnWorkflowDiagnostic(
    VpnWorkflowStage Stage,
    int? HttpStatus = null,
    int? ConfigurationBytes = null,
    bool? ValidationSucceeded = null,
    TunnelState? TunnelState = null,
    bool? Connected = null,
    bool? Protected = null,
    int ErrorCode = 0,
    string ExceptionClass = "none");

public sealed class NullVpnWorkflowJournal : IVpnWorkflowJournal
{
    /// <summary>
    /// Single shared instance; the private constructor prevents other instances.
    /// </summary>
    public static NullVpnWorkflowJournal Instance { get; } = new NullVpnWorkflowJournal();
    private NullVpnWorkflowJournal()
    {
    }

    public void Write(VpnWorkflowDiagnostic diagnostic)
    {
    }
}

public sealed record TunnelStatus(
    TunnelState State,
    string? LocationCode = null,
    DateTimeOffset? ConnectedAtUtc = null,
    long ReceivedBytes = 0,
    long TransmittedBytes = 0,
    string? ErrorCode = null,
    string? LastStage = null,
    int? LastErrorCode = null,
    TunnelStopOrigin StopOrigin = TunnelStopOrigin.None,
    long? OperationGeneration = null)
{
    /// <summary>
    /// Prints only the state, so location, byte counts and error fields stay out of formatted
    /// output.
    /// </summary>
    public override string ToString() => $"{nameof(TunnelStatus)}:{State}";
}

public sealed class ValidatedWireGuardConfiguration
{
    public ValidatedWireGuardConfiguration(string configurationText)
    {
        ConfigurationText = configurationText ?? throw new ArgumentNullException(nameof(configurationText));
    }

    public string ConfigurationText { get; }

    /// <summary>
    /// Returns just the type name, so ConfigurationText never appears when the object is formatted.
    /// </summary>
    public override string ToString() => nameof(ValidatedWireGuardConfiguration);
}
