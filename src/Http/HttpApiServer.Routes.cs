/*
 * Binds every HTTP path of the LAN API server to a handler method and serves the web UI out of
 * WebUiResources. MapRoutes registers endpoints on a WebApplication in groups: the page and its
 * static files, a health check, transcription tasks, record management, documents, memory,
 * licensing, users, system information, and the mobile app download and version check. HandleIndex
 * and HandleStaticAsset look up bytes and a MIME type by relative path, write them with headers
 * that forbid caching, and answer 404 when nothing matches. MapRoutes holds no state; what each
 * call does is decided by the handler it is bound to.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using ValneRo.Llm;
using ValneRo.Memory;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace ValneRo.Http;

/// <summary>
/// ValneRo 局域网开放 API 服务器
/// </summary>
public sealed partial class HttpApiServer
{
    #region 路由注册

    /// <summary>
    /// Endpoint routing ranks a literal segment above a parameter no matter the registration order.
    /// So "/api/docs/pending", "/api/docs/categories", "/api/docs/tags" and "/api/docs/search" are
    /// matched as themselves and never captured by "/api/docs/{id}". A path that matches but uses
    /// an unmapped verb gets 405, not 404.
    /// </summary>
    private void MapRoutes(WebApplication app)
    {
        // 静态资源
        app.MapGet("/", HandleIndex);
        // Both "/" and "/index.html" go to HandleIndex, so the page is reachable with or without
        // the file name.
        app.MapGet("/index.html", HandleIndex);
        // The catch-all {*path} accepts nested paths such as "/css/themes/dark.css". The handler
        // ignores this route value and looks up the full request path instead.
        app.MapGet("/css/{*path}", HandleStaticAsset);
        app.MapGet("/js/{*path}", HandleStaticAsset);
        app.MapGet("/assets/{*path}", HandleStaticAsset);
        // Root-level files have no folder prefix for a catch-all, so each is mapped one by one.
        // All of them still go through the same lookup as the prefixed assets.
        app.MapGet("/favicon.ico", HandleStaticAsset);
        app.MapGet("/favicon.png", HandleStaticAsset);
        app.MapGet("/logo.png", HandleStaticAsset);

        // 健康检查
        app.MapGet("/healthz", HandleHealth);

        // 转写 API
        app.MapGet("/v1/models", HandleModels);
        // Both this path and POST /v1/tasks are bound to HandleTranscriptions, so a change to that
        // handler affects both entry points.
        app.MapPost("/v1/audio/transcriptions", HandleTranscriptions);
        app.MapPost("/v1/tasks", HandleTranscriptions);
        app.MapGet("/v1/tasks", HandleTaskList);
        app.MapGet("/v1/tasks/{id}", HandleTaskGet);
        app.MapDelete("/v1/tasks/{id}", HandleTaskDelete);
        app.MapPost("/v1/tasks/{id}/cancel", HandleTaskCancel);
        app.MapPost("/v1/tasks/{id}/retry", HandleTaskRetry);
        // This literal path is POST-only. It cannot collide with "/v1/tasks/{id}", which is
        // registered only for GET and DELETE, or with "/v1/tasks/{id}/retry", which has four
        // segments.
        app.MapPost("/v1/tasks/retry-failed", HandleTaskRetryFailed);
        app.MapGet("/v1/tasks/{id}/export", HandleExport);
        
        // Web API (记录管理)
        app.MapGet("/api/records", HandleApiRecordsList);
        app.MapGet("/api/records/{id}", HandleApiRecordDetail);
        app.MapDelete("/api/records/{id}", HandleApiRecordDelete);
        app.MapPost("/api/records/{id}/alias", HandleApiRecordAlias);
        app.MapGet("/api/records/{id}/audio", HandleApiRecordAudio);
        app.MapPost("/api/records/{id}/summarize", HandleApiRecordSummarize);
        app.MapPost("/api/records/{id}/extract-requirements", HandleApiRecordExtractRequirements);
        app.MapPost("/api/records/{id}/refine", HandleApiRecordRefine);
        app.MapGet("/api/search", HandleApiSearch);
        app.MapGet("/api/storage", HandleApiStorageGet);
        app.MapPost("/api/storage", HandleApiStorageUpdate);
        app.MapPost("/api/storage/clean", HandleApiStorageClean);
        app.MapGet("/api/config/dirs", HandleApiConfigDirsGet);
        app.MapPost("/api/config/dirs", HandleApiConfigDirsUpdate);
        app.MapGet("/api/llm/config", HandleApiLlmConfigGet);
        app.MapPost("/api/llm/config", HandleApiLlmConfigUpdate);
        app.MapPost("/api/llm/test", HandleApiLlmTest);
        app.MapPost("/api/llm/models", HandleApiLlmModels);
        app.MapGet("/api/transcription/config", HandleApiTranscriptionConfigGet);
        app.MapPost("/api/transcription/config", HandleApiTranscriptionConfigUpdate);
        app.MapGet("/api/auto-record/devices", HandleAutoRecordDevices);
        app.MapGet("/api/auto-record/status", HandleAutoRecordStatus);
        app.MapPost("/api/auto-record/start", HandleAutoRecordStart);
        app.MapPost("/api/auto-record/stop", HandleAutoRecordStop);
        app.MapGet("/api/meeting-record/status", HandleMeetingRecordStatus);
        app.MapPost("/api/meeting-record/start", HandleMeetingRecordStart);
        app.MapPost("/api/meeting-record/stop", HandleMeetingRecordStop);
        app.MapPost("/api/meeting-record/cancel", HandleMeetingRecordCancel);

        // 文档管理
        app.MapGet("/api/docs", HandleApiDocsList);
        app.MapGet("/api/docs/pending", HandleApiDocsPending);
        app.MapGet("/api/docs/categories", HandleApiDocsCategories);
        app.MapGet("/api/docs/tags", HandleApiDocsTags);
        app.MapGet("/api/docs/search", HandleApiDocsSearch);
        app.MapGet("/api/docs/{id}", HandleApiDocGet);
        app.MapPost("/api/docs", HandleApiDocSave);
        app.MapPost("/api/docs/{id}/approve", HandleApiDocApprove);
        app.MapPost("/api/docs/{id}/discard", HandleApiDocDiscard);
        app.MapDelete("/api/docs/{id}", HandleApiDocDelete);
        // This endpoint lives under /api/records but is listed among the document routes. Where a
        // route is listed has no effect on matching.
        app.MapPost("/api/records/{id}/extract-doc", HandleApiRecordExtractDoc);
        app.MapGet("/api/doc-rules", HandleApiDocRulesList);
        app.MapGet("/api/doc-rules/{id}", HandleApiDocRuleGet);
        app.MapPost("/api/doc-rules", HandleApiDocRuleSave);
        app.MapDelete("/api/doc-rules/{id}", HandleApiDocRuleDelete);
        app.MapPost("/api/doc-rules/reset-defaults", HandleApiDocRulesResetDefaults);

        // 记忆功能
        app.MapGet("/api/memory/daily", HandleApiMemoryDailyList);
        // The {date} template has no constraint, so any text in that segment reaches the handler
        // as a string, and any format check falls to the handler.
        app.MapGet("/api/memory/daily/{date}", HandleApiMemoryDailyGet);
        app.MapPost("/api/memory/daily/{date}/consolidate", HandleApiMemoryDailyConsolidate);
        app.MapPost("/api/memory/ambient/consolidate-pending", HandleApiAmbientConsolidatePending);
        app.MapGet("/api/memory/ambient/pending-stats", HandleApiAmbientPendingStats);
        app.MapGet("/api/projects", HandleApiProjectsList);
        app.MapGet("/api/projects/{name}", HandleApiProjectGet);
        app.MapPost("/api/projects", HandleApiProjectSave);
        app.MapPost("/api/projects/{name}/sync", HandleApiProjectSync);
        app.MapGet("/api/memory/index", HandleApiMemoryIndexGet);
        app.MapPost("/api/memory/index/rebuild", HandleApiMemoryIndexRebuild);

        // 授权管理
        app.MapGet("/api/license", HandleApiLicenseGet);
        app.MapPost("/api/license/activate", HandleApiLicenseActivate);
        app.MapPost("/api/license/deactivate", HandleApiLicenseDeactivate);

        // 用户管理 API
        app.MapGet("/api/users", HandleApiUsersList);
        app.MapPost("/api/users", HandleApiUserCreate);
        // User update and PIN change use PUT, unlike most writes here, which use POST. A client
        // sending POST to these paths gets 405.
        app.MapPut("/api/users/{id}", HandleApiUserUpdate);
        app.MapDelete("/api/users/{id}", HandleApiUserDelete);
        app.MapPost("/api/users/{id}/verify-pin", HandleApiUserVerifyPin);
        app.MapPut("/api/users/{id}/pin", HandleApiUserPin);

        // 系统信息
        app.MapGet("/api/system/hardware", HandleApiSystemHardware);
        app.MapGet("/api/system/recording-limits", HandleApiSystemRecordingLimits);
        app.MapGet("/api/system/model-status", HandleGetModelStatus);
        app.MapPost("/api/system/model-status/retry", HandleRetryModelDownload);
        app.MapPost("/api/system/execution-mode", HandleApiSystemExecutionMode);
        app.MapGet("/api/system/network-endpoints", HandleApiSystemNetworkEndpoints);
        app.MapGet("/api/system/connect-qrcode", HandleApiSystemConnectQrCode);
        app.MapGet("/api/system/download-qrcode", HandleApiSystemDownloadQrCode);
        app.MapGet("/api/system/browse-dirs", HandleApiSystemBrowseDirs);
        app.MapPost("/api/system/create-dir", HandleApiSystemCreateDir);
        app.MapPost("/api/system/pick-folder", HandleApiSystemPickFolder);
        app.MapGet("/api/system/logs", HandleApiSystemLogs);
        app.MapPost("/api/system/logs/open", HandleApiSystemLogsOpen);
        app.MapGet("/api/system/logs/download", HandleApiSystemLogsDownload);

        // APK 下载
        app.MapGet("/download/valnero_companion.apk", HandleDownloadApk);

        // 应用版本信息（供移动端 APK 检查更新使用）
        app.MapGet("/v1/app/version", HandleAppVersion);
    }

    /// <summary>
    /// Serves the "index.html" entry from WebUiResources as-is and sets its content type from the
    /// MIME type that TryGetAsset returns.
    /// </summary>
    private async Task HandleIndex(HttpContext ctx)
    {
        if (WebUiResources.TryGetAsset("index.html", out var bytes, out var mimeType))
        {
            ctx.Response.ContentType = mimeType;
            ctx.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            ctx.Response.Headers["Pragma"] = "no-cache";
            ctx.Response.Headers["Expires"] = "0";
            await ctx.Response.Body.WriteAsync(bytes);
        }
        else
        {
            // A failed lookup leaves status 404 with an empty body.
            ctx.Response.StatusCode = 404;
        }
    }

    private async Task HandleStaticAsset(HttpContext ctx)
    {
        // The lookup key is the request path with every leading slash removed. For example,
        // "/css/app.css" becomes "css/app.css", "/favicon.ico" becomes "favicon.ico", and
        // "//js/a.js" becomes "js/a.js". A null Path.Value falls back to "" as the key.
        if (WebUiResources.TryGetAsset(ctx.Request.Path.Value?.TrimStart('/') ?? "", out var bytes, out var mimeType))
        {
            ctx.Response.ContentType = mimeType;
            // These are the same three no-cache headers HandleIndex sends, so scripts, styles and
            // images are refetched along with the page rather than served from a stale cache.
            ctx.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            ctx.Response.Headers["Pragma"] = "no-cache";
            ctx.Response.Headers["Expires"] = "0";
            await ctx.Response.Body.WriteAsync(bytes);
        }
        else
        {
            // An unknown file under a mapped prefix gets 404 with no body. Paths outside the
            // mapped prefixes never reach this handler.
            ctx.Response.StatusCode = 404;
        }
    }

    #endregion
}
