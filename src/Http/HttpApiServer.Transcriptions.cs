/*
 * Handles an audio transcription upload. It first rejects wrong methods, missing licenses and
 * unready models. It then streams the audio to disk, either from a multipart file part or from a
 * raw audio body, and collects multipart text fields into a case-insensitive map. Checks for size,
 * quota, format, hotwords and use_slice follow, most of which delete the saved file before
 * answering with an error. A surviving request is matched against active tasks, meeting,
 * requirement and call audio is moved out of uploads, and the entry is stored and queued. The
 * reply is either an immediate 202 with a poll URL or, after awaiting the entry's Done task, the
 * result written by WriteTaskResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using ValneRo.App;
using ValneRo.Queue;

namespace ValneRo.Http;

public sealed partial class HttpApiServer
{
    // ---------- POST /v1/audio/transcriptions ----------
    private async Task HandleTranscriptionAsync(HttpContext ctx, CancellationToken ct)
    {
        // The method check runs before anything else, so a wrong verb never touches the license,
        // model state or request body.
        if (!HttpMethods.IsPost(ctx.Request.Method))
        {
            await WriteError(ctx, 405, "method_not_allowed", "仅支持 POST");
            return;
        }

        // ---- 授权试用 ──────────────────────────
        if (_license != null && !_license.CanTranscribe())
        {
            // When _license is null the gate is skipped entirely; otherwise the request fails with
            // 402 before any of the body is read.
            await WriteError(ctx, 402, "license_expired", "试用期已结束或软件未授权，请前往系统管理激活软件授权后继续使用");
            return;
        }

        // ---- 模型下载中 ──────────────────────────
        if (_modelStatusProvider != null)
        {
            // A null provider skips model checks. Only the states "downloading" and "failed"
            // block, and any other state passes through. Progress is a fraction, so 0.456 is shown
            // as 45.6%.
            var ms = _modelStatusProvider();
            if (ms.State == "downloading")
            {
                await WriteError(ctx, 503, "model_downloading",
                    $"语音识别模型正在下载就绪中（当前已完成 {ms.Progress * 100:F1}%），请稍候...");
                return;
            }
            if (ms.State == "failed")
            {
                await WriteError(ctx, 503, "model_failed",
                    $"语音识别模型下载失败 ({ms.Error})，请检查网络或将模型手动放入 models/ 目录");
                return;
            }
        }

        // ---- 先硬限制请求体大小，流式落盘 ──────────────────────────
        long maxUploadBytes = (long)_cfg.MaxUploadMB * 1024 * 1024;

        // Field names are matched case-insensitively, and a repeated field overwrites the earlier
        // value. Field returns "" for an absent key, so later checks test for emptiness rather
        // than null.
        var form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Field(string key) => form.TryGetValue(key, out var v) ? v : "";
        TaskEntry? entry = null;
        string? srcPath = null;
        // This sums the byte counts returned by CopyWithLimit across every file part, and it is
        // later used for the size check, duplicate matching and SizeBytes.
        long written = 0;

        var contentType = ctx.Request.ContentType ?? "";
        // Multipart is detected by prefix only. Parameters such as boundary are parsed separately
        // below.
        bool isMultipart = contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase);

        try
        {
            if (isMultipart)
            {
                // Parse throws on a malformed header; the general catch turns that into a 400.
                var mt = MediaTypeHeaderValue.Parse(contentType);
                // Surrounding quotes are stripped because a boundary may be sent quoted, as in
                // boundary="abc".
                var boundary = mt.Boundary.HasValue ? mt.Boundary.Value!.Trim('"') : "";
                if (string.IsNullOrEmpty(boundary))
                {
                    await WriteError(ctx, 400, "bad_request", "multipart 缺少 boundary");
                    return;
                }

                var reader = new MultipartReader(boundary, ctx.Request.Body);
                MultipartSection? section;
                // Sections are read until the reader returns null, and reading stops early if the
                // client aborts the request.
                while ((section = await reader.ReadNextSectionAsync(ctx.RequestAborted)) != null)
                {
                    var cd = section.GetContentDispositionHeader();
                    // A section without a Content-Disposition header is ignored rather than
                    // rejected.
                    if (cd == null) continue;
                    if (cd.IsFileDisposition())
                    {
                        // 只取第一个文件部分的文件名（字段名通常是 file）
                        if (entry == null)
                        {
                            // The encoded filename* value is preferred when it is non-empty;
                            // otherwise filename is used, and "audio.wav" is the fallback when
                            // both are empty.
                            var raw = cd.FileNameStar.HasValue && cd.FileNameStar.Value!.Length > 0
                                ? cd.FileNameStar.Value
                                : cd.FileName.Value;
                            var filename = string.IsNullOrEmpty(raw) ? "audio.wav" : raw.Trim('"');
                            // The entry is created with size 0. Its real size is set from written
                            // just before it is stored.
                            entry = new TaskEntry(filename, 0, _backend.ID);
                            srcPath = Path.Combine(_store.UploadsDir, entry.StoredName());
                            entry.Request.SrcPath = srcPath;
                        }
                        // Every file part is copied to the same srcPath created for the first
                        // part, and each returned count is added to written.
                        written += await CopyWithLimit(ctx, section.Body, srcPath!, maxUploadBytes);
                    }
                    else if (cd.IsFormDisposition())
                    {
                        if (cd.Name.HasValue)
                        {
                            using var sr = new StreamReader(section.Body, Encoding.UTF8);
                            // Text field values are read as UTF-8 and trimmed, so " json " is
                            // stored as "json".
                            form[cd.Name.Value!] = (await sr.ReadToEndAsync(ctx.RequestAborted)).Trim();
                        }
                    }
                }

                // A multipart body that held no file part falls back to the raw-audio check on the
                // same content type before it is rejected.
                if (entry == null)
                {
                    if (IsRawAudioUpload(contentType))
                    {
                        entry = NewRawEntry(ctx, contentType, _backend.ID);
                        srcPath = Path.Combine(_store.UploadsDir, entry.StoredName());
                        entry.Request.SrcPath = srcPath;
                        written = await CopyWithLimit(ctx, ctx.Request.Body, srcPath, maxUploadBytes);
                    }
                    else
                    {
                        await WriteError(ctx, 400, "bad_request",
                            "解析上传失败（请用 multipart 字段 file，或直接以 audio/* 作为请求体）");
                        return;
                    }
                }
            }
            else if (IsRawAudioUpload(contentType))
            {
                // For a non-multipart request, the whole body is the audio, and the entry is built
                // from the request itself.
                entry = NewRawEntry(ctx, contentType, _backend.ID);
                srcPath = Path.Combine(_store.UploadsDir, entry.StoredName());
                entry.Request.SrcPath = srcPath;
                written = await CopyWithLimit(ctx, ctx.Request.Body, srcPath, maxUploadBytes);
            }
            else
            {
                await WriteError(ctx, 400, "bad_request",
                    "解析上传失败（请用 multipart 字段 file，或直接以 audio/* 作为请求体）");
                return;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any other parsing or I/O failure becomes a 400 that includes the exception message.
            // Cancellation is rethrown by the preceding catch so that an aborted request is not
            // answered.
            await WriteError(ctx, 400, "bad_request", $"解析上传失败（请用 multipart 字段 file，或直接以 audio/* 作为请求体）: {ex.Message}");
            return;
        }

        // This guards the nullable locals; every path that reaches here with a file has set both.
        if (entry == null || srcPath == null)
            return;

        // The size check is made against the byte count that was actually written. For example,
        // 73400320 bytes against a 50 MB limit is reported as 70.0 MB.
        if (written > maxUploadBytes)
        {
            // Failures to delete the file are swallowed so that the error response is still sent.
            try { File.Delete(srcPath); } catch { }
            await WriteError(ctx, 413, "too_large",
                $"音频 {written/1048576.0:F1} MB 超过上限 {_cfg.MaxUploadMB} MB");
            return;
        }

        // ---- 磁盘配额复核（用户或系统主动跑了上传接口，叫识别即认定为有效数据）----
        if (_storage != null)
        {
            // When mode is empty, record_mode is used instead; the same fallback is repeated below
            // when the task mode is chosen.
            string? mode = Field("mode");
            if (string.IsNullOrEmpty(mode)) mode = Field("record_mode");
            // The extra size passed is 0 because the uploaded file is already on disk. The call
            // may prune stored data, and a failure deletes this upload and answers 413 with its
            // message.
            var (ok, err) = await _storage.CheckQuotaAndPruneAsync(0, mode); // 文件已落盘并计入用量
            if (!ok)
            {
                try { File.Delete(srcPath); } catch { }
                await WriteError(ctx, 413, "storage_quota_exceeded", err!);
                return;
            }
        }

        // An absent format defaults to verbose_json. The three allowed values are compared
        // case-sensitively, so "JSON" is rejected.
        var fmt = Field("response_format");
        if (fmt == "") fmt = "verbose_json";
        if (fmt != "text" && fmt != "json" && fmt != "verbose_json")
        {
            try { File.Delete(srcPath); } catch { }
            await WriteError(ctx, 400, "bad_request",
                "response_format 只支持 text|json|verbose_json");
            return;
        }

        // ---- 解析表单字段 ──────────────────────────
        var hotwords = new List<string>();
        var hwRaw = Field("hotwords").Trim();
        if (hwRaw.Length > 0)
        {
            // Hotwords are split on commas, semicolons and newlines, then trimmed, so "a, b;;c"
            // yields a, b and c.
            foreach (var t in hwRaw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var word = t.Trim();
                if (word.Length > 0) hotwords.Add(word);
            }
        }
        // The 501 is returned only when hotwords were actually supplied and the backend's
        // capabilities lack hotword support.
        if (hotwords.Count > 0 && !_backend.Capabilities.Hotwords)
        {
            try { File.Delete(srcPath); } catch { }
            await WriteError(ctx, 501, "hotwords_unsupported",
                $"当前后端 {_backend.ID} 不支持热词注入（moss-transcribe.cpp CLI 未暴露 prompt 参数）");
            return;
        }

        int maxNewTokens = _cfg.MaxNewTokens;
        // The configured default is replaced only by a positive integer, so "0", "-5" or "abc"
        // keep _cfg.MaxNewTokens.
        if (int.TryParse(Field("max_new_tokens"), out var mx) && mx > 0) maxNewTokens = mx;

        entry.Request.Hotwords       = hotwords;
        // An empty field becomes null here rather than an empty string.
        entry.Request.Language       = Field("language") is { Length: > 0 } lg ? lg : null;
        entry.Request.MaxNewTokens   = maxNewTokens;
        entry.Request.Title          = Field("title") is { Length: > 0 } ti ? ti : null;
        entry.Request.Location       = Field("location") is { Length: > 0 } loc ? loc : null;
        var userIdRaw = Field("user_id");
        if (string.IsNullOrWhiteSpace(userIdRaw))
        {
            // The user_id field takes priority; the X-User-Id header is used only when that field
            // is blank, and the value is trimmed.
            userIdRaw = ctx.Request.Headers["X-User-Id"].ToString();
        }
        if (!string.IsNullOrWhiteSpace(userIdRaw))
        {
            entry.Request.UserId = userIdRaw.Trim();
        }

        string? overrideMode = Field("mode");
        if (string.IsNullOrEmpty(overrideMode)) overrideMode = Field("record_mode");
        bool isAmbient = string.Equals(overrideMode, "ambient", StringComparison.OrdinalIgnoreCase);
        bool isMeeting = string.Equals(overrideMode, "meeting", StringComparison.OrdinalIgnoreCase);
        bool isRequirement = string.Equals(overrideMode, "requirement", StringComparison.OrdinalIgnoreCase);
        // Call mode is either explicit, or inferred when "通话录音" appears in the location or title,
        // unless meeting or requirement was requested explicitly.
        bool isCall = string.Equals(overrideMode, "call", StringComparison.OrdinalIgnoreCase)
                      || (!isMeeting && !isRequirement
                          && ((entry.Request.Location?.Contains("通话录音") == true)
                              || (entry.Request.Title?.Contains("通话录音") == true)));
        // The precedence is call, then requirement, meeting, ambient and file. For example,
        // mode=ambient with "通话录音" in the title ends up as call.
        entry.Request.Mode = isCall ? "call" : isRequirement ? "requirement" : isMeeting ? "meeting" : isAmbient ? "ambient" : "file";

        // 会议专区扩展字段：会议主题 / 模式（project 由调用方解析、可缺省）
        string? meetingTopic = Field("topic");
        // topic takes priority, and meeting_topic is used only when topic is empty.
        if (string.IsNullOrEmpty(meetingTopic)) meetingTopic = Field("meeting_topic");
        entry.Request.Topic = string.IsNullOrWhiteSpace(meetingTopic) ? null : meetingTopic.Trim();
        string? projectField = Field("project");
        entry.Request.Project = string.IsNullOrWhiteSpace(projectField) ? null : projectField.Trim();

        // use_slice 显式覆盖：true | false | 1 | 0；显式非法 → 400
        string? useSliceRaw = Field("use_slice").Trim();
        // When use_slice is absent, Request.UseSlice is left untouched; only the explicit values
        // true, false, 1 and 0 are accepted.
        if (useSliceRaw.Length > 0)
        {
            if (useSliceRaw.Equals("true", StringComparison.OrdinalIgnoreCase) || useSliceRaw == "1")
            {
                entry.Request.UseSlice = true;
            }
            else if (useSliceRaw.Equals("false", StringComparison.OrdinalIgnoreCase) || useSliceRaw == "0")
            {
                entry.Request.UseSlice = false;
            }
            else
            {
                try { File.Delete(srcPath); } catch { }
                await WriteError(ctx, 400, "bad_request",
                    "use_slice 只支持 true|false|1|0");
                return;
            }
        }

        // ---- 幂等去重复检测（精准补跑救助）────────────────────────
        var dup = _store.FindActiveDuplicate(entry.Snapshot().Filename, written, entry.Request.Title);
        // Duplicates are matched on filename, byte count and title against active tasks. On a
        // match the new upload is discarded, and the reply comes from the existing task.
        if (dup != null)
        {
            try { File.Delete(srcPath); } catch { }
            AppLog.Log($"[Idempotent] 检测到活跃重复任务，复用已有任务 {dup.ID}: {dup.Snapshot().Filename} (title={dup.Snapshot().Title})");

            var asyncQueryDup = Field("async");
            // async accepts "true" in any case, or "1"; any other value means the request waits
            // for the result.
            if (asyncQueryDup.Equals("true", StringComparison.OrdinalIgnoreCase) || asyncQueryDup == "1")
            {
                await WriteJson(ctx, 202, new { id = dup.ID, status = dup.Snapshot().Status, queue_position = _store.QueuePosition(dup.ID), poll = $"/v1/tasks/{dup.ID}" });
                return;
            }

            var fut = dup.Done.Task;
            // A delay with an infinite timeout can only end through cancellation. WhenAny returns
            // it without throwing, so a client disconnect is told apart from task completion.
            var waitDup = Task.Delay(Timeout.Infinite, ctx.RequestAborted);
            var whoDup = await Task.WhenAny(fut, waitDup);
            if (whoDup == waitDup)
            {
                // The connection may already be gone, so errors from writing this notice are
                // ignored.
                try { await WriteJson(ctx, 202, new { id = dup.ID, status = dup.Snapshot().Status, note = "客户端断开，任务仍在后台执行", poll = $"/v1/tasks/{dup.ID}" }); } catch { }
                return;
            }
            await WriteTaskResult(ctx, dup.Snapshot(), fmt);
            return;
        }

        // ---- 会议专区：将上传音频搬到归档目录，避免被 uploads 清理 / 下次启动误删 ----
        if ((isMeeting || isRequirement) && srcPath != null && File.Exists(srcPath))
        {
            // Only after a successful move are srcPath and Request.SrcPath updated. If the move
            // fails, it is logged and the task goes on using the uploads path.
            try
            {
                string meetingDest = Path.Combine(_store.MeetingsDir, entry.StoredName());
                // When the source already is the destination, the move is skipped; the paths are
                // compared case-insensitively.
                if (!string.Equals(srcPath, meetingDest, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(srcPath, meetingDest, overwrite: true);
                    srcPath = meetingDest;
                    entry.Request.SrcPath = meetingDest;
                }
            }
            catch (Exception ex)
            {
                AppLog.Log($"[Storage] 移动专区音频失败: {ex.Message}");
            }
        }
        else if (isCall && srcPath != null && File.Exists(srcPath))
        {
            // 通话录音归属通话录音留存（不混入上传到设备的单次录音）
            try
            {
                // Call recordings are moved into CallsDir in the same way, and the same rules
                // apply to failures and path updates.
                string callDest = Path.Combine(_store.CallsDir, entry.StoredName());
                if (!string.Equals(srcPath, callDest, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(srcPath, callDest, overwrite: true);
                    srcPath = callDest;
                    entry.Request.SrcPath = callDest;
                }
            }
            catch (Exception ex)
            {
                AppLog.Log($"[Storage] 移动通话音频失败: {ex.Message}");
            }
        }

        // The final byte count is recorded before the entry is stored, so the stored entry carries
        // the upload size.
        entry.Update(t => { t.SizeBytes = written; });
        _store.Put(entry);

        // When the queue refuses the entry, it is removed from the store again so no unqueued task
        // stays listed, and the client gets 429 with the pending count.
        if (!_queue.Submit(entry))
        {
            _store.Delete(entry.ID);
            await WriteError(ctx, 429, "queue_full",
                $"队列已满（{_queue.Pending}），请稍后重试");
            return;
        }
        AppLog.Log($"任务 {entry.ID} 入队 (mode={entry.Request.Mode}): {entry.Snapshot().Filename} ({written/1048576.0:F2} MB)");

        // ---- 自行查询模式（无需挂起等待，直接返回任务ID，随后客户端轮询查询）----
        var asyncQuery = Field("async");
        if (asyncQuery.Equals("true", StringComparison.OrdinalIgnoreCase) || asyncQuery == "1")
        {
            // The reply returns immediately with the queue position and a poll path; the task
            // keeps running in the background.
            await WriteJson(ctx, 202, new { id = entry.ID, status = "queued", queue_position = _store.QueuePosition(entry.ID), poll = $"/v1/tasks/{entry.ID}" });
            return;
        }

        // ---- 同步等待结果 ───────────────────────────
        var future = entry.Done.Task;
        // This uses the same disconnect race as the duplicate path. The task keeps running after
        // the client leaves, and the client is pointed at the poll URL.
        var wait = Task.Delay(Timeout.Infinite, ctx.RequestAborted);
        var who = await Task.WhenAny(future, wait);
        if (who == wait)
        {
            try { await WriteJson(ctx, 202, new { id = entry.ID, status = "running", note = "客户端断开，任务仍在后台执行", poll = $"/v1/tasks/{entry.ID}" }); } catch { }
            return;
        }

        // The snapshot is taken after Done completes, so it carries the final status and result.
        await WriteTaskResult(ctx, entry.Snapshot(), fmt);
    }

    /// <summary>
    /// Adapts the handler to a single-argument route, passing the request's abort token as the
    /// cancellation token.
    /// </summary>
    private Task HandleTranscriptions(HttpContext ctx) => HandleTranscriptionAsync(ctx, ctx.RequestAborted);

    // 按 response_format 写出任务结果；失败或取消的任务返回错误。
    private static async Task WriteTaskResult(HttpContext ctx, TaskInfo info, string fmt)
    {
        // Failed maps to 500 and canceled to 409. Each uses the task's error text, falling back to
        // a fixed message when that text is null. Any other status writes the result.
        if (info.Status == "failed")
        {
            await WriteError(ctx, 500, "transcription_failed", info.Error ?? "转写失败");
            return;
        }
        if (info.Status == "canceled")
        {
            await WriteError(ctx, 409, "task_canceled", info.Error ?? "任务已取消");
            return;
        }
        // A missing result is replaced with an empty Transcription, so text and json formats still
        // produce a body.
        var result = info.Result ?? new ValneRo.Transcript.Transcription();
        if (fmt == "text")
        {
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync(result.Text, Encoding.UTF8);
            return;
        }
        if (fmt == "json")
        {
            await WriteJson(ctx, 200, new { text = result.Text });
            return;
        }
        // verbose_json serializes the whole Transcription object, not only its text.
        await WriteJson(ctx, 200, result);
    }
}
