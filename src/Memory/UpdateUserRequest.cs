/*
 * Partial user update in which each field is nullable; unlike CreateUserRequest it has no PIN
 * field.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class UpdateUserRequest
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }
}
