/*
 * Stands in for an IBackend that is not yet available. Callers hold this object from the start,
 * and AttachBackend plugs in the real backend later. Until then InitAsync, HealthAsync and
 * CloseAsync return without doing anything, TranscribeAsync throws a still-downloading message,
 * and ID and Capabilities report values taken from the config. Every member reads the shared
 * _inner field under _lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValneRo.Config;

namespace ValneRo.Backend;

// DeferredBackend 是一个延迟绑定的后端代理。
// 如果在模型就绪之前收到识别请求，会立刻报出等待提示。
public sealed class DeferredBackend : IBackend
{
    private readonly BackendConfig _cfg;
    /// <summary>
    /// Null until AttachBackend runs; both reads and writes of it happen under _lock.
    /// </summary>
    private IBackend? _inner;
    private readonly object _lock = new();

    // 创建一个延迟后端。
    public DeferredBackend(BackendConfig cfg)
    {
        _cfg = cfg;
    }

    // IsReady 判断底层模型是否已经下载、加载并初始化完毕。
    public bool IsReady
    {
        get
        {
            lock (_lock)
            {
                return _inner != null;
            }
        }
    }

    // AttachBackend 绑定实际的推理后端实例。
    public void AttachBackend(IBackend backend)
    {
        lock (_lock)
        {
            // Replaces any backend attached earlier without closing it.
            _inner = backend;
        }
    }

    public string ID
    {
        get
        {
            lock (_lock)
            {
                // Falls back to the configured type, and to "moss-cpp-cli" when the inner backend
                // and the type are both null.
                return _inner?.ID ?? _cfg.Type ?? "moss-cpp-cli";
            }
        }
    }

    public BackendCapabilities Capabilities
    {
        get
        {
            lock (_lock)
            {
                // Before a backend is attached, each read builds a fresh object from the
                // configured type and device, allowing one concurrent request.
                if (_inner != null)
                {
                    return _inner.Capabilities;
                }
                // 提供默认的估计能力
                return new BackendCapabilities
                {
                    ID = _cfg.Type ?? "moss-cpp-cli",
                    Device = _cfg.Device ?? "cpu",
                    Diarization = true,
                    Timestamps = true,
                    Hotwords = false,
                    Streaming = false,
                    MaxConcurrent = 1,
                };
            }
        }
    }

    public async Task InitAsync(CancellationToken ct)
    {
        IBackend? inner;
        // The reference is copied under the lock and awaited outside it, because a lock block
        // cannot contain await and holding the lock through a long model call would stall IsReady
        // and the other readers.
        lock (_lock)
        {
            inner = _inner;
        }

        if (inner != null)
        {
            await inner.InitAsync(ct);
        }
    }

    public async Task<BackendResult> TranscribeAsync(BackendRequest req, CancellationToken ct)
    {
        IBackend? inner;
        lock (_lock)
        {
            inner = _inner;
        }

        if (inner == null)
        {
            // Fails at once rather than waiting, so a request that arrives before attach gets an
            // immediate error.
            throw new InvalidOperationException("语音识别模型正在下载中，请稍候...");
        }
        return await inner.TranscribeAsync(req, ct);
    }

    public async Task HealthAsync(CancellationToken ct)
    {
        IBackend? inner;
        lock (_lock)
        {
            inner = _inner;
        }

        if (inner != null)
        {
            await inner.HealthAsync(ct);
        }
    }

    public async Task CloseAsync()
    {
        IBackend? inner;
        lock (_lock)
        {
            inner = _inner;
        }

        if (inner != null)
        {
            await inner.CloseAsync();
        }
    }
}
