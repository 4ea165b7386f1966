/*
 * Stores one project as JSON with its requirements, decisions and changelog as Markdown strings,
 * an optional description and directory, a status that defaults to active, and local-time
 * timestamps set at construction unless the JSON provides them.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class ProjectRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "active";

    [JsonPropertyName("requirements_md")]
    public string RequirementsMd { get; set; } = "";

    [JsonPropertyName("decisions_md")]
    public string DecisionsMd { get; set; } = "";

    [JsonPropertyName("changelog_md")]
    public string ChangelogMd { get; set; } = "";

    /// <summary>
    /// Nullable, while the three Markdown fields default to empty strings instead.
    /// </summary>
    [JsonPropertyName("dir_path")]
    public string? DirPath { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
