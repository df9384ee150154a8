/*
 * Starts, stops and reports one WireGuard tunnel by driving a Windows service through the service
 * control manager. StartAsync replaces any existing tunnel service, writes the configuration into
 * a locked-down directory, creates and starts the service, then polls it through Refresh until it
 * leaves Starting or PendingLimit passes. StopAsync sends a stop control, waits for Stopped or
 * Missing, then deletes the service and the file. Each public call holds the same one-permit
 * semaphore, so _locationCode, _connectedAt and the diagnostics stages change under one call at a
 * time. Every returned status is rebuilt from the service state and the diagnostics snapshot.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using CydaNo.Core.Vpn;
using Microsoft.Win32.SafeHandles;

namespace CydaNo.TunnelService;

/// <summary>
/// Runs one tunnel the way WireGuard's embeddable tunnel service expects: the configuration is
/// written to CydaNo.conf in a directory only SYSTEM and Administrators can open, and the service
/// WireGuardTunnel$CydaNo runs this executable as "/service &lt;config&gt;", whose native entry
/// brings the adapter up. Calls are serialised; each returns the status reached.
/// </summary>
internal sealed class OfficialWireGuardEngine : IPrivilegedTunnelEngine
{
    /// <summary>
    /// Used three ways: the configuration file name, the suffix of ServiceName, and the adapter
    /// name Status looks up for traffic counters.
    /// </summary>
    private const string TunnelName = "CydaNo";
    private const string ServiceName = "WireGuardTunnel$" + TunnelName;
    /// <summary>
    /// With PendingLimit each polling loop runs at most 50 delays: waited takes the values 0, 0.5 …
    /// 24.5 seconds before reaching 25 and ending the loop.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    // Below the client's start and stop budgets, so an answer still reaches it.
    private static readonly TimeSpan PendingLimit = TimeSpan.FromSeconds(25);
    /// <summary>
    /// One permit; StopCoreAsync, Refresh and Remove do not take it themselves and rely on the
    /// public caller holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds the stage, generation, error code and stop origin that Status copies into every
    /// returned TunnelStatus.
    /// </summary>
    private readonly NativeTunnelDiagnostics _diagnostics = new();
    /// <summary>
    /// Resolves to Tunnel\CydaNo.conf under CydaNo in the common application data folder; the
    /// service command line points at this same path.
    /// </summary>
    private readonly string _configurationPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CydaNo", "Tunnel", TunnelName + ".conf");
    /// <summary>
    /// Reported for every state except Down, and cleared by StopCoreAsync.
    /// </summary>
    private string? _locationCode;
    /// <summary>
    /// Set on the first Running state Refresh sees; reset on each start and stop, so it marks when
    /// this attempt came up.
    /// </summary>
    private DateTimeOffset? _connectedAt;

    public async Task<TunnelStatus> StartAsync(string locationCode, ValidatedWireGuardConfiguration configuration, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait never releases a permit it did not
        // take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A tunnel already there (another location, or one an earlier broker left) is replaced.
            if (Query(out _) != NativeServiceState.Missing)
            {
                // Any previous service and file are removed here, so CreateServiceW below does not
                // meet an existing service of the same name.
                await StopCoreAsync(TunnelStopOrigin.Client, cancellationToken).ConfigureAwait(false);
            }
            // Begin returns the generation every record of this attempt is tagged with;
            // StopCoreAsync and Refresh later reuse the snapshot's generation rather than starting
            // a new one.
            var generation = _diagnostics.Begin();
            _locationCode = locationCode;
            _connectedAt = null;
            try
            {
                // Written before the service exists because the service's command line names this
                // file.
                WriteConfiguration(configuration.ConfigurationText);
                // The binary path quotes both the executable and the configuration path so spaces
                // survive; the dependency list ends with an extra null after the marshaller's own
                // terminator, giving the double-null list the API expects.
                using (var manager = OpenManager())
                using (var service = CreateServiceW(manager, ServiceName, "CydaNo tunnel", ServiceAllAccess, OwnProcess, DemandStart, ErrorNormal,
                    $"\"{Environment.ProcessPath}\" /service \"{_configurationPath}\"", null, 0, "Nsi\0TcpIp\0", null, null))
                {
                    // A handle of 0 or -1 counts as invalid; Win32Exception without arguments
                    // picks up the error the failed call left.
                    if (service.IsInvalid) throw new Win32Exception();
                    // WireGuard's service needs an unrestricted service SID.
                    var sidType = 1u;
                    if (!ChangeServiceConfig2W(service, ServiceConfigSidInfo, ref sidType)) throw new Win32Exception();
                    _diagnostics.Record(NativeTunnelStage.ChildCreated, generation);
                    _diagnostics.Record(NativeTunnelStage.ChildStartRequested, generation);
                    // StartServiceW returns once the start is requested; whether the tunnel came
                    // up is learned only by polling below.
                    if (!StartServiceW(service, 0, 0)) throw new Win32Exception();
                }
                // Refresh relies on this stage: a service later found stopped while the stage is
                // still ChildStarted is recorded as a startup failure.
                _diagnostics.Record(NativeTunnelStage.ChildStarted, generation);
            }
            catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException)
            {
                // Only these three exception types end in an Error status; any other exception
                // propagates, and the finally still releases the gate.
                _diagnostics.Record(NativeTunnelStage.StartupFailure, generation, NativeTunnelDiagnostics.Code(exception), origin: TunnelStopOrigin.StartupFailure);
                // Deletes a half-created service and the configuration so the next start finds
                // neither.
                Remove();
                return Status(TunnelState.Error);
            }
            // Returns the first status that is not Starting, or Starting itself after about 25
            // seconds of polling.
            var status = Refresh();
            for (var waited = TimeSpan.Zero; status.State == TunnelState.Starting && waited < PendingLimit; waited += PollInterval)
            {
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                status = Refresh();
            }
            return status;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<TunnelStatus> StopAsync(TunnelStopOrigin origin, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StopCoreAsync(origin, cancellationToken).ConfigureAwait(false);
            // Down is returned without re-reading the service; StopCoreAsync has already waited
            // and removed it.
            return Status(TunnelState.Down);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<TunnelStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Refresh can itself record a child exit and remove the service, so a status query can
            // change state.
            return Refresh();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopCoreAsync(TunnelStopOrigin origin, CancellationToken cancellationToken)
    {
        // Stop stages carry the current generation, so they attach to the attempt being stopped.
        var generation = _diagnostics.Snapshot.Generation;
        _diagnostics.Record(NativeTunnelStage.StopPending, generation, origin: origin);
        using (var manager = OpenManager())
        using (var service = OpenServiceW(manager, ServiceName, ServiceAllAccess))
        {
            // A service that is not running (1062) or not there (1060) is already stopped.
            if (!service.IsInvalid && !ControlService(service, ControlStop, out _) && Marshal.GetLastPInvokeError() != 1062)
            {
                // Any other error propagates before the wait and Remove, leaving the service in
                // place.
                throw new Win32Exception();
            }
        }
        // After PendingLimit the removal below runs whatever state the service has reached.
        for (var waited = TimeSpan.Zero; Query(out _) is not (NativeServiceState.Stopped or NativeServiceState.Missing) && waited < PendingLimit; waited += PollInterval)
        {
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
        _diagnostics.Record(NativeTunnelStage.Stopped, generation, origin: origin);
        Remove();
        // Cleared so later statuses carry no location or connect time from the stopped tunnel.
        _locationCode = null;
        _connectedAt = null;
    }

    /// <summary>
    /// Reads the tunnel service's state into the journal: a child that stops on its own is a
    /// startup failure before it ran and a child exit after, and its service is removed.
    /// </summary>
    private TunnelStatus Refresh()
    {
        // The out status supplies checkpoint, wait hint and exit codes to the records below.
        var state = Query(out var service);
        var snapshot = _diagnostics.Snapshot;
        switch (state)
        {
            case NativeServiceState.Running:
                // Recorded only on the change into Running, so later polls leave the recorded
                // stage as it is.
                if (snapshot.Stage != NativeTunnelStage.Running) _diagnostics.Record(NativeTunnelStage.Running, snapshot.Generation);
                _connectedAt ??= DateTimeOffset.UtcNow;
                return Status(TunnelState.Up);
            case NativeServiceState.StartPending:
                // Recorded on each poll, so the journal shows the service's checkpoint and wait
                // hint advancing.
                _diagnostics.Record(NativeTunnelStage.StartPending, snapshot.Generation, checkPoint: service.CheckPoint, waitHint: service.WaitHint);
                return Status(TunnelState.Starting);
            case NativeServiceState.StopPending:
                return Status(TunnelState.Stopping);
            case NativeServiceState.Other:
                return Status(TunnelState.Unknown);
        }
        // Only Stopped and Missing reach here. A stop through StopCoreAsync records StopPending
        // first, so a stage still at ChildStarted, StartPending or Running means the service ended
        // on its own.
        if (snapshot.Stage is NativeTunnelStage.ChildStarted or NativeTunnelStage.StartPending or NativeTunnelStage.Running)
        {
            var exit = snapshot.Stage == NativeTunnelStage.Running
                ? (Stage: NativeTunnelStage.ChildExit, Origin: TunnelStopOrigin.ChildExit)
                : (Stage: NativeTunnelStage.StartupFailure, Origin: TunnelStopOrigin.StartupFailure);
            // The service's Win32 and service-specific exit codes become the recorded error codes.
            _diagnostics.Record(exit.Stage, snapshot.Generation, (int)service.Win32ExitCode, (int)service.ServiceSpecificExitCode, exit.Origin);
            Remove();
            return Status(TunnelState.Error);
        }
        // Error persists on later polls until another start or stop records a new stage.
        return Status(snapshot.Stage is NativeTunnelStage.StartupFailure or NativeTunnelStage.ChildExit ? TunnelState.Error : TunnelState.Down);
    }

    private TunnelStatus Status(TunnelState state)
    {
        // The adapter is matched by exact name; when none matches, both byte counts are 0.
        var snapshot = _diagnostics.Snapshot;
        // The WireGuard adapter carries the tunnel's name, so its counters are the tunnel traffic.
        var traffic = state == TunnelState.Up
            ? NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(adapter => adapter.Name == TunnelName)?.GetIPStatistics()
            : null;
        return new TunnelStatus(
            state,
            state == TunnelState.Down ? null : _locationCode,
            state == TunnelState.Up ? _connectedAt : null,
            traffic?.BytesReceived ?? 0,
            traffic?.BytesSent ?? 0,
            state == TunnelState.Error ? snapshot.Stage.ToString() : null,
            snapshot.Stage.ToString(),
            snapshot.ErrorCode,
            snapshot.StopOrigin,
            snapshot.Generation);
    }

    private void WriteConfiguration(string text)
    {
        var security = new DirectorySecurity();
        // Protecting the ACL drops all inherited entries, so only the two rules below grant
        // access, and the inheritance flags pass them on to the file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        // SetAccessControl runs even when the directory already exists, so its previous ACL is
        // replaced.
        Directory.CreateDirectory(Path.GetDirectoryName(_configurationPath)!).SetAccessControl(security);
        // UTF8Encoding(false) writes the text without a byte order mark.
        File.WriteAllText(_configurationPath, text, new UTF8Encoding(false));
    }

    /// <summary>
    /// Deletes the tunnel service and its configuration; best-effort, as the state is read back
    /// from the service control manager on the next call anyway.
    /// </summary>
    private void Remove()
    {
        try
        {
            using (var manager = OpenManager())
            using (var service = OpenServiceW(manager, ServiceName, ServiceAllAccess))
            {
                // A service already gone yields an invalid handle and is skipped.
                if (!service.IsInvalid) DeleteService(service);
            }
            // File.Delete does not throw when the file is absent.
            File.Delete(_configurationPath);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException)
        {
        }
    }

    private static NativeServiceState Query(out ServiceStatus status)
    {
        // Assigned first so the out parameter is set on the Missing path too.
        status = default;
        using var manager = OpenManager();
        // Query access is enough for QueryServiceStatus.
        using var service = OpenServiceW(manager, ServiceName, ServiceQueryStatus);
        if (service.IsInvalid)
        {
            // Any open failure other than 1060 throws rather than being read as a state.
            return Marshal.GetLastPInvokeError() == 1060 ? NativeServiceState.Missing : throw new Win32Exception();
        }
        if (!QueryServiceStatus(service, out status)) throw new Win32Exception();
        // Any state value outside 1 to 4 maps to Other, which Refresh reports as Unknown.
        return status.CurrentState switch
        {
            1 => NativeServiceState.Stopped,
            2 => NativeServiceState.StartPending,
            3 => NativeServiceState.StopPending,
            4 => NativeServiceState.Running,
            _ => NativeServiceState.Other,
        };
    }

    /// <summary>
    /// Each call opens its own manager handle, which the caller's using closes.
    /// </summary>
    private static ServiceHandle OpenManager()
    {
        var manager = OpenSCManagerW(null, null, ManagerAllAccess);
        return manager.IsInvalid ? throw new Win32Exception() : manager;
    }

    private const uint ManagerAllAccess = 0xF003F, ServiceAllAccess = 0xF01FF, ServiceQueryStatus = 0x4;
    private const uint OwnProcess = 0x10, DemandStart = 3, ErrorNormal = 1, ServiceConfigSidInfo = 5, ControlStop = 1;

    /// <summary>
    /// Closes through CloseServiceHandle when disposed; 0 and -1 are treated as no handle.
    /// </summary>
    private sealed class ServiceHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ServiceHandle OpenSCManagerW(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ServiceHandle CreateServiceW(ServiceHandle manager, string serviceName, string displayName, uint access, uint serviceType,
        uint startType, uint errorControl, string binaryPath, string? loadOrderGroup, nint tagId, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ServiceHandle OpenServiceW(ServiceHandle manager, string serviceName, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig2W(ServiceHandle service, uint infoLevel, ref uint info);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceW(ServiceHandle service, uint argumentCount, nint arguments);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(ServiceHandle service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(ServiceHandle service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(ServiceHandle service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);
}
