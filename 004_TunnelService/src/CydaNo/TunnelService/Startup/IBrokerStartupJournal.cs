/*
 * Journal of broker start-up progress: each marker names a point the service reached, with a
 * result code that defaults to 0 and an optional exception type.
 */
namespace CydaNo.TunnelService.Startup;

internal interface IBrokerStartupJournal
{
    void Write(BrokerStartupMarker marker, int resultCode = 0, Type? exceptionType = null);
}

internal enum BrokerStartupMarker
{
    ProcessEntry,
    ServiceModeSelected,
    DispatcherConnected,
    ServiceMainEntered,
    ControlHandlerRegistered,
    StartPendingReported,
    RegistryLoaded,
    OfficialEngineSelected,
    PipeAclCreated,
    PipeListening,
    RunningReported,
    StopRequested,
    StoppedReported
}
