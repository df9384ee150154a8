/*
 * Hosts the broker under the service control manager. Run hands a ServiceMain delegate to the
 * dispatcher, which blocks until the service stops; ServiceMainCore registers a control handler,
 * reports StartPending, runs the body to completion and reports Stopped with the body's error
 * code. The local Report function and the control handler share the status handle and checkpoint
 * counter under one lock, since stop controls arrive while the body runs. Each step writes a
 * startup journal marker carrying the step's result code. IServiceControlApi carries the native
 * calls, supplied by NativeServiceControlApi.
 */
using System.Runtime.InteropServices;
using CydaNo.Infrastructure.Vpn;
using CydaNo.TunnelService.Startup;

namespace CydaNo.TunnelService;

/// <summary>
/// Runs the broker as a Windows service in its own process: connects to the service control
/// manager, reports StartPending, Running once the body signals readiness, StopPending on a stop
/// control (which cancels the body's token) and Stopped when the body has ended.
/// </summary>
internal static class WindowsServiceHost
{
    internal const string ServiceName = "CydaNoTunnel";
    private const uint OwnProcess = 0x10;
    private const uint Stopped = 1, StartPending = 2, StopPending = 3, Running = 4;
    private const uint ControlStop = 1, ControlInterrogate = 4, ControlShutdown = 5;
    /// <summary>
    /// Passed only with the Running report; StartPending is reported with no accepted controls.
    /// </summary>
    private const uint AcceptStopAndShutdown = 0x1 | 0x4;
    /// <summary>
    /// Set as Win32ExitCode whenever a service-specific code is non-zero.
    /// </summary>
    private const uint ServiceSpecificError = 1066;
    private const uint CallNotImplemented = 120;

    public static int Run(Func<Action, CancellationToken, Task> body, IBrokerStartupJournal journal)
        => Run(new NativeServiceControlApi(), body, journal);

    internal static int Run(IServiceControlApi api, Func<Action, CancellationToken, Task> body, IBrokerStartupJournal journal)
    {
        var exitCode = 0;
        // The lambda stores ServiceMainCore's result in the captured exitCode that Run returns.
        ServiceMain main = (_, _) => exitCode = ServiceMainCore(api, body, journal);
        // Blocks until the service has reported Stopped; fails at once outside the service
        // control manager.
        if (!api.StartDispatcher(ServiceName, main))
        {
            // Read straight after the failed call, before any other native call can overwrite it.
            exitCode = api.LastError;
            journal.Write(BrokerStartupMarker.DispatcherConnected, exitCode);
        }
        // The dispatcher holds only a function pointer, so the delegate is kept reachable until
        // the dispatcher returns.
        GC.KeepAlive(main);
        return exitCode;
    }

    /// <summary>
    /// Innermost exception's code: its Win32 error when it has one, else its HResult.
    /// </summary>
    public static int ErrorCode(Exception exception) => TunnelIpcError.Code(exception);

    private static int ServiceMainCore(IServiceControlApi api, Func<Action, CancellationToken, Task> body, IBrokerStartupJournal journal)
    {
        journal.Write(BrokerStartupMarker.DispatcherConnected);
        journal.Write(BrokerStartupMarker.ServiceMainEntered);
        var stop = new CancellationTokenSource();
        var gate = new object();
        nint handle = 0;
        // Raised on each pending report: StartPending gets 1, a later StopPending 2; Running and
        // Stopped report 0.
        uint checkPoint = 0;
        int Report(uint state, uint accepted = 0, uint serviceSpecific = 0)
        {
            lock (gate)
            {
                var status = new ServiceStatus
                {
                    ServiceType = OwnProcess,
                    CurrentState = state,
                    ControlsAccepted = accepted,
                    Win32ExitCode = serviceSpecific == 0 ? 0 : ServiceSpecificError,
                    ServiceSpecificExitCode = serviceSpecific,
                    CheckPoint = state is StartPending or StopPending ? ++checkPoint : 0,
                    WaitHint = state is StartPending or StopPending ? 30000u : 0,
                };
                // Returns 0 on success or the native error, which the journal rows record as their
                // result code.
                return api.ReportStatus(handle, ref status) ? 0 : api.LastError;
            }
        }

        HandlerEx handler = (control, _, _, _) =>
        {
            if (control is ControlStop or ControlShutdown)
            {
                journal.Write(BrokerStartupMarker.StopRequested);
                // StopPending is reported before cancelling, so the pending state is set before
                // the body starts unwinding.
                Report(StopPending);
                stop.Cancel();
                return 0;
            }
            // Interrogate succeeds without a new report; any other control gets
            // CallNotImplemented.
            return control == ControlInterrogate ? 0 : CallNotImplemented;
        };
        handle = api.RegisterControlHandler(ServiceName, handler);
        if (handle == 0)
        {
            var error = api.LastError;
            journal.Write(BrokerStartupMarker.ControlHandlerRegistered, error);
            // No handle means no status can be reported, so ServiceMain returns the error without
            // reporting Stopped.
            return error;
        }
        journal.Write(BrokerStartupMarker.ControlHandlerRegistered);
        journal.Write(BrokerStartupMarker.StartPendingReported, Report(StartPending));

        var exitCode = 0;
        Type? failure = null;
        try
        {
            // Running is reported only when the body calls the readiness callback; GetResult
            // blocks this thread until the body ends and rethrows its exception unwrapped.
            body(
                () => journal.Write(BrokerStartupMarker.RunningReported, Report(Running, AcceptStopAndShutdown)),
                stop.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            exitCode = ErrorCode(exception);
            failure = TunnelIpcError.RootType(exception);
        }
        // A failure is reported as a service-specific exit code, so a negative HResult survives.
        var reported = Report(Stopped, serviceSpecific: unchecked((uint)exitCode));
        // A failed Stopped report takes precedence in the journal over the body's own code.
        journal.Write(BrokerStartupMarker.StoppedReported, reported != 0 ? reported : exitCode, failure);
        // Keeps the handler delegate reachable until the service has stopped, as the native side
        // calls it by pointer.
        GC.KeepAlive(handler);
        return exitCode;
    }
}

/// <summary>
/// The advapi32 service calls behind IServiceControlApi.
/// </summary>
internal sealed class NativeServiceControlApi : IServiceControlApi
{
    /// <summary>
    /// Sequential layout matching the native table entry; the name marshals as a wide string and
    /// the delegate as a function pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        public string? ServiceName;
        public ServiceMain? ServiceProc;
    }

    /// <summary>
    /// The calling thread's last native error, valid only until its next native call.
    /// </summary>
    public int LastError => Marshal.GetLastPInvokeError();

    public bool StartDispatcher(string serviceName, ServiceMain callback)
        => StartServiceCtrlDispatcherW([new ServiceTableEntry { ServiceName = serviceName, ServiceProc = callback }, default]);

    public nint RegisterControlHandler(string serviceName, HandlerEx handler)
        => RegisterServiceCtrlHandlerExW(serviceName, handler, 0);

    public bool ReportStatus(nint statusHandle, ref ServiceStatus status)
        => SetServiceStatus(statusHandle, ref status);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceCtrlDispatcherW(ServiceTableEntry[] serviceTable);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint RegisterServiceCtrlHandlerExW(string serviceName, HandlerEx handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(nint statusHandle, ref ServiceStatus status);
}
