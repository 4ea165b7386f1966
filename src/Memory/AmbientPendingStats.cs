/*
 * Reports a pending count, the oldest and newest dates as plain strings, and a list of day strings
 * that starts empty rather than null.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class AmbientPendingStats
{
    [JsonPropertyName("pending_count")]
    public int PendingCount { get; set; }

    [JsonPropertyName("oldest_date")]
    public string? OldestDate { get; set; }

    [JsonPropertyName("newest_date")]
    public string? NewestDate { get; set; }

    [JsonPropertyName("unaggregated_days")]
    public List<string> UnaggregatedDays { get; set; } = [];
}
