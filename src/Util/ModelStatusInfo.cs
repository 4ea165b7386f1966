/*
 * Holds a JSON snapshot of model readiness using snake_case names. Its fields mirror
 * ModelDownloadProgress and add the state, model name, target folder, mirror URLs and an optional
 * error.
 */
using System;
using System.Text.Json.Serialization;

namespace ValneRo.Util;

public sealed class ModelStatusInfo
{
    /// <summary>
    /// The defaults describe a finished model, with state "ready" and progress 1.0, so a fresh
    /// instance reports ready.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "ready";
    [JsonPropertyName("model_name")] public string ModelName { get; set; } = "";
    [JsonPropertyName("progress")] public double Progress { get; set; } = 1.0;
    [JsonPropertyName("downloaded_mb")] public double DownloadedMb { get; set; }
    [JsonPropertyName("total_mb")] public double TotalMb { get; set; }
    [JsonPropertyName("speed_mb")] public double SpeedMb { get; set; }
    [JsonPropertyName("eta_seconds")] public int EtaSeconds { get; set; }
    [JsonPropertyName("status_text")] public string StatusText { get; set; } = "";
    [JsonPropertyName("target_dir")] public string TargetDir { get; set; } = "";
    [JsonPropertyName("candidate_urls")] public string[] CandidateUrls { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The error is omitted from the JSON while it is null.
    /// </summary>
    [JsonPropertyName("error")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public string? Error { get; set; }
}
