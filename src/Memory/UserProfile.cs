using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class UserProfile
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("avatar")]
    public string Avatar { get; set; } = "👤";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "member";

    /// <summary>Hash SHA-256 do PIN; o PIN nunca é guardado em claro.</summary>
    [JsonPropertyName("pin_hash")]
    public string? PinHash { get; set; }

    /// <summary>
    /// A whitespace-only hash counts as no PIN here, matching the check in VerifyPin.
    /// </summary>
    public bool HasPin => !string.IsNullOrWhiteSpace(PinHash);

    /// <summary>Projeção pública — NUNCA expõe o hash do PIN, só o
    /// booleano HasPin para a UI decidir se pede.</summary>
    public UserDto ToDto() => new()
    {
        Id = Id,
        Name = Name,
        Avatar = Avatar,
        Role = Role,
        HasPin = HasPin,
        CreatedAt = CreatedAt,
    };

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Hash determinístico do PIN: SHA-256 sobre um sal fixo
    /// concatenado ao PIN sem espaços nas pontas, em hexadecimal minúsculo.</summary>
    public static string HashPin(string pin)
    {
        // The PIN is trimmed before hashing, so "1234" and " 1234 " give the same hash and both
        // pass verification.
        string salt = "valnero_salt_" + pin.Trim();
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(salt);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>Verifica um PIN digitado contra este profile. Perfil sem PIN
    /// sempre passa.</summary>
    public bool VerifyPin(string pin)
    {
        // A null, empty or whitespace-only hash means no PIN is set, so any input, even an empty
        // one, is accepted.
        if (string.IsNullOrWhiteSpace(PinHash)) return true;
        // The comparison ignores case, so a hash stored in upper-case hex still matches the
        // lower-case output of HashPin.
        return string.Equals(PinHash, HashPin(pin), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Corpo do pedido para verificar o PIN do perfil atual.</summary>
public sealed class VerifyPinRequest
{
    [JsonPropertyName("pin")]
    public string Pin { get; set; } = "";
}

/// <summary>Corpo do pedido para definir, trocar ou remover o PIN.</summary>
public sealed class ChangePinRequest
{
    [JsonPropertyName("old_pin")]
    public string? OldPin { get; set; }

    [JsonPropertyName("new_pin")]
    public string? NewPin { get; set; }
}
