/*
 * Input for creating a user; every field is nullable, so an omitted name, avatar, role or PIN
 * arrives as null.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class CreateUserRequest
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("pin")]
    public string? Pin { get; set; }
}
