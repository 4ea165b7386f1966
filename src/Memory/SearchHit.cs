/*
 * Holds one transcript search match: the recording it belongs to, the speaker as raw and display
 * labels, the span in milliseconds, a snippet, the recording time and an optional location.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class SearchHit
{
    [JsonPropertyName("recording_id")]
    public string RecordingId { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("filename")]
    public string Filename { get; set; } = "";

    [JsonPropertyName("spk")]
    public string Spk { get; set; } = "";

    /// <summary>
    /// Non-null here, while SegmentRecord.DisplaySpk is nullable.
    /// </summary>
    [JsonPropertyName("display_spk")]
    public string DisplaySpk { get; set; } = "";

    [JsonPropertyName("start_ms")]
    public long StartMs { get; set; }

    [JsonPropertyName("end_ms")]
    public long EndMs { get; set; }

    [JsonPropertyName("snippet")]
    public string Snippet { get; set; } = "";

    [JsonPropertyName("recorded_at")]
    public DateTime RecordedAt { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }
}
