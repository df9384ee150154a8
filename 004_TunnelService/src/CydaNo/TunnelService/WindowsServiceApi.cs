/*
 * Declares the interop shapes for running as a Windows service: the SERVICE_STATUS layout, native
 * callback signatures for the service entry point and the control handler, and enums that classify
 * service state, tunnel stage and origin name. IServiceControlApi puts the dispatcher start,
 * handler registration and status report behind one interface, so they can be substituted.
 */
using System.Runtime.InteropServices;

namespace CydaNo.TunnelService;

/// <summary>
/// Field order and uint widths follow the Win32 SERVICE_STATUS layout, so the struct can be passed
/// by ref to ReportStatus.
/// </summary>
internal struct ServiceStatus
{
    public uint ServiceType;
    public uint CurrentState;
    public uint ControlsAccepted;
    public uint Win32ExitCode;
    public uint ServiceSpecificExitCode;
    public uint CheckPoint;
    public uint WaitHint;
}

internal enum NativeServiceState
{
    Missing,
    Stopped,
    StartPending,
    StopPending,
    Running,
    Other
}

internal enum NativeTunnelStage
{
    None,
    ChildCreateRequested,
    ChildCreated,
    ChildStartRequested,
    ChildStarted,
    StartPending,
    Running,
    StopPending,
    Stopped,
    StartupFailure,
    ChildExit,
    NativeReturned
}

internal enum OriginNameKind
{
    None,
    Empty,
    Machine,
    QualifiedMachine,
    PipeLocal,
    Other
}

/// <summary>
/// The Winapi calling convention lets native code call it; arguments points to argumentCount string
/// pointers.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate void ServiceMain(uint argumentCount, nint arguments);

/// <summary>
/// The native HandlerEx control callback: control code, event type and data, and the context
/// given at registration; returns a Win32 error code (0 when handled).
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate uint HandlerEx(uint control, uint eventType, nint eventData, nint context);

internal interface IServiceControlApi
{
    int LastError { get; }

    bool StartDispatcher(string serviceName, ServiceMain callback);

    nint RegisterControlHandler(string serviceName, HandlerEx handler);

    bool ReportStatus(nint statusHandle, ref ServiceStatus status);
}
