/*
 * Four connection states: Off, Connecting, Connected and Error.
 */
namespace CydaNo.App.Services;

internal enum TrayConnectionState
{
    Off,
    Connecting,
    Connected,
    Error
}
