/*
 * Carries one license state as JSON with snake_case names. Status and the IsActivated, IsTrial and
 * IsExpired flags express the same state twice, and nothing here ties them together, so code that
 * fills this object must set both.
 */
using System.Text.Json.Serialization;

namespace ValneRo.License;

/// <summary>授权状态（/api/license 与系统状态中返回）。</summary>
public sealed class LicenseStatusInfo
{
    /// <summary>"trial" | "activated" | "expired"</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("is_activated")] public bool IsActivated { get; set; }
    [JsonPropertyName("is_trial")] public bool IsTrial { get; set; }
    [JsonPropertyName("is_expired")] public bool IsExpired { get; set; }
    [JsonPropertyName("trial_days")] public int TrialDays { get; set; }
    [JsonPropertyName("days_left")] public int DaysLeft { get; set; }
    /// <summary>
    /// Nullable, so these serialize as null when no trial dates are set.
    /// </summary>
    [JsonPropertyName("trial_start")] public DateTime? TrialStart { get; set; }
    [JsonPropertyName("trial_end")] public DateTime? TrialEnd { get; set; }
    [JsonPropertyName("machine_code")] public string MachineCode { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
}
