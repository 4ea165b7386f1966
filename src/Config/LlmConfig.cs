/*
 * Stores the language-model settings as a list of named endpoint profiles plus an active profile
 * id, and moves the older flat base_url, api_key, model and temperature keys into that list when a
 * file is read. The constructor seeds four default profiles, and deserialization may replace them
 * through the Profiles setter. OnDeserialized then repairs the active id and copies any legacy
 * values into the active profile, but only when no profiles key was read. The flat BaseUrl,
 * ApiKey, Model and Temperature properties read and write the active profile.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Config;

public class LlmProfile
{
    /// <summary>
    /// A new Guid in 32-character hex form, so profiles created without an id stay distinct.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("name")]
    public string Name { get; set; } = "默认配置";
    [JsonPropertyName("base_url")]
    public string BaseUrl { get; set; } = "http://localhost:11434/v1";
    [JsonPropertyName("api_key")]
    public string ApiKey { get; set; } = "";
    [JsonPropertyName("model")]
    public string Model { get; set; } = "qwen2.5:7b";
    [JsonPropertyName("temperature")]
    public double Temperature { get; set; } = 0.3;
}

public class LlmConfig : IJsonOnDeserialized
{
    /// <summary>
    /// Set only by the Profiles setter, which the deserializer calls when the JSON contains a
    /// profiles key; it tells OnDeserialized whether the legacy flat keys should be applied.
    /// </summary>
    private bool _profilesExplicitlySet;
    /// <summary>
    /// Hold the old top-level keys captured while reading; only EnsureDefaultProfiles and
    /// OnDeserialized use them.
    /// </summary>
    private string? _legacyBaseUrl;
    private string? _legacyApiKey;
    private string? _legacyModel;
    private double? _legacyTemperature;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    [JsonPropertyName("refine_prompt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? RefinePrompt { get; set; }

    [JsonPropertyName("refine_enabled")]
    public bool RefineEnabled { get; set; } = true;

    [JsonPropertyName("refine_chunk_chars")]
    public int RefineChunkChars { get; set; } = 20000;

    [JsonPropertyName("refine_disable_thinking")]
    public bool RefineDisableThinking { get; set; } = true;

    /// <summary>
    /// Reads the older disable_thinking key into RefineDisableThinking; a JSON null leaves the
    /// current value in place.
    /// </summary>
    [JsonPropertyName("disable_thinking")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool? LegacyDisableThinking { get => RefineDisableThinking; set { if (value.HasValue) RefineDisableThinking = value.Value; } }

    [JsonPropertyName("active_profile_id")]
    public string ActiveProfileId { get; set; } = "";

    /// <summary>
    /// A null value is stored as an empty list, which EnsureDefaultProfiles later refills with the
    /// defaults.
    /// </summary>
    [JsonPropertyName("profiles")]
    public List<LlmProfile> Profiles { get => _profiles; set { _profiles = value ?? new(); _profilesExplicitlySet = true; } }

    private List<LlmProfile> _profiles = new();

    public LlmConfig()
    {
        // Seeds the defaults before the deserializer sets any property, so a file without profiles
        // keeps these four and OnDeserialized applies the legacy keys afterwards.
        EnsureDefaultProfiles();
    }

    /// <summary>
    /// Marked JsonIgnore, so these proxies are never read or written as JSON; each access goes
    /// through GetActiveProfile and may reset ActiveProfileId.
    /// </summary>
    [JsonIgnore]
    public string BaseUrl { get => GetActiveProfile().BaseUrl; set => GetActiveProfile().BaseUrl = value; }
    [JsonIgnore]
    public string ApiKey { get => GetActiveProfile().ApiKey; set => GetActiveProfile().ApiKey = value; }
    [JsonIgnore]
    public string Model { get => GetActiveProfile().Model; set => GetActiveProfile().Model = value; }
    [JsonIgnore]
    public double Temperature { get => GetActiveProfile().Temperature; set => GetActiveProfile().Temperature = value; }

    /// <summary>
    /// The getters return null, so with WhenWritingNull these legacy keys are never written back;
    /// the setters only capture the value that was read.
    /// </summary>
    [JsonPropertyName("base_url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyBaseUrl { get => null; set => _legacyBaseUrl = value; }
    [JsonPropertyName("api_key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyApiKey { get => null; set => _legacyApiKey = value; }
    [JsonPropertyName("model")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyModel { get => null; set => _legacyModel = value; }
    [JsonPropertyName("temperature")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LegacyTemperature { get => null; set => _legacyTemperature = value; }

    public LlmProfile GetActiveProfile()
    {
        EnsureDefaultProfiles();
        // Example: with ActiveProfileId "gone" no profile matches, so the first profile is
        // returned and its id becomes the active id, which means a read can change state.
        var active = Profiles.FirstOrDefault(p => p.Id == ActiveProfileId);
        if (active != null) return active;
        active = Profiles[0];
        ActiveProfileId = active.Id;
        return active;
    }

    public void EnsureDefaultProfiles()
    {
        // With no profiles, the four defaults are rebuilt and the first one takes any captured
        // legacy values, e.g. a file with profiles [] and model "x" yields a first profile whose
        // Model is "x".
        if (_profiles == null || _profiles.Count == 0)
        {
            _profiles = new()
            {
                new LlmProfile { Id = "ollama-local", Name = "本地 Ollama", BaseUrl = _legacyBaseUrl ?? "http://localhost:11434/v1", ApiKey = _legacyApiKey ?? "", Model = _legacyModel ?? "qwen2.5:7b", Temperature = _legacyTemperature ?? 0.3 },
                new LlmProfile { Id = "deepseek-cloud", Name = "DeepSeek 官方云端", BaseUrl = "https://api.deepseek.com/v1", ApiKey = "", Model = "deepseek-chat", Temperature = 0.3 },
                new LlmProfile { Id = "qwen-cloud", Name = "通义千问 (DashScope)", BaseUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1", ApiKey = "", Model = "qwen-plus", Temperature = 0.3 },
                new LlmProfile { Id = "siliconflow", Name = "硅基流动 (SiliconFlow)", BaseUrl = "https://api.siliconflow.cn/v1", ApiKey = "", Model = "Qwen/Qwen2.5-7B-Instruct", Temperature = 0.3 },
            };
            ActiveProfileId = _profiles[0].Id;
            return;
        }

        // When profiles exist, a blank or unknown active id falls back to the first profile's id.
        if (string.IsNullOrWhiteSpace(ActiveProfileId) || _profiles.All(p => p.Id != ActiveProfileId))
        {
            ActiveProfileId = _profiles[0].Id;
        }
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        EnsureDefaultProfiles();
        if (string.IsNullOrWhiteSpace(ActiveProfileId) || Profiles.All(p => p.Id != ActiveProfileId))
        {
            ActiveProfileId = Profiles[0].Id;
        }

        // Legacy keys apply only when the file had no profiles key, because the constructor built
        // the defaults before these fields were read. A blank base_url or model is ignored, while
        // an empty api_key string still overwrites.
        if (!_profilesExplicitlySet)
        {
            if (!string.IsNullOrWhiteSpace(_legacyBaseUrl)) GetActiveProfile().BaseUrl = _legacyBaseUrl;
            if (!string.IsNullOrWhiteSpace(_legacyModel)) GetActiveProfile().Model = _legacyModel;
            if (_legacyApiKey != null) GetActiveProfile().ApiKey = _legacyApiKey;
            if (_legacyTemperature.HasValue) GetActiveProfile().Temperature = _legacyTemperature.Value;
        }
    }
}
