using CydaNo.Core.Abstractions;
using CydaNo.Core.Authentication;

namespace CydaNo.Tests.Support;

/// <summary>
/// Test stand-in for the Windows password vault store: keeps the one session in memory.
/// </summary>
public sealed class InMemorySessionStore : IAuthenticationSessionStore
{
    public StoredAuthenticationSession? Session { get; set; }

    public Task<StoredAuthenticationSession?> ReadAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Session);

    public Task SaveAtomicallyAsync(StoredAuthenticationSession session, CancellationToken cancellationToken = default)
    {
        Session = session;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        Session = null;
        return Task.CompletedTask;
    }
}
