/*
 * Stores one transcript segment of a recording: a numeric id, a speaker label, a span in
 * milliseconds, text with an optional raw form, and an optional speaker confidence and source.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class SegmentRecord
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("recording_id")]
    public string RecordingId { get; set; } = "";

    [JsonPropertyName("spk")]
    public string Spk { get; set; } = "";

    [JsonPropertyName("display_spk")]
    public string? DisplaySpk { get; set; }

    [JsonPropertyName("start_ms")]
    public long StartMs { get; set; }

    [JsonPropertyName("end_ms")]
    public long EndMs { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("raw_text")]
    public string? RawText { get; set; }

    /// <summary>
    /// Nullable, so a segment without a speaker score serializes as null rather than 0.
    /// </summary>
    [JsonPropertyName("spk_confidence")]
    public double? SpkConfidence { get; set; }

    [JsonPropertyName("spk_source")]
    public string? SpkSource { get; set; }
}
