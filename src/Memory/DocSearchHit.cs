/*
 * Holds one document search result as JSON: id, title, category path, tags, status, update time
 * and a matched snippet. Tags starts as an empty list, not null.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class DocSearchHit
{
    [JsonPropertyName("doc_id")]
    public string DocId { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("category_path")]
    public string CategoryPath { get; set; } = "";

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = [];

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [JsonPropertyName("snippet")]
    public string Snippet { get; set; } = "";
}
