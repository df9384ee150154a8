using CydaNo.Core.Activity;

namespace CydaNo.Core.Abstractions;

/// <summary>
/// Recent events of the signed-in account, newest first as the server sends them.
/// </summary>
public interface IActivityService
{
    Task<IReadOnlyList<AccountActivity>> GetActivityAsync(
        string accessToken,
        CancellationToken cancellationToken = default);
}
