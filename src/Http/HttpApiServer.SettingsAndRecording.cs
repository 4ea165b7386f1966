/*
 * Serves the API's settings and recording endpoints: storage directories, LLM and transcription
 * settings, LLM connection checks, background and meeting recording, and the document list. Every
 * handler reads or changes the shared config object _cfg. Update handlers change it in memory
 * first, then push the new values to the running services, then write server.json (only when that
 * file already exists) and, for the LLM and transcription settings, a database setting through
 * _repo. Request bodies are read as UTF-8 text, and replies go out through WriteJson or
 * WriteError. Recording handlers delegate to _autoRecorder and answer 501 when it is absent.
 */
using System.Linq;
using System.Text.Json;
using ValneRo.Config;
using ValneRo.Util;

namespace ValneRo.Http;

/// <summary>
/// Kestrel-based HTTP/JSON API.
/// </summary>
public sealed partial class HttpApiServer
{
    /// <summary>
    /// Reports each storage directory with its configured text, its absolute path and its disk
    /// space. A subdirectory with no configured value falls back to a folder under the resolved
    /// data dir: with data dir "data" and MeetingsDir unset, meetings resolves to the full path of
    /// data plus "meetings". The data dir itself falls back to "data".
    /// </summary>
    private async Task HandleApiConfigDirsGet(HttpContext ctx)
    {
        // Resolved first because the four subdirectory fallbacks below are built from it.
        string resolvedData = Path.GetFullPath(PathResolver.Resolve(_cfg.DataDir ?? "data"));

        var meetings = !string.IsNullOrWhiteSpace(_cfg.MeetingsDir)
            ? Path.GetFullPath(PathResolver.Resolve(_cfg.MeetingsDir))
            : Path.GetFullPath(Path.Combine(resolvedData, "meetings"));

        var calls = !string.IsNullOrWhiteSpace(_cfg.CallsDir)
            ? Path.GetFullPath(PathResolver.Resolve(_cfg.CallsDir))
            : Path.GetFullPath(Path.Combine(resolvedData, "calls"));

        var outp = !string.IsNullOrWhiteSpace(_cfg.OutDir)
            ? Path.GetFullPath(PathResolver.Resolve(_cfg.OutDir))
            : Path.GetFullPath(Path.Combine(resolvedData, "out"));

        var docs = !string.IsNullOrWhiteSpace(_cfg.DocsDir)
            ? Path.GetFullPath(PathResolver.Resolve(_cfg.DocsDir))
            : Path.GetFullPath(Path.Combine(resolvedData, "docs"));

        // GetDiskSpace returns the total byte count and gives the free count through its out
        // parameter.
        long dataTotal = GetDiskSpace(resolvedData, out long dataFree);

        long meetingsTotal = GetDiskSpace(meetings, out long meetingsFree);
        long callsTotal = GetDiskSpace(calls, out long callsFree);
        long outTotal = GetDiskSpace(outp, out long outFree);
        long docsTotal = GetDiskSpace(docs, out long docsFree);

        // The *_dir fields echo the configured value, normalized, with an empty string when unset
        // (data_dir shows "data"). The *_full_path fields carry the effective path, so a client
        // can tell a default from an explicit setting.
        await WriteJson(ctx, 200, new
        {
            data_dir = PathResolver.NormalizeSeparators(_cfg.DataDir ?? "data"),
            data_full_path = resolvedData,
            data_free_bytes = dataFree,
            data_total_bytes = dataTotal,
            meetings_dir = PathResolver.NormalizeSeparators(_cfg.MeetingsDir ?? ""),
            meetings_full_path = meetings,
            meetings_free_bytes = meetingsFree,
            meetings_total_bytes = meetingsTotal,
            calls_dir = PathResolver.NormalizeSeparators(_cfg.CallsDir ?? ""),
            calls_full_path = calls,
            calls_free_bytes = callsFree,
            calls_total_bytes = callsTotal,
            out_dir = PathResolver.NormalizeSeparators(_cfg.OutDir ?? ""),
            out_full_path = outp,
            out_free_bytes = outFree,
            out_total_bytes = outTotal,
            docs_dir = PathResolver.NormalizeSeparators(_cfg.DocsDir ?? ""),
            docs_full_path = docs,
            docs_free_bytes = docsFree,
            docs_total_bytes = docsTotal
        });
    }

    /// <summary>
    /// Changes any of the five directories named in the JSON body, applies them to the store and
    /// the document service, saves server.json, and replies in the GET's shape plus success and
    /// data_dir_updated. A key that is missing or not a string leaves its setting alone. A blank
    /// body is parsed as {} and only returns the current state.
    /// </summary>
    private async Task HandleApiConfigDirsUpdate(HttpContext ctx)
    {
        using var sr = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        }
        catch (JsonException ex)
        {
            // Only a parse failure gets 400, and no setting has been touched at this point.
            await WriteError(ctx, 400, "invalid_json", "无效的 JSON 数据: " + ex.Message);
            return;
        }
        using (doc)
        {
            var root = doc.RootElement;
            bool dataDirUpdated = false;

            // data_dir cannot be cleared: a blank value is ignored, and only a non-blank value
            // that differs from the current one after normalizing counts as a change.
            if (root.TryGetProperty("data_dir", out var ddEl) && ddEl.ValueKind == JsonValueKind.String)
            {
                var reqDataDir = ddEl.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(reqDataDir))
                {
                    var newDataDir = PathResolver.NormalizeSeparators(reqDataDir);
                    // Compared after NormalizeSeparators, so the flag reflects the stored form
                    // rather than the raw request text.
                    if (newDataDir != _cfg.DataDir)
                    {
                        _cfg.DataDir = newDataDir;
                        dataDirUpdated = true;
                    }
                }
            }

            // Unlike data_dir, the four subdirectories can be cleared: a blank string stores null,
            // which returns that folder to its default under the data dir.
            if (root.TryGetProperty("meetings_dir", out var mdEl) && mdEl.ValueKind == JsonValueKind.String)
            {
                var reqM = mdEl.GetString()?.Trim();
                _cfg.MeetingsDir = string.IsNullOrWhiteSpace(reqM) ? null : PathResolver.NormalizeSeparators(reqM);
            }
            if (root.TryGetProperty("calls_dir", out var cdEl) && cdEl.ValueKind == JsonValueKind.String)
            {
                var reqC = cdEl.GetString()?.Trim();
                _cfg.CallsDir = string.IsNullOrWhiteSpace(reqC) ? null : PathResolver.NormalizeSeparators(reqC);
            }
            if (root.TryGetProperty("out_dir", out var odEl) && odEl.ValueKind == JsonValueKind.String)
            {
                var reqO = odEl.GetString()?.Trim();
                _cfg.OutDir = string.IsNullOrWhiteSpace(reqO) ? null : PathResolver.NormalizeSeparators(reqO);
            }
            if (root.TryGetProperty("docs_dir", out var dsEl) && dsEl.ValueKind == JsonValueKind.String)
            {
                var reqD = dsEl.GetString()?.Trim();
                _cfg.DocsDir = string.IsNullOrWhiteSpace(reqD) ? null : PathResolver.NormalizeSeparators(reqD);
            }

            // Null means no custom directory, and these nulls go to UpdateCustomDirs as they are.
            string? meetingsDir = !string.IsNullOrWhiteSpace(_cfg.MeetingsDir) ? Path.GetFullPath(PathResolver.Resolve(_cfg.MeetingsDir)) : null;
            string? callsDir = !string.IsNullOrWhiteSpace(_cfg.CallsDir) ? Path.GetFullPath(PathResolver.Resolve(_cfg.CallsDir)) : null;
            string? outDir = !string.IsNullOrWhiteSpace(_cfg.OutDir) ? Path.GetFullPath(PathResolver.Resolve(_cfg.OutDir)) : null;
            // The docs directory is always resolved to a concrete path, falling back to "docs"
            // under the data dir, because it is handed to UpdateBaseDirectory rather than left
            // null.
            string docsDir = !string.IsNullOrWhiteSpace(_cfg.DocsDir)
                ? Path.GetFullPath(PathResolver.Resolve(_cfg.DocsDir))
                : Path.GetFullPath(Path.Combine(PathResolver.Resolve(_cfg.DataDir ?? "data"), "docs"));

            // Apply runtime destinations
            _store.UpdateCustomDirs(meetingsDir, outDir, callsDir);
            // The runtime services are updated before the file save, so a failed save still leaves
            // the new directories in effect until restart.
            _docFiles.UpdateBaseDirectory(docsDir);

            // The file is written only when a config path was given and the file exists. A save
            // failure is logged, and the reply still reports success.
            if (!string.IsNullOrWhiteSpace(_configPath) && File.Exists(_configPath))
            {
                try
                {
                    ConfigLoader.Save(_configPath, _cfg);
                }
                catch (Exception ex)
                {
                    ValneRo.App.AppLog.Log("[Config] 保存 server.json 失败: " + ex.Message);
                }
            }

            // Recomputed here because data_dir may have just changed, so the fallbacks effM, effC
            // and effO follow the new data dir.
            string resolvedData = Path.GetFullPath(PathResolver.Resolve(_cfg.DataDir ?? "data"));

            string effM = meetingsDir ?? Path.GetFullPath(Path.Combine(resolvedData, "meetings"));
            string effC = callsDir ?? Path.GetFullPath(Path.Combine(resolvedData, "calls"));
            string effO = outDir ?? Path.GetFullPath(Path.Combine(resolvedData, "out"));

            long dataTotal = GetDiskSpace(resolvedData, out long dataFree);

            long meetingsTotal = GetDiskSpace(effM, out long meetingsFree);
            long callsTotal = GetDiskSpace(effC, out long callsFree);
            long outTotal = GetDiskSpace(effO, out long outFree);
            long docsTotal = GetDiskSpace(docsDir, out long docsFree);

            // success is always true here, while data_dir_updated tells whether data_dir itself
            // changed.
            await WriteJson(ctx, 200, new
            {
                success = true,
                data_dir_updated = dataDirUpdated,
                data_dir = PathResolver.NormalizeSeparators(_cfg.DataDir ?? "data"),
                data_full_path = resolvedData,
                data_free_bytes = dataFree,
                data_total_bytes = dataTotal,
                meetings_dir = PathResolver.NormalizeSeparators(_cfg.MeetingsDir ?? ""),
                meetings_full_path = effM,
                meetings_free_bytes = meetingsFree,
                meetings_total_bytes = meetingsTotal,
                calls_dir = PathResolver.NormalizeSeparators(_cfg.CallsDir ?? ""),
                calls_full_path = effC,
                calls_free_bytes = callsFree,
                calls_total_bytes = callsTotal,
                out_dir = PathResolver.NormalizeSeparators(_cfg.OutDir ?? ""),
                out_full_path = effO,
                out_free_bytes = outFree,
                out_total_bytes = outTotal,
                docs_dir = PathResolver.NormalizeSeparators(_cfg.DocsDir ?? ""),
                docs_full_path = docsDir,
                docs_free_bytes = docsFree,
                docs_total_bytes = docsTotal
            });
        }
    }

    /// <summary>
    /// Serializes the live _cfg.Llm object directly.
    /// </summary>
    private async Task HandleApiLlmConfigGet(HttpContext ctx)
    {
        await WriteJson(ctx, 200, _cfg.Llm);
    }

    /// <summary>
    /// Merges a posted LlmConfig into the running one rather than replacing it. An empty body or
    /// invalid JSON fails deserialization and returns 400. A literal null body changes nothing but
    /// still returns success with the current settings.
    /// </summary>
    private async Task HandleApiLlmConfigUpdate(HttpContext ctx)
    {
        using var sr = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        LlmConfig? newConf;
        try
        {
            newConf = JsonSerializer.Deserialize<LlmConfig>(body, JsonOptions.Compact);
        }
        catch (JsonException ex)
        {
            await WriteError(ctx, 400, "invalid_params", "LLM 配置格式错误: " + ex.Message);
            return;
        }
        if (newConf != null)
        {
            // These three flags are copied unconditionally, so a client that omits them sets
            // whatever value the deserialized object holds.
            _cfg.Llm.Enabled = newConf.Enabled;
            _cfg.Llm.RefineEnabled = newConf.RefineEnabled;
            _cfg.Llm.RefineDisableThinking = newConf.RefineDisableThinking;
            // Zero or negative chunk sizes are ignored and the previous value is kept; for
            // example, 0 leaves RefineChunkChars unchanged.
            if (newConf.RefineChunkChars > 0) _cfg.Llm.RefineChunkChars = newConf.RefineChunkChars;
            // A blank prompt clears the stored prompt to null; otherwise the prompt is stored
            // trimmed.
            _cfg.Llm.RefinePrompt = string.IsNullOrWhiteSpace(newConf.RefinePrompt) ? null : newConf.RefinePrompt.Trim();

            // A non-empty profile list replaces the whole list, and ActiveProfileId is taken only
            // when given and non-blank. An empty or missing list falls through to the flat fields
            // instead.
            if (newConf.Profiles != null && newConf.Profiles.Count > 0)
            {
                _cfg.Llm.Profiles = newConf.Profiles;
                if (!string.IsNullOrWhiteSpace(newConf.ActiveProfileId))
                    _cfg.Llm.ActiveProfileId = newConf.ActiveProfileId;
            }
            else
            {
                // Flat fields change only when they carry a value: a blank BaseUrl or Model keeps
                // the old value, and Temperature 0 or below is ignored, so 0 cannot be set this
                // way. ApiKey differs: any non-null value, including "", replaces the stored key.
                if (!string.IsNullOrWhiteSpace(newConf.BaseUrl)) _cfg.Llm.BaseUrl = newConf.BaseUrl.Trim();
                if (newConf.ApiKey != null) _cfg.Llm.ApiKey = newConf.ApiKey.Trim();
                if (!string.IsNullOrWhiteSpace(newConf.Model)) _cfg.Llm.Model = newConf.Model.Trim();
                if (newConf.Temperature > 0) _cfg.Llm.Temperature = newConf.Temperature;
            }
            // Runs after either branch, so both paths end with the same profile defaults applied.
            _cfg.Llm.EnsureDefaultProfiles();

            // Written to the database as the "llm_config" setting, then to server.json.
            if (_repo != null)
                await _repo.SetSettingAsync("llm_config", JsonSerializer.Serialize(_cfg.Llm, JsonOptions.Compact));
            SaveConfigFile("LLM 配置");
        }
        await WriteJson(ctx, 200, new { success = true, config = _cfg.Llm });
    }

    /// <summary>Writes the running config back to server.json, as the dirs and transcription routes do, so a change outlives a restart.</summary>
    private void SaveConfigFile(string what)
    {
        // Does nothing unless a config path was set and that file already exists.
        if (string.IsNullOrWhiteSpace(_configPath) || !File.Exists(_configPath)) return;
        try { ConfigLoader.Save(_configPath, _cfg); }
        catch (Exception ex) { ValneRo.App.AppLog.Log($"[Config] 保存{what}至 server.json 失败: " + ex.Message); }
    }

    /// <summary>
    /// EnsureDefaultProfiles runs on the live object, not a copy, before it is returned.
    /// </summary>
    private async Task HandleApiTranscriptionConfigGet(HttpContext ctx)
    {
        _cfg.Transcription.EnsureDefaultProfiles();
        await WriteJson(ctx, 200, _cfg.Transcription);
    }

    /// <summary>
    /// Unlike the LLM route, this replaces _cfg.Transcription wholesale with the posted object, so
    /// fields the client omits take the deserializer's values, not the old ones. Empty or invalid
    /// JSON and a literal null body all return 400.
    /// </summary>
    private async Task HandleApiTranscriptionConfigUpdate(HttpContext ctx)
    {
        using var sr = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        TranscriptionConfig? newConf = null;
        try
        {
            newConf = JsonSerializer.Deserialize<TranscriptionConfig>(body, JsonOptions.Compact);
        }
        catch (JsonException ex)
        {
            await WriteError(ctx, 400, "invalid_params", "转写偏好配置格式错误: " + ex.Message);
            return;
        }

        if (newConf == null)
        {
            await WriteError(ctx, 400, "invalid_params", "转写偏好配置格式错误");
            return;
        }

        // Defaults are filled on the new object before it is assigned, so it is already complete
        // when it becomes _cfg.Transcription.
        newConf.EnsureDefaultProfiles();
        _cfg.Transcription = newConf;

        // The file save and the database save each catch and log their own failures, so either can
        // fail while the reply still says success.
        if (!string.IsNullOrWhiteSpace(_configPath) && File.Exists(_configPath))
        {
            try
            {
                ConfigLoader.Save(_configPath, _cfg);
            }
            catch (Exception ex)
            {
                ValneRo.App.AppLog.Log("[Config] 保存转写偏好至 server.json 失败: " + ex.Message);
            }
        }

        if (_repo != null)
        {
            try
            {
                await _repo.SetSettingAsync("transcription_config", JsonSerializer.Serialize(_cfg.Transcription, JsonOptions.Compact));
            }
            catch (Exception ex)
            {
                ValneRo.App.AppLog.Log("[Config] 持久化转写偏好至数据库失败: " + ex.Message);
            }
        }

        await WriteJson(ctx, 200, new { success = true, config = _cfg.Transcription });
    }

    /// <summary>
    /// Tries a connection with the running LLM settings, optionally overridden by the body, without
    /// changing the running settings. Once _llm exists, the reply is always 200, with success taken
    /// from the test.
    /// </summary>
    private async Task HandleApiLlmTest(HttpContext ctx)
    {
        if (_llm == null)
        {
            await WriteError(ctx, 400, "bad_request", "LLM 客户端未初始化");
            return;
        }

        // Overrides for base_url, api_key and model are read by name from the raw JSON and applied
        // after tempConf is chosen.
        string? customBaseUrl = null;
        string? customApiKey = null;
        string? customModel = null;
        LlmConfig? tempConf = null;

        using (var sr = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8))
        {
            var body = await sr.ReadToEndAsync(ctx.RequestAborted);
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("base_url", out var bEl) && bEl.ValueKind == JsonValueKind.String)
                        customBaseUrl = bEl.GetString();
                    if (root.TryGetProperty("api_key", out var kEl) && kEl.ValueKind == JsonValueKind.String)
                        customApiKey = kEl.GetString();
                    if (root.TryGetProperty("model", out var mEl) && mEl.ValueKind == JsonValueKind.String)
                        customModel = mEl.GetString();

                    // When the body deserializes, tempConf is the whole body read as LlmConfig.
                    // The copy of the running settings is used only when the body is empty,
                    // malformed or null. If the raw fields were read but this step throws, those
                    // overrides still apply to the copy.
                    tempConf = JsonSerializer.Deserialize<LlmConfig>(body, JsonOptions.Compact);
                }
                catch { /* ignore malformed body; use defaults */ }
            }

            // A copy of the running settings, so the test values never reach them.
            tempConf ??= JsonSerializer.Deserialize<LlmConfig>(JsonSerializer.Serialize(_cfg.Llm, JsonOptions.Compact), JsonOptions.Compact)!;

            // A blank base_url or model is ignored, but api_key applies whenever it was a JSON
            // string, so "" tests with an empty key.
            if (!string.IsNullOrWhiteSpace(customBaseUrl)) tempConf.BaseUrl = customBaseUrl;
            if (customApiKey != null) tempConf.ApiKey = customApiKey;
            if (!string.IsNullOrWhiteSpace(customModel)) tempConf.Model = customModel;

            var (ok, message) = await _llm.TestConnectionAsync(tempConf);
            await WriteJson(ctx, 200, new { success = ok, message });
        }
    }

    /// <summary>
    /// Lists models through _llm with base_url and api_key from the body. Each stays null when
    /// absent or when the body does not parse, and GetModelsAsync receives that null.
    /// </summary>
    private async Task HandleApiLlmModels(HttpContext ctx)
    {
        if (_llm == null)
        {
            await WriteError(ctx, 400, "bad_request", "LLM 客户端未初始化");
            return;
        }

        string? customBaseUrl = null;
        string? customApiKey = null;

        using (var sr = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8))
        {
            var body = await sr.ReadToEndAsync(ctx.RequestAborted);
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("base_url", out var bEl) && bEl.ValueKind == JsonValueKind.String)
                        customBaseUrl = bEl.GetString();
                    if (root.TryGetProperty("api_key", out var kEl) && kEl.ValueKind == JsonValueKind.String)
                        customApiKey = kEl.GetString();
                }
                catch { /* ignore malformed body */ }
            }

            var (ok, models, message) = await _llm.GetModelsAsync(customBaseUrl, customApiKey);
            // Always 200 once _llm exists; a failure shows as success=false with a message.
            await WriteJson(ctx, 200, new { success = ok, models, message });
        }
    }

    /// <summary>
    /// Lists host input devices through the static HostAudioRecorder.GetInputDevices, so it works
    /// even without _autoRecorder.
    /// </summary>
    private async Task HandleAutoRecordDevices(HttpContext ctx)
    {
        var devices = ValneRo.Audio.HostAudioRecorder.GetInputDevices();
        await WriteJson(ctx, 200, new { devices = devices });
    }

    private async Task HandleAutoRecordStatus(HttpContext ctx)
    {
        // Without a recorder, the reply is a freshly constructed AutoRecordStatus rather than an
        // error.
        var status = _autoRecorder?.GetStatus() ?? new ValneRo.Audio.AutoRecordStatus();
        await WriteJson(ctx, 200, status);
    }

    /// <summary>
    /// Starts background recording. The checks run in order: no recorder gives 501, a license that
    /// cannot transcribe gives 402, then the body is read. Every body field is optional, and a
    /// malformed body keeps all defaults.
    /// </summary>
    private async Task HandleAutoRecordStart(HttpContext ctx)
    {
        if (_autoRecorder == null)
        {
            await WriteError(ctx, 501, "not_supported", "当前环境不支持后台自动录音");
            return;
        }

        // A null _license skips the license check entirely.
        if (_license != null && !_license.CanTranscribe())
        {
            await WriteError(ctx, 402, "license_expired", "试用期已结束或软件未授权，请前往系统管理激活软件授权后继续使用");
            return;
        }

        using var sr = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        string? deviceId = null;
        // The slice length passed on is always 300; these variables only let the request value be
        // checked.
        int sliceSeconds = 600;
        bool sawSliceSeconds = false;
        int maxSliceSeconds = 600;
        double silenceBreakSec = 0.4;
        string? location = null;
        List<string>? hotwords = null;
        string? language = null;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("device_id", out var dEl) && dEl.ValueKind == JsonValueKind.String)
                    deviceId = dEl.GetString();

                // Only an integral number counts as a sent slice_seconds; for example, 300.5 is
                // treated as absent.
                if (doc.RootElement.TryGetProperty("slice_seconds", out var sEl) && sEl.TryGetInt32(out var sVal))
                {
                    sawSliceSeconds = true;
                    maxSliceSeconds = sVal;
                    sliceSeconds = sVal;
                }

                // Clamped to the range 0.2 to 1.5 seconds: 2.0 becomes 1.5 and 0.1 becomes 0.2. An
                // absent value keeps 0.4.
                if (doc.RootElement.TryGetProperty("silence_break_sec", out var bsEl) && bsEl.TryGetDouble(out var bsVal))
                    silenceBreakSec = Math.Clamp(bsVal, 0.2, 1.5);

                if (doc.RootElement.TryGetProperty("location", out var locEl) && locEl.ValueKind == JsonValueKind.String)
                    location = locEl.GetString();

                if (doc.RootElement.TryGetProperty("hotwords", out var hwEl) && hwEl.ValueKind == JsonValueKind.String)
                {
                    var hwStr = hwEl.GetString();
                    if (!string.IsNullOrWhiteSpace(hwStr))
                    {
                        // Splits on ASCII and full-width commas and semicolons and on line breaks,
                        // then trims, so "a, b；c\n" gives ["a","b","c"]. A blank string leaves
                        // hotwords null, so the profile's hotwords apply below.
                        hotwords = hwStr.Split(new[] { ',', ';', '，', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(w => w.Trim())
                                        .Where(w => w.Length > 0)
                                        .ToList();
                    }
                }

                if (doc.RootElement.TryGetProperty("language", out var langEl) && langEl.ValueKind == JsonValueKind.String)
                {
                    var l = langEl.GetString()?.Trim();
                    // "auto" counts as no language, leaving the choice to the profile fallback
                    // below.
                    if (!string.IsNullOrWhiteSpace(l) && l != "auto") language = l;
                }
            }
            catch { /* ignore malformed body; use defaults */ }
        }

        // When slice_seconds is sent, only 300 and 600 are accepted: 120 gets 501
        // unsupported_slice_seconds. 600 passes this check but is still replaced by 300 below.
        if (sawSliceSeconds && maxSliceSeconds != 300 && maxSliceSeconds != 600)
        {
            await WriteError(ctx, 501, "unsupported_slice_seconds",
                $"随身录已全面切换为动态自适应断句切片算法（固定基准目标 300 秒，上限 330 秒，有效语音 < 5 秒自动丢弃），不支持自定义 slice_seconds={maxSliceSeconds}。请勿传参或传入 300。");
            return;
        }

        // The active profile's hotwords are used only when the body gave none, and they are split
        // by the same rules as the body's.
        if (hotwords == null && !string.IsNullOrWhiteSpace(_cfg.Transcription.GetActiveProfile().Hotwords))
        {
            hotwords = _cfg.Transcription.GetActiveProfile().Hotwords!.Split(new[] { ',', ';', '，', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(w => w.Trim())
                                  .Where(w => w.Length > 0)
                                  .ToList();
        }

        // The active profile's language fills in only when the request gave none and the profile's
        // language is not "auto".
        if (string.IsNullOrWhiteSpace(language) && _cfg.Transcription.GetActiveProfile().Language != "auto")
        {
            language = _cfg.Transcription.GetActiveProfile().Language;
        }

        // Whatever was sent, the recorder gets 300.
        sliceSeconds = 300;

        try
        {
            // Exceptions from Start become 500 start_failed with the exception message. On
            // success, the reply carries the status read after starting.
            _autoRecorder.Start(deviceId, sliceSeconds, location, hotwords, language, silenceBreakSec);
            await WriteJson(ctx, 200, new { success = true, status = _autoRecorder.GetStatus() });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "start_failed", ex.Message);
        }
    }

    private async Task HandleAutoRecordStop(HttpContext ctx)
    {
        if (_autoRecorder == null)
        {
            await WriteError(ctx, 501, "not_supported", "当前环境不支持后台自动录音");
            return;
        }

        try
        {
            // Stop failures become 500 stop_failed. On success, the reply carries the status read
            // after stopping.
            _autoRecorder.Stop();
            await WriteJson(ctx, 200, new { success = true, status = _autoRecorder.GetStatus() });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "stop_failed", ex.Message);
        }
    }

    private async Task HandleMeetingRecordStatus(HttpContext ctx)
    {
        // Uses the same fallback as the background status: an empty MeetingRecordStatus when there
        // is no recorder.
        var status = _autoRecorder?.GetMeetingStatus() ?? new ValneRo.Audio.MeetingRecordStatus();
        await WriteJson(ctx, 200, status);
    }

    /// <summary>
    /// Starts a meeting recording behind the same 501 and 402 guards as background recording. The
    /// body fields topic, device_id, user_id, hotwords and language are all optional and follow the
    /// same parsing rules.
    /// </summary>
    private async Task HandleMeetingRecordStart(HttpContext ctx)
    {
        if (_autoRecorder == null)
        {
            await WriteError(ctx, 501, "not_supported", "当前环境不支持硬件录音");
            return;
        }

        if (_license != null && !_license.CanTranscribe())
        {
            await WriteError(ctx, 402, "license_expired", "试用期已结束或软件未授权，请前往系统管理激活软件授权后继续使用");
            return;
        }

        using var sr = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        string? topic = null;
        string? deviceId = null;
        string? userId = null;
        List<string>? hotwords = null;
        string? language = null;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("topic", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                    topic = tEl.GetString();
                if (doc.RootElement.TryGetProperty("device_id", out var dEl) && dEl.ValueKind == JsonValueKind.String)
                    deviceId = dEl.GetString();
                if (doc.RootElement.TryGetProperty("user_id", out var uEl) && uEl.ValueKind == JsonValueKind.String)
                    userId = uEl.GetString();

                if (doc.RootElement.TryGetProperty("hotwords", out var hwEl) && hwEl.ValueKind == JsonValueKind.String)
                {
                    var hwStr = hwEl.GetString();
                    if (!string.IsNullOrWhiteSpace(hwStr))
                    {
                        hotwords = hwStr.Split(new[] { ',', ';', '，', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(w => w.Trim())
                                        .Where(w => w.Length > 0)
                                        .ToList();
                    }
                }

                if (doc.RootElement.TryGetProperty("language", out var langEl) && langEl.ValueKind == JsonValueKind.String)
                {
                    var l = langEl.GetString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(l) && l != "auto") language = l;
                }
            }
            catch { /* ignore malformed body; use defaults */ }
        }

        // A user_id from the body wins; otherwise the X-User-Id header is used, which yields an
        // empty string when the header is missing.
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = ctx.Request.Headers["X-User-Id"].ToString();
        }

        if (hotwords == null && !string.IsNullOrWhiteSpace(_cfg.Transcription.GetActiveProfile().Hotwords))
        {
            hotwords = _cfg.Transcription.GetActiveProfile().Hotwords!.Split(new[] { ',', ';', '，', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(w => w.Trim())
                                  .Where(w => w.Length > 0)
                                  .ToList();
        }

        if (string.IsNullOrWhiteSpace(language) && _cfg.Transcription.GetActiveProfile().Language != "auto")
        {
            language = _cfg.Transcription.GetActiveProfile().Language;
        }

        // The cap is set on the recorder before StartMeeting, so it applies to the meeting about
        // to start.
        var recordingLimits = GetCurrentRecordingLimits();
        _autoRecorder.MaxMeetingSeconds = ValneRo.Meeting.MeetingSlicePolicy.ResolveMeetingCapSeconds(
            recordingLimits.MeetingMaxMinutes, recordingLimits.DeviceMode);
        // The cap comes from ResolveMeetingCapSeconds and can differ from the hardware tier. A
        // 120-minute tier matches only a cap of 7200 seconds; any other cap is logged.
        if (_autoRecorder.MaxMeetingSeconds != recordingLimits.MeetingMaxMinutes * 60)
        {
            ValneRo.App.AppLog.Log($"[Meeting] 会议时长上限按切片管线统一为 {_autoRecorder.MaxMeetingSeconds / 60} 分钟" +
                                $"（硬件档位 {recordingLimits.MeetingMaxMinutes} 分钟仅用于档位描述）");
        }

        try
        {
            // A missing topic becomes "会议_" followed by the local time formatted as yyyyMMdd_HHmm.
            _autoRecorder.StartMeeting(topic ?? $"会议_{DateTime.Now:yyyyMMdd_HHmm}", deviceId, userId, hotwords, language);
            await WriteJson(ctx, 200, new { success = true, status = _autoRecorder.GetMeetingStatus() });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "start_failed", ex.Message);
        }
    }

    private async Task HandleMeetingRecordStop(HttpContext ctx)
    {
        if (_autoRecorder == null)
        {
            await WriteError(ctx, 501, "not_supported", "当前环境不支持硬件录音");
            return;
        }

        try
        {
            // StopMeeting returns the task whose ID and snapshot filename go into the reply.
            var task = _autoRecorder.StopMeeting();
            await WriteJson(ctx, 200, new { success = true, task_id = task.ID, filename = task.Snapshot().Filename });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "stop_failed", ex.Message);
        }
    }

    private async Task HandleMeetingRecordCancel(HttpContext ctx)
    {
        if (_autoRecorder == null)
        {
            await WriteError(ctx, 501, "not_supported", "当前环境不支持硬件录音");
            return;
        }

        try
        {
            // A cancel replies with success alone, with no status or task.
            _autoRecorder.CancelMeeting();
            await WriteJson(ctx, 200, new { success = true });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "cancel_failed", ex.Message);
        }
    }

    /// <summary>
    /// Lists documents from _repo, filtered by status, category, tag and user, with paging. Without
    /// a repository, the reply is an empty list with total 0 and no limit or offset fields.
    /// </summary>
    private async Task HandleApiDocsList(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteJson(ctx, 200, new { items = Array.Empty<object>(), total = 0 });
            return;
        }
        var status = ctx.Request.Query["status"].ToString();
        var category = ctx.Request.Query["category"].ToString();
        var tag = ctx.Request.Query["tag"].ToString();
        // A missing status means "approved". "all", in any letter case, becomes an empty string
        // and is passed on to the repository as the status filter.
        if (string.IsNullOrWhiteSpace(status)) status = "approved";
        else if (status.Equals("all", StringComparison.OrdinalIgnoreCase)) status = "";
        // limit defaults to 50 when missing, unparsable or below 1, and is capped at 100. offset
        // defaults to 0 when missing or negative.
        var limit = int.TryParse(ctx.Request.Query["limit"], out var l) && l > 0 ? Math.Min(l, 100) : 50;
        var offset = int.TryParse(ctx.Request.Query["offset"], out var o) && o >= 0 ? o : 0;
        // page and page_size override limit and offset when both parse and page_size is positive.
        // For example, page=3 and page_size=20 give limit 20 and offset 40. A page of 0 or below
        // gives offset 0, and page_size=500 gives limit 100 with offset (page-1)*100.
        if (int.TryParse(ctx.Request.Query["page"], out var page) && int.TryParse(ctx.Request.Query["page_size"], out var pageSize) && pageSize > 0)
        {
            limit = Math.Min(pageSize, 100);
            offset = Math.Max(0, (page - 1) * limit);
        }

        // The X-User-Id header wins over the user_id query value, and a blank result means no user
        // filter (null).
        var uidRaw = ctx.Request.Headers["X-User-Id"].ToString();
        if (string.IsNullOrWhiteSpace(uidRaw)) uidRaw = ctx.Request.Query["user_id"].ToString();
        var uid = string.IsNullOrWhiteSpace(uidRaw) ? null : uidRaw.Trim();
        // The total uses the same filters without paging, so a client can work out page counts.
        var total = await _repo.CountDocsAsync(status, category, tag, uid);
        var items = await _repo.ListDocsAsync(status, category, tag, limit, offset, uid);
        await WriteJson(ctx, 200, new { items, total, limit, offset });
    }
}
