/*
 * Names the IPC steps: connect through response validation, then accept through client close.
 * Values start at 0 and run in sequence.
 */
namespace CydaNo.Infrastructure.Vpn;

public enum TunnelIpcMarker
{
    ConnectStarted = 0,
    Connected,
    RequestWritten,
    ResponseReceived,
    ResponseValidated,
    AcceptStarted,
    ClientConnected,
    RequestReceived,
    RequestValidated,
    ResponseWritten,
    ClientClosed
}
