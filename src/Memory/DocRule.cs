/*
 * Defines a document rule as JSON: match keywords and scene, a target category, a system prompt
 * and a priority. Fields absent from the JSON keep their initializers, so a new rule is enabled
 * with priority 10.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class DocRule
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("target_category")]
    public string TargetCategory { get; set; } = "";

    [JsonPropertyName("match_keywords")]
    public string? MatchKeywords { get; set; }

    [JsonPropertyName("match_scene")]
    public string? MatchScene { get; set; }

    [JsonPropertyName("system_prompt")]
    public string SystemPrompt { get; set; } = "";

    [JsonPropertyName("priority")]
    public int Priority { get; set; } = 10;

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Has no initializer, so an unset value is DateTime.MinValue, while CreatedAt takes the local
    /// time at construction.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }
}
