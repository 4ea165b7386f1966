/*
 * Holds a finished transcription as System.Text.Json reads and writes it. Each property maps to a
 * snake_case JSON key through JsonPropertyName, so renaming a C# property keeps the wire format,
 * while editing an attribute string changes it. Text starts as an empty string rather than null.
 * Duration, RTF and DecodeSeconds read as 0 when the JSON omits them.
 */
using System.Text.Json.Serialization;
using ValneRo.Backend;

namespace ValneRo.Transcript;

// Transcription 是 verbose_json 形式的转写成品。
public sealed class Transcription
{
    [JsonPropertyName("task_id")]
    public string? TaskID { get; set; }

    [JsonPropertyName("object")]
    public string? Object { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("raw_text")]
    public string? RawText { get; set; }

    [JsonPropertyName("timestamp")]
    public List<List<long>>? Timestamp { get; set; }

    [JsonPropertyName("sentence_info")]
    public List<Sentence>? SentenceInfo { get; set; }

    [JsonPropertyName("duration")]
    public double Duration { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("backend")]
    public string? Backend { get; set; }

    [JsonPropertyName("language")]
    public string? Language { get; set; }

    [JsonPropertyName("rtf")]
    public double RTF { get; set; }

    [JsonPropertyName("decode_seconds")]
    public double DecodeSeconds { get; set; }
}
