/*
 * Stores one knowledge document as JSON: Markdown content with title, category path and tags, an
 * optional file path, the recording and rule it came from, and a status.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class KnowledgeDoc
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = "user_default";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("category_path")]
    public string CategoryPath { get; set; } = "";

    /// <summary>
    /// Nullable here, unlike DocSearchHit.Tags, so readers must handle a missing list.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string>? Tags { get; set; }

    [JsonPropertyName("content_md")]
    public string ContentMd { get; set; } = "";

    [JsonPropertyName("file_path")]
    public string? FilePath { get; set; }

    [JsonPropertyName("source_recording_id")]
    public string? SourceRecordingId { get; set; }

    [JsonPropertyName("source_recording_title")]
    public string? SourceRecordingTitle { get; set; }

    [JsonPropertyName("rule_id")]
    public string? RuleId { get; set; }

    [JsonPropertyName("rule_name")]
    public string? RuleName { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "pending";

    /// <summary>
    /// Both timestamps take the local time when the object is built, including during
    /// deserialization when the JSON omits them.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
