/*
 * Holds the server's top-level settings with their defaults, the named backend configs and the
 * nested language-model and transcription sections, and picks the backend in use by name. Default
 * builds a config with one CPU backend entry. Validate fills in missing or non-positive values,
 * checks that the named backend exists and has a type, and stamps its ID. Selected indexes
 * Backends directly and throws on an unknown name, so it is meant to be read after Validate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValneRo.Util;

namespace ValneRo.Config;

public class ServerConfig
{
    [JsonPropertyName("listen")]
    public string Listen { get; set; } = "127.0.0.1:8765";

    [JsonPropertyName("data_dir")]
    public string DataDir { get; set; } = "data";

    /// <summary>
    /// Names an entry in Backends, not a backend type; that entry's Type is what BackendRegistry
    /// resolves.
    /// </summary>
    [JsonPropertyName("backend")]
    public string Backend { get; set; } = "moss-cpp-cpu";

    [JsonPropertyName("max_concurrency")]
    public int MaxConcurrency { get; set; } = 1;

    [JsonPropertyName("max_upload_mb")]
    public int MaxUploadMB { get; set; } = 1024;

    [JsonPropertyName("debug")]
    public bool Debug { get; set; } = false;

    [JsonPropertyName("open_browser")]
    public bool OpenBrowser { get; set; } = true;

    [JsonPropertyName("backends")]
    public Dictionary<string, BackendConfig> Backends { get; set; } = new();

    [JsonPropertyName("meetings_dir")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? MeetingsDir { get; set; }

    [JsonPropertyName("calls_dir")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? CallsDir { get; set; }

    [JsonPropertyName("out_dir")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? OutDir { get; set; }

    [JsonPropertyName("docs_dir")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? DocsDir { get; set; }

    [JsonPropertyName("max_new_tokens")]
    public int MaxNewTokens { get; set; }

    [JsonPropertyName("listen_network")]
    public bool ListenNetwork { get; set; }

    /// <summary>
    /// Omitted from the JSON when null; Validate turns null into "", so the key is written
    /// afterwards.
    /// </summary>
    [JsonPropertyName("api_token")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ApiToken { get; set; }

    [JsonPropertyName("ffmpeg")]
    public string? FFmpeg { get; set; }

    [JsonPropertyName("llm")]
    public LlmConfig Llm { get; set; } = new();

    [JsonPropertyName("transcription")]
    public TranscriptionConfig Transcription { get; set; } = new();

    [JsonPropertyName("delete_audio_after_done")]
    public bool DeleteAudioAfterDone { get; set; } = false;

    [JsonPropertyName("min_ambient_speech_seconds")]
    public double MinAmbientSpeechSeconds { get; set; } = 10.0;

    /// <summary>
    /// 5 * 1024 MB is 5120 MB.
    /// </summary>
    [JsonPropertyName("max_audio_storage_mb")]
    public int MaxAudioStorageMB { get; set; } = 5 * 1024;   // 5 GB

    [JsonIgnore]
    public BackendConfig Selected => Backends[Backend];

    public static ServerConfig Default()
    {
        // The engine executable gets an .exe suffix only on Windows; the engine and model paths
        // are relative and joined with the platform separator.
        string exe = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? "moss-transcribe.exe"
            : "moss-transcribe";
        return new ServerConfig
        {
            Backends = new Dictionary<string, BackendConfig>
            {
                ["moss-cpp-cpu"] = new BackendConfig
                {
                    Type    = "moss-cpp-cli",
                    Engine  = Path.Combine("engine", exe),
                    Model   = Path.Combine("models", "moss-transcribe-q8_0.gguf"),
                    Device  = "cpu",
                    Threads = PathResolver.DefaultThreads(),
                    Timeout = "8h",
                },
            },
        };
    }

    public void Validate()
    {
        if (string.IsNullOrEmpty(Listen)) Listen = "127.0.0.1:8765";
        if (string.IsNullOrEmpty(DataDir)) DataDir = "data";
        // Zero or negative counts and sizes fall back to their defaults, e.g. max_upload_mb 0
        // becomes 1024.
        if (MaxConcurrency <= 0) MaxConcurrency = 1;
        if (MaxUploadMB <= 0) MaxUploadMB = 1024;
        if (ApiToken == null) ApiToken = "";
        // An empty backends map is replaced with Default's single moss-cpp-cpu entry, which
        // matches the default Backend name.
        if (Backends.Count == 0) Backends = Default().Backends;
        if (MaxAudioStorageMB <= 0) MaxAudioStorageMB = 5 * 1024;

        // These writes go to the active LLM profile through the proxy properties, so a blank base
        // URL or model in that profile gets the local default.
        Llm ??= new();
        if (string.IsNullOrWhiteSpace(Llm.BaseUrl)) Llm.BaseUrl = "http://localhost:11434/v1";
        if (string.IsNullOrWhiteSpace(Llm.Model)) Llm.Model = "qwen2.5:7b";
        if (Llm.RefineChunkChars <= 0) Llm.RefineChunkChars = 20000;

        if (string.IsNullOrEmpty(Backend)) Backend = "moss-cpp-cpu";
        // Fails and lists the available names when Backend names no entry, e.g. backend "gpu" when
        // only moss-cpp-cpu is listed.
        if (!Backends.TryGetValue(Backend, out var b))
            throw new InvalidOperationException($"配置里的 backend=\"{Backend}\" 不存在，可选：{string.Join(", ", Backends.Keys)}");
        if (string.IsNullOrEmpty(b.Type))
            throw new InvalidOperationException($"backend \"{Backend}\" 缺少 type 字段");
        // The entry's ID becomes its key in Backends, so the config carries the name it was
        // selected under.
        b.ID = Backend;
        Backends[Backend] = b;
    }
}
