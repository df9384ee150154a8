/*
 * Supplies a default API base address and a set of request and sign-in timeouts, and Validate
 * rejects timeout sets it cannot use.
 */
using System;

namespace CydaNo.Infrastructure.Api;

/// <summary>Базовый адрес API по умолчанию.</summary>
public static class CydaNoApiDefaults
{
    public static readonly Uri ProductionBaseAddress = new("https://api.cydano.example/");
}

/// <summary>
/// Задержки для обычных запросов и для входа.
/// </summary>
public sealed record CydaNoApiTimeouts(TimeSpan DefaultRequest, TimeSpan AuthenticationStart, TimeSpan AuthenticationPoll)
{
    /// <summary>
    /// The 20-second poll default sits exactly on the limit that Validate accepts.
    /// </summary>
    public static CydaNoApiTimeouts Default { get; } = new(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(20));
    internal void Validate()
    {
        // Zero or negative durations fail, and so does a poll above 20 seconds: 21 seconds throws,
        // while 20 passes.
        if (DefaultRequest <= TimeSpan.Zero
            || AuthenticationStart <= TimeSpan.Zero
            || AuthenticationPoll <= TimeSpan.Zero
            || AuthenticationPoll > TimeSpan.FromSeconds(20))
        {
            throw new ArgumentOutOfRangeException(nameof(CydaNoApiTimeouts));
        }
    }
}
