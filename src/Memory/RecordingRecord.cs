/*
 * Describes one stored recording as JSON: file and audio location, duration and size, processing
 * status, stage and error, transcript text, requirement and summary flags, and timestamps. Fields
 * absent from the JSON keep their initializers, so an unset record has ambient mode, refine status
 * none and memory status pending.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class RecordingRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// Defaults to user_default, the same owner default as KnowledgeDoc.
    /// </summary>
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = "user_default";

    [JsonPropertyName("filename")]
    public string Filename { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("audio_path")]
    public string? AudioPath { get; set; }

    [JsonPropertyName("duration_sec")]
    public double DurationSec { get; set; }

    /// <summary>
    /// A long, so sizes past the int range of about 2 GB still fit.
    /// </summary>
    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("stage")]
    public string? Stage { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("is_audio_deleted")]
    public bool IsAudioDeleted { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("record_mode")]
    public string RecordMode { get; set; } = "ambient";

    [JsonPropertyName("meeting_topic")]
    public string? MeetingTopic { get; set; }

    [JsonPropertyName("project")]
    public string? Project { get; set; }

    [JsonPropertyName("full_text")]
    public string? FullText { get; set; }

    [JsonPropertyName("raw_text")]
    public string? RawText { get; set; }

    /// <summary>
    /// Held as a string, so any JSON inside is written out as an escaped string rather than a
    /// nested object.
    /// </summary>
    [JsonPropertyName("requirements_json")]
    public string? RequirementsJson { get; set; }

    [JsonPropertyName("has_requirements")]
    public bool HasRequirements { get; set; }

    [JsonPropertyName("has_summary")]
    public bool HasSummary { get; set; }

    [JsonPropertyName("refine_status")]
    public string RefineStatus { get; set; } = "none";

    [JsonPropertyName("memory_status")]
    public string MemoryStatus { get; set; } = "pending";

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Nullable, unlike CreatedAt, which has no initializer and reads as DateTime.MinValue when
    /// unset.
    /// </summary>
    [JsonPropertyName("finished_at")]
    public DateTime? FinishedAt { get; set; }
}
