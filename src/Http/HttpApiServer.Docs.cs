/*
 * Exposes the knowledge-document, extraction-rule, daily-digest, ambient-consolidation, project
 * and memory-index endpoints by passing request data to the repository (_repo), the LLM client
 * (_llm) and two file stores (_docFiles, _memoryFiles). Most handlers resolve the user from the
 * X-User-Id header first and fall back to the user_id query parameter. When the repository is
 * absent, list endpoints reply 200 with empty data, while single-item and write endpoints reply
 * with an error. Handlers that change projects or digests write a markdown file and a repository
 * record, then start a background rebuild of the global memory index without waiting for it.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using ValneRo.Llm;
using ValneRo.Memory;

namespace ValneRo.Http;

public sealed partial class HttpApiServer
{
    // ----------------------------------------
    // 知识库与记忆文档 (Doc Library & Human-readable Memories) API
    // ----------------------------------------

    private async Task HandleApiDocsPending(HttpContext ctx)
    {
        // Without a repository the handler still replies 200, in the same shape as a real reply,
        // with an empty list and a total of zero.
        if (_repo == null)
        {
            await WriteJson(ctx, 200, new { docs = Array.Empty<object>(), total = 0 });
            return;
        }
        // The header wins over the query parameter. A blank result becomes null, which is passed
        // on as the user filter.
        var userId = ctx.Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = ctx.Request.Query["user_id"].ToString();
        }
        var targetUser = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
        // The total is counted separately from the page, so it can exceed the number of docs
        // returned. With 250 pending docs, total is 250 while docs holds at most the first 100
        // (offset 0).
        var total = await _repo.CountDocsAsync(status: "pending", userId: targetUser);
        var docs = await _repo.ListDocsAsync(status: "pending", limit: 100, offset: 0, userId: targetUser);
        await WriteJson(ctx, 200, new { docs, total });
    }

    private async Task HandleApiDocsCategories(HttpContext ctx)
    {
        if (_repo == null)
        {
            // With no repository this replies 200 with an empty category list. Otherwise it
            // returns the tree exactly as the repository gives it.
            await WriteJson(ctx, 200, new { categories = Array.Empty<object>() });
            return;
        }
        var cats = await _repo.GetCategoryTreeAsync();
        await WriteJson(ctx, 200, new { categories = cats });
    }

    private async Task HandleApiDocsTags(HttpContext ctx)
    {
        if (_repo == null)
        {
            // The empty fallback is a string-to-int dictionary, so it serializes as a JSON object
            // ({}) rather than an array.
            await WriteJson(ctx, 200, new { tags = new Dictionary<string, int>() });
            return;
        }
        var tags = await _repo.GetAllTagsAsync();
        await WriteJson(ctx, 200, new { tags });
    }

    private async Task HandleApiDocsSearch(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteJson(ctx, 200, new { docs = Array.Empty<object>(), total = 0 });
            return;
        }
        // A missing q yields an empty string, not null, and is passed to the search unchanged.
        var q = ctx.Request.Query["q"].ToString();
        var limitStr = ctx.Request.Query["limit"].ToString();
        // The limit is clamped to the range 1 to 100. "500" becomes 100, "20" stays 20, and "0",
        // "-3" or "abc" fall back to 50.
        var limit = int.TryParse(limitStr, out var l) && l > 0 ? Math.Min(l, 100) : 50;
        var docs = await _repo.SearchDocsAsync(q, limit);
        // Here total is just the count of returned docs, so it never exceeds the limit.
        await WriteJson(ctx, 200, new { docs, total = docs.Count });
    }

    private async Task HandleApiDocGet(HttpContext ctx)
    {
        // A missing route value becomes an empty string rather than null, so both the lookup and
        // the error message always receive a string.
        var id = ctx.Request.RouteValues["id"]?.ToString() ?? "";
        // Single-item reads answer a disabled store with 404, while the write handlers use 400.
        if (_repo == null)
        {
            await WriteError(ctx, 404, "not_found", "记忆库未启用");
            return;
        }
        var doc = await _repo.GetDocAsync(id);
        if (doc == null)
        {
            await WriteError(ctx, 404, "not_found", $"文档 {id} 不存在");
            return;
        }
        // The document itself is the JSON body, not wrapped in an envelope object.
        await WriteJson(ctx, 200, doc);
    }

    private async Task HandleApiDocSave(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        // The body is read to the end as UTF-8 text before deserialization, and the read can be
        // cancelled when the request is aborted.
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        var doc = JsonSerializer.Deserialize<KnowledgeDoc>(body, JsonOptions.Compact);
        // Only a null result or a blank title is answered with invalid_params. No other fields are
        // required.
        if (doc == null || string.IsNullOrWhiteSpace(doc.Title))
        {
            await WriteError(ctx, 400, "invalid_params", "文档标题不能为空");
            return;
        }
        
        // Ensure user binding
        if (string.IsNullOrWhiteSpace(doc.UserId) || doc.UserId == "user_default")
        {
            // Only the header is consulted here, not the user_id query parameter. A doc that
            // already carries a non-default UserId keeps it whatever the header says.
            var headerUser = ctx.Request.Headers["X-User-Id"].ToString();
            if (!string.IsNullOrWhiteSpace(headerUser))
            {
                doc.UserId = headerUser.Trim();
            }
        }

        // Only docs sent with status "approved" get a file. The path returned by the file store is
        // put on the doc before the repository save, so the stored record carries it. Other docs
        // keep whatever FilePath the client sent.
        if (doc.Status == "approved")
        {
            doc.FilePath = await _docFiles.SaveDocAsync(doc);
        }
        
        await _repo.SaveDocAsync(doc);
        await WriteJson(ctx, 200, new { ok = true, doc });
    }

    private async Task HandleApiDocApprove(HttpContext ctx)
    {
        // A missing route value becomes an empty string rather than null.
        var id = ctx.Request.RouteValues["id"]?.ToString() ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }

        // The stored doc is loaded first. The request body can only override its fields and can
        // never create a new doc.
        var doc = await _repo.GetDocAsync(id);
        if (doc == null)
        {
            await WriteError(ctx, 404, "not_found", $"文档 {id} 不存在");
            return;
        }

        // 接收并提取前端编辑后的标题、分类、标签和 MD 正文
        if (ctx.Request.ContentLength > 0)
        {
            // The body is read only when a positive Content-Length is declared. A request without
            // that header approves the stored doc unchanged.
            using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            var body = await sr.ReadToEndAsync(ctx.RequestAborted);
            // Parse failures are swallowed by the catch below, so a malformed body still approves
            // the stored version.
            try
            {
                var editedDoc = JsonSerializer.Deserialize<KnowledgeDoc>(body, JsonOptions.Compact);
                if (editedDoc != null)
                {
                    // Title and CategoryPath replace the stored values only when non-blank, and
                    // they are trimmed. ContentMd follows the same non-blank rule but is kept
                    // untrimmed.
                    if (!string.IsNullOrWhiteSpace(editedDoc.Title))
                    {
                        doc.Title = editedDoc.Title.Trim();
                    }
                    if (!string.IsNullOrWhiteSpace(editedDoc.CategoryPath))
                    {
                        doc.CategoryPath = editedDoc.CategoryPath.Trim();
                    }
                    // Tags replace the stored ones on any non-null value. An empty list clears
                    // them, while an omitted field keeps them.
                    if (editedDoc.Tags != null)
                    {
                        doc.Tags = editedDoc.Tags;
                    }
                    if (!string.IsNullOrWhiteSpace(editedDoc.ContentMd))
                    {
                        doc.ContentMd = editedDoc.ContentMd;
                    }
                }
            }
            catch
            {
                // Ignore parse error, keep original
            }
        }

        // The markdown file is written first so its path can be handed to ApproveDocAsync along
        // with the edited fields. If the file write throws, the repository is not called.
        var filePath = await _docFiles.SaveDocAsync(doc);
        await _repo.ApproveDocAsync(id, filePath, doc.Title, doc.CategoryPath, doc.Tags, doc.ContentMd);
        // These are set on the local object only, so the response reflects the approval without
        // reloading the doc.
        doc.Status = "approved";
        doc.FilePath = filePath;
        await WriteJson(ctx, 200, new { ok = true, doc });
    }

    private async Task HandleApiDocDiscard(HttpContext ctx)
    {
        var id = ctx.Request.RouteValues["id"]?.ToString() ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        // The outcome is reported through ok inside a 200 reply, not through the HTTP status.
        var ok = await _repo.DiscardDocAsync(id);
        await WriteJson(ctx, 200, new { ok, id });
    }

    private async Task HandleApiDocDelete(HttpContext ctx)
    {
        var id = ctx.Request.RouteValues["id"]?.ToString() ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        // DeleteDocAsync hands back the doc's file path. The file is removed only when that path
        // is non-blank, such as for a doc saved without a file.
        var filePath = await _repo.DeleteDocAsync(id);
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            _docFiles.DeleteDocFile(filePath);
        }
        // The reply is always ok true once the repository call returns.
        await WriteJson(ctx, 200, new { ok = true, id });
    }

    private async Task HandleApiRecordExtractDoc(HttpContext ctx)
    {
        var id = ctx.Request.RouteValues["id"]?.ToString() ?? "";
        // Extraction needs both the repository and the LLM client. If either is missing, the reply
        // is 400.
        if (_repo == null || _llm == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库或 LLM 客户端未初始化");
            return;
        }
        var detail = await _repo.GetRecordingDetailAsync(id);
        if (detail == null)
        {
            await WriteError(ctx, 404, "not_found", $"录音记录 {id} 不存在");
            return;
        }

        // 1. 检查是否有 request body 指定了规则 ID
        string? specifiedRuleId = null;
        // Unlike approval, a missing Content-Length (null) passes this check, so bodies sent
        // without that header are still read. An empty or non-JSON body leaves specifiedRuleId
        // null.
        if (ctx.Request.ContentLength != 0 && ctx.Request.Body != null)
        {
            try
            {
                using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
                var body = await sr.ReadToEndAsync(ctx.RequestAborted);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var jsonDoc = JsonDocument.Parse(body);
                    // rule_id counts only when it is a JSON string. A number, null or object is
                    // ignored.
                    if (jsonDoc.RootElement.TryGetProperty("rule_id", out var ruleIdElement) && ruleIdElement.ValueKind == JsonValueKind.String)
                    {
                        specifiedRuleId = ruleIdElement.GetString();
                    }
                }
            }
            catch { /* Ignore JSON parse errors for empty body */ }
        }

        DocRule? rule = null;
        // A rule id that names no stored rule leaves rule null, and the code falls through to
        // automatic matching.
        if (!string.IsNullOrWhiteSpace(specifiedRuleId))
        {
            rule = await _repo.GetDocRuleAsync(specifiedRuleId);
        }

        // 2. 若未指定或指定规则不存在，自动匹配或降级使用内置默认提取规则
        if (rule == null)
        {
            // The mode comes from the recording's RecordMode, then the summary's Scene, then
            // "ambient". RecordMode "" with Scene "meeting" gives "meeting". If both are missing,
            // the mode is "ambient".
            var mode = string.IsNullOrWhiteSpace(detail.Recording?.RecordMode)
                ? detail.Summary?.Scene ?? "ambient"
                : detail.Recording.RecordMode;
            // A null transcript is passed as an empty string.
            rule = await _repo.MatchBestRuleAsync(detail.FullText ?? "", mode);
        }

        // If matching also finds nothing, a built-in rule is created in memory only. It is never
        // written to the repository.
        if (rule == null)
        {
            // This choice looks at RecordMode alone, case-insensitively, not at the derived mode.
            // A recording with a blank RecordMode and Scene "meeting" therefore gets the
            // daily-event rule.
            if (string.Equals(detail.Recording?.RecordMode, "meeting", StringComparison.OrdinalIgnoreCase))
            {
                rule = new DocRule
                {
                    Id = "rule_meeting_summary",
                    Name = "会议纪要与决议事项",
                    Enabled = true,
                    TargetCategory = "工作沉淀/会议共识",
                    MatchScene = "meeting",
                    SystemPrompt = "提炼核心议题、关键事实、达成的共识与决定、明确讨论过的应对措施，以及行动项。"
                };
            }
            else
            {
                // The daily-event prompt rules out summaries, response plans and action items,
                // which the meeting prompt asks for.
                rule = new DocRule
                {
                    Id = "rule_daily_event",
                    Name = "随身日常事件记录与精炼",
                    Enabled = true,
                    TargetCategory = "随身记忆/日常备忘",
                    MatchScene = "ambient",
                    SystemPrompt = "对发生的日常事件进行高浓度精炼与事实留存，过滤寒暄客套与八卦琐事，不做多余总结，不推导应对方案，不生成行动项。"
                };
            }
        }

        try
        {
            // The draft is saved exactly as the LLM client returns it. This handler sets none of
            // its fields.
            var docDraft = await _llm.ExtractExperienceDocAsync(detail, rule);
            await _repo.SaveDocAsync(docDraft);
            await WriteJson(ctx, 200, new { ok = true, doc = docDraft });
        }
        catch (Exception ex)
        {
            // Any failure, whether from the LLM call or from the save, becomes 500 extract_failed
            // carrying the exception message.
            await WriteError(ctx, 500, "extract_failed", ex.Message);
        }
    }

    private async Task HandleApiDocRulesList(HttpContext ctx)
    {
        if (_repo == null)
        {
            // With no repository this replies 200 with an empty list instead of an error.
            await WriteJson(ctx, 200, new { rules = Array.Empty<object>() });
            return;
        }
        var rules = await _repo.ListDocRulesAsync();
        await WriteJson(ctx, 200, new { rules });
    }

    private async Task HandleApiDocRuleGet(HttpContext ctx)
    {
        var id = ctx.Request.RouteValues["id"]?.ToString() ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 404, "not_found", "记忆库未启用");
            return;
        }
        // The rule object itself is the JSON body of the reply.
        var rule = await _repo.GetDocRuleAsync(id);
        if (rule == null)
        {
            await WriteError(ctx, 404, "not_found", $"规则 {id} 不存在");
            return;
        }
        await WriteJson(ctx, 200, rule);
    }

    private async Task HandleApiDocRuleSave(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        // Only Name is required. Every other field, including a blank Id, is passed to
        // SaveDocRuleAsync exactly as sent.
        var rule = JsonSerializer.Deserialize<DocRule>(body, JsonOptions.Compact);
        if (rule == null || string.IsNullOrWhiteSpace(rule.Name))
        {
            await WriteError(ctx, 400, "invalid_params", "规则名称不能为空");
            return;
        }
        await _repo.SaveDocRuleAsync(rule);
        await WriteJson(ctx, 200, new { ok = true, rule });
    }

    private async Task HandleApiDocRuleDelete(HttpContext ctx)
    {
        var id = ctx.Request.RouteValues["id"]?.ToString() ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        // As with discard, the result travels in ok inside a 200 reply.
        var ok = await _repo.DeleteDocRuleAsync(id);
        await WriteJson(ctx, 200, new { ok, id });
    }

    private async Task HandleApiDocRulesResetDefaults(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "知识库未启用");
            return;
        }
        // The rules are listed again after the reset, so the reply shows the stored set rather
        // than an assumed one.
        await _repo.ResetDefaultDocRulesAsync();
        var rules = await _repo.ListDocRulesAsync();
        await WriteJson(ctx, 200, new { ok = true, rules });
    }

    private async Task HandleApiMemoryDailyList(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteJson(ctx, 200, new { digests = Array.Empty<object>() });
            return;
        }
        // The user is resolved from the header first, then the query, and blank becomes null.
        var userId = ctx.Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = ctx.Request.Query["user_id"].ToString();
        }
        var limitStr = ctx.Request.Query["limit"].ToString();
        // The default limit here is 30 and the cap is 100. "200" becomes 100, and "0" or "x"
        // become 30.
        var limit = int.TryParse(limitStr, out var l) && l > 0 ? Math.Min(l, 100) : 30;
        
        var digests = await _repo.ListDailyDigestsAsync(string.IsNullOrWhiteSpace(userId) ? null : userId.Trim(), limit);
        await WriteJson(ctx, 200, new { digests });
    }

    private async Task HandleApiMemoryDailyGet(HttpContext ctx)
    {
        // The date is the raw route string and is passed on without any format check.
        var date = ctx.Request.RouteValues["date"]?.ToString() ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 404, "not_found", "记忆库未启用");
            return;
        }
        var userId = ctx.Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = ctx.Request.Query["user_id"].ToString();
        }
        var targetUser = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();

        // The three lookups run one after another with the same date and user. A missing digest is
        // reported through hasDigest, while both lists are also returned with their counts.
        var digest = await _repo.GetDailyDigestAsync(date, targetUser);
        var recordings = await _repo.GetRecordingsByDateAsync(date, targetUser);
        var docs = await _repo.GetDocsByDateAsync(date, targetUser);

        await WriteJson(ctx, 200, new
        {
            hasDigest = digest != null,
            date,
            digest,
            recordings,
            docs,
            recordingsCount = recordings.Count,
            docsCount = docs.Count
        });
    }

    private async Task HandleApiMemoryDailyConsolidate(HttpContext ctx)
    {
        var date = ctx.Request.RouteValues["date"]?.ToString() ?? "";
        if (_repo == null || _llm == null)
        {
            await WriteError(ctx, 400, "bad_request", "LLM 或记忆库未初始化");
            return;
        }
        var userId = ctx.Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = ctx.Request.Query["user_id"].ToString();
        }
        // Unlike the read handlers, a missing user here becomes the literal "user_default" instead
        // of null.
        var targetUser = string.IsNullOrWhiteSpace(userId) ? "user_default" : userId.Trim();

        // These inputs are gathered outside the try block, so repository errors here are not
        // reported as llm_error.
        var recordings = await _repo.GetRecordingsByDateAsync(date, targetUser);
        var docs = await _repo.GetDocsByDateAsync(date, targetUser);

        try
        {
            var digest = await _llm.ConsolidateDailyDigestAsync(date, recordings, docs, targetUser);
            // The digest file is written before the repository record. If the file write throws,
            // the repository is not updated and the reply is llm_error.
            await _memoryFiles.SaveDailyDigestAsync(digest);
            await _repo.SaveDailyDigestAsync(digest);

            // 触发长期记忆文件系统全局索引重建
            _ = Task.Run(async () =>
            {
                // This runs on the thread pool and the response does not wait for it. It reads the
                // 14 latest digests and 10 meeting recordings with a null user filter, and any
                // failure is silently dropped.
                try
                {
                    var projs = await _repo.ListProjectsAsync();
                    var digests = await _repo.ListDailyDigestsAsync(null, 14);
                    var recentMeetings = await _repo.ListRecordingsAsync(null, "meeting", 10);
                    await _memoryFiles.RebuildIndexAsync(projs, digests, recentMeetings);
                }
                catch
                {
                    // ignored
                }
            });

            // The counts describe the inputs given to the LLM, not anything inside the digest.
            await WriteJson(ctx, 200, new { ok = true, digest, recordingsCount = recordings.Count, docsCount = docs.Count });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "llm_error", $"生成日结失败: {ex.Message}");
        }
    }

    private async Task HandleApiAmbientConsolidatePending(HttpContext ctx)
    {
        // Consolidation goes through a separate service. If that service is absent, the reply is
        // 501 rather than 400.
        if (_ambientConsolidator == null)
        {
            await WriteError(ctx, 501, "not_supported", "随身录聚合服务未初始化");
            return;
        }

        var userId = ctx.Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = ctx.Request.Query["user_id"].ToString();
        }
        var targetUser = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();

        try
        {
            // The request's abort token is passed along, and the service's result is written back
            // unwrapped.
            var result = await _ambientConsolidator.ConsolidatePendingAsync(targetUser, ctx.RequestAborted);
            await WriteJson(ctx, 200, result);
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "consolidation_failed", $"随身录聚合失败: {ex.Message}");
        }
    }

    private async Task HandleApiAmbientPendingStats(HttpContext ctx)
    {
        // Here a missing repository gives 500, not the empty 200 reply that other read endpoints
        // use.
        if (_repo == null)
        {
            await WriteError(ctx, 500, "repo_not_initialized", "记忆库未初始化");
            return;
        }

        var userId = ctx.Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = ctx.Request.Query["user_id"].ToString();
        }
        var targetUser = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();

        try
        {
            var stats = await _repo.GetPendingAmbientStatsAsync(targetUser);
            await WriteJson(ctx, 200, stats);
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "stats_failed", $"获取待聚合统计失败: {ex.Message}");
        }
    }

    private async Task HandleApiProjectsList(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteJson(ctx, 200, new { projects = Array.Empty<object>() });
            return;
        }
        var projects = await _repo.ListProjectsAsync();
        await WriteJson(ctx, 200, new { projects });
    }

    private async Task HandleApiProjectGet(HttpContext ctx)
    {
        var name = ctx.Request.RouteValues["name"]?.ToString() ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 404, "not_found", "记忆库未启用");
            return;
        }
        // Projects are looked up by name, taken from the name route value.
        var proj = await _repo.GetProjectAsync(name);
        if (proj == null)
        {
            await WriteError(ctx, 404, "not_found", $"项目 {name} 不存在");
            return;
        }
        // Recordings are first listed by project name (limit 100, offset 0). After that, the
        // project's linked recording ids are checked.
        var recordings = await _repo.ListRecordingsAsync(null, null, 100, 0, null, proj.Name);
        // Each linked id not already in the list is fetched one by one and appended, and ids whose
        // detail or Recording is null are skipped. With 3 recordings found by name and links {a,
        // b}, where a is already listed, only b is added.
        foreach (var rid in await _repo.GetProjectRecordingIdsAsync(proj.Id))
            if (recordings.All(r => r.Id != rid) && (await _repo.GetRecordingDetailAsync(rid))?.Recording is { } linked)
                recordings.Add(linked);
        await WriteJson(ctx, 200, new { project = proj, recordings });
    }

    private async Task HandleApiProjectSave(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        var proj = JsonSerializer.Deserialize<ProjectRecord>(body, JsonOptions.Compact);
        if (proj == null || string.IsNullOrWhiteSpace(proj.Name))
        {
            await WriteError(ctx, 400, "invalid_params", "项目名称不能为空");
            return;
        }

        // Looking up by name lets a save without an Id update an existing project. If "Alpha"
        // exists with Id p1 and the body sends Name "Alpha" with no Id, the Id becomes p1. A body
        // that carries its own Id keeps it.
        var existing = await _repo.GetProjectAsync(proj.Name);
        if (existing != null && string.IsNullOrWhiteSpace(proj.Id))
        {
            proj.Id = existing.Id;
        }

        // The dossier file is written before the repository record. If the file write throws,
        // neither the repository nor the index is touched.
        await _memoryFiles.SaveProjectDossierAsync(proj);
        await _repo.SaveProjectAsync(proj);

        // 触发长期记忆文件系统全局索引重建
        _ = Task.Run(async () =>
        {
            // This is the same background index rebuild as after a daily consolidation: it is not
            // awaited, and failures are dropped.
            try
            {
                var projs = await _repo.ListProjectsAsync();
                var digests = await _repo.ListDailyDigestsAsync(null, 14);
                var recentMeetings = await _repo.ListRecordingsAsync(null, "meeting", 10);
                await _memoryFiles.RebuildIndexAsync(projs, digests, recentMeetings);
            }
            catch
            {
                // ignored
            }
        });

        await WriteJson(ctx, 200, new { ok = true, project = proj });
    }

    private async Task HandleApiProjectSync(HttpContext ctx)
    {
        var name = ctx.Request.RouteValues["name"]?.ToString() ?? "";
        if (_repo == null || _llm == null)
        {
            await WriteError(ctx, 400, "bad_request", "LLM 或记忆库未初始化");
            return;
        }

        var proj = await _repo.GetProjectAsync(name);
        if (proj == null)
        {
            await WriteError(ctx, 404, "not_found", $"项目 {name} 不存在");
            return;
        }

        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        // A blank body is parsed as {}, so the missing recording_id check below replies 400.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var recordingId = doc.RootElement.TryGetProperty("recording_id", out var r) ? r.GetString() : null;

        // An empty recording_id string is rejected the same way as a missing property.
        if (string.IsNullOrWhiteSpace(recordingId))
        {
            await WriteError(ctx, 400, "invalid_params", "recording_id 不能为空");
            return;
        }

        var detail = await _repo.GetRecordingDetailAsync(recordingId);
        if (detail == null)
        {
            await WriteError(ctx, 404, "not_found", $"录音 {recordingId} 不存在");
            return;
        }

        // The link is created before the LLM call. If the dossier update then fails, the recording
        // stays linked even though the reply is llm_error.
        try
        {
            // 建立项目与会议的关联
            await _repo.LinkRecordingToProjectAsync(proj.Id, recordingId);

            // 融合演进项目档案
            var updatedProj = await _llm.UpdateProjectDossierAsync(proj, detail);
            // Here the repository record is saved before the dossier file, the reverse of the
            // order used by the plain project save.
            await _repo.SaveProjectAsync(updatedProj);
            await _memoryFiles.SaveProjectDossierAsync(updatedProj);

            // 触发长期记忆文件系统全局索引重建
            _ = Task.Run(async () =>
            {
                // The rebuild starts only after both saves succeed, is not awaited, and ignores
                // its own errors.
                try
                {
                    var projs = await _repo.ListProjectsAsync();
                    var digests = await _repo.ListDailyDigestsAsync(null, 14);
                    var recentMeetings = await _repo.ListRecordingsAsync(null, "meeting", 10);
                    await _memoryFiles.RebuildIndexAsync(projs, digests, recentMeetings);
                }
                catch
                {
                    // ignored
                }
            });

            await WriteJson(ctx, 200, new { ok = true, project = updatedProj });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "llm_error", $"项目档案演进失败: {ex.Message}");
        }
    }

    private async Task HandleApiMemoryIndexGet(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        try
        {
            var path = _memoryFiles.IndexPath;
            // A missing index file is built on demand, with wider inputs than the background
            // rebuilds: 30 digests and 20 meetings instead of 14 and 10.
            if (!File.Exists(path))
            {
                var projs = await _repo.ListProjectsAsync();
                var digests = await _repo.ListDailyDigestsAsync(null, 30);
                var meetings = await _repo.ListRecordingsAsync(null, "meeting", 20);
                path = await _memoryFiles.RebuildIndexAsync(projs, digests, meetings);
            }

            // If the file still does not exist after the rebuild, content is an empty string
            // rather than an error.
            var content = File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
            await WriteJson(ctx, 200, new { ok = true, path, content });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "read_failed", ex.Message);
        }
    }

    private async Task HandleApiMemoryIndexRebuild(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        try
        {
            // This always rebuilds, using the same wider inputs as the on-demand build in the
            // index GET.
            var projs = await _repo.ListProjectsAsync();
            var digests = await _repo.ListDailyDigestsAsync(null, 30);
            var meetings = await _repo.ListRecordingsAsync(null, "meeting", 20);
            var path = await _memoryFiles.RebuildIndexAsync(projs, digests, meetings);
            var content = File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
            await WriteJson(ctx, 200, new { ok = true, path, content });
        }
        catch (Exception ex)
        {
            // Any failure in listing, rebuilding or reading becomes 500 rebuild_failed carrying
            // the exception message.
            await WriteError(ctx, 500, "rebuild_failed", ex.Message);
        }
    }
}
