/*
 * Hosts an ASP.NET Core HTTP API over a task store, task queue and backend, with optional memory,
 * storage, LLM, recorder, license and model-status services passed through the constructor.
 * StartAsync builds a Kestrel host, adds CORS and token middleware in that order, maps routes
 * defined elsewhere in this partial class, then starts listening and records the first bound
 * address in loopback form. StopAsync shuts the host down without throwing. String-keyed summary
 * and requirement tasks, and their error texts, are held in concurrent dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValneRo.Audio;
using ValneRo.Backend;
using ValneRo.Config;
using ValneRo.Memory;
using ValneRo.Queue;
using ValneRo.Storage;
using ValneRo.Util;
using ValneRo.License;
using ValneRo.Llm;

namespace ValneRo.Http;

public sealed partial class HttpApiServer
{
    private readonly ServerConfig _cfg;
    private readonly IBackend _backend;
    private readonly TaskStore _store;
    private readonly TaskQueue _queue;
    private readonly string _modelId;
    private readonly MemoryRepository? _repo;
    private readonly StorageManager? _storage;
    private readonly LlmClient? _llm;
    private readonly HostAudioRecorder? _autoRecorder;
    private readonly DocFileManager _docFiles;
    private readonly MemoryFileManager _memoryFiles;
    private readonly AmbientMemoryConsolidator? _ambientConsolidator;
    private readonly ValneRo.License.LicenseManager _license;
    private readonly string? _configPath;
    private readonly DateTime _startAt;
    private readonly Func<ModelStatusInfo>? _modelStatusProvider;
    private readonly Func<Task>? _retryDownloadAction;
    private WebApplication? _app;

    /// <summary>
    /// ConcurrentDictionary lets concurrent request handlers add, read and remove entries without
    /// an explicit lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<SummaryRecord>> _activeSummarizingTasks = new();
    private readonly ConcurrentDictionary<string, Task<RequirementSpec>> _activeExtractingReqTasks = new();
    private readonly ConcurrentDictionary<string, string> _summarizingErrors = new();
    private readonly ConcurrentDictionary<string, string> _extractingReqErrors = new();

    public HttpApiServer(ServerConfig cfg, IBackend backend, TaskStore store, TaskQueue queue, string modelId,
        MemoryRepository? repo = null,
        StorageManager? storage = null,
        LlmClient? llm = null,
        HostAudioRecorder? autoRecorder = null,
        DocFileManager? docFiles = null,
        string? configPath = null,
        LicenseManager? license = null,
        MemoryFileManager? memoryFiles = null,
        AmbientMemoryConsolidator? ambientConsolidator = null,
        Func<ModelStatusInfo>? modelStatusProvider = null,
        Func<Task>? retryDownloadAction = null)
    {
        _cfg = cfg;
        _backend = backend;
        _store = store;
        _queue = queue;
        _modelId = modelId;
        _repo = repo;
        _storage = storage;
        _llm = llm;
        _autoRecorder = autoRecorder;
        // A null docFiles argument is replaced by a DocFileManager built with null, so _docFiles
        // is never null.
        _docFiles = docFiles ?? new DocFileManager(null);
        // The default memory folder sits under the task store directory, for example Dir "data"
        // gives "data/memory".
        _memoryFiles = memoryFiles ?? new MemoryFileManager(Path.Combine(_store.Dir, "memory"));
        _ambientConsolidator = ambientConsolidator;
        // Without an injected license manager, one rooted at the store directory is created, so
        // _license is never null.
        _license = license ?? new LicenseManager(_store.Dir, null, null, null);
        _configPath = configPath;
        // Local time taken at construction, not when the host starts listening.
        _startAt = DateTime.Now;
        _modelStatusProvider = modelStatusProvider;
        _retryDownloadAction = retryDownloadAction;
    }

    /// <summary>
    /// Stays null until StartAsync has started the host.
    /// </summary>
    public string? BoundAddress { get; private set; }

    /// <summary>Builds the web host (listen address, upload limit, CORS, token check, every route) and returns once listening.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(ConfigureKestrel);
        _app = builder.Build();
        // Middleware runs in registration order, so MakeCORS handles every request before
        // MakeTokenAuth does.
        _app.Use(MakeCORS);
        _app.Use(MakeTokenAuth);
        MapRoutes(_app);
        // Each route group is awaited before _app.StartAsync, so all routes exist before the host
        // accepts requests.
        await MapBackendSettingsApi();
        await MapQueueApi();
        await MapConnectQrCodeApi();
        await MapDownloadQrCodeApi();
        await _app.StartAsync(ct);
        var addresses = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
        // If the server reports no addresses, FirstOrDefault yields null and NormalizeLoopbackUrl
        // falls back to its default URL.
        BoundAddress = NormalizeLoopbackUrl(addresses?.FirstOrDefault());
        ValneRo.App.AppLog.Log($"HTTP 服务已启动: {BoundAddress}");
    }

    public async Task StopAsync()
    {
        if (_app is not null)
        {
            // Stop errors are swallowed so shutdown callers never see an exception.
            try { await _app.StopAsync(); } catch { }
        }
    }

    public static string NormalizeLoopbackUrl(string? url) =>
        string.IsNullOrWhiteSpace(url)
            ? "http://127.0.0.1:8765"
            : url.Replace("0.0.0.0", "127.0.0.1").Replace("[::]", "127.0.0.1").Replace("+", "127.0.0.1").Replace("*", "127.0.0.1");

}
