/*
 * Exposes a CPU backend that reports diarization, timestamps and hotword support, but whose
 * initialization, transcription and health checks all throw NotSupportedException.
 */
using ValneRo.Config;

namespace ValneRo.Backend;

public sealed class MossCppCapiBackend : IBackend
{
    private readonly BackendConfig _cfg;
    public MossCppCapiBackend(BackendConfig cfg) { _cfg = cfg; }
    public string ID => "moss-cpp-capi";
    public Task InitAsync(CancellationToken ct) => throw new NotSupportedException("moss-cpp-capi 尚未在本构建中启用：需要 -DMT_SHARED=ON 编译动态库并接入 C ABI 绑定");
    /// <summary>
    /// A new capabilities object is built on each read, with quantization taken from the configured
    /// model name.
    /// </summary>
    public BackendCapabilities Capabilities => new()
    {
        ID = ID, Device = "cpu", Quantization = QuantHelper.QuantFromName(_cfg.Model),
        Diarization = true, Timestamps = true, Hotwords = true, Streaming = false, MaxConcurrent = 1
    };
    public Task<BackendResult> TranscribeAsync(BackendRequest req, CancellationToken ct)
        => throw new NotSupportedException("moss-cpp-capi 尚未在本构建中启用");
    public Task HealthAsync(CancellationToken ct) => throw new NotSupportedException("moss-cpp-capi 尚未在本构建中启用");
    /// <summary>
    /// Completes at once, because InitAsync never gets past its throw and so holds no resources.
    /// </summary>
    public Task CloseAsync() => Task.CompletedTask;
}
