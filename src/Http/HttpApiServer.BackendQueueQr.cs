/*
 * Registers and handles four endpoints on the shared `_app`: a POST that sets the active backend's
 * execution mode and GPU choice, a multipart upload that queues a transcription task, and two GETs
 * that render QR codes as SVG or PNG. The settings handler accepts JSON or plain text and
 * validates the mode and `gpu_index`. It then changes the backend entry in `_cfg`, saves to
 * `_repo` and the config file, and returns the hardware info. The upload handler reads text fields
 * until the first file section, so only fields sent before the file reach the task. Both QR
 * handlers choose the host in the same order: the `ip` query, then the Host header, then a LAN
 * endpoint.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using ValneRo.App;
using ValneRo.Backend;
using ValneRo.Config;
using ValneRo.Memory;
using ValneRo.Queue;
using ValneRo.Util;

namespace ValneRo.Http;

public sealed partial class HttpApiServer
{
    public partial record NetworkEndpoint;

    private async Task MapBackendSettingsApi()
    {
        _app!.MapPost("/api/backend/settings", HandleApiSystemExecutionMode);
    }

    /// <summary>
    /// Accepts a JSON object with `mode` (or `execution_mode`) and an optional `gpu_index`, or a
    /// bare text body such as `gpu`; the mode defaults to `auto` when JSON carries neither field.
    /// </summary>
    private async Task HandleApiSystemExecutionMode(HttpContext ctx)
    {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            var raw_body = await reader.ReadToEndAsync(ctx.RequestAborted);
            
            // 通过解析传入的 JSON，兼容不同客户端发送的字段名称。
            var exec_mode = "auto";
            // Stays null when the request has no numeric `gpu_index`; the backend's saved index is
            // then reused below, and `gpu_index` is not written to the repository.
            int? target_gpu_index = null;
            try
            {
                // Any exception in this block sends control to the catch, which replaces any mode
                // already read with the trimmed raw body. This includes non-JSON text, a root that
                // is not an object, or `GetInt32` on a non-integer `gpu_index`.
                using var doc = JsonDocument.Parse(raw_body);
                var root = doc.RootElement;
                // 优先读取标准字段 mode
                if (root.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String)
                    exec_mode = m.GetString() ?? "auto";
                // 如果没有 mode，回退读取 execution_mode
                else if (root.TryGetProperty("execution_mode", out var em) && em.ValueKind == JsonValueKind.String)
                    exec_mode = em.GetString() ?? "auto";

                // 精确显卡选择：gpu_index。-1（或字段缺失）= 沿用引擎自带的设备逻辑（向后兼容）。
                if (root.TryGetProperty("gpu_index", out var gi) && gi.ValueKind == JsonValueKind.Number)
                    target_gpu_index = gi.GetInt32();
            }
            catch
            {
                // 如果解析失败，说明是纯文本格式发送
                exec_mode = raw_body.Trim();
            }

            // Normalises before the check, so `" GPU "` becomes `gpu`; `cpu` is also accepted
            // alongside the three values named in the error text.
            exec_mode = exec_mode.Trim().ToLowerInvariant();
            if (exec_mode is not ("auto" or "gpu" or "cpu_only" or "cpu"))
            {
                await WriteError(ctx, 400, "bad_request", "execution_mode 只支持 auto|gpu|cpu_only");
                return;
            }

            // Resets the detector cache before any of the device resolution and hardware queries
            // that follow.
            GpuDetector.ResetCache();

            // 精确显卡选择：gpu_index 只是下拉编号（不是设备名哈希）。
            // 下标超出当前硬件时给出明确错误，而不是默默回退到首个 GPU。
            string? resolved_device_expr = null;
            string? device_warning = null;
            // If `_cfg.Backend` names no entry in `Backends`, this whole block is skipped:
            // `gpu_index` is never range-checked, `chosen_backend` stays null, and the response
            // reports -1 and `cpu`.
            if (_cfg.Backends.TryGetValue(_cfg.Backend, out var chosen_backend))
            {
                chosen_backend.ExecutionMode = exec_mode;
                // The mode is stored even if a later `gpu_index` check returns 400, because the
                // backend object is changed before validation.
                chosen_backend.Device = GpuDetector.ResolveActualDevice(exec_mode);

                // CUDA 引擎文件缺失时，回退至 Vulkan 或 CPU
                if (chosen_backend.Device.StartsWith("cuda", StringComparison.OrdinalIgnoreCase) && !File.Exists(PathResolver.Resolve(Path.Combine("engine", "cuda", "moss-transcribe.exe"))))
                {
                    var fallback_gpus = GpuDetector.GetHardwareInfo(exec_mode).Gpus;
                    // Picks `vulkan` only if some detected GPU supports Vulkan with at least 1024
                    // MB of VRAM; a lone 512 MB Vulkan card gives `cpu`.
                    chosen_backend.Device = fallback_gpus.Any(g => g.SupportsVulkan && g.VramMB >= 1024) ? "vulkan" : "cpu";
                }

                resolved_device_expr = chosen_backend.Device;

                if (target_gpu_index.HasValue)
                {
                    int idx = target_gpu_index.Value;
                    // -1 means automatic; -2 or lower is rejected here.
                    if (idx < -1)
                    {
                        await WriteError(ctx, 400, "bad_request", "gpu_index 只支持 -1（自动）或 0 起的显卡下标");
                        return;
                    }
                    var gpu_list = GpuDetector.GetHardwareInfo(exec_mode).Gpus;
                    // Valid indexes are 0 to `Count - 1`: with two GPUs, index 2 fails and the
                    // message shows it as the 3rd card.
                    if (idx >= 0 && idx >= gpu_list.Count)
                    {
                        await WriteError(ctx, 400, "gpu_index_out_of_range",
                            $"指定的第 {idx + 1} 张显卡不存在（当前检测到 {gpu_list.Count} 张）。" +
                            $"若刚插拔过显卡，请先刷新硬件信息。");
                        return;
                    }
                    // `GpuIndex` is assigned only after both range checks pass.
                    chosen_backend.GpuIndex = idx;
                    var sel = GpuDetector.ResolveEngineDevice(
                        chosen_backend.Device, chosen_backend.GpuIndex, gpu_list);
                    // `Device` keeps the device family, while `resolved_device_expr` takes the
                    // device expression computed from it and the chosen index.
                    resolved_device_expr = sel.DeviceExpr;
                    device_warning = sel.Warning;
                }
                else
                {
                    // 请求未显式携带 gpu_index：沿用已保存的显卡下标
                    var sel = GpuDetector.ResolveEngineDevice(
                        chosen_backend.Device, chosen_backend.GpuIndex,
                        GpuDetector.GetHardwareInfo(exec_mode).Gpus);
                    resolved_device_expr = sel.DeviceExpr;
                    device_warning = sel.Warning;
                }
            }

            // `_repo` is optional; when it is present, the mode is always saved, and `gpu_index`
            // only when the request carried one.
            if (_repo != null)
            {
                await _repo.SetSettingAsync("execution_mode", exec_mode);
                if (target_gpu_index.HasValue)
                    await _repo.SetSettingAsync("gpu_index", (chosen_backend?.GpuIndex ?? -1).ToString());
            }
            SaveConfigFile("执行模式");

            // Hardware info is queried again after the changes so the response reflects the mode
            // just set.
            var hw = GpuDetector.GetHardwareInfo(exec_mode);
            await WriteJson(ctx, 200, new
            {
                ok = true,
                mode = exec_mode,
                gpu_index = chosen_backend?.GpuIndex ?? -1,
                selected_device = chosen_backend?.Device ?? "cpu",
                resolved_device = resolved_device_expr,
                device_warning,
                hardware_info = hw
            });
    }

    private async Task MapQueueApi()
    {
        _app!.MapPost("/api/queue/upload", async (HttpContext ctx) =>
        {
            // The license check runs before the body is read, so an unlicensed upload is rejected
            // with 402 without consuming the stream.
            if (_license != null && !_license.CanTranscribe())
            {
                await WriteError(ctx, 402, "license_expired", "试用期已结束或软件未授权，请前往系统管理激活软件授权后继续使用");
                return;
            }
            // `HasFormContentType` is also true for urlencoded forms, so the prefix test limits
            // uploads to multipart.
            if (!ctx.Request.HasFormContentType || !ctx.Request.ContentType!.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                await WriteError(ctx, 400, "bad_request", "需要 multipart/form-data");
                return;
            }

            // The boundary comes from the Content-Type parameter, with surrounding quotes removed.
            var boundary = HeaderUtilities.RemoveQuotes(
                MediaTypeHeaderValue.Parse(ctx.Request.ContentType!).Boundary).Value;
            var multipartReader = new MultipartReader(boundary!, ctx.Request.Body);
            MultipartSection? section;
            Dictionary<string, string> form = new();
            long written = 0;
            TaskEntry? entry = null;

            // Each non-file section is stored in `form` as text. The first section with a
            // non-empty file name creates the task and breaks out of the loop, so later sections,
            // including further files, are never read.
            while ((section = await multipartReader.ReadNextSectionAsync(ctx.RequestAborted)) is not null)
            {
                var disp=section.GetContentDispositionHeader();
                var name = disp?.Name.Value?.Trim('"') ?? "";
                if (disp is not null && disp.FileName.HasValue && disp.FileName.Value != "")
                {
                    // `Path.GetFileName` drops any directory part of the client-supplied name; the
                    // size starts at 0 and is set once the copy finishes.
                    entry = new TaskEntry(Path.GetFileName(disp.FileName.Value?.Trim('"')) ?? "unknown", 0, _backend.ID);
                    // Each field missing from `form` gets the default shown, e.g. `mode` becomes
                    // `text` and `user_id` becomes `public`.
                    entry.Request.Mode = form.TryGetValue("mode", out var m) ? m : "text";
                    entry.Request.Title = form.TryGetValue("title", out var ti) ? ti : "";
                    entry.Request.Topic = form.TryGetValue("topic", out var tp) ? tp : "";
                    entry.Request.Project = form.TryGetValue("project", out var pj) ? pj : "";
                    entry.Request.Language = form.TryGetValue("language", out var lg) ? lg : "auto";
                    entry.Request.UserId = form.TryGetValue("user_id", out var uid) ? uid : "public";
                    entry.Request.MaxNewTokens = _cfg.MaxNewTokens;
                    // `meeting` and `requirement` go to `MeetingsDir`, `call` to `CallsDir`, and
                    // every other mode to `UploadsDir`.
                    var dir = entry.Request.Mode is "meeting" or "requirement" ? _store.MeetingsDir : entry.Request.Mode == "call" ? _store.CallsDir : _store.UploadsDir;
                    entry.Request.SrcPath = Path.Combine(dir, entry.StoredName());

                    // The stream is disposed at the end of this block, and `written` is read
                    // inside it after the copy completes, so it holds the full byte count.
                    await using (var fs = File.Create(entry.Request.SrcPath))
                    {
                        await section.Body.CopyToAsync(fs, ctx.RequestAborted);
                        written = fs.Length;
                    }

                    // Copies the request fields onto the task state together with the size and the
                    // server's model id.
                    entry.Update(t => {
                        t.SizeBytes = written;
                        t.Title = entry.Request.Title;
                        t.UserId = entry.Request.UserId;
                        t.Mode = entry.Request.Mode;
                        t.Topic = entry.Request.Topic;
                        t.Project = entry.Request.Project;
                        t.Model = _modelId;
                    });
                    // The entry is stored before submission; if the queue refuses it, the stored
                    // entry is deleted and the client gets 429 with the current pending count.
                    _store.Put(entry);
                    if (!_queue.Submit(entry))
                    {
                        _store.Delete(entry.ID);
                        await WriteError(ctx, 429, "queue_full", $"队列已满（{_queue.Pending}），请稍后重试");
                        return;
                    }
                    break;
                }
                // A later field with the same name overwrites an earlier one.
                using var sr = new StreamReader(section.Body, Encoding.UTF8);
                form[name] = await sr.ReadToEndAsync(ctx.RequestAborted);
            }

            // Reached when the body ended without any section carrying a file name.
            if (entry is null)
            {
                await WriteError(ctx, 400, "missing_file", "未检测到 file 字段");
                return;
            }

            // `N0` adds the current culture's group separators, e.g. 1234567 becomes `1,234,567
            // Bytes` under en-US; all three id fields carry the same value.
            await WriteJson(ctx, 200, new
            {
                ok = true,
                task_id = entry.ID,
                display_id = entry.ID,
                real_id = entry.ID,
                size = written.ToString("N0") + " Bytes",
                file_name = entry.Snapshot().Filename
            });
        });
    }

    private async Task MapConnectQrCodeApi()
    {
        _app!.MapGet("/api/qr.svg", HandleApiSystemConnectQrCode);
    }

    /// <summary>
    /// Returns a QR code encoding a small JSON payload with the app tag, a version number and the
    /// server's base URL.
    /// </summary>
    private async Task HandleApiSystemConnectQrCode(HttpContext ctx)
    {
            var explicit_ip = ctx.Request.Query["ip"].ToString();
            var port = ResolvePort();
            // ip 优先级：query 参数 > 请求 Host 头 > LAN 挑选。
            // 设了 URL 反代（如内网穿透）时这样二维码会指向反代域名，否则仍是内网 IP。
            if (string.IsNullOrWhiteSpace(explicit_ip))
            {
                var host = ctx.Request.Host.Host;
                if (!string.IsNullOrWhiteSpace(host) && host != "localhost" && host != "0.0.0.0" && !host.StartsWith("127."))
                {
                    explicit_ip = host;
                }
                else
                {
                    // Pick a non-loopback, non-virtual candidate via a shared helper.
                    var eps = GetLanEndpoints();
                    var pick = eps.FirstOrDefault(e => !e.Ip.StartsWith("127.") && !e.Ip.StartsWith("198.18."))
                        ?? eps.FirstOrDefault(e => !e.Ip.StartsWith("127."))
                        ?? eps.FirstOrDefault();
                    explicit_ip = pick?.Ip ?? "127.0.0.1";
                }
            }

            // The URL always uses plain `http` and the port from `ResolvePort`, whatever scheme
            // the request arrived on.
            var data = JsonSerializer.Serialize(new { app = "valnero", v = 1, u = $"http://{explicit_ip}:{port}" });
            // Only `png`, in any letter case, selects PNG; any other value or no value returns
            // SVG.
            var format = (ctx.Request.Query["format"].ToString() ?? "").ToLowerInvariant();
            // Marks the image as not cacheable, since the address inside it depends on the request
            // that produced it.
            ctx.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            ctx.Response.Headers["Pragma"] = "no-cache";
            if (format == "png")
            {
                var png = QrCodeHelper.GeneratePng(data);
                ctx.Response.ContentType = "image/png";
                await ctx.Response.Body.WriteAsync(png);
                return;
            }

            var svg = QrCodeHelper.GenerateSvg(data);
            ctx.Response.ContentType = "image/svg+xml; charset=utf-8";
            await ctx.Response.WriteAsync(svg, Encoding.UTF8);
    }

    private async Task MapDownloadQrCodeApi()
    {
        _app!.MapGet("/api/apk-qr.svg", HandleApiSystemDownloadQrCode);
    }

    /// <summary>
    /// Same host selection as the connection QR, but it encodes a direct URL to the companion APK
    /// download path instead of a JSON payload.
    /// </summary>
    private async Task HandleApiSystemDownloadQrCode(HttpContext ctx)
    {
            var explicit_ip = ctx.Request.Query["ip"].ToString();
            var port = ResolvePort();
            if (string.IsNullOrWhiteSpace(explicit_ip))
            {
                var host = ctx.Request.Host.Host;
                if (!string.IsNullOrWhiteSpace(host) && host != "localhost" && host != "0.0.0.0" && !host.StartsWith("127."))
                {
                    explicit_ip = host;
                }
                else
                {
                    var eps = GetLanEndpoints();
                    var pick = eps.FirstOrDefault(e => !e.Ip.StartsWith("127.") && !e.Ip.StartsWith("198.18."))
                        ?? eps.FirstOrDefault(e => !e.Ip.StartsWith("127."))
                        ?? eps.FirstOrDefault();
                    explicit_ip = pick?.Ip ?? "127.0.0.1";
                }
            }
            var url = $"http://{explicit_ip}:{port}/download/valnero_companion.apk";
            var format = (ctx.Request.Query["format"].ToString() ?? "").ToLowerInvariant();
            ctx.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            ctx.Response.Headers["Pragma"] = "no-cache";
            // Same format choice: `png` gives a PNG body, anything else falls through to SVG
            // below.
            if (format == "png")
            {
                var png = QrCodeHelper.GeneratePng(url);
                ctx.Response.ContentType = "image/png";
                await ctx.Response.Body.WriteAsync(png);
                return;
            }
            var svg = QrCodeHelper.GenerateSvg(url);
            ctx.Response.ContentType = "image/svg+xml; charset=utf-8";
            await ctx.Response.WriteAsync(svg, Encoding.UTF8);
    }
}
