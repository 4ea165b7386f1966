/*
 * JSON form of one recognized sentence. The three extra speaker fields are omitted when null, so a
 * sentence without them serializes to just start, end, text and spk.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Backend;

// Sentence 是一句带时间戳（毫秒）与说话人的识别结果。
public sealed class Sentence
{
    [JsonPropertyName("start")]
    public long Start { get; set; }

    [JsonPropertyName("end")]
    public long End { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("spk")]
    public string? Spk { get; set; }

    [JsonPropertyName("spk_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpkSource { get; set; }

    [JsonPropertyName("spk_local")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpkLocal { get; set; }

    [JsonPropertyName("spk_confidence")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SpkConfidence { get; set; }
}
