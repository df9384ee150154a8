/*
 * Keeps the VPN protection flag and the chosen location code in the shared local settings, under
 * two fixed keys. The async methods run synchronously and check cancellation only before touching
 * settings.
 */
using CydaNo.Core.Abstractions;

namespace CydaNo.Infrastructure.Windows;

public sealed class LocalSettingsVpnProtectionPreferenceStore :
    IVpnProtectionPreferenceStore,
    IVpnLocationPreferenceStore
{
    private const string ProtectionDesiredKey = "vpn.protection_desired.v1";
    private const string LocationKey = "vpn.location_code.v1";

    private readonly IWindowsLocalSettings _settings = WindowsLocalSettings.Create();

    public Task<bool> ReadDesiredAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An absent or non-boolean value reads as false.
        return Task.FromResult(_settings.ReadBoolean(ProtectionDesiredKey));
    }

    public Task WriteDesiredAsync(bool desired, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _settings.WriteBoolean(ProtectionDesiredKey, desired);
        return Task.CompletedTask;
    }

    public Task<string?> ReadLocationCodeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var value = _settings.ReadString(LocationKey);
        // Blank stored text counts as no location, so callers get null rather than whitespace.
        return Task.FromResult(string.IsNullOrWhiteSpace(value) ? null : value);
    }

    public Task WriteLocationCodeAsync(string locationCode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(locationCode))
        {
            throw new ArgumentException("A VPN location is required.", nameof(locationCode));
        }

        // The code is stored trimmed and upper-cased, so " nl-ams " becomes "NL-AMS" and reads
        // return one form whatever the input casing.
        _settings.WriteString(LocationKey, locationCode.Trim().ToUpperInvariant());
        return Task.CompletedTask;
    }
}
