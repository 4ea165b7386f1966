/*
 * Maps backend type strings to factories that build IBackend instances from a BackendConfig, and
 * defines the request sent to a backend and the capabilities it reports. The static constructor
 * fills the registry with three built-in types. Register can add or replace an entry at any time.
 * Create looks up cfg.Type and returns an instance whose model is not yet initialized.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ValneRo.Config;

namespace ValneRo.Backend;

// BackendRequest 是发给后端引擎的识别请求。
public sealed record BackendRequest
{
    public string? WAVPath { get; set; }
    public double AudioSeconds { get; set; }
    public List<string>? Hotwords { get; set; }
    public string? Language { get; set; }
    public int MaxNewTokens { get; set; }
    public bool ChunkedHint { get; set; }
    public string? AuthToken { get; set; }
    public Func<string?>? AuthTokenProvider { get; set; }
    public string? KvType { get; set; }
    public Action<double, string>? OnProgress { get; set; }
    public Action? OnTokenLimitReached { get; set; }
}

// BackendCapabilities 描述后端引擎的能力。
public class BackendCapabilities
{
    [JsonPropertyName("id")]
    public string? ID { get; set; }

    [JsonPropertyName("device")]
    public string? Device { get; set; }

    /// <summary>
    /// Quantization is left out of the JSON when it is null.
    /// </summary>
    [JsonPropertyName("quantization")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Quantization { get; set; }

    [JsonPropertyName("diarization")]
    public bool Diarization { get; set; }

    [JsonPropertyName("timestamps")]
    public bool Timestamps { get; set; }

    [JsonPropertyName("hotwords")]
    public bool Hotwords { get; set; }

    [JsonPropertyName("streaming")]
    public bool Streaming { get; set; }

    [JsonPropertyName("max_concurrent")]
    public int MaxConcurrent { get; set; }
}

public static class BackendRegistry
{
    /// <summary>
    /// Keyed by backend type; a ConcurrentDictionary lets Register and Create run on different
    /// threads without an outer lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<BackendConfig, IBackend>> Registry = new();

    /// <summary>
    /// Runs once before the class is first used, so the three built-in types exist before any
    /// Create call; a later Register with the same key replaces one of them.
    /// </summary>
    static BackendRegistry()
    {
        Register("moss-cpp-cli", cfg => new MossCppCliBackend(cfg));
        Register("funasr-http", cfg => new FunasrHttpBackend(cfg));
        Register("moss-cpp-capi", cfg => new MossCppCapiBackend(cfg));
    }

    // Register 注册自定义后端。
    public static void Register(string type, Func<BackendConfig, IBackend> factory)
    {
        // Assigning through the indexer overwrites an existing key, so the last registration for a
        // type wins.
        Registry[type] = factory;
    }

    // KnownTypes 返回所有已知类型（用于配置校验提示）。
    public static IEnumerable<string> KnownTypes => Registry.Keys;

    // Create 按配置创建后端实例（尚未初始化模型）。
    public static IBackend Create(BackendConfig cfg)
    {
        // A type that is not registered raises an error listing KnownTypes, e.g. type "foo" fails
        // and names the registered types; a null Type makes the dictionary lookup itself throw.
        if (!Registry.TryGetValue(cfg.Type, out var factory))
        {
            throw new InvalidOperationException($"未知后端类型 \"{cfg.Type}\"（已注册：{string.Join(", ", KnownTypes)}）");
        }
        return factory(cfg);
    }
}
