/*
 * Exposes four read-only strings describing the device and the app build.
 */
namespace CydaNo.Core.Abstractions;

public interface IDeviceIdentityProvider
{
    string DeviceId { get; }

    string DeviceName { get; }

    string Platform { get; }

    string AppVersion { get; }
}
