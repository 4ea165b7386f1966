/*
 * Groups detail lines under one topic; Details starts empty, not null.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class ThematicSection
{
    [JsonPropertyName("topic")]
    public string Topic { get; set; } = "";

    [JsonPropertyName("details")]
    public List<string> Details { get; set; } = [];
}
