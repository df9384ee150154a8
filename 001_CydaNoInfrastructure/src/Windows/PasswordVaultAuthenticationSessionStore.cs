/*
 * Stores the signed-in session as JSON in the Windows PasswordVault, one credential per saved
 * version, with a settings entry pointing at the active version. A save adds the new credential
 * first, then moves the pointer, then removes the old credential. If that removal fails, the save
 * undoes its first two steps, so the pointer names either the old or the new session. A semaphore
 * serializes reads, saves and clears within one instance. Reads report any missing, unreadable or
 * malformed entry as null instead of throwing.
 */
using System.Text.Json;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Authentication;
using Windows.Security.Credentials;

namespace CydaNo.Infrastructure.Windows;

public sealed class PasswordVaultAuthenticationSessionStore : IAuthenticationSessionStore
{
    private const string ResourcePrefix = "CydaNo.AuthenticationSession.";
    private const string UserName = "session";
    private const string ActiveVersionKey = "CydaNo.AuthenticationSession.ActiveVersion";

    private readonly PasswordVault _vault;
    private readonly IWindowsLocalSettings _settings;
    /// <summary>
    /// One permit, so only one read, save or clear runs at a time on this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PasswordVaultAuthenticationSessionStore()
        : this(new PasswordVault(), WindowsLocalSettings.Create())
    {
    }

    internal PasswordVaultAuthenticationSessionStore(
        PasswordVault vault,
        IWindowsLocalSettings settings)
    {
        _vault = vault;
        _settings = settings;
    }

    public async Task<StoredAuthenticationSession?> ReadAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var version = _settings.ReadString(ActiveVersionKey);
            // The pointer must be a GUID in the 32-hex-digit "N" form that saves write; any other
            // text, or none, means no session.
            if (!Guid.TryParseExact(version, "N", out _))
            {
                return null;
            }

            PasswordCredential credential;
            try
            {
                credential = _vault.Retrieve(ResourcePrefix + version, UserName);
                // Any vault failure, such as the named credential having been removed, is treated
                // as no session.
                credential.RetrievePassword();
            }
            catch
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<StoredAuthenticationSession>(credential.Password);
            }
            catch (JsonException)
            {
                return null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAtomicallyAsync(
        StoredAuthenticationSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Serializing before taking the gate means a session that cannot be serialized fails
        // before the vault changes.
        var payload = JsonSerializer.Serialize(session);
        // A new version per save means the new credential never overwrites the one the pointer
        // still names.
        var version = Guid.NewGuid().ToString("N");
        var resource = ResourcePrefix + version;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var credential = new PasswordCredential(resource, UserName, payload);
            _vault.Add(credential);
            // Cancellation after the add but before the pointer moves leaves the old session
            // active; the outer catch then removes the new credential.
            cancellationToken.ThrowIfCancellationRequested();

            var previousVersion = _settings.ReadString(ActiveVersionKey);
            _settings.WriteString(ActiveVersionKey, version);
            if (!string.IsNullOrWhiteSpace(previousVersion)
                && !string.Equals(previousVersion, version, StringComparison.Ordinal))
            {
                try
                {
                    RemoveStrict(ResourcePrefix + previousVersion);
                }
                catch
                {
                    // Puts the pointer back on the previous version and drops the new credential,
                    // so the store is left as it was before the save.
                    _settings.WriteString(ActiveVersionKey, previousVersion);
                    Remove(resource);
                    throw;
                }
            }
        }
        catch
        {
            // Cleanup of the new credential on any failure; Remove swallows its own errors, so the
            // original exception is the one that propagates.
            Remove(resource);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Removes every credential carrying the prefix, including ones left by interrupted
            // saves, before dropping the pointer.
            foreach (var credential in _vault.RetrieveAll().Where(
                         item => item.Resource.StartsWith(
                             ResourcePrefix, StringComparison.Ordinal)))
            {
                _vault.Remove(credential);
            }

            _settings.Remove(ActiveVersionKey);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removal that ignores any error, including a resource that no longer exists.
    /// </summary>
    private void Remove(string resource)
    {
        try
        {
            _vault.Remove(_vault.Retrieve(resource, UserName));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing entry (the pointer named one removed outside the app, or malformed text) has
    /// nothing to remove; only a failing removal throws.
    /// </summary>
    private void RemoveStrict(string resource)
    {
        foreach (var credential in _vault.RetrieveAll().Where(
                     item => item.Resource == resource && item.UserName == UserName))
        {
            _vault.Remove(credential);
        }
    }
}
