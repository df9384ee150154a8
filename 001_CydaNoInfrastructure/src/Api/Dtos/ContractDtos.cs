/*
 * Maps JSON response bodies with snake_case keys onto nullable, init-only properties for account
 * and activity data, through System.Text.Json attributes. Several values appear under more than
 * one key, and each key gets its own property, so a key absent from the JSON leaves its property
 * null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

// ── Account ──────────────────────────────────────────────────────────────────

internal sealed class AccountResponseDto
{
    /// <summary>
    /// Each pair such as email and account_email, or plan and plan_code, is read independently;
    /// both properties can be filled at once.
    /// </summary>
    [JsonPropertyName("email")]           public string? Email { get; init; }
    [JsonPropertyName("account_email")]   public string? AccountEmail { get; init; }
    [JsonPropertyName("plan")]            public string? Plan { get; init; }
    [JsonPropertyName("plan_code")]       public string? PlanCode { get; init; }
    [JsonPropertyName("subscription_plan")] public string? SubscriptionPlan { get; init; }
    [JsonPropertyName("plan_label")]      public string? PlanLabel { get; init; }
    [JsonPropertyName("subscription_label")] public string? SubscriptionLabel { get; init; }
    [JsonPropertyName("subscription_status")] public string? SubscriptionStatus { get; init; }
    [JsonPropertyName("status")]          public string? Status { get; init; }
    /// <summary>
    /// The int? and bool? types keep an absent value null rather than 0 or false; a JSON value of
    /// the wrong type makes deserialization throw a JsonException.
    /// </summary>
    [JsonPropertyName("device_limit")]    public int? DeviceLimit { get; init; }
    [JsonPropertyName("limit")]           public int? Limit { get; init; }
    [JsonPropertyName("devices_used")]    public int? DevicesUsed { get; init; }
    [JsonPropertyName("used")]            public int? Used { get; init; }
    [JsonPropertyName("is_owner")]        public bool? IsOwner { get; init; }
    [JsonPropertyName("owner")]           public bool? Owner { get; init; }
    [JsonPropertyName("provider")]        public string? Provider { get; init; }
    [JsonPropertyName("subscription_provider")] public string? SubscriptionProvider { get; init; }
    /// <summary>
    /// The nested device object is accepted under either current_device or device.
    /// </summary>
    [JsonPropertyName("current_device")]  public AccountDeviceDto? CurrentDevice { get; init; }
    [JsonPropertyName("device")]          public AccountDeviceDto? Device { get; init; }
}

internal sealed class AccountDeviceDto
{
    /// <summary>
    /// The name comes from either device_name or name, each kept separately.
    /// </summary>
    [JsonPropertyName("device_name")] public string? DeviceName { get; init; }
    [JsonPropertyName("name")]        public string? Name { get; init; }
    [JsonPropertyName("platform")]    public string? Platform { get; init; }
}

// ── Activity ──────────────────────────────────────────────────────────────────

internal sealed class ActivityResponseDto
{
    /// <summary>
    /// A missing activity key leaves this list null, not empty.
    /// </summary>
    [JsonPropertyName("activity")]
    public List<ActivityItemDto>? Activity { get; init; }
}
