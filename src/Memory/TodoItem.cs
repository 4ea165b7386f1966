/*
 * One to-do entry: its content, an optional owner and a due value kept as free text.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class TodoItem
{
    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    [JsonPropertyName("due")]
    public string? Due { get; set; }
}
