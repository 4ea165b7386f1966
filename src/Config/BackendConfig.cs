using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValneRo.Config;

/// <summary>
/// One entry of server.json "backends"; the dictionary key is copied into ID by
/// ServerConfig.Validate.
/// </summary>
public class BackendConfig
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("engine")]
    public string Engine { get; set; } = "";

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("threads")]
    public int Threads { get; set; }

    [JsonPropertyName("timeout")]
    public string Timeout { get; set; } = "8h";

    [JsonPropertyName("base_url")]
    public string? BaseUrl { get; set; }

    /// <summary>显卡下拉编号（检测列表中的位置），-1 = 由引擎自动选择。</summary>
    [JsonPropertyName("gpu_index")]
    public int GpuIndex { get; set; } = -1;

    /// <summary>auto | gpu | cpu_only。</summary>
    [JsonPropertyName("execution_mode")]
    public string? ExecutionMode { get; set; }

    [JsonPropertyName("debug")]
    public bool Debug { get; set; }

    [JsonIgnore]
    public string ID { get; set; } = "";

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromHours(8);
    // Timers and HttpClient.Timeout accept at most int.MaxValue milliseconds (about 24.8 days).
    private static readonly TimeSpan MaxTimeout = TimeSpan.FromDays(24);

    /// <summary>
    /// Parses "8h", "30m", "90s", "500ms" or combinations such as "1h30m"; a bare number is seconds.
    /// Blank, unparsable or non-positive values give 8 hours.
    /// </summary>
    public TimeSpan TimeoutDuration()
    {
        var s = (Timeout ?? "").Trim().ToLowerInvariant();
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) s += "s";
        var parts = Regex.Matches(s, @"(\d+(?:\.\d+)?)(ms|h|m|s)");
        if (parts.Count == 0 || string.Concat(parts.Select(p => p.Value)) != s) return DefaultTimeout;
        var total = TimeSpan.Zero;
        foreach (Match p in parts)
        {
            var n = double.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture);
            total += p.Groups[2].Value switch
            {
                "h" => TimeSpan.FromHours(n),
                "m" => TimeSpan.FromMinutes(n),
                "s" => TimeSpan.FromSeconds(n),
                _ => TimeSpan.FromMilliseconds(n),
            };
        }
        if (total <= TimeSpan.Zero) return DefaultTimeout;
        return total < MaxTimeout ? total : MaxTimeout;
    }
}
