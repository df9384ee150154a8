/*
 * Gives this install a stable device id kept in local settings. It also reports the app version,
 * taken from the package when the process has package identity and from the entry assembly
 * otherwise. Both values are computed once, when the provider is constructed.
 */
using System.Reflection;
using CydaNo.Core.Abstractions;
using Windows.ApplicationModel;

namespace CydaNo.Infrastructure.Windows;

public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    private const string DeviceIdKey = "CydaNo.InstallDeviceId";

    private readonly IWindowsLocalSettings _settings;

    public WindowsDeviceIdentityProvider()
    {
        _settings = WindowsLocalSettings.Create();
        DeviceId = ReadOrCreateDeviceId();
        AppVersion = ReadAppVersion();
    }

    public string DeviceId { get; }
    public string DeviceName => "Windows device";
    public string Platform => "windows";
    public string AppVersion { get; }

    private string ReadOrCreateDeviceId()
    {
        var value = _settings.ReadString(DeviceIdKey);
        // Only a non-empty GUID in "D" form is reused; anything else, or nothing, is replaced by a
        // new GUID that is stored for next time.
        if (Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty)
        {
            return parsed.ToString("D");
        }

        var created = Guid.NewGuid().ToString("D");
        _settings.WriteString(DeviceIdKey, created);
        return created;
    }

    private static string ReadAppVersion()
    {
        if (WindowsLocalSettings.HasPackageIdentity())
        {
            var version = Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        var assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version
            ?? new Version(1, 0, 0, 0);
        return assemblyVersion.ToString(4);
    }
}
