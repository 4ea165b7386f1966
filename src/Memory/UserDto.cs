/*
 * User as sent to clients: the PIN itself is absent and only HasPin says whether one exists, next
 * to id, name, avatar, role and creation time.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class UserDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("avatar")]
    public string Avatar { get; set; } = "";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("has_pin")]
    public bool HasPin { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }
}
