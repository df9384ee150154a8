using CydaNo.Core.Account;

namespace CydaNo.Core.Abstractions;

/// <summary>
/// The signed-in account: its summary and the links to its web portal.
/// </summary>
public interface IAccountService
{
    Task<AccountSummary> GetAccountAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<AccountPortalLinks> GetPortalLinkAsync(
        string accessToken,
        CancellationToken cancellationToken = default);
}
