/*
 * One node of a category tree, serialized to JSON with snake_case keys, holding its name, full
 * path, document count and child nodes.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class DocTreeNode
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("full_path")]
    public string FullPath { get; set; } = "";

    [JsonPropertyName("doc_count")]
    public int DocCount { get; set; }

    [JsonPropertyName("children")]
    public List<DocTreeNode> Children { get; set; } = [];
}
