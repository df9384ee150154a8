namespace CydaNo.Core.Activity;

public sealed record AccountActivity(
    string Title,
    string Message,
    string Category,
    string EventType,
    DateTimeOffset CreatedAtUtc,
    ActivityDevice Device);

/// <summary>
/// Either value may be missing; the app falls back from the name to the platform.
/// </summary>
public sealed record ActivityDevice(string? DeviceName, string? Platform);
