/*
 * Serves the Android companion APK and its version metadata, reports server health and the loaded
 * model, and runs the task endpoints: list with filters and category counts, get, delete, cancel,
 * single and batch retry, and export of finished results. Every task handler reads and writes task
 * state through _store; cancel and retry also drive the task object directly and hand work to
 * _queue. Retry follows a fixed order: snapshot the task, reset it, restore its business metadata,
 * persist, then submit; if the queue refuses, the snapshot's ending is written back. Small helpers
 * build download headers, copy a request stream under a size cap, and create the entry for a raw
 * audio upload.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using ValneRo.App;
using ValneRo.Audio;
using ValneRo.Backend;
using ValneRo.Config;
using ValneRo.License;
using ValneRo.Queue;
using ValneRo.Storage;
using ValneRo.Transcript.Export;
using ValneRo.Util;

namespace ValneRo.Http;

public sealed partial class HttpApiServer
{
    /// <summary>
    /// 接取 Android 端 APK 的静态下载网关
    /// 路径: $BaseDir/download/valnero_companion.apk 
    /// 或 $BaseDir/valnero_companion.apk 
    /// 或 $BaseDir/mobile/build/app/outputs/flutter-apk/app-release.apk
    /// </summary>
    private async Task HandleDownloadApk(HttpContext ctx)
    {
        // Candidates are probed in this order and the first existing file wins, so a copy under
        // download/ is served before the Flutter build output. GetMobileAppVersionInfo probes the
        // same five paths in the same order for its fallback, so the size it reports comes from
        // this same file.
        var candidates = new[]
        {
            Path.Combine(PathResolver.BaseDir, "download", "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "dist", "download", "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "dist", "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "mobile", "build", "app", "outputs", "flutter-apk", "app-release.apk")
        };

        // File.Exists is false for directories and missing paths, so apkPath is null only when no
        // candidate is a file.
        var apkPath = candidates.FirstOrDefault(File.Exists);

        // A missing APK gets a plain-text 404 rather than the JSON error shape the task endpoints
        // use.
        if (apkPath is null)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync("手机端 APK 尚未编译或不存在。");
            return;
        }

        // The Android package MIME type together with an attachment disposition makes clients save
        // the file instead of displaying it.
        ctx.Response.ContentType = "application/vnd.android.package-archive";
        ctx.Response.Headers.ContentDisposition = "attachment; filename=\"valnero_companion.apk\"";
        
        // The file is always offered under the name valnero_companion.apk, whichever candidate
        // matched.
        await ctx.Response.SendFileAsync(apkPath);
    }

    /// <summary>
    /// 获取手机 App 版本更新资料，并带息探测已编译的真实安装包信息
    /// 路径: $BaseDir/download/version.json 
    /// 或 $BaseDir/version.json 
    /// 或 $BaseDir/mobile/build/app/outputs/flutter-apk/app-release.apk
    /// </summary>
    private object GetMobileAppVersionInfo()
    {
        // A version.json takes precedence over probing the APK itself; four locations are tried
        // and the first existing file is used.
        var versionPath = new[]
        {
            Path.Combine(PathResolver.BaseDir, "download", "version.json"),
            Path.Combine(PathResolver.BaseDir, "version.json"),
            Path.Combine(PathResolver.BaseDir, "dist", "download", "version.json"),
            Path.Combine(PathResolver.BaseDir, "dist", "version.json")
        }.FirstOrDefault(File.Exists);

        if (versionPath != null)
        {
            try
            {
                // The JsonDocument below can throw on malformed JSON, and the catch turns that
                // into the APK-probing fallback instead of an error response.
                var json = File.ReadAllText(versionPath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Each field is optional and has a default, but one of the wrong JSON kind throws.
                // For example, "version_code": "2" makes GetInt32 throw, the whole file is
                // ignored, and the APK fallback answers instead. A JSON null in a string field
                // yields null.
                return new
                {
                    available    = root.TryGetProperty("available", out var av)    ? av.GetBoolean() : true,
                    version_name = root.TryGetProperty("version_name", out var vn) ? vn.GetString() : "1.0.0",
                    version_code = root.TryGetProperty("version_code", out var vc) ? vc.GetInt32() : 1,
                    size_bytes   = root.TryGetProperty("size_bytes", out var sz)   ? sz.GetInt64() : 0L,
                    download_url = root.TryGetProperty("download_url", out var du) ? du.GetString() : "/download/valnero_companion.apk",
                    changelog    = root.TryGetProperty("changelog", out var cl)    ? cl.GetString() : "",
                    published_at = root.TryGetProperty("published_at", out var pa) ? pa.GetString() : ""
                };
            }
            catch { /* 忽略损坏的 version.json 配置 */ }
        }

        // 缺失 version.json 则自动映射探测当前已编译的 APK 产物
        var candidates = new[]
        {
            Path.Combine(PathResolver.BaseDir, "download", "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "dist", "download", "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "dist", "valnero_companion.apk"),
            Path.Combine(PathResolver.BaseDir, "mobile", "build", "app", "outputs", "flutter-apk", "app-release.apk")
        };
        // Reached when there is no version.json or it failed to parse.
        var apkPath = candidates.FirstOrDefault(File.Exists);

        if (apkPath != null)
        {
            // FileInfo supplies the real size and the local last-write time; the other fields are
            // fixed.
            var fi = new FileInfo(apkPath);
            // A 61,900,000-byte APK is reported with size_bytes 61900000 and version 1.0.0 / code
            // 1, whatever it actually contains.
            return new
            {
                available    = true,
                version_name = "1.0.0",
                version_code = 1,
                size_bytes   = fi.Length,
                download_url = "/download/valnero_companion.apk",
                changelog    = "随身记忆伴侣 APK 最新版本",
                published_at = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        // Nothing to offer: available is false, but download_url is still set, and a request to it
        // would get HandleDownloadApk's 404.
        return new
        {
            available    = false,
            version_name = "",
            version_code = 0,
            size_bytes   = 0L,
            download_url = "/download/valnero_companion.apk",
            changelog    = "暂无可用安装包",
            published_at = ""
        };
    }

    /// <summary>
    /// 提供手机 App 获取当前 Android 端发行版下载配置的 API
    /// 设计存放于 $BaseDir/download/version.json 或 $BaseDir/version.json
    /// JSON 格式示例: { "available": true, "version_name": "1.0.0", "version_code": 1, "size_bytes": 61900000, "download_url": "/download/valnero_companion.apk", "changelog": "优化了小屏录音", "published_at": "2026-05-28" }
    /// </summary>
    private async Task HandleAppVersion(HttpContext ctx)
    {
        // Nothing is cached, so each request re-probes the file system and picks up a newly
        // dropped APK or version.json at once.
        var info = GetMobileAppVersionInfo();
        await WriteJson(ctx, StatusCodes.Status200OK, info);
    }

    private async Task HandleHealth(HttpContext ctx)
    {
        var status = "ok";
        // A failed health probe does not fail the endpoint. The response stays 200 with status
        // "degraded: <message>"; a cancellation from an aborted request lands here too.
        try { await _backend.HealthAsync(ctx.RequestAborted); }
        catch (Exception ex) { status = "degraded: " + ex.Message; }

        // _storage and _license are optional, so their fields are null when they are absent.
        // mobile_app is the same object /app-version would return at that moment.
        await WriteJson(ctx, StatusCodes.Status200OK, new
        {
            status,
            engine      = _backend.Capabilities,
            // 在线识别设备显示合并 GPU 显卡型号：读 Backends.Device + 显卡名称 + 实际运行时控制显卡
            device      = ResolveEngineDeviceSummary(),
            model_id    = _modelId,
            uptime_s    = FormatUptime(DateTime.Now - _startAt),
            queue_len   = _queue.Pending,
            store_dir   = _store.Dir,
            ffmpeg      = FfmpegLocator.Find(_cfg.FFmpeg) is not null,
            // 网络可达性
            listen_network = _cfg.ListenNetwork,
            lan_address    = _cfg.ListenNetwork ? GetLanAddress() : null,
            tls_enabled    = false,  // 暂未实现 HTTPS
            // ★ 版本与手机端信息
            version      = VersionInfo.Version,
            mobile_app   = GetMobileAppVersionInfo(),
            // ★ 存储信息（供本地客户端显示）
            storage      = _storage?.GetUsage(),
            license      = _license?.GetStatus(),
            // ★ LLM 状态（供本地客户端显示）
            llm          = new
            {
                enabled    = _cfg.Llm.Enabled,
                model      = _cfg.Llm.Model,
                base_url   = _cfg.Llm.BaseUrl,
            }
        });
    }

    /// <summary>
    /// 实际推理设备（与「日志设备」统一口径）：
    /// 配置 Device（cpu/cuda/vulkan/npu）+ 显卡名称 + 实际运行时控制显卡
    /// （读 Backends.&lt;id&gt;.GpuIndex / ExecutionMode，缺省 Auto）。
    /// device=cpu → "CPU"；device=gpu 且后端指向某块显卡 → "GPU (RTX 4070)"；
    /// 否则回退 "GPU (CUDA)/(Vulkan)/GPU"。解析失败一律降级，绝不抛出。
    /// </summary>
    private string ResolveEngineDeviceSummary()
    {
        // A null Device counts as cpu, and lowercasing lets "CUDA" or "Cpu" match the checks
        // below.
        var configured = (_backend.Capabilities.Device ?? "cpu").ToLowerInvariant();
        if (configured == "cpu") return "CPU";

        try
        {
            // With no config entry for the active backend, detection runs with "auto" and index
            // -1.
            var exec = "auto";
            int gpuIndex = -1;
            if (_cfg.Backends.TryGetValue(_cfg.Backend, out var bc))
            {
                if (!string.IsNullOrWhiteSpace(bc.ExecutionMode)) exec = bc.ExecutionMode;
                gpuIndex = bc.GpuIndex;
            }
            // Any exception from hardware detection or selection drops to the generic labels
            // below, so the health endpoint never fails because of GPU probing.
            var hw = GpuDetector.GetHardwareInfo(exec, false);
            var sel = GpuDetector.ResolveEngineDevice(configured, gpuIndex, hw.Gpus);
            // Only a selected GPU with a non-blank name yields a specific label, such as "GPU (RTX
            // 4070)".
            if (sel.Target is { } target && !string.IsNullOrWhiteSpace(target.Name))
                return $"GPU ({target.Name})";
        }
        catch { /* 探测失败降级到通用文案 */ }

        // Fallback by configured device: "cuda" and "vulkan" get their API name, and anything
        // else, for example "npu", gets plain "GPU".
        if (configured == "cuda") return "GPU (CUDA)";
        if (configured == "vulkan") return "GPU (Vulkan)";
        return "GPU";
    }

    private async Task HandleModels(HttpContext ctx)
    {
        // The escaped @object names serialize as "object"; the list always has exactly one entry,
        // for the loaded model and backend.
        await WriteJson(ctx, StatusCodes.Status200OK, new
        {
            @object = "list",
            data = new[]
            {
                new { id = _modelId, @object = "model", owned_by = "p-asr", backend_id = _backend.ID }
            }
        });
    }

    private async Task HandleTaskList(HttpContext ctx)
    {
        // The method is checked here rather than by the route, so other verbs get a JSON 405.
        if (!HttpMethods.IsGet(ctx.Request.Method))
        {
            await WriteError(ctx, StatusCodes.Status405MethodNotAllowed, "method_not_allowed", "仅支持 GET");
            return;
        }

        // The unfiltered list feeds both the filters and the category counts, so the counts ignore
        // mode, status and q.
        var all     = _store.List();
        var mode    = ctx.Request.Query["mode"].ToString();
        var status  = ctx.Request.Query["status"].ToString();
        // Only q is trimmed; mode and status are compared as given, case-insensitively.
        var q       = ctx.Request.Query["q"].ToString().Trim();

        IEnumerable<TaskInfo> filtered = all;

        // 按模式分类筛选
        if (!string.IsNullOrWhiteSpace(mode) && !mode.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            // A call is a task whose title contains the call-recording marker or whose filename
            // contains "Call" (case-sensitive). The categories overlap: a meeting task named
            // "Call_01.wav" shows under both meeting and call. An unrecognized mode, such as
            // "foo", applies no filter.
            if (mode.Equals("meeting", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(t => string.Equals(t.Mode, "meeting", StringComparison.OrdinalIgnoreCase));
            else if (mode.Equals("call", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(t => (t.Title != null && t.Title.Contains("通话录音")) || (t.Filename != null && t.Filename.Contains("Call")));
            else if (mode.Equals("ambient", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(t => string.Equals(t.Mode, "ambient", StringComparison.OrdinalIgnoreCase) && !(t.Title != null && t.Title.Contains("通话录音")));
            else if (mode.Equals("upload", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(t => !string.Equals(t.Mode, "meeting", StringComparison.OrdinalIgnoreCase)
                                               && !string.Equals(t.Mode, "ambient", StringComparison.OrdinalIgnoreCase)
                                               && !(t.Title != null && t.Title.Contains("通话录音"))
                                               && !(t.Filename != null && t.Filename.Contains("Call")));
        }

        // 按状态筛选
        if (!string.IsNullOrWhiteSpace(status) && !status.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            // The status must match exactly, ignoring case; "Running" matches "running".
            filtered = filtered.Where(t => string.Equals(t.Status, status, StringComparison.OrdinalIgnoreCase));
        }

        // 按关键字检索
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Keyword search is a case-insensitive substring match on ID, filename, title or
            // topic; null fields never match.
            filtered = filtered.Where(t =>
                (t.ID != null && t.ID.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (t.Filename != null && t.Filename.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (t.Title != null && t.Title.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (t.Topic != null && t.Topic.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }

        // The Where chain is deferred and runs once, here.
        var list = filtered.ToList();

        // 统计四大分类并汇总
        var cMeeting = all.Count(t => string.Equals(t.Mode, "meeting", StringComparison.OrdinalIgnoreCase));
        // These counts repeat the filter rules above, so changing a category rule means changing
        // both places to keep tab counts and tab contents in step.
        var cCall    = all.Count(t => (t.Title != null && t.Title.Contains("通话录音")) || (t.Filename != null && t.Filename.Contains("Call")));
        var cAmbient = all.Count(t => string.Equals(t.Mode, "ambient", StringComparison.OrdinalIgnoreCase) && !(t.Title != null && t.Title.Contains("通话录音")));
        var cUpload  = all.Count(t => !string.Equals(t.Mode, "meeting", StringComparison.OrdinalIgnoreCase)
                                      && !string.Equals(t.Mode, "ambient", StringComparison.OrdinalIgnoreCase)
                                      && !(t.Title != null && t.Title.Contains("通话录音"))
                                      && !(t.Filename != null && t.Filename.Contains("Call")));
        // Unlike the status filter, the active count compares case-sensitively.
        var cActive  = all.Count(t => t.Status == "running" || t.Status == "queued");

        // total is the filtered count; all and total_all both carry the unfiltered count.
        await WriteJson(ctx, StatusCodes.Status200OK, new
        {
            items     = list,
            total     = list.Count,
            all       = all.Count,
            total_all = all.Count,
            meeting   = cMeeting,
            ambient   = cAmbient,
            call      = cCall,
            upload    = cUpload,
            active    = cActive
        });
    }

    private async Task HandleTaskGet(string id, HttpContext ctx)
    {
        var task = _store.Get(id);
        if (task is null)
        {
            await WriteError(ctx, StatusCodes.Status404NotFound, "not_found", $"任务不存在: {id}");
            return;
        }
        // Only queued or running tasks get a queue position; other states keep whatever QueuePos
        // the snapshot holds.
        var info = task.Snapshot();
        if (info.Status is "queued" or "running")
            info.QueuePos = _store.QueuePosition(id);
        await WriteJson(ctx, StatusCodes.Status200OK, info);
    }

    private async Task HandleTaskDelete(string id, HttpContext ctx)
    {
        // No lookup comes first, so an unknown id still gets 200 with deleted set to that id.
        _store.Delete(id);
        await WriteJson(ctx, StatusCodes.Status200OK, new { deleted = id });
    }

    /// <summary>
    /// 手动停止正在处理中或排队中的离线转写流水线任务。
    /// 路由: POST /v1/tasks/{id}/cancel
    /// </summary>
    private async Task HandleTaskCancel(string id, HttpContext ctx)
    {
        var task = _store.Get(id);
        if (task is null)
        {
            await WriteError(ctx, StatusCodes.Status404NotFound, "not_found", $"任务不存在: {id}");
            return;
        }

        var info = task.Snapshot();
        // This check uses a snapshot, so the state can still change before the update below, which
        // checks again.
        if (info.Status != "running" && info.Status != "queued")
        {
            await WriteError(ctx, StatusCodes.Status400BadRequest, "invalid_state", "只有进行中或排队中的任务可以停止");
            return;
        }

        // The token is cancelled before the status is rewritten, so the worker stops. The lambda's
        // recheck then keeps a finished run from being relabelled as canceled.
        task.Cancel();
        task.Update(t =>
        {
            // A run that ended meanwhile keeps its ending.
            if (t.Status != "running" && t.Status != "queued") return;
            t.Status = "canceled";
            t.Stage  = "已手动停止";
            t.Error  = "已手动停止";
            t.FinishedAt = DateTime.Now;
        });
        // The state is persisted before waiters are released, so anything woken by Done reads the
        // saved state.
        _store.Persist(task);
        // TrySetResult does not throw if the run already completed Done.
        task.Done.TrySetResult();

        AppLog.Log($"[TaskCancel] 任务 {id} 已手动停止");
        // The reported status comes from a fresh snapshot and can be done or failed if the run
        // ended first.
        await WriteJson(ctx, StatusCodes.Status200OK, new { ok = true, id, status = task.Snapshot().Status });
    }

    /// <summary>补做：重新解析原始音频并提交队列。
    /// 路由: POST /v1/tasks/{id}/retry</summary>
    private async Task HandleTaskRetry(string id, HttpContext ctx)
    {
        // The checks run in a fixed order, and each rejects before anything is modified: 404 not
        // found, 402 license, 400 busy, 404 no audio, 413 quota, and last 429 queue full.
        var task = _store.Get(id);
        if (task is null)
        {
            await WriteError(ctx, StatusCodes.Status404NotFound, "not_found", $"任务不存在: {id}");
            return;
        }

        // License Check
        if (_license != null && !_license.CanTranscribe())
        {
            // 402 is passed as a literal: Payment Required.
            await WriteError(ctx, 402, "license_expired", "试用期已结束或软件未授权，请前往系统管理激活软件授权后继续使用");
            return;
        }

        // The snapshot is taken before the reset, because it is the only source for restoring
        // metadata and the earlier ending.
        var snap = task.Snapshot();
        if (snap.Status is "running" or "queued")
        {
            await WriteError(ctx, StatusCodes.Status400BadRequest,
                "invalid_state", "任务正在执行或排队中，无需重复发起");
            return;
        }

        // The audio must still exist on disk; a recorded path whose file is gone counts as
        // missing.
        var audioPath = _store.FindAudioPath(task);
        if (audioPath is null || !File.Exists(audioPath))
        {
            await WriteError(ctx, StatusCodes.Status404NotFound,
                "audio_not_found", "未找到该任务关联的原始音频文件（可能已被释放或清理）");
            return;
        }

        var fi = new FileInfo(audioPath);

        // ★ 存储配额检查
        if (_storage is not null)
        {
            // Called with 0; a refusal returns 413 with the store's message while the task is
            // still untouched.
            var (ok, msg) = await _storage.CheckQuotaAndPruneAsync(0);
            if (!ok)
            {
                await WriteError(ctx, StatusCodes.Status413PayloadTooLarge,
                    "storage_quota_exceeded", msg);
                return;
            }
        }

        // ★ 重置任务和条目
        task.ResetForRetry(audioPath);

        // ★ 保留原始业务元数据（标题、主题、用户、模式、项目）
        if (string.IsNullOrEmpty(task.Request.Title))   task.Request.Title   = snap.Title;
        // The reset can leave request fields empty, so they are refilled from the snapshot. Mode
        // falls back to "ambient" and UserId to "user_default" when the snapshot has none.
        if (string.IsNullOrEmpty(task.Request.Topic))   task.Request.Topic   = snap.Topic;
        if (string.IsNullOrEmpty(task.Request.Mode))    task.Request.Mode    = snap.Mode ?? "ambient";
        if (string.IsNullOrEmpty(task.Request.UserId))  task.Request.UserId  = snap.UserId ?? "user_default";
        if (string.IsNullOrEmpty(task.Request.Project)) task.Request.Project = snap.Project;
        // A non-positive token limit takes the configured default.
        if (task.Request.MaxNewTokens <= 0) task.Request.MaxNewTokens = _cfg.MaxNewTokens;

        // Results, timings and the error are cleared, so readers of the queued task never see the
        // previous run's output; SizeBytes is taken from the audio file as it is now.
        task.Update(t =>
        {
            t.SizeBytes   = fi.Length;
            t.Title       = task.Request.Title;
            t.UserId      = task.Request.UserId;
            t.Mode        = task.Request.Mode;
            t.Topic       = task.Request.Topic;
            t.Project     = task.Request.Project;
            t.Error       = null;
            t.Status      = "queued";
            t.Stage       = "排队中";
            t.StartedAt   = null;
            t.FinishedAt  = null;
            t.DecodeSeconds = 0;
            t.AudioSeconds  = 0;
            t.RTF           = 0;
            t.Result        = null;
        });

        // ★ 持久化（避免拿旧结果风险）
        _store.Persist(task);

        // Persist runs before Submit, so the saved state never lags a task a worker has already
        // picked up.
        if (!_queue.Submit(task))
        {
            // Not queued after all: the task keeps its earlier ending, so it can be retried again.
            task.Update(t => { t.Status = snap.Status; t.Stage = snap.Stage; t.Error = snap.Error; t.FinishedAt = snap.FinishedAt; });
            _store.Persist(task);
            // The message includes the current pending count.
            await WriteError(ctx, StatusCodes.Status429TooManyRequests, "queue_full", $"队列已满（{_queue.Pending}），请稍后重试");
            return;
        }

        AppLog.Log($"任务 {task.ID} 已重新入队 (mode={task.Request.Mode}): {task.Snapshot().Filename}");
        await WriteJson(ctx, StatusCodes.Status200OK, new { ok = true, task = task.Snapshot() });
    }

    private async Task HandleTaskRetryFailed(HttpContext ctx)
    {
        // The license gate comes before any task is touched, so an unlicensed call changes
        // nothing.
        if (_license != null && !_license.CanTranscribe())
        {
            await WriteError(ctx, 402, "license_expired", "试用期已结束或软件未授权，请前往系统管理激活软件授权后继续使用");
            return;
        }

        // Both failed and canceled tasks are retried, oldest first by CreatedAt.
        var allTasks = _store.List().Where(t => t.Status == "failed" || t.Status == "canceled").OrderBy(t => t.CreatedAt).ToList();
        var resubmitted = 0;
        var errors = new List<string>();

        foreach (var info in allTasks)
        {
            // Entries without an ID or no longer in the store are skipped silently, and are left
            // out of errors.
            if (string.IsNullOrEmpty(info.ID)) continue;
            var task = _store.Get(info.ID);
            if (task is null) continue;
            
            var audioPath = _store.FindAudioPath(task);
            // A missing audio file is recorded in errors, and the loop moves on to the next task.
            if (audioPath is null || !File.Exists(audioPath))
            {
                errors.Add($"{info.ID}: 音频文件不存在");
                continue;
            }
            
            var fi = new FileInfo(audioPath);

            // 执行补做流转
            task.ResetForRetry(audioPath);
            if (string.IsNullOrEmpty(task.Request.Title))   task.Request.Title   = info.Title;
            if (string.IsNullOrEmpty(task.Request.Topic))   task.Request.Topic   = info.Topic;
            if (string.IsNullOrEmpty(task.Request.Mode))    task.Request.Mode    = info.Mode ?? "ambient";
            if (string.IsNullOrEmpty(task.Request.UserId))  task.Request.UserId  = info.UserId ?? "user_default";
            if (string.IsNullOrEmpty(task.Request.Project)) task.Request.Project = info.Project;
            if (task.Request.MaxNewTokens <= 0) task.Request.MaxNewTokens = _cfg.MaxNewTokens;

            task.Update(t =>
            {
                t.SizeBytes   = fi.Length;
                t.Title       = task.Request.Title;
                t.UserId      = task.Request.UserId;
                t.Mode        = task.Request.Mode;
                t.Topic       = task.Request.Topic;
                t.Project     = task.Request.Project;
                t.Error       = null;
                t.Status      = "queued";
                t.Stage       = "排队中";
                t.StartedAt   = null;
                t.FinishedAt  = null;
                t.DecodeSeconds = 0;
                t.AudioSeconds  = 0;
                t.RTF           = 0;
                t.Result        = null;
            });

            // Persisted before Submit, as in the single retry.
            _store.Persist(task);
            if (_queue.Submit(task))
            {
                resubmitted++;
                AppLog.Log($"[BatchRetry] 任务 {task.ID} 已重新入队: {info.Filename}");
            }
            else
            {
                // The earlier ending comes from the list entry read at the start, so the task can
                // appear in a later batch.
                task.Update(t => { t.Status = info.Status; t.Stage = info.Stage; t.Error = info.Error; t.FinishedAt = info.FinishedAt; });
                _store.Persist(task);
                errors.Add($"{info.ID}: 队列已满");
                // Once the queue rejects a task it keeps its earlier ending and the loop stops;
                // the remaining tasks are neither reset nor persisted. The response total counts
                // every candidate, so resubmitted can be smaller than total.
                break;
            }
        }

        // The response is 200 even when errors is non-empty; callers compare resubmitted with
        // total.
        await WriteJson(ctx, StatusCodes.Status200OK, new { ok = true, resubmitted, total = allTasks.Count, errors });
    }

    private async Task HandleExport(string id, HttpContext ctx)
    {
        var task = _store.Get(id);
        if (task is null)
        {
            await WriteError(ctx, StatusCodes.Status404NotFound, "not_found", $"任务不存在: {id}");
            return;
        }
        var info = task.Snapshot();
        // Only done tasks that have a result export; any other state gets 409.
        if (info.Status != "done" || info.Result is null)
        {
            await WriteError(ctx, StatusCodes.Status409Conflict, "not_ready", "任务尚未完成");
            return;
        }

        var format = ctx.Request.Query["format"].ToString();
        // Format matching is case-sensitive, so "SRT" falls to the 400 branch.
        if (string.IsNullOrEmpty(format)) format = "srt";

        // A null Filename becomes "result". Directory and last extension are stripped, so
        // "rec/meeting.wav" gives "meeting".
        var baseName = Path.GetFileNameWithoutExtension(info.Filename ?? "result");
        // Null sentence info exports as an empty collection rather than failing.
        var sentences = info.Result.SentenceInfo ?? [];

        switch (format)
        {
            case "srt":
                ctx.Response.ContentType = "application/x-subrip; charset=utf-8";
                ctx.Response.Headers.ContentDisposition = AttachmentHeader(baseName, "srt");
                // The SRT export includes speaker labels.
                await ctx.Response.WriteAsync(SrtExporter.ToSrt(sentences, showSpeaker: true), Encoding.UTF8);
                break;
            case "txt":
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                ctx.Response.Headers.ContentDisposition = AttachmentHeader(baseName, "txt");
                await ctx.Response.WriteAsync(TxtExporter.ToSpeakerLines(sentences), Encoding.UTF8);
                break;
            case "raw":
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                // The raw text downloads as "<name>.raw.txt", so it is not confused with the
                // speaker-line txt.
                ctx.Response.Headers.ContentDisposition = AttachmentHeader(baseName, "raw.txt");
                await ctx.Response.WriteAsync(info.Result.RawText ?? "", Encoding.UTF8);
                break;
            case "json":
                ctx.Response.Headers.ContentDisposition = AttachmentHeader(baseName, "json");
                await WriteJson(ctx, StatusCodes.Status200OK, info.Result);
                break;
            default:
                // An unknown format reaches here before any header is set, so the 400 carries no
                // attachment disposition.
                await WriteError(ctx, StatusCodes.Status400BadRequest, "bad_request", "format 只支持 srt|txt|raw|json");
                break;
        }
    }

    private static string AttachmentHeader(string baseName, string ext)
    {
        // 防止特殊字符破坏 header
        var safe = $"{baseName}.{ext}";
        // Control characters, quotes, backslashes and characters at or above 128 are dropped from
        // the plain filename, so "会议.srt" becomes ".srt" there.
        var ascii = new string(safe.Where(c => c >= 32 && c < 127 && c != '"' && c != '\\').ToArray());
        if (string.IsNullOrEmpty(ascii)) ascii = "result." + ext;
        // Two names are sent: the plain filename holds only the filtered ASCII, and filename*
        // carries the full UTF-8 name percent-encoded by Uri.EscapeDataString. Clients that read
        // filename* therefore keep non-ASCII names such as "会议.srt".
        return $"attachment; filename=\"{ascii}\"; filename*=UTF-8''{Uri.EscapeDataString(safe)}";
    }

    /// <summary>按流大小复制，同时强制执行文件大小限制</summary>
    private static async Task<long> CopyWithLimit(HttpContext ctx, Stream src, string dstPath, long maxBytes)
    {
        long written = 0;
        var buf = new byte[81920];
        // FileMode.Create truncates any existing file, and FileShare.None keeps others from
        // opening it during the copy.
        await using var outFile = new FileStream(dstPath, FileMode.Create, FileAccess.Write, FileShare.None);
        int n;
        while ((n = await src.ReadAsync(buf, 0, buf.Length, ctx.RequestAborted)) > 0)
        {
            // The count is checked before writing, so the chunk that crosses the limit is never
            // written. With maxBytes 100,000 and full 81,920-byte reads, the first chunk is
            // written, the second brings written to 163,840, and the method returns 163,840 with
            // 81,920 bytes on disk. The partial file is left in place.
            written += n;
            if (written > maxBytes) { outFile.Close(); return written; }
            await outFile.WriteAsync(buf.AsMemory(0, n), ctx.RequestAborted);
        }
        // A stream of exactly maxBytes passes, because only written > maxBytes stops the copy;
        // callers detect overflow by comparing the return value with maxBytes.
        return written;
    }

    /// <summary>
    /// 构造裸音频流上传的任务入口。
    /// </summary>
    private static TaskEntry NewRawEntry(
        HttpContext ctx, string contentType, string backendId)
    {
        // The client can name the file through the X-File-Name header. Without it the name is
        // "audio" plus an extension derived from the content type.
        var filename = ctx.Request.Headers["X-File-Name"].ToString();
        if (string.IsNullOrEmpty(filename))
            filename = "audio" + ExtFromContentType(contentType);
        // The entry starts with size 0.
        return new TaskEntry(filename, 0, backendId);
    }
}
