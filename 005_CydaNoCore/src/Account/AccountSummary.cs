namespace CydaNo.Core.Account;

/// <summary>
/// The account as the server describes it; each value is read from whichever of its keys the
/// server sent. Counts and ownership stay null when absent.
/// </summary>
public sealed record AccountSummary(
    string Email,
    string Plan,
    string PlanLabel,
    string Status,
    int? DeviceLimit,
    int? DevicesUsed,
    bool? IsOwner,
    string Provider,
    string? DeviceName,
    string? DevicePlatform);

/// <summary>
/// Either link may be absent.
/// </summary>
public sealed record AccountPortalLinks(Uri? Url, Uri? FamilyUrl);
