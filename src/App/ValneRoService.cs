/*
 * Builds and runs the transcription service around a single backend wrapper. CreateAsync resolves
 * the config and the data folders, then wires the task store, queue, memory database, LLM client,
 * storage manager and HTTP API together, and it can leave the speech model to a background
 * download. StartAsync starts the queue, the daily consolidation scheduler, the pending download
 * and the HTTP server, in that order. Each submitted or retried file becomes a TaskEntry that the
 * queue passes to RunTask, which runs normalization, hardware admission, single-pass or sliced
 * inference, a terminal status write, memory storage and optional LLM follow-up. Task status
 * strings and the entry's cancel signal are shared between the queue worker and CancelTask, so
 * each stage re-checks for cancellation before it writes a result.
 */
using System.Runtime.InteropServices;
using ValneRo.Audio;
using ValneRo.Backend;
using ValneRo.Config;
using ValneRo.Http;
using ValneRo.Queue;
using ValneRo.Transcript;
using ValneRo.Util;
using ValneRo.Storage;
using ValneRo.Memory;
using ValneRo.Llm;

namespace ValneRo.App;

/// <summary>
/// Create instances only through CreateAsync. Every component property has a private setter and is
/// assigned only there, so an instance made any other way holds the null! placeholders and fails on
/// first use.
/// </summary>
public sealed class ValneRoService
{
    /// <summary>
    /// Assigned once, in CreateAsync, as a DeferredBackend. The HTTP server, the meeting pipeline
    /// and the queue worker therefore all hold the same object, whether the real backend is
    /// attached at startup or later by the download loop.
    /// </summary>
    public IBackend Backend { get; private set; } = null!;
    public TaskStore Store { get; private set; } = null!;
    public TaskQueue Queue { get; private set; } = null!;
    public ServerConfig Config { get; private set; } = null!;
    
    public MemoryDb MemoryDb { get; private set; } = null!;
    public MemoryRepository MemoryRepo { get; private set; } = null!;
    public StorageManager Storage { get; private set; } = null!;
    public LlmClient Llm { get; private set; } = null!;
    public DocFileManager DocFiles { get; private set; } = null!;
    public MemoryFileManager MemoryFiles { get; private set; } = null!;
    public AmbientMemoryConsolidator AmbientConsolidator { get; private set; } = null!;
    /// <summary>
    /// Assigned in CreateAsync with the store, the queue and the uploads folder, so its recordings
    /// go through the same queue as uploaded files. StopAsync disposes it before anything else
    /// stops.
    /// </summary>
    public HostAudioRecorder? AutoRecorder { get; private set; } = null!;
    /// <summary>
    /// Built with the data folder and three null arguments. SubmitFile and RetryTask refuse work
    /// when CanTranscribe returns false, and each inference call asks it for a fresh engine token.
    /// </summary>
    public ValneRo.License.LicenseManager? License { get; private set; } = null!;
    public ValneRo.Meeting.MeetingPipeline MeetingPipelineRunner { get; private set; } = null!;

    private AudioNormalizer _normalizer = null!;
    private HttpApiServer _http = null!;
    /// <summary>
    /// Linked to the token given to StartAsync and shared by the queue, the scheduler loop and the
    /// download loop. StopAsync cancels it, and RetryModelDownloadAsync reuses it so that a retried
    /// download also stops on shutdown.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The most recent model download task. RetryModelDownloadAsync reads it to refuse a second
    /// download while this one has not completed.
    /// </summary>
    private Task? _downloadLoop;

    /// <summary>
    /// Set once in CreateAsync and handed by value to HttpApiServer and to TranscriptionMeta and
    /// the pipeline as the model label.
    /// </summary>
    public string ModelId { get; private set; } = "";

    /// <summary>
    /// Resolves the config path, loads the config and starts file logging. It then decides between
    /// initializing the backend now and deferring it to a download, and builds every component in
    /// dependency order. An InitAsync failure or a missing backend section propagates to the
    /// caller.
    /// </summary>
    public static async Task<ValneRoService> CreateAsync(string configPath)
    {
        var baseDir = PathResolver.BaseDir;
        // An empty path falls back to server.json. Relative paths are joined to BaseDir, not to
        // the working directory: "conf/server.json" becomes BaseDir/conf/server.json.
        if (string.IsNullOrEmpty(configPath))
        {
            configPath = "server.json";
        }
        if (!Path.IsPathRooted(configPath))
        {
            configPath = Path.Combine(baseDir, configPath);
        }
        var cfg = ConfigLoader.Load(configPath);

        // 挂载文件日志，保证客户现场无控制台时问题可追溯
        AppLog.InitializeFileLogger(Path.Combine(PathResolver.Resolve(cfg.DataDir ?? "data"), "logs", "valnero.log"));

        var svc = new ValneRoService
        {
            Config = cfg
        };

        // Selected is the backend section named by cfg.Backend. Without it nothing can run, so
        // creation stops here, and the message names the missing backend.
        var selected = cfg.Selected
            ?? throw new InvalidOperationException($"未找到名为 \"{cfg.Backend}\" 的后端配置");
        
        // Override selected debug logging if global config setting is true
        selected.Debug |= cfg.Debug;

        // The wrapper exists before any real backend, so every consumer built below can take a
        // reference to it now and still work once AttachBackend runs.
        var deferredBackend = new DeferredBackend(selected);
        svc.Backend = deferredBackend;

        // Only these two backend types go through the local model-file check. Every other type is
        // created and initialized immediately in the else branch.
        bool isMoss = selected.Type == "moss-cpp-cli" || selected.Type == "moss-cpp-capi";
        bool needsDownload = false;
        string resolvedModelPath = "";

        if (isMoss && !string.IsNullOrWhiteSpace(selected.Model))
        {
            resolvedModelPath = PathResolver.Resolve(selected.Model);
            var mfi = new FileInfo(resolvedModelPath);
            // A file of 1,048,576 bytes (1 MiB) or less counts as absent. A 1,048,576-byte file
            // triggers a download; a 1,048,577-byte file does not.
            if (!mfi.Exists || mfi.Length <= 1048576)
            {
                needsDownload = true;
            }
        }

        // Only the status fields are filled here. The download itself starts in StartAsync, and
        // the DeferredBackend has no real backend attached until it finishes.
        if (needsDownload)
        {
            var modelName = Path.GetFileName(resolvedModelPath);
            svc.ModelStatus.State = "downloading";
            svc.ModelStatus.ModelName = modelName;
            svc.ModelStatus.TargetDir = Path.GetDirectoryName(resolvedModelPath) ?? "models";
            svc.ModelStatus.Progress = 0;
            svc.ModelStatus.StatusText = "正在准备下载语音模型...";
            // Known model names supply the candidate URLs and the expected total size. An
            // ExpectedSize of 2,147,483,648 bytes gives TotalMb 2048. Unknown names leave TotalMb
            // for the detailed progress callback to fill later.
            if (ModelDownloader.KnownModels.TryGetValue(modelName, out var meta))
            {
                svc.ModelStatus.CandidateUrls = meta.CandidateUrls;
                svc.ModelStatus.TotalMb = meta.ExpectedSize / (1024.0 * 1024.0);
            }
            AppLog.Log($"[模型管理] 未检测到本地模型文件 ({modelName})，后台将启动自适应流式拉取，Web 服务先行启动");
        }
        else
        {
            // The model is present or not needed, so the backend is created and initialized before
            // any other component exists, and CreateAsync waits for it. For non-checked types
            // resolvedModelPath is "", so ModelName ends up as the empty file name.
            var realBackend = BackendRegistry.Create(selected);
            AppLog.Log($"使用推理端 {cfg.Backend} (type={selected.Type})");
            await realBackend.InitAsync(CancellationToken.None);
            deferredBackend.AttachBackend(realBackend);
            
            svc.ModelStatus.State = "ready";
            svc.ModelStatus.ModelName = Path.GetFileName(resolvedModelPath);
            svc.ModelStatus.Progress = 1.0;
            svc.ModelStatus.StatusText = "模型已就绪";
        }

        // With Model "models/asr.bin" the id is "asr.bin". With no model configured it is the
        // backend type string.
        svc.ModelId = string.IsNullOrEmpty(selected.Model) ? selected.Type : Path.GetFileName(selected.Model);

        // The data folder follows the same rule as the config path: a relative value is joined to
        // BaseDir.
        var dataDir = cfg.DataDir ?? "data";
        if (!Path.IsPathRooted(dataDir))
        {
            dataDir = Path.Combine(baseDir, dataDir);
        }

        // Resolve subdirectories for isolated file storage
        string ResolveSubDir(string? custom, string fallbackSub)
        {
            // A blank custom value places the folder under the data folder, for example
            // dataDir/meetings. A relative custom value is joined to BaseDir, not to dataDir, so
            // MeetingsDir "rec" becomes BaseDir/rec.
            if (string.IsNullOrWhiteSpace(custom))
            {
                return Path.Combine(dataDir, fallbackSub);
            }
            return Path.IsPathRooted(custom) ? custom : Path.Combine(baseDir, custom);
        }

        var meetingsDir = ResolveSubDir(cfg.MeetingsDir, "meetings");
        var callsDir = ResolveSubDir(cfg.CallsDir, "calls");
        var outDir = ResolveSubDir(cfg.OutDir, "out");
        var docsDir = ResolveSubDir(cfg.DocsDir, "docs");

        // The store is loaded first because later components take its TmpDir and UploadsDir, and
        // because the queue and the HTTP server need the persisted tasks.
        svc.Store = new TaskStore(dataDir, meetingsDir, outDir, callsDir);
        svc.Store.Load();

        var dbPath = Path.Combine(dataDir, "valnero.db");
        // The memory database lives in a fixed file inside the data folder. The repository, the
        // storage manager and the consolidator all share this one MemoryDb through MemoryRepo.
        svc.MemoryDb = new MemoryDb(dbPath);
        svc.MemoryRepo = new MemoryRepository(svc.MemoryDb);
        svc.Storage = new StorageManager(cfg, svc.Store, svc.MemoryRepo);
        svc.Llm = new LlmClient(cfg);
        svc.DocFiles = new DocFileManager(docsDir);
        svc.MemoryFiles = new MemoryFileManager(Path.Combine(dataDir, "memory"));
        svc.AmbientConsolidator = new AmbientMemoryConsolidator(svc.MemoryRepo, svc.MemoryFiles, svc.Llm, cfg);
        svc._normalizer = new AudioNormalizer(cfg.FFmpeg ?? "", svc.Store.TmpDir);
        // RunTask is the worker callback, so the queue runs every submitted entry through RunTask
        // with up to MaxConcurrency running at once.
        svc.Queue = new TaskQueue(svc.Store, cfg.MaxConcurrency, svc.RunTask);
        svc.AutoRecorder = new HostAudioRecorder(svc.Store, svc.Queue, svc.Store.UploadsDir, cfg.Backend);

        svc.License = new ValneRo.License.LicenseManager(dataDir, null, null, null);
        // The pipeline receives the DeferredBackend rather than a concrete backend, so sliced
        // meetings also use whatever backend the download loop attaches later.
        svc.MeetingPipelineRunner = new ValneRo.Meeting.MeetingPipeline(svc.Backend);
        // ModelStatus and the retry action are passed as lambdas. The HTTP layer reads the live
        // status object on each call and can start a retry, which runs with the default token
        // unless the service has started.
        svc._http = new HttpApiServer(
            cfg, svc.Backend, svc.Store, svc.Queue, svc.ModelId,
            svc.MemoryRepo, svc.Storage, svc.Llm, svc.AutoRecorder, svc.DocFiles, configPath, svc.License, svc.MemoryFiles, svc.AmbientConsolidator,
            () => svc.ModelStatus,
            () => svc.RetryModelDownloadAsync());

        return svc;
    }


    /// <summary>
    /// Null only if _http was never created; otherwise it reports whatever address the HTTP server
    /// exposes.
    /// </summary>
    public string? BoundAddress => _http?.BoundAddress;
    /// <summary>
    /// One mutable instance for the whole service. The download callbacks update its fields in
    /// place, and the lambda given to HttpApiServer returns this same object.
    /// </summary>
    public ModelStatusInfo ModelStatus { get; } = new ModelStatusInfo();

    /// <summary>
    /// The order matters: the linked source must exist before the queue and the loops receive its
    /// token. The download loop is started only if CreateAsync left the state at downloading, and
    /// the HTTP start is awaited last.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Queue.Start(_cts.Token);
        // Fire-and-forget. The loop handles its own errors and stops when the linked token is
        // cancelled.
        _ = RunAmbientSchedulerLoopAsync(_cts.Token);

        // 后台异步发起模型拉取
        if (ModelStatus.State == "downloading")
        {
            _downloadLoop = RunModelDownloadLoopAsync(_cts.Token);
        }

        await _http.StartAsync(_cts.Token);
    }

    /// <summary>
    /// Disposes the recorder, waits for the HTTP server to stop, and only then cancels the shared
    /// token. Queued work, the scheduler and any download are signalled after HTTP StopAsync has
    /// returned.
    /// </summary>
    public async Task StopAsync()
    {
        AutoRecorder?.Dispose();
        if (_http != null)
        {
            await _http.StopAsync();
        }
        _cts?.Cancel();
    }

    /// <summary>
    /// Validates the file, the license, the hotwords and the quota. It then copies the file into
    /// the store folder for its mode, records the request and enqueues it, returning a snapshot.
    /// Each rejection throws, and only a full queue undoes the stored entry.
    /// </summary>
    public TaskInfo SubmitFile(string filePath, string? hotwords = null, string? language = null, int maxNewTokens = 0, string? mode = null, string? topic = null, string? project = null)
    {
        var fi = new FileInfo(filePath);
        if (!fi.Exists)
        {
            throw new FileNotFoundException($"文件不存在: {filePath}");
        }

        if (License != null && !License.CanTranscribe())
        {
            throw new InvalidOperationException("软件未授权或已过期");
        }

        var hotwordList = new List<string>();
        if (!string.IsNullOrWhiteSpace(hotwords))
        {
            // Hotwords split on comma, semicolon and newline, with blank items dropped: "a,
            // b;;c\n" gives [a, b, c]. A whitespace-only string gives an empty list and skips the
            // capability check.
            foreach (var item in hotwords.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = item.Trim();
                if (trimmed.Length > 0) hotwordList.Add(trimmed);
            }
            // 热词注入能力门禁：后端不支持热词时不静默吞掉，显式拒绝
            if (hotwordList.Count > 0 && !Backend.Capabilities.Hotwords)
            {
                throw new InvalidOperationException(
                    $"当前后端 {Backend.ID} 不支持热词注入（moss-transcribe.cpp CLI 未暴露 prompt 参数）"
                );
            }
        }

        // The quota is checked against the original file's length before the copy below is made.
        if (!Storage.CheckQuota(fi.Length, out var quotaMsg))
        {
            throw new InvalidOperationException(quotaMsg);
        }

        // Mode resolution: "meeting" or "requirement" as given; "call" if explicit, or if neither
        // of the first two applies and the topic or file name contains the call-recording marker;
        // otherwise "ambient". Mode null with the marker in the file name gives call. Mode
        // "meeting" ignores the marker.
        var isMeeting = string.Equals(mode, "meeting", StringComparison.OrdinalIgnoreCase);
        var isRequirement = string.Equals(mode, "requirement", StringComparison.OrdinalIgnoreCase);
        var isCall = string.Equals(mode, "call", StringComparison.OrdinalIgnoreCase) ||
                     (!isMeeting && !isRequirement && (topic?.Contains("通话录音") == true || fi.Name.Contains("通话录音")));

        var entry = new TaskEntry(fi.Name, fi.Length, Backend.ID);
        // Meeting and requirement files go to MeetingsDir, calls to CallsDir, and everything else
        // to UploadsDir. The name comes from entry.StoredName(), and an existing file of that name
        // is overwritten.
        var destPath = Path.Combine((isMeeting || isRequirement) ? Store.MeetingsDir : (isCall ? Store.CallsDir : Store.UploadsDir), entry.StoredName());
        File.Copy(filePath, destPath, true);
        entry.Request.SrcPath = destPath;
        entry.Request.Mode = isCall ? "call" : (isRequirement ? "requirement" : (isMeeting ? "meeting" : "ambient"));
        entry.Request.Topic = topic;
        entry.Request.Project = project;
        entry.Request.Hotwords = hotwordList;
        entry.Request.Language = string.IsNullOrWhiteSpace(language) ? null : language.Trim();
        // A value of zero or less takes the config default. RunTaskCore recomputes the actual
        // limit from the audio length before single-pass inference.
        entry.Request.MaxNewTokens = maxNewTokens > 0 ? maxNewTokens : Config.MaxNewTokens;
        // The entry is stored before submission so the worker can find it. If the queue refuses
        // it, the entry is deleted from the store again and the caller gets the pending count in
        // the error.
        Store.Put(entry);

        if (!Queue.Submit(entry))
        {
            Store.Delete(entry.ID);
            throw new InvalidOperationException($"队列已满（{Queue.Pending}），请稍后重试");
        }

        AppLog.Log($"任务 {entry.ID} 入队 (mode={entry.Request.Mode}): {fi.Name} ({fi.Length / 1048576.0:F2} MB)");
        return entry.Snapshot();
    }

    public async Task RetryModelDownloadAsync(CancellationToken ct = default)
    {
        // Once the model is ready, or while a download still runs, retries do nothing, so an
        // attached backend is never replaced and no second download writes the same file.
        if (ModelStatus.State == "ready" || _downloadLoop is { IsCompleted: false })
        {
            return;
        }

        // Resets the status to downloading and clears the previous error before the new loop
        // starts, so a status read in between does not show the old failure.
        ModelStatus.State = "downloading";
        ModelStatus.Error = null;
        ModelStatus.StatusText = "正在重新发起模型下载...";

        // Uses the service token once StartAsync has run; before that, _cts is null and the
        // caller's token is used. The method returns without waiting for the download.
        _downloadLoop = RunModelDownloadLoopAsync(_cts?.Token ?? ct);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Downloads the configured model file while copying progress into ModelStatus. A true result
    /// creates and initializes a backend, attaches it to the DeferredBackend and marks the status
    /// ready. Cancellation is only logged, and any other exception marks the status failed.
    /// </summary>
    private async Task RunModelDownloadLoopAsync(CancellationToken ct)
    {
        try
        {
            // Selected cannot be null here, because CreateAsync throws when it is missing.
            var selected = Config.Selected!;
            var resolvedModelPath = PathResolver.Resolve(selected.Model);
            AppLog.Log($"[模型管理] 开始后台异步拉取模型: {resolvedModelPath}");

            // Both callbacks write into the shared ModelStatus. The first carries only a fraction
            // and a text; the second also carries downloaded megabytes, total, speed and ETA.
            var success = await ModelDownloader.EnsureModelAsync(resolvedModelPath, (p, text) =>
            {
                ModelStatus.Progress = p;
                ModelStatus.StatusText = text;
            }, prog =>
            {
                ModelStatus.Progress = prog.Progress;
                ModelStatus.DownloadedMb = prog.DownloadedMb;
                ModelStatus.TotalMb = prog.TotalMb;
                ModelStatus.SpeedMb = prog.SpeedMb;
                ModelStatus.EtaSeconds = prog.EtaSeconds;
                ModelStatus.StatusText = prog.StatusText;
            }, ct);

            if (success)
            {
                AppLog.Log("[模型管理] 模型文件拉取成功，开始初始化推理后端...");
                var realBackend = BackendRegistry.Create(selected);
                await realBackend.InitAsync(ct);

                // Backend is the DeferredBackend assigned in CreateAsync, so the new backend is
                // attached to the object every component already holds.
                if (Backend is DeferredBackend d)
                {
                    d.AttachBackend(realBackend);
                }

                ModelStatus.State = "ready";
                ModelStatus.Progress = 1.0;
                ModelStatus.StatusText = "模型已就绪";
                ModelStatus.Error = null;
                AppLog.Log("[模型管理] 推理后端初始化完成，随声记忆已完全就绪");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves State unchanged. Because this task is now complete, a later
            // RetryModelDownloadAsync is not blocked by the running-download check.
            AppLog.Log("[模型管理] 模型下载已被取消");
        }
        catch (Exception ex)
        {
            // A failed state lets RetryModelDownloadAsync start again, since only ready or a
            // running loop blocks it.
            ModelStatus.State = "failed";
            ModelStatus.Error = ex.Message;
            ModelStatus.StatusText = $"模型拉取失败: {ex.Message}";
            AppLog.Log($"[模型管理] ⚠ 模型拉取失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Ends a task that was stopped during a stage. A deleted entry is only logged, with no status
    /// write or persist. Otherwise the task is written as canceled with progress 0, replacing any
    /// stage text CancelTask set, and persisted.
    /// </summary>
    private void HandleTaskCanceledOrDeleted(TaskEntry e)
    {
        if (e.IsDeleted)
        {
            AppLog.Log($"[TaskQueue] 任务 {e.ID} 已被删除，停止执行并清理临时文件");
            return;
        }

        e.Update(t =>
        {
            t.Status = "canceled";
            t.Stage = "已取消";
            t.Error = "已手动停止";
            t.Progress = 0;
            t.FinishedAt = DateTime.Now;
        });
        Store.Persist(e);
        AppLog.Log($"[TaskQueue] 任务 {e.ID} 已响应取消信号并安全终止");
    }

    /// <summary>
    /// The callback TaskQueue invokes for each dequeued entry, with the queue's cancellation token.
    /// </summary>
    private async Task RunTask(CancellationToken ct, TaskEntry e)
    {
        try
        {
            await RunTaskCore(ct, e);
        }
        finally
        {
            // 兜底：TaskQueue.WaitForCompletionAsync 通过 TaskEntry.Done 等本方法返回。
            // RunTaskCore 内任一早退路径漏调 Done.SetResult 会让 batch 永久挂起，
            // 这里统一在 finally 兜底，TrySetResult 幂等（已 set 不重置）。
            e.Done.TrySetResult();
        }
    }

    /// <summary>
    /// Runs one task from queued to a terminal state. The steps are normalization, a cancel check,
    /// hardware admission, an ambient energy pre-check, routing of meeting-like modes to the slice
    /// pipeline, and otherwise one backend call followed by result write, the ambient post-check
    /// and FinalizeTaskAsync. Every early return leaves the entry canceled, failed, skipped or
    /// untouched.
    /// </summary>
    private async Task RunTaskCore(CancellationToken ct, TaskEntry e)
    {
        // An entry is skipped if it was deleted, if it is no longer queued (for example CancelTask
        // already marked it canceled), or if the token is already cancelled. Nothing is persisted
        // in that case.
        if (e.IsDeleted || e.Snapshot().Status != "queued" || ct.IsCancellationRequested)
        {
            AppLog.Log($"[TaskQueue] 任务 {e.ID} 出队时已被取消或删除，跳过执行");
            return;
        }

        var req = e.Request;
        var started = DateTime.Now;
        // Marks the task running at 2% progress and records the configured model path before the
        // slow normalization step.
        e.Update(t =>
        {
            t.Status = "running";
            t.StartedAt = started;
            t.Stage = "预处理音频";
            t.Progress = 0.02;
            t.Model = Config?.Selected?.Model;
        });
        Store.Persist(e);

        AudioInfo audio;
        try
        {
            // Normalization produces a temporary WAV in the store's tmp folder. A null SrcPath is
            // passed as an empty string and surfaces as a normalization error.
            audio = await _normalizer.NormalizeAsync(req.SrcPath ?? "", e.ID, ct);
        }
        catch (OperationCanceledException)
        {
            HandleTaskCanceledOrDeleted(e);
            return;
        }
        catch (Exception ex)
        {
            // A non-cancellation exception thrown while the task was being cancelled or deleted is
            // treated as a cancellation, not as a decode failure.
            if (e.IsDeleted || ct.IsCancellationRequested || e.Snapshot().Status == "canceled")
            {
                HandleTaskCanceledOrDeleted(e);
                return;
            }
            FailTask(e, $"音频解码失败：{ex.Message}");
            return;
        }

        if (e.IsDeleted || ct.IsCancellationRequested || e.Snapshot().Status == "canceled")
        {
            HandleTaskCanceledOrDeleted(e);
            return;
        }

        e.Update(t =>
        {
            t.AudioSeconds = audio.Seconds;
            t.Stage = $"转写中（音频 {audio.Seconds:F0} 秒）";
            t.Progress = 0.05;
        });
        Store.Persist(e);

        // The hardware is probed on every task with the cache disabled, so the admission decision
        // reflects current GPU and memory figures.
        var device = Backend.Capabilities.Device ?? "cpu";
        var hw = GpuDetector.GetHardwareInfo("auto", useCache: false);
        int cfgGpuIndex = -1;
        // The GPU index comes from the backend section named by Config.Backend; -1 means no index
        // is configured.
        if (Config != null && Config.Backends.TryGetValue(Config.Backend, out var be))
        {
            cfgGpuIndex = be.GpuIndex;
        }

        long availVramMb = 0;
        // A valid configured index uses that GPU's VRAM. Otherwise the first CUDA-capable GPU is
        // used, then the first GPU, then 0. Index 2 on a two-GPU machine falls through to the CUDA
        // search.
        if (cfgGpuIndex >= 0 && cfgGpuIndex < hw.Gpus.Count)
        {
            availVramMb = hw.Gpus[cfgGpuIndex].VramMB;
        }
        else
        {
            var cudaGpu = hw.Gpus.FirstOrDefault(g => g.SupportsCuda);
            availVramMb = cudaGpu != null ? cudaGpu.VramMB : (hw.Gpus.FirstOrDefault()?.VramMB ?? 0);
        }

        var physicalAvailMb = GpuDetector.GetAvailablePhysicalMemoryMb();

        // One policy object decides admission, the slice cap in minutes, and the maximum total
        // meeting minutes used below.
        var policy = GpuDetector.ResolveAdaptiveSliceCap(device, availVramMb, physicalAvailMb);

        if (!policy.IsAllowed)
        {
            AppLog.Log($"[GateKeeper] 任务 {e.ID} 被准入门禁拦截 ({policy.DeviceMode}): {policy.RejectReason}");
            FailTask(e, policy.RejectReason!);
            return;
        }

        // 取消复核：硬件探测期间用户可能已发起取消
        if (e.IsDeleted || ct.IsCancellationRequested || e.Snapshot().Status == "canceled")
        {
            HandleTaskCanceledOrDeleted(e);
            return;
        }

        // Call and requirement recordings take the same routing as meetings.
        var isMeeting = string.Equals(req.Mode, "meeting", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(req.Mode, "call", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(req.Mode, "requirement", StringComparison.OrdinalIgnoreCase);

        // Ambient slices are checked by signal energy before any inference, so near-silent slices
        // are discarded without spending backend time.
        if (string.Equals(req.Mode, "ambient", StringComparison.OrdinalIgnoreCase))
        {
            // A configured threshold of 0 or less falls back to 10 s. With 0 configured, a slice
            // with 7.5 s of active windows is discarded.
            var minEffectiveSpeechSeconds = (Config?.MinAmbientSpeechSeconds ?? 0) > 0 ? Config!.MinAmbientSpeechSeconds : 10.0;
            // A read error in the scan returns double.MaxValue, which passes any threshold and
            // lets the task continue.
            double activeSpeechSeconds = ScanActiveSpeechDuration(audio.Path, Meeting.MeetingSlicePolicy.SilenceRmsThreshold);
            if (activeSpeechSeconds < minEffectiveSpeechSeconds)
            {
                AppLog.Log($"[Ambient] 任务 {e.ID} 快速能量预检判定为无效切片 (活跃能量 {activeSpeechSeconds:F1}s < {minEffectiveSpeechSeconds:F1}s)，直接物理清理音频文件并跳过入库");
                HandleInvalidAmbientSlice(e, audio, $"活跃能量仅 {activeSpeechSeconds:F1}s 低于有效门槛 {minEffectiveSpeechSeconds:F1}s");
                return;
            }
            AppLog.Log($"[Ambient] 任务 {e.ID} 判定为有效切片，直接走全量单次推理（音频 {audio.Seconds / 60.0:F1} 分钟）");
        }

        if (isMeeting && MeetingPipelineRunner != null)
        {
            // 自适应管线分流：严格按 MeetingSlicePolicy（Slice/WarnOnly/Rejected）
            var meetingHardCap = policy.MeetingMaxTotalMinutes > 0 ? policy.MeetingMaxTotalMinutes : 180;
            // An explicit UseSlice on the request uses the two-argument overload. Otherwise the
            // policy's slice cap and the hard cap decide; a policy MeetingMaxTotalMinutes of 0
            // falls back to 180 minutes.
            var (path, rejectReason) = req.UseSlice is bool useSlice
                ? Meeting.MeetingSlicePolicy.ResolveInferencePath(audio.Seconds, useSlice)
                : Meeting.MeetingSlicePolicy.ResolveInferencePath(audio.Seconds, policy.SliceCapMinutes, meetingHardCap);
            if (path == Meeting.MeetingInferencePath.Rejected)
            {
                AppLog.Log($"[Meeting] 任务 {e.ID} 拒绝：{rejectReason}");
                FailTask(e, rejectReason!);
                return;
            }
            if (path == Meeting.MeetingInferencePath.Slice)
            {
                // 会议管线始终按自适应切分上限顶格切（Capability = SliceCapMinutes）：
                // 说话人靠语音样本注册表跨片统一，切片数 = 管线真实切片数。
                var capSec = policy.SliceCapMinutes * 60;
                var sliceOptions = new Meeting.MeetingSliceOptions(
                    TargetSeconds: capSec,
                    MaxSeconds: capSec + 60,
                    SilenceBreakSeconds: Meeting.MeetingSlicePolicy.DefaultSilenceBreakSeconds	
                );
                AppLog.Log($"[Meeting] 任务 {e.ID} 自适应分流至切片管线" +
                    $"（音频 {audio.Seconds / 60.0:F1} 分钟 > 单片上限 {policy.SliceCapMinutes} 分钟，" +
                    $"按 {policy.SliceCapMinutes}m 顶格切片；说话人靠语音样本注册表跨片统一）");
                // The pipeline path writes its own terminal status and calls FinalizeTaskAsync, so
                // this method returns straight after it.
                await RunMeetingPipelineTask(ct, e, audio, sliceOptions);
                return;
            }
            AppLog.Log($"[Meeting] 任务 {e.ID} 自适应分流至全量单次推理（音频 {audio.Seconds / 60.0:F1} 分钟 <= 单片上限 {policy.SliceCapMinutes} 分钟）");
        }

        // The computed limit replaces the request's value, so later reads of req.MaxNewTokens see
        // the effective number.
        var effectiveMaxTokens = CalculateEffectiveMaxTokens(audio.Seconds, req.MaxNewTokens);
        req.MaxNewTokens = effectiveMaxTokens;

        AppLog.Log($"任务 {e.ID} 开始转写: {audio.Seconds:F1}s 音频 ({audio.Note}) | " +
            $"max_new_tokens={effectiveMaxTokens}");

        // The token may be null when no license manager exists. The provider lambda lets the
        // backend fetch a new one during long runs.
        var token = License?.GenerateEngineAuthToken();
        var baseReq = new BackendRequest
        {
            WAVPath = audio.Path,
            AudioSeconds = audio.Seconds,
            Hotwords = req.Hotwords,
            Language = req.Language,
            MaxNewTokens = effectiveMaxTokens,
            AuthToken = token,
            // 长任务跑超 TTL 时由后端按需取新鲜 token
            AuthTokenProvider = () => License?.GenerateEngineAuthToken(),
            OnProgress = (progress, stage) =>
            {
                e.Update(t =>
                {
                    // Backend progress is clamped before storing: 1.2 is stored as 1.0 and -0.1 as
                    // 0.
                    t.Progress = Math.Clamp(progress, 0.0, 1.0);
                    t.Stage = stage;
                });
            }
        };

        BackendResult res;
        // Set only by the OnTokenLimitReached callback during TranscribeAsync, and read after the
        // call returns to decide whether to attach an incomplete-output warning.
        var truncatedByTokenLimit = false;
        try
        {
            // 单次推理直通：切片会议走 MeetingPipeline
            var request = baseReq with
            {
                MaxNewTokens = effectiveMaxTokens,
                OnTokenLimitReached = () => truncatedByTokenLimit = true
            };

            res = await Backend.TranscribeAsync(request, ct);
        }
        catch (OperationCanceledException)
        {
            HandleTaskCanceledOrDeleted(e);
            return;
        }
        catch (Exception ex)
        {
            // The same rule as after normalization: an error raised while cancelling or deleting
            // counts as a cancellation.
            if (e.IsDeleted || ct.IsCancellationRequested || e.Snapshot().Status == "canceled")
            {
                HandleTaskCanceledOrDeleted(e);
                return;
            }
            FailTask(e, ex.Message);
            return;
        }

        // 转写完成后取消复核 —— 推理期间可能已被用户取消，必须在写入结果前检查
        if (e.IsDeleted || ct.IsCancellationRequested || e.Snapshot().Status == "canceled")
        {
            HandleTaskCanceledOrDeleted(e);
            return;
        }

        // The metadata carries the task id, model id, backend id, requested language and audio
        // length into the built Transcription.
        var meta = new TranscriptionMeta(e.ID, ModelId, Backend.ID, req.Language, audio.Seconds);
        var trans = TranscriptionBuilder.Build(res, meta);
        var hasText = !string.IsNullOrWhiteSpace(trans.Text);

        // 输出不完整兜底：token 上限熔断是唯一的硬性「输出不完整」信号
        // warning 直接进 TaskInfo 终态，客户立刻看到
        var finalStage = hasText ? "完成" : (audio.Seconds > 5 ? "完成（未检测到语音）" : "完成");
        string? warning = null;
        if (truncatedByTokenLimit)
        {
            warning = $"转写内容不完整：输出达到 token 上限（{effectiveMaxTokens}），" +
                      $"后半段音频未被转写。建议改选「切片转写」重试。";
            AppLog.Log($"[Meeting] 任务 {e.ID} ⚠ {warning}");
        }

        // The terminal state is written before the ambient post-check. A slice rejected below
        // therefore passes briefly through done with its transcript, then has its result and stage
        // replaced by HandleInvalidAmbientSlice.
        e.Update(t =>
        {
            t.Result = trans;
            t.DecodeSeconds = res.DecodeSeconds;
            t.RTF = res.Rtf;
            t.Device = res.Device ?? Backend.Capabilities.Device ?? "cpu";
            t.Status = "done";
            t.Stage = finalStage;
            t.Progress = 1.0;
            t.FinishedAt = DateTime.Now;
            t.Warning = warning;
        });
        Store.Persist(e);

        if (hasText)
        {
            AppLog.Log($"任务 {e.ID} 完成: {audio.Seconds:F1}s 音频 / " +
                $"{res.DecodeSeconds:F1}s 推理 (RTF {res.Rtf:F2})");
        }
        else
        {
            AppLog.Log($"任务 {e.ID} 完成（无有效语音识别输出）: {audio.Seconds:F1}s 音频 / " +
                $"{res.DecodeSeconds:F1}s 推理 (RTF {res.Rtf:F2})");
        }

        if (string.Equals(e.Request.Mode, "ambient", StringComparison.OrdinalIgnoreCase))
        {
            // When the engine note reports repetition, the post-check is skipped and the task goes
            // straight to FinalizeTaskAsync, so the audio is not deleted as invalid.
            if (res.EngineNote?.Contains("repetition_detected", StringComparison.OrdinalIgnoreCase) == true)
            {
                AppLog.Log($"[Ambient] 任务 {e.ID} 因引擎输出退化死循环熔断 (repetition_detected)，保留原音频文件以防丢失");
            }
            else
            {
                var minEffectiveSpeechSeconds = (Config?.MinAmbientSpeechSeconds ?? 0) > 0 ? Config!.MinAmbientSpeechSeconds : 10.0;
                // Speech time is the sum of sentence spans in milliseconds, with negative spans
                // counted as zero. Sentences 0–4000 and 5000–9500 give 8.5 s, below the default 10
                // s threshold.
                var actualSpeechSec = (trans?.SentenceInfo?.Sum(s => Math.Max(0L, s.End - s.Start)) ?? 0) / 1000.0;
                // Effective characters exclude the blank-audio markers, whitespace and
                // punctuation. A transcript of "[BLANK_AUDIO] 。" counts 0 and is discarded
                // whatever its duration.
                var effectiveChars = (trans?.Text ?? "")
                    .Replace("[BLANK_AUDIO]", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("[空白音频]", "", StringComparison.OrdinalIgnoreCase)
                    .Trim().Count(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c));

                if (actualSpeechSec < minEffectiveSpeechSeconds || effectiveChars == 0)
                {
                    var reason = effectiveChars == 0
                        ? $"有效识别文字为 0 (有效字符数={effectiveChars}，纯符号或未识别出有效文本)"
                        : $"人声时长 {actualSpeechSec:F1}s 低于有效门槛 {minEffectiveSpeechSeconds:F1}s";
                    AppLog.Log($"[Ambient] 任务 {e.ID} 普通转写后检判定为无效切片 ({reason})，直接物理清理音频文件并跳过入库");
                    HandleInvalidAmbientSlice(e, audio, reason);
                    return;
                }
            }
        }

        // Only the single-pass path reaches here with the backend's raw text; ambient slices that
        // passed both checks are stored like any other task.
        await FinalizeTaskAsync(e, audio, req, res.RawText);
    }

    /// <summary>
    /// Saves the task result to the memory repository, starts optional LLM follow-up in the
    /// background, deletes the normalized WAV and applies the storage cleanup policy for the mode.
    /// Errors in each part are logged and do not change the task's terminal status.
    /// </summary>
    private async Task FinalizeTaskAsync(TaskEntry e, AudioInfo audio, TaskRequest req, string? rawText)
    {
        try
        {
            // If this save throws, the LLM follow-up is skipped because it sits in the same try,
            // but the temp-file deletion and storage cleanup below still run.
            await MemoryRepo.SaveTaskResultAsync(e);

            if (Config?.Llm?.Enabled == true && this.Llm != null)
            {
                // Not awaited: the task completes and the audio cleanup runs while the LLM work
                // continues. Every exception inside ends at the innerEx handler.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // A null mode becomes "file", which is neither meeting nor ambient, so
                        // only rule matching applies to it.
                        var mode = e.Request.Mode?.ToLowerInvariant() ?? "file";
                        var isMeeting = mode == "meeting";
                        var isAmbient = mode == "ambient";

                        // 会议类录音（meeting）：后台线程池执行，不阻塞任务完成；
                        // 若配置开启了 refine_enabled，则先触发 AI 文本精修
                        if (isMeeting && Config.Llm.RefineEnabled && !string.IsNullOrWhiteSpace(rawText))
                        {
                            // The refine status moves to refining, then to failed on zero returned
                            // segments or on any exception. In both cases the stored original text
                            // is kept.
                            try
                            {
                                await MemoryRepo.SetRecordingRefineStatusAsync(e.ID, "refining");
                                AppLog.Log($"[Refine] 会议任务 {e.ID} 开始后台 AI 文本自动精修...");
                                var (refinedText, refinedSegs) = await this.Llm.RefineTranscriptAsync(rawText!, null);
                                if (refinedSegs.Count > 0)
                                {
                                    await MemoryRepo.UpdateRefinedTranscriptAsync(e.ID, refinedText, refinedSegs);
                                    AppLog.Log($"[Refine] 会议任务 {e.ID} AI 文本精修完成，已更新 {refinedSegs.Count} 个分段与全文索引");
                                }
                                else
                                {
                                    await MemoryRepo.SetRecordingRefineStatusAsync(e.ID, "failed");
                                }
                            }
                            catch (Exception refineEx)
                            {
                                AppLog.Log($"[Refine] 会议任务 {e.ID} 自动精修异常: {refineEx.Message}，已保留原始文本");
                                await MemoryRepo.SetRecordingRefineStatusAsync(e.ID, "failed");
                            }
                        }

                        // The detail is read after the refine step, so the summary, requirement
                        // and rule steps see whatever that step stored. A missing recording or
                        // zero segments skips all three steps.
                        var detail = await MemoryRepo.GetRecordingDetailAsync(e.ID);
                        if (detail != null && detail.Segments.Count > 0)
                        {
                            // 会议录音（meeting）自动生成 AI 会议纪要
                            if (isMeeting)
                            {
                                try
                                {
                                    AppLog.Log($"[Meeting] 会议任务 {e.ID} 转写完成，开始自动提炼 AI 会议纪要与待办...");
                                    // The summary is attached to the in-memory detail so rule
                                    // matching below can use its Scene. Without a summary, Scene
                                    // is passed as null.
                                    var sumRec = await this.Llm.GenerateSummaryAsync(detail);
                                    await MemoryRepo.SaveSummaryAsync(sumRec);
                                    detail.Summary = sumRec; // 文档规则按纪要场景匹配
                                    AppLog.Log($"[Meeting] 会议任务 {e.ID} 自动生成会议纪要完成");
                                }
                                catch (Exception sumEx)
                                {
                                    AppLog.Log($"[Meeting] 自动生成会议纪要失败: {sumEx.Message}");
                                }
                            }

                            // 需求澄清（requirement）：转写完成后自动提取需求规约
                            if (string.Equals(detail.Recording.RecordMode, "requirement", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // This step keys on the stored recording mode rather than on
                                    // the request mode, and runs independently of the summary
                                    // step.
                                    var spec = await this.Llm.ExtractRequirementSpecAsync(detail);
                                    await MemoryRepo.SaveRequirementSpecAsync(e.ID, spec);
                                    AppLog.Log($"[Requirements] 已自动为需求澄清录音 {e.ID} 提取需求规约（要做 {spec.ScopeIn.Count} 项，不做 {spec.ScopeOut.Count} 项）");
                                }
                                catch (Exception specEx)
                                {
                                    AppLog.Log($"[Requirements] 自动提取需求规约失败: {specEx.Message}");
                                }
                            }

                            // 随身切片（ambient）不参与文档规则匹配
                            if (!isAmbient)
                            {
                                // Rule matching runs for every non-ambient mode, including call,
                                // requirement and "file". With no matching rule no document is
                                // produced.
                                var rule = await MemoryRepo.MatchBestRuleAsync(detail.FullText, detail.Summary?.Scene);
                                if (rule != null)
                                {
                                    // Exceptions from extraction or saving are not caught here;
                                    // they end at the outer innerEx handler and are logged as a
                                    // general analysis failure.
                                    var doc = await this.Llm.ExtractExperienceDocAsync(detail, rule);
                                    await MemoryRepo.SaveDocAsync(doc);
                                    AppLog.Log($"[Docs] 已自动为任务 {e.ID} 提炼经验文档《{doc.Title}》并存入等待区 (命中规则: {rule.Name})");
                                }
                            }
                        }
                    }
                    catch (Exception innerEx)
                    {
                        AppLog.Log($"[Llm] 自动分析提炼失败: {innerEx.Message}");
                    }
                });
            }
        }
        catch (Exception memEx)
        {
            AppLog.Log($"[Memory] 入库失败: {memEx.Message}");
        }

        try
        {
            // 清理 AudioNormalizer 产出的临时 WAV 标准化文件
            File.Delete(audio.Path);
        }
        catch { }

        // 完成后执行按类型区分的音频清理策略
        try
        {
            // Cleanup is by mode and receives the copied source path. A failure is logged only.
            await Storage.OnTaskCompletedAsync(e.ID, req.SrcPath, req.Mode);
        }
        catch (Exception storEx)
        {
            AppLog.Log($"[Storage] 音频清理失败: {storEx.Message}");
        }
    }

    /// <summary>
    /// Runs sliced inference through MeetingPipeline and writes the terminal state with warnings
    /// for truncated slices and speaker fallback. It applies the ambient post-check, stores slice
    /// metadata and then finalizes like the single-pass path. Cancellation and error handling
    /// mirror RunTaskCore.
    /// </summary>
    private async Task RunMeetingPipelineTask(CancellationToken ct, TaskEntry e, AudioInfo audio, Meeting.MeetingSliceOptions? sliceOptions = null)
    {
        var req = e.Request;
        var authToken = License?.GenerateEngineAuthToken();

        Meeting.MeetingPipelineResult pipelineResult;
        try
        {
            // The request's MaxNewTokens goes to the pipeline unchanged, because
            // CalculateEffectiveMaxTokens runs only on the single-pass path after routing.
            pipelineResult = await MeetingPipelineRunner.RunAsync(
                audio.Path,
                taskId: e.ID,
                modelId: ModelId,
                hotwords: req.Hotwords,
                language: req.Language,
                requestedMaxNewTokens: req.MaxNewTokens,
                authToken: authToken,
                authTokenProvider: () => License?.GenerateEngineAuthToken(),
                onProgress: (progress, stage) =>
                {
                    e.Update(t =>
                    {
                        t.Progress = Math.Clamp(progress, 0.0, 1.0);
                        t.Stage = stage;
                    });
                },
                ct: ct,
                sliceOptions: sliceOptions,
                speakerTuning: Config?.Transcription?.MeetingAnalysis?.SpeakerTuning
            );
        }
        catch (OperationCanceledException)
        {
            HandleTaskCanceledOrDeleted(e);
            return;
        }
        catch (Exception ex)
        {
            if (e.IsDeleted || ct.IsCancellationRequested || e.Snapshot().Status == "canceled")
            {
                HandleTaskCanceledOrDeleted(e);
                return;
            }
            FailTask(e, ex.Message);
            return;
        }

        // The task is re-checked after the pipeline returns so a cancellation during inference
        // does not get overwritten with done.
        if (e.IsDeleted || ct.IsCancellationRequested || e.Snapshot().Status == "canceled")
        {
            HandleTaskCanceledOrDeleted(e);
            return;
        }

        var trans = pipelineResult.Transcription;
        var hasText = !string.IsNullOrWhiteSpace(trans.Text);

        // 不完整兜底：任一切片被 token 上限截断 → warning 进 TaskInfo 终态
        var warnings = new List<string>();
        // Truncated slice indexes are listed as "#2、#5" in the warning text.
        if (pipelineResult.TruncatedSliceIndexes.Count > 0)
        {
            warnings.Add($"转写内容不完整：切片 {string.Join("、", pipelineResult.TruncatedSliceIndexes.Select(x => $"#{x}"))} 达到输出 token 上限，这些切片的尾部未被转写。建议裁剪音频后重新上传。");
        }
        // 声纹分群回退时说话人可能错配，经 warning 进终态显式告知
        if (pipelineResult.SpeakerFallbackReason != null)
        {
            warnings.Add($"说话人可能不够准确：{pipelineResult.SpeakerFallbackReason}");
        }
        // Both warnings are joined with a space, and the field stays null when there are none.
        var sliceWarning = warnings.Count == 0 ? null : string.Join(" ", warnings);
        if (sliceWarning != null)
        {
            AppLog.Log($"[Meeting] 任务 {e.ID} ⚠ {sliceWarning}");
        }

        // Timings come from the pipeline's combined transcription, and the device is taken from
        // the backend's capabilities rather than from a per-call result.
        e.Update(t =>
        {
            t.Result = trans;
            t.DecodeSeconds = trans.DecodeSeconds;
            t.RTF = trans.RTF;
            t.Device = Backend.Capabilities.Device ?? "cpu";
            t.Status = "done";
            t.Stage = hasText ? "完成" : "完成（未检测到语音）";
            t.Progress = 1.0;
            t.FinishedAt = DateTime.Now;
            t.Warning = sliceWarning;
        });
        Store.Persist(e);

        // 日志标签按 Mode 区分：ambient 为随身录切片，其余为长会议切片
        var runUnitLabel = string.Equals(e.Request.Mode, "ambient", StringComparison.OrdinalIgnoreCase) ? "随身录切片" : "长会议切片";
        AppLog.Log($"任务 {e.ID}（{runUnitLabel}）完成: {audio.Seconds:F0}s / {pipelineResult.Slices.Count} 片 / {trans.DecodeSeconds:F1}s 推理 (RTF {trans.RTF:F2})");
        foreach (var s in pipelineResult.Slices)
        {
            // Oversized slices are only logged; they do not add a warning or change the result.
            if (s.Oversized)
            {
                AppLog.Log($"[MeetingPipeline] {e.ID}: ⚠️ 切片 #{s.Index} 时长 {s.DurationSeconds:F0}s 已逼近上下文墙");
            }
        }

        // The same thresholds as the single-pass post-check, but there is no repetition exemption,
        // and the reason text always reports speech time even when the character count is the
        // cause.
        if (string.Equals(e.Request.Mode, "ambient", StringComparison.OrdinalIgnoreCase))
        {
            var minEffectiveSpeechSeconds = (Config?.MinAmbientSpeechSeconds ?? 0) > 0 ? Config!.MinAmbientSpeechSeconds : 10.0;
            var actualSpeechSec = (trans.SentenceInfo?.Sum(s => Math.Max(0L, s.End - s.Start)) ?? 0) / 1000.0;
            var effectiveChars = (trans.Text ?? "")
                .Replace("[BLANK_AUDIO]", "", StringComparison.OrdinalIgnoreCase)
                .Replace("[空白音频]", "", StringComparison.OrdinalIgnoreCase)
                .Trim().Count(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c));

            if (actualSpeechSec < minEffectiveSpeechSeconds || effectiveChars == 0)
            {
                AppLog.Log($"[Ambient] 任务 {e.ID} 切片取样转写后检判定为无效切片 (人声时长 {actualSpeechSec:F1}s < {minEffectiveSpeechSeconds:F1}s, 有效字符 {effectiveChars})，直接物理清理音频文件并跳过入库");
                HandleInvalidAmbientSlice(e, audio, $"人声时长 {actualSpeechSec:F1}s 低于有效门槛 {minEffectiveSpeechSeconds:F1}s");
                return;
            }
        }

        // The slice count, the JSON boundaries and the speaker description are stored before
        // FinalizeTaskAsync, which saves the task result again. With 3 speakers, 12 samples and an
        // average pack of 42.5 s the description reads sample(3人/样本12个/拼接42.5s/片); without a
        // unified count it is null.
        try
        {
            await MemoryRepo.SaveTaskResultAsync(e);
            // 切片指标入库
            await MemoryRepo.SetMeetingSliceInfoAsync(e.ID, pipelineResult.Slices.Count,
                System.Text.Json.JsonSerializer.Serialize(pipelineResult.Boundaries),
                pipelineResult.UnifiedSpeakerCount is int n ? $"sample({n}人/样本{pipelineResult.SampleCount}个/拼接{(pipelineResult.Slices.Count > 0 ? pipelineResult.Slices.Average(s => s.PackSeconds) : 0):F1}s/片)" : null,
                pipelineResult.SpeakerFallbackReason);
        }
        catch (Exception memEx)
        {
            AppLog.Log($"[Memory] 会议切片元信息入库失败: {memEx.Message}");
        }

        // Finalization receives the pipeline's raw text, which feeds the meeting refine step.
        await FinalizeTaskAsync(e, audio, req, trans.RawText);
    }

    /// <summary>
    /// Writes the failed state with progress 0, persists it and logs the message. The memory save
    /// is started without being awaited, so the empty catch only sees exceptions thrown before that
    /// call first yields.
    /// </summary>
    private void FailTask(TaskEntry e, string msg)
    {
        e.Update(t =>
        {
            t.Status = "failed";
            t.Error = msg;
            t.Stage = "失败";
            t.Progress = 0;
            t.FinishedAt = DateTime.Now;
        });
        Store.Persist(e);
        AppLog.Log($"任务 {e.ID} 失败: {msg}");
        try { MemoryRepo.SaveTaskResultAsync(e); } catch { }
    }

    /// <summary>
    /// Stops a running or queued task. It returns false for an unknown id or a task already in
    /// another state. The entry's cancel signal reaches a running worker, and a queued entry is
    /// later skipped by RunTaskCore because its status is no longer queued.
    /// </summary>
    public bool CancelTask(string taskId)
    {
        var e = Store.Get(taskId);
        if (e == null)
        {
            return false;
        }

        var snap = e.Snapshot();
        if (snap.Status != "running" && snap.Status != "queued")
        {
            return false;
        }

        // 1. 触发正在运行（running）或排队（queued）任务的取消信号
        e.Cancel();

        // 2. 直接更新状态机为终态：全量取消
        e.Update(t =>
        {
            // A run that ended meanwhile keeps its ending.
            if (t.Status != "running" && t.Status != "queued") return;
            // The lambda re-checks status inside Update, so a run that reached done or failed
            // between the snapshot and here keeps that ending while the rest of this method still
            // persists and signals Done.
            t.Status = "canceled";
            t.Stage = "已手动停止";
            t.Error = "已手动停止";
            t.FinishedAt = DateTime.Now;
        });
        Store.Persist(e);
        // Done is completed here as well, so waiters resume at once instead of waiting for the
        // worker to notice the cancellation.
        e.Done.TrySetResult();
        AppLog.Log($"[TaskCancel] 任务 {taskId} 已手动停止");

        return true;
    }

    /// <summary>
    /// Re-queues a finished, failed or canceled task using its stored audio. It refills request
    /// fields from the last snapshot, resets the visible state to queued and submits the entry. It
    /// throws for an unknown id, no license, an active task, missing audio or a full queue.
    /// </summary>
    public TaskInfo RetryTask(string taskId)
    {
        var entry = Store.Get(taskId);
        if (entry == null)
        {
            throw new KeyNotFoundException($"任务不存在: {taskId}");
        }

        if (License != null && !License.CanTranscribe())
        {
            throw new InvalidOperationException("软件未授权或已过期");
        }

        var snap = entry.Snapshot();
        if (snap.Status is "running" or "queued")
        {
            throw new InvalidOperationException("任务正在执行或排队中，无需重复发起");
        }

        var audioPath = Store.FindAudioPath(entry);
        if (audioPath == null || !File.Exists(audioPath))
        {
            throw new FileNotFoundException("未找到任务关联的原始音频文件（可能已被释放或清理）");
        }

        var fi = new FileInfo(audioPath);
        entry.ResetForRetry(audioPath);

        // 还原从 TaskInfo 丢失的请求参数
        if (string.IsNullOrEmpty(entry.Request.Title))
        {
            // Empty request fields take the snapshot's values. Mode defaults to ambient and UserId
            // to user_default when the snapshot has none.
            entry.Request.Title = snap.Title;
        }
        if (string.IsNullOrEmpty(entry.Request.Topic))
        {
            entry.Request.Topic = snap.Topic;
        }
        if (string.IsNullOrEmpty(entry.Request.Mode))
        {
            entry.Request.Mode = snap.Mode ?? "ambient";
        }
        if (string.IsNullOrEmpty(entry.Request.UserId))
        {
            entry.Request.UserId = snap.UserId ?? "user_default";
        }
        if (string.IsNullOrEmpty(entry.Request.Project))
        {
            entry.Request.Project = snap.Project;
        }
        if (entry.Request.MaxNewTokens <= 0)
        {
            // A request limit of zero or less takes the config default, matching SubmitFile.
            entry.Request.MaxNewTokens = Config!.MaxNewTokens;
        }

        // The status must read queued before submission, because RunTaskCore skips any entry whose
        // status is not queued. Timings, the result and the error are cleared so the earlier run
        // does not show through.
        entry.Update(t =>
        {
            t.SizeBytes = fi.Length;
            t.Title = entry.Request.Title;
            t.UserId = entry.Request.UserId;
            t.Mode = entry.Request.Mode;
            t.Topic = entry.Request.Topic;
            t.Project = entry.Request.Project;
            t.Error = null;
            t.Status = "queued";
            t.Stage = "排队中";
            t.StartedAt = null;
            t.FinishedAt = null;
            t.DecodeSeconds = 0;
            t.AudioSeconds = 0;
            t.RTF = 0;
            t.Result = null;
        });
        Store.Persist(entry);

        // Only Status, Stage, Error and FinishedAt are restored. The result, timings and StartedAt
        // stay cleared from the reset above.
        if (!Queue.Submit(entry))
        {
            // Not queued after all: the task keeps its earlier ending, so it can be retried again.
            entry.Update(t => { t.Status = snap.Status; t.Stage = snap.Stage; t.Error = snap.Error; t.FinishedAt = snap.FinishedAt; });
            Store.Persist(entry);
            throw new InvalidOperationException($"队列已满（{Queue.Pending}），请稍后重试");
        }

        AppLog.Log($"任务 {entry.ID} 已重新入队 (mode={entry.Request.Mode})");
        return entry.Snapshot();
    }

    /// <summary>
    /// Manually refines a stored recording's transcript with the LLM. Disabled LLM, an unknown id
    /// or empty text return (false, reason) without changing anything. Inside the refine step, zero
    /// segments or an exception set the refine status to failed and also return false.
    /// </summary>
    public async Task<(bool Success, string Message)> RefineRecordingAsync(string recordingId, CancellationToken ct = default)
    {
        if (MemoryRepo == null || Llm == null || Config?.Llm?.Enabled != true)
        {
            return (false, "LLM 服务未启用或记忆库未就绪");
        }

        var detail = await MemoryRepo.GetRecordingDetailAsync(recordingId);
        if (detail == null)
        {
            return (false, $"录音记录 {recordingId} 不存在");
        }

        // The stored raw text is preferred; when it is blank the recording's full text is refined
        // instead.
        var rawToUse = !string.IsNullOrWhiteSpace(detail.Recording.RawText) ? detail.Recording.RawText : detail.FullText;
        if (string.IsNullOrWhiteSpace(rawToUse))
        {
            return (false, "该录音没有可供精修的转写文本");
        }

        try
        {
            await MemoryRepo.SetRecordingRefineStatusAsync(recordingId, "refining");
            var (refinedText, refinedSegs) = await Llm.RefineTranscriptAsync(rawToUse, null, ct);
            if (refinedSegs.Count > 0)
            {
                await MemoryRepo.UpdateRefinedTranscriptAsync(recordingId, refinedText, refinedSegs);
                return (true, $"精修成功，已更新 {refinedSegs.Count} 个分段");
            }
            else
            {
                await MemoryRepo.SetRecordingRefineStatusAsync(recordingId, "failed");
                return (false, "精修未产出有效分段，已保留原始文本");
            }
        }
        catch (Exception ex)
        {
            await MemoryRepo.SetRecordingRefineStatusAsync(recordingId, "failed");
            return (false, $"精修失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Single-pass token limit. With 600 s, no request and no slicing: safeMax = 131072 − 8100 −
    /// 2000 = 120972 and recommended = ceil(600 × 15) = 9000, so the result is 9000 unless
    /// FullAnalysisMaxOutputTokens is lower. With 10000 s the subtraction goes negative and safeMax
    /// floors at 512.
    /// </summary>
    public static int CalculateEffectiveMaxTokens(double audioSeconds, int requestedMaxTokens, bool useSlice = false)
    {
        // 安全边界：131072 上下文窗口，扣除按每秒 13.5 token 估算的音频输入与约 2000 的余量，下限 512
        var safeMax = Math.Max(512, 131072 - (int)Math.Ceiling(audioSeconds * 13.5) - 2000);

        // 根据不同推理路径采用差异化密度：切片 16 token/s，单次推理 15 token/s
        var defaultRecommended = useSlice ? 16.0 : 15.0;
        // The recommendation also has a 512 floor, so even a 2 s clip gets 512 tokens when nothing
        // is requested.
        var recommended = Math.Max(512, (int)Math.Ceiling(audioSeconds * defaultRecommended));

        // 单次推理最大 token 封顶，防止长音频爆显存
        var hardMaxTokens = Meeting.MeetingSlicePolicy.FullAnalysisMaxOutputTokens;

        // The smallest of the context budget, the hard cap and the duration-based recommendation.
        var effectiveMax = Math.Min(Math.Min(safeMax, hardMaxTokens), recommended);

        if (requestedMaxTokens > 0)
        {
            // A requested value is clamped between a floor and the cap. The floor is the duration
            // estimate kept within 128–512: 5 s gives ceil(75) → 128, and 600 s gives 512. A
            // request of 100 on 600 s audio becomes 512.
            var strict = Math.Min(512, Math.Max(128, (int)Math.Ceiling(audioSeconds * defaultRecommended)));
            // 如果用户请求了 token 数，将其压制在安全的接受区间内 [strict, safeMax]
            return Math.Clamp(requestedMaxTokens, strict, Math.Min(safeMax, hardMaxTokens));
        }

        return effectiveMax;
    }
    
    /// <summary>
    /// Waits 5 s after start, then reconciles leftover ambient slices and outdated digests once.
    /// After that it wakes at 12:30 and 19:00 local time to consolidate ambient slices, build
    /// today's digest and reconcile the past 30 days, until the token is cancelled.
    /// </summary>
    private async Task RunAmbientSchedulerLoopAsync(CancellationToken ct)
    {
        // 给启动预留 5 秒：补偿对账前先让 HTTP 服务与推理后端稳定就绪
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
        catch (OperationCanceledException) { return; }

        // 启动对账：补偿聚合进程退出前残留的随身切片，并补齐最近 30 天缺失或过期的日结
        try
        {
            if (AmbientConsolidator != null)
            {
                var pending = await MemoryRepo.GetPendingAmbientStatsAsync();
                if (pending.PendingCount > 0)
                {
                    AppLog.Log($"[DailyScheduler] 启动对账检查：检测到 {pending.PendingCount} 个未聚合随身切片，开始补偿聚合...");
                    await AmbientConsolidator.ConsolidatePendingAsync(ct: ct);
                }
            }
            await ReconcileOutdatedDigestsAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Log("[DailyScheduler] 启动对账补偿异常: " + ex.Message);
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.Now;
                // Next wake time: at 11:00 it is 12:30 today, at 13:00 it is 19:00 today, and at
                // 20:15 it is 12:30 tomorrow.
                var target1230 = now.Date.AddHours(12).AddMinutes(30);
                var target1900 = now.Date.AddHours(19);
                DateTime nextTarget;

                if (now < target1230)
                    nextTarget = target1230;
                else if (now < target1900)
                    nextTarget = target1900;
                else
                    nextTarget = now.Date.AddDays(1).AddHours(12).AddMinutes(30);

                var delay = nextTarget - now;
                // The delay is floored at 1 s so a wake computed right at a target time still
                // yields before running.
                if (delay < TimeSpan.FromSeconds(1))
                    delay = TimeSpan.FromSeconds(1);

                AppLog.Log($"[DailyScheduler] 下一次日结定时聚合时刻: {nextTarget:yyyy-MM-dd HH:mm:ss} (将在 {delay.TotalMinutes:F1} 分钟后触发)");
                await Task.Delay(delay, ct);

                if (AmbientConsolidator != null)
                {
                    AppLog.Log($"[DailyScheduler] 定时时刻已达 ({DateTime.Now:HH:mm})，开始执行日结聚合归档...");
                    await AmbientConsolidator.ConsolidatePendingAsync(ct: ct);
                    
                    // 如果当前到达定时时刻，首先尝试对当天进行综合日结沉淀
                    var today = DateTime.Now.ToString("yyyy-MM-dd");
                    // Today's digest is built first, and reconciliation follows so earlier days
                    // that are missing or outdated are rebuilt too.
                    await ConsolidateDayDigestInternalAsync(today, ct);

                    // 补偿对账：自动检测并批量重算往前 30 天内的所有漏更新/缺失文件
                    await ReconcileOutdatedDigestsAsync(ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // After an error the loop waits 60 s and then recomputes the next target from the
                // current time; cancellation during that wait ends the loop.
                AppLog.Log($"[DailyScheduler] 定时调度异常: {ex.Message}，60秒后重试");
                try { await Task.Delay(TimeSpan.FromSeconds(60), ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Builds one day's digest from that date's recordings and documents. It does nothing when the
    /// LLM is disabled or the day has neither. It saves the digest to the memory files and then to
    /// the repository, and rebuilds the file index in the background. Errors other than
    /// cancellation are logged.
    /// </summary>
    public async Task ConsolidateDayDigestInternalAsync(string date, CancellationToken ct = default)
    {
        if (Llm == null || Config?.Llm?.Enabled != true)
        {
            return;
        }

        try
        {
            var recordings = await MemoryRepo.GetRecordingsByDateAsync(date);
            var docs = await MemoryRepo.GetDocsByDateAsync(date);

            if (recordings.Count == 0 && docs.Count == 0)
            {
                return; // 无产出，无需沉淀
            }

            AppLog.Log($"[DailyScheduler] 开始生成/更新 {date} 综合日结 (录音 {recordings.Count} 条, 文档 {docs.Count} 篇)...");

            // The digest is generated for the fixed user id user_default, and the token is not
            // passed to this call.
            var digest = await Llm.ConsolidateDailyDigestAsync(date, recordings, docs, "user_default");
            await MemoryFiles.SaveDailyDigestAsync(digest);
            await MemoryRepo.SaveDailyDigestAsync(digest);

            // Not awaited, and errors are discarded. The index is rebuilt from all projects, the
            // 14 most recent digests and the 10 most recent meeting recordings.
            _ = Task.Run(async () =>
            {
                try
                {
                    var projs = await MemoryRepo.ListProjectsAsync();
                    var digests = await MemoryRepo.ListDailyDigestsAsync(null, 14);
                    var recs = await MemoryRepo.ListRecordingsAsync(null, "meeting", 10, 0);
                    await MemoryFiles.RebuildIndexAsync(projs, digests, recs);
                }
                catch { }
            });

            AppLog.Log($"[DailyScheduler] {date} 综合日结生成并落盘成功！");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Log($"[DailyScheduler] 生成 {date} 综合日结失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Rebuilds the digests the repository reports as outdated or missing within the last 30 days,
    /// one date at a time with a 1 s pause in between. Cancellation during the pause is not caught
    /// here and propagates to the caller.
    /// </summary>
    public async Task ReconcileOutdatedDigestsAsync(CancellationToken ct = default)
    {
        if (Llm == null || Config?.Llm?.Enabled != true)
        {
            return;
        }

        try
        {
            var outdatedDates = await MemoryRepo.GetOutdatedOrMissingDigestDatesAsync(null, 30);
            if (outdatedDates.Count > 0)
            {
                AppLog.Log($"[DailyScheduler] 对账检查：发现 {outdatedDates.Count} 个需要更新或补齐日结的日期: [{string.Join(", ", outdatedDates)}]");
                foreach (var date in outdatedDates)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    await ConsolidateDayDigestInternalAsync(date, ct);
                    // 依次处理之间适当停顿，防止 LLM 接口 429 流量拒绝
                    await Task.Delay(1000, ct);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Log($"[DailyScheduler] 对账补偿异常: {ex.Message}");
        }
    }

    // 快速能量预检的窗口采样点数
    private const int EnergyPreCheckWindowSamples = 320;   // 16kHz × 20ms

    // 活跃能量扫描器：按 20ms（320 采样点）步长快速预检切片中处于「活跃发声」状态的时间长度
    // RMS 值 >= silenceRms 时判定该窗口为活跃并进入累计。
    // 读取异常 → 返回 `double.MaxValue` 哨兵触发放行，交由后续 ASR 处理
    public static double ScanActiveSpeechDuration(string wavPath, double silenceRms)
    {
        try
        {
            using var fs = File.OpenRead(wavPath);
            var hdr = WavReader.ReadHeader(fs);
            // A data size of zero or less returns 0 active seconds, which is below any positive
            // threshold, so the ambient slice is discarded.
            if (hdr.DataSize <= 0) return 0;

            var canSeek = fs.CanSeek;
            // On a seekable stream the declared size is capped by the bytes actually present after
            // the header. A declared 320,000 bytes with only 160,000 after the offset scans 80,000
            // samples.
            var fileAvail = canSeek ? Math.Max(0L, fs.Length - hdr.DataOffset) : hdr.DataSize;
            var avail = Math.Min(hdr.DataSize, fileAvail);
            if (avail <= 0) return 0;

            var buf = new byte[EnergyPreCheckWindowSamples * 2];    // 640B
            // Samples are counted as two bytes each and read sequentially from the stream position
            // ReadHeader leaves.
            var samplesLeft = avail / 2;
            long activeWindows = 0;

            while (samplesLeft > 0)
            {
                // The last window may be partial yet still counts as a full 20 ms: 1000 samples
                // form windows of 320, 320, 320 and 40, giving at most 0.08 s.
                var n = (int)Math.Min(EnergyPreCheckWindowSamples, samplesLeft);
                // If the stream ends early, ReadExactly throws, and the catch below lets the slice
                // pass.
                fs.ReadExactly(buf, 0, n * 2);

                double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    // LE Int16 解码
                    var v = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(buf.AsSpan(i * 2, 2)) / 32768.0;
                    sum += v * v;
                }
                // RMS of samples scaled to [-1, 1). A window counts as active when it reaches the
                // silence threshold the pipeline's slice policy uses.
                var rms = Math.Sqrt(sum / n);
                if (rms >= silenceRms) activeWindows++;
                samplesLeft -= n;
            }

            return activeWindows * 0.02; // 16kHz 20ms per eval
        }
        catch (Exception ex)
        {
            AppLog.Log($"[Ambient] 快速能量预检异常: {ex.Message}，放行进入后续阶段");
            // double.MaxValue is larger than any threshold, so an unreadable file is never
            // discarded by the pre-check.
            return double.MaxValue;
        }
    }

    /// <summary>
    /// Ends an ambient slice judged to carry no speech. It deletes the copied source file and the
    /// normalized WAV, logging each failure, then marks the task done with an empty transcript and
    /// a stage text containing the reason. It does not call FinalizeTaskAsync, so nothing reaches
    /// the memory repository or the storage cleanup.
    /// </summary>
    private void HandleInvalidAmbientSlice(TaskEntry e, AudioInfo audio, string reason)
    {
        try
        {
            var srcPath = e.Request.SrcPath;
            if (!string.IsNullOrWhiteSpace(srcPath) && File.Exists(srcPath))
            {
                File.Delete(srcPath);
                AppLog.Log($"[Ambient] 任务 {e.ID} 已物理删除无效切片原音频: {srcPath}");
            }
        }
        catch (Exception ex)
        {
            AppLog.Log($"[Ambient] 删除无效切片原音频失败: {ex.Message}");
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(audio.Path) && File.Exists(audio.Path))
            {
                File.Delete(audio.Path);
            }
        }
        catch (Exception ex)
        {
            AppLog.Log($"[Ambient] 删除无效切片临时音频失败: {ex.Message}");
        }

        e.Update(t =>
        {
            // The result is replaced with an empty transcript, so a transcript written earlier by
            // RunTaskCore does not survive on a skipped slice.
            t.Result = new Transcription { Text = "" };
            t.Status = "done";
            t.Stage = $"已跳过无效切片（{reason}）";
            t.Progress = 1.0;
            t.FinishedAt = DateTime.Now;
        });
        Store.Persist(e);

        AppLog.Log($"[Ambient] 任务 {e.ID} 无效切片已清理并结束（{reason}），跳过本地记忆库入库与日结沉淀");
    }
}
