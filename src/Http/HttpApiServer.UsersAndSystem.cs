/*
 * Serves the HTTP endpoints for reverse geocoding, license status and activation, member
 * management with PINs, model status, hardware and recording limits, directory browsing and
 * creation, a native folder picker, and log viewing and download. It also configures Kestrel,
 * builds the CORS and token middleware wrappers, and sums directory sizes. Handlers read query,
 * route or JSON body input, call an optional collaborator (_repo, _license, status providers,
 * GpuDetector, AppLog), and answer through WriteJson or WriteError. The hardware and
 * recording-limits endpoints read the execution mode and device from the active backend entry in
 * _cfg.
 */
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;
using ValneRo.App;
using ValneRo.Backend;
using ValneRo.Config;
using ValneRo.Memory;
using Microsoft.AspNetCore.HttpLogging;
using ValneRo.Meeting;
using ValneRo.Util;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;

namespace ValneRo.Http;

public sealed partial class HttpApiServer
{
    public partial record NetworkEndpoint(string Ip, string Name, string Description);

    /// <summary>
    /// Forwards lat and lon to an external reverse-geocoding API and reshapes its JSON into an
    /// ok/address object.
    /// </summary>
    private async Task HandleApiGeoReverse(HttpContext ctx)
    {
        // A missing query key turns into an empty string here, so the whitespace check below
        // rejects both absent and blank coordinates.
        string lat = ctx.Request.Query["lat"].ToString();
        string lon = ctx.Request.Query["lon"].ToString();
        if (string.IsNullOrWhiteSpace(lat) || string.IsNullOrWhiteSpace(lon))
        {
            await WriteError(ctx, 400, "invalid_params", "lat 与 lon 参数均不能为空");
            return;
        }

        try
        {
            // Both coordinates are URL-escaped before they go into the query string, so any text
            // is passed upstream as a literal value.
            string url = $"https://cn.apihz.cn/api/other/jwjuhe2.php?id=YOUR_APP_ID&key=YOUR_API_KEY&lon={Uri.EscapeDataString(lon)}&lat={Uri.EscapeDataString(lat)}";
            // Uses the shared static GeoHttpClient, and the request-abort token cancels the
            // upstream call as well; a timeout or cancellation throws into the catch below.
            var httpResp = await GeoHttpClient.GetAsync(url, ctx.RequestAborted);
            // A non-success upstream HTTP status becomes 502, with the numeric upstream status in
            // the message.
            if (!httpResp.IsSuccessStatusCode)
            {
                await WriteError(ctx, 502, "upstream_error", $"第三方逆地理编码接口返回状态码 {(int)httpResp.StatusCode}");
                return;
            }

            var body = await httpResp.Content.ReadAsStringAsync(ctx.RequestAborted);
            // A body that is not JSON makes Parse throw, which ends in the 500 branch with the
            // parser's message.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // code stays 0 when the property is missing or is not an Int32; a string value such as
            // "200" also leaves it 0 and leads to the failure branch.
            int code = 0;
            if (root.TryGetProperty("code", out var codeProp) && codeProp.TryGetInt32(out int c)) code = c;

            string? addr = null;
            // GetString throws if address is neither a string nor null, and that exception is also
            // handled by the outer catch.
            if (root.TryGetProperty("address", out var addrProp)) addr = addrProp.GetString();

            // Success needs both code 200 and a non-blank address; any other combination is
            // reported as a business failure.
            if (code == 200 && !string.IsNullOrWhiteSpace(addr))
            {
                // Optional location fields are copied through when present and become null when
                // absent.
                await WriteJson(ctx, 200, new
                {
                    ok = true,
                    code = 200,
                    address = addr,
                    province = root.TryGetProperty("province", out var pr) ? pr.GetString() : null,
                    city = root.TryGetProperty("city", out var ci) ? ci.GetString() : null,
                    county = root.TryGetProperty("county", out var co) ? co.GetString() : null,
                    town = root.TryGetProperty("town", out var tn) ? tn.GetString() : null,
                    poi = root.TryGetProperty("poi", out var po) ? po.GetString() : null,
                    road = root.TryGetProperty("road", out var rd) ? rd.GetString() : null
                });
            }
            else
            {
                // A business failure still returns HTTP 200 with ok=false, so clients can tell it
                // apart from transport errors; the upstream msg is preferred over the default
                // text.
                string? msg = root.TryGetProperty("msg", out var msgProp) ? msgProp.GetString() : "逆地理编码解析未返回有效地址";
                await WriteJson(ctx, 200, new { ok = false, code = code, msg = msg });
            }
        }
        catch (Exception ex)
        {
            // Every exception, including timeouts and cancellations, is reported as a 500 with the
            // exception message.
            await WriteError(ctx, 500, "geo_reverse_failed", ex.Message);
        }
    }
        /// <summary>
        /// Returns the license status, and sends a default LicenseStatusInfo instead of an error
        /// when no license manager exists.
        /// </summary>
        private async Task HandleApiLicenseGet(HttpContext ctx)
    {
        var s = _license?.GetStatus() ?? new License.LicenseStatusInfo();
        await WriteJson(ctx, 200, s);
    }

    private async Task HandleApiLicenseActivate(HttpContext ctx)
    {
        // The whole body is read as UTF-8 before parsing, so either a JSON object or a bare code
        // string is accepted.
        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        string raw = await reader.ReadToEndAsync(ctx.RequestAborted);
        string code = "";
        // "license_code" is checked before "code", and valid JSON with neither key leaves code
        // empty. A non-JSON body such as "ABC-123\n" becomes "ABC-123". A non-string value makes
        // GetString throw, so the whole trimmed body becomes the code.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("license_code", out var c)) code = c.GetString() ?? "";
            else if (doc.RootElement.TryGetProperty("code", out var cc)) code = cc.GetString() ?? "";
        }
        catch { code = raw.Trim(); }

        // The manager is checked only after the body has been consumed.
        if (_license == null)
        {
            await WriteError(ctx, 500, "internal_error", "授权管理器未初始化");
            return;
        }

        // Activate returns a tuple; on failure the current status is still included, but the
        // response is 400.
        var (ok, msg, status) = _license.Activate(code);
        if (!ok)
        {
            await WriteJson(ctx, 400, new { ok = false, message = msg, license = status });
            return;
        }
        await WriteJson(ctx, 200, new { ok = true, message = msg, license = status });
    }

    private async Task HandleApiLicenseDeactivate(HttpContext ctx)
    {
        if (_license == null)
        {
            await WriteError(ctx, 500, "internal_error", "授权管理器未初始化");
            return;
        }
        // Deactivate also returns the released code, and only the success response exposes it; the
        // failure response sends an empty license_code.
        var (ok, msg, code, status) = _license.Deactivate();
        if (!ok)
        {
            await WriteJson(ctx, 400, new { ok = false, message = msg, license_code = "", license = status });
            return;
        }
        await WriteJson(ctx, 200, new { ok = true, message = msg, license_code = code, license = status });
    }

    /// <summary>
    /// Without a repository this returns an empty users array with 200, not an error.
    /// </summary>
    private async Task HandleApiUsersList(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteJson(ctx, 200, new { users = Array.Empty<object>() });
            return;
        }
        // Each stored user is mapped through ToDto, so only DTO fields reach the client.
        var users = (await _repo.ListUsersAsync()).Select(u => u.ToDto()).ToList();
        await WriteJson(ctx, 200, new { users });
    }

    private async Task HandleApiUserCreate(HttpContext ctx)
    {
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        // A JSON null body yields an empty request object, while malformed or empty bodies throw
        // JsonException out of the handler.
        var req = JsonSerializer.Deserialize<CreateUserRequest>(body, JsonOptions.Compact) ?? new CreateUserRequest();
        // Only the name is checked here; any other fields are left to CreateUserAsync.
        if (string.IsNullOrWhiteSpace(req.Name))
        {
            await WriteError(ctx, 400, "bad_request", "成员姓名/昵称不可为空");
            return;
        }
        var created = await _repo.CreateUserAsync(req);
        await WriteJson(ctx, 200, new { ok = true, user = created.ToDto() });
    }

    private async Task HandleApiUserUpdate(HttpContext ctx)
    {
        // A missing route id becomes an empty string and is passed to the repository as is.
        string id = (string?)ctx.Request.RouteValues["id"] ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        var req = JsonSerializer.Deserialize<UpdateUserRequest>(body, JsonOptions.Compact) ?? new UpdateUserRequest();
        // A false result maps to 404. The user is read again afterwards so the response reflects
        // stored state, and it is null if the user disappeared in between.
        if (!await _repo.UpdateUserAsync(id, req))
        {
            await WriteError(ctx, 404, "not_found", "成员不存在或无法更新");
            return;
        }
        var updated = await _repo.GetUserAsync(id);
        await WriteJson(ctx, 200, new { ok = true, user = updated?.ToDto() });
    }

    private async Task HandleApiUserDelete(HttpContext ctx)
    {
        string id = (string?)ctx.Request.RouteValues["id"] ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        // The literal id "user_default" is refused before the repository is consulted, so it can
        // never be deleted through this endpoint.
        if (id == "user_default")
        {
            await WriteError(ctx, 400, "bad_request", "默认初始管理员不允许删除");
            return;
        }
        // A false result from the repository maps to 404; success echoes back the deleted id.
        if (!await _repo.DeleteUserAsync(id))
        {
            await WriteError(ctx, 404, "not_found", "成员不存在");
            return;
        }
        await WriteJson(ctx, 200, new { ok = true, deleted_id = id });
    }

    /// <summary>
    /// Always answers 200 with an ok flag, so a wrong PIN is not an HTTP error.
    /// </summary>
    private async Task HandleApiUserVerifyPin(HttpContext ctx)
    {
        string id = (string?)ctx.Request.RouteValues["id"] ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        var req = JsonSerializer.Deserialize<VerifyPinRequest>(body, JsonOptions.Compact) ?? new VerifyPinRequest();
        // Pin is whatever the body supplied, null included, and VerifyUserPinAsync decides the
        // outcome.
        bool ok = await _repo.VerifyUserPinAsync(id, req.Pin);
        await WriteJson(ctx, 200, new { ok });
    }

    private async Task HandleApiUserPin(HttpContext ctx)
    {
        string id = (string?)ctx.Request.RouteValues["id"] ?? "";
        if (_repo == null)
        {
            await WriteError(ctx, 400, "bad_request", "记忆库未启用");
            return;
        }
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        var req = JsonSerializer.Deserialize<ChangePinRequest>(body, JsonOptions.Compact) ?? new ChangePinRequest();
        // The old PIN is passed along with the new one; a false result covers both a wrong old PIN
        // and an unknown user, and both map to 403.
        bool ok = await _repo.SetUserPinAsync(id, req.NewPin, req.OldPin);
        if (!ok)
        {
            await WriteError(ctx, 403, "invalid_pin", "旧 PIN 码验证失败或成员不存在");
            return;
        }
        await WriteJson(ctx, 200, new { ok = true });
    }

    private async Task HandleGetModelStatus(HttpContext ctx)
    {
        // Without a provider the model is reported as ready with progress 1.0.
        var status = _modelStatusProvider != null ? _modelStatusProvider() : new ModelStatusInfo
        {
            State = "ready",
            Progress = 1.0,
            StatusText = "模型就绪"
        };
        await WriteJson(ctx, 200, status);
    }

    private async Task HandleRetryModelDownload(HttpContext ctx)
    {
        // The retry action is awaited before responding, so the response waits for it to complete;
        // a missing action still returns 200 with ok=false.
        if (_retryDownloadAction != null)
        {
            await _retryDownloadAction();
            await WriteJson(ctx, 200, new { ok = true });
        }
        else
        {
            await WriteJson(ctx, 200, new { ok = false, message = "未配置下载重试支持" });
        }
    }

    private async Task HandleApiSystemHardware(HttpContext ctx)
    {
        // Any refresh key, with or without a value, clears the detector cache and forces fresh
        // detection.
        bool refresh = ctx.Request.Query.ContainsKey("refresh");
        if (refresh)
        {
            GpuDetector.ResetCache();
        }

        string curMode = "auto";
        string? curDevice = null;
        // A blank ExecutionMode keeps "auto". A missing backend entry leaves bc null, so GpuIndex
        // becomes -1 and the device stays null.
        if (_cfg.Backends.TryGetValue(_cfg.Backend, out var bc))
        {
            if (!string.IsNullOrWhiteSpace(bc.ExecutionMode)) curMode = bc.ExecutionMode;
            curDevice = bc.Device;
        }

        var hw = GpuDetector.GetHardwareInfo(curMode, refresh);
        hw.GpuIndex = bc?.GpuIndex ?? -1;
        // Recording limits are resolved with the same mode and device, and null as the third
        // argument.
        hw.RecordingLimits = GpuDetector.ResolveRecordingLimits(curMode, curDevice, null);
        await WriteJson(ctx, 200, hw);
    }

    /// <summary>
    /// Repeats the mode and device lookup from HandleApiSystemHardware, so both endpoints resolve
    /// limits from the same config values.
    /// </summary>
    private RecordingLimitsPolicy GetCurrentRecordingLimits()
    {
        string curMode = "auto";
        string? curDevice = null;
        if (_cfg.Backends.TryGetValue(_cfg.Backend, out var bc))
        {
            if (!string.IsNullOrWhiteSpace(bc.ExecutionMode)) curMode = bc.ExecutionMode;
            curDevice = bc.Device;
        }
        return GpuDetector.ResolveRecordingLimits(curMode, curDevice, null);
    }

    private async Task HandleApiSystemRecordingLimits(HttpContext ctx)
    {
        var limits = GetCurrentRecordingLimits();
        // The meeting cap is computed in seconds from the policy's minutes and device mode.
        int meetingCapSeconds = MeetingSlicePolicy.ResolveMeetingCapSeconds(limits.MeetingMaxMinutes, limits.DeviceMode);

        // Integer division truncates, so for example 3599 seconds is reported as 59 minutes.
        limits.MeetingMaxMinutes = meetingCapSeconds / 60;
        // Any previous unlocked list is replaced by a single entry holding the cap in seconds.
        limits.MeetingUnlockedSeconds = new List<int> { meetingCapSeconds };

        // Update the human-readable description to reflect the new meeting tier.
        limits.TierDescription = $"{limits.TierDescription} / 会议限 {limits.MeetingMaxMinutes} 分钟（超长自动切片转写，可手动停止）";

        await WriteJson(ctx, 200, limits);
    }

    /// <summary>
    /// Lists the subdirectories of a path for a folder-picker UI, or the drives on Windows.
    /// </summary>
    private async Task HandleApiSystemBrowseDirs(HttpContext ctx)
    {
        string? pathParam = ctx.Request.Query["path"].ToString()?.Trim();
        bool isWin = OperatingSystem.IsWindows();

        // An empty path or "drives" lists ready drives on Windows; on other systems it falls
        // through to browsing "/".
        if (string.IsNullOrWhiteSpace(pathParam) || pathParam.Equals("drives", StringComparison.OrdinalIgnoreCase))
        {
            if (isWin)
            {
                var drivesList = new List<object>();
                try
                {
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        if (drive.IsReady)
                        {
                            string volume = "";
                            // VolumeLabel can throw for some drives; the error is ignored and the
                            // label falls back to the default text.
                            try { volume = drive.VolumeLabel; } catch { }
                            drivesList.Add(new
                            {
                                name = drive.Name,
                                volume = string.IsNullOrWhiteSpace(volume) ? "本地磁盘" : volume,
                                fullPath = Path.GetFullPath(drive.RootDirectory.FullName),
                                isDrive = true
                            });
                        }
                    }
                }
                catch { }
                // The drive view has an empty current path and a null parent. If enumeration
                // throws partway, the drives collected so far are still returned.
                await WriteJson(ctx, 200, new { current = "", parent = (string?)null, isRoot = true, items = drivesList, separator = @"\" });
                return;
            }
            else
            {
                pathParam = "/";
            }
        }

        string target;
        // Paths go through PathResolver and are then normalised; a resolve failure silently falls
        // back to the base directory instead of erroring.
        try { target = Path.GetFullPath(PathResolver.Resolve(pathParam)); }
        catch { target = Path.GetFullPath(PathResolver.BaseDir); }

        if (!Directory.Exists(target))
        {
            await WriteError(ctx, 404, "not_found", "目标目录不存在");
            return;
        }

        // Parent is null at a filesystem root, and that is what drives isRoot in the response.
        string? parent = Directory.GetParent(target)?.FullName;
        if (parent != null) parent = Path.GetFullPath(parent);

        var items = new List<object>();
        try
        {
            var dir = new DirectoryInfo(target);
            // A failure listing the directory itself, such as a permission error, returns 403; a
            // failure on a single entry only skips that entry.
            var subdirs = dir.GetDirectories();
            foreach (var sub in subdirs)
            {
                try
                {
                    // Hidden and system directories are left out of the listing.
                    if ((sub.Attributes & FileAttributes.Hidden) != 0 || (sub.Attributes & FileAttributes.System) != 0)
                        continue;
                    items.Add(new
                    {
                        name = sub.Name,
                        fullPath = Path.GetFullPath(sub.FullName),
                        lastWriteTime = sub.LastWriteTime.ToString("yyyy-MM-dd HH:mm")
                    });
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 403, "access_denied", "无法访问该目录: " + ex.Message);
            return;
        }

        // The items are anonymous objects, so the sort key is read dynamically from each item's
        // name.
        var sorted = items.OrderBy(d => ((dynamic)d).name).ToList();
        await WriteJson(ctx, 200, new
        {
            current = target,
            parent = parent,
            isRoot = parent == null,
            items = sorted,
            separator = Path.DirectorySeparatorChar.ToString()
        });
    }

    /// <summary>
    /// Creates a named folder under a given parent directory.
    /// </summary>
    private async Task HandleApiSystemCreateDir(HttpContext ctx)
    {
        using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var body = await sr.ReadToEndAsync(ctx.RequestAborted);
        string? parent = null;
        string? name = null;
        // Invalid JSON or non-string fields leave parent or name null, which leads to the 400
        // below.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("parent", out var p) && p.ValueKind == JsonValueKind.String) parent = p.GetString();
                if (doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) name = n.GetString();
            }
            catch { }
        }

        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(name))
        {
            await WriteError(ctx, 400, "bad_request", "父目录与新文件夹名不能为空");
            return;
        }

        // Only the new folder name is sanitised; the parent is used as given, and Combine plus
        // GetFullPath normalises the result.
        string safeName = PathResolver.SanitizeName(name.Trim());
        string target = Path.GetFullPath(Path.Combine(parent, safeName));
        try
        {
            // CreateDirectory also succeeds when the folder already exists, so ok=true covers that
            // case too.
            Directory.CreateDirectory(target);
            await WriteJson(ctx, 200, new { ok = true, created = target });
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "create_failed", "创建目录失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the Windows folder dialog through PowerShell and returns the chosen path.
    /// </summary>
    private async Task HandleApiSystemPickFolder(HttpContext ctx)
    {
        if (!OperatingSystem.IsWindows())
        {
            await WriteError(ctx, 501, "not_supported", "原生文件夹选择仅在 Windows 桌面支持");
            return;
        }

        try
        {
            // Powershell script to spawn native FolderBrowserDialog
            string psCode = "-NoProfile -STA -Command \"[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; Add-Type -AssemblyName System.Windows.Forms; $d = New-Object System.Windows.Forms.FolderBrowserDialog; $d.Description = '请选择存储目录'; $d.ShowNewFolderButton = $true; if ($d.ShowDialog() -eq [System.Windows.Forms.DialogResult]::OK) { Write-Output $d.SelectedPath }\"";
            // PowerShell is started in STA mode because the WinForms dialog requires it. Stdout is
            // redirected and forced to UTF-8 on both sides so non-ASCII paths survive.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = psCode,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null)
            {
                await WriteError(ctx, 500, "start_failed", "无法启动文件夹选择对话框");
                return;
            }

            // After two minutes the token kills the process tree, and WaitForExitAsync throws
            // OperationCanceledException, which ends in the 500 branch.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            cts.Token.Register(() => { try { proc.Kill(true); } catch { } });
            await proc.WaitForExitAsync(cts.Token);

            // Stdout is read after exit; when the user presses OK, the script's only output is the
            // selected path.
            string outStr = await proc.StandardOutput.ReadToEndAsync();
            string selected = outStr.Trim();

            // Empty output or a path that no longer exists is reported as a cancellation.
            if (!string.IsNullOrWhiteSpace(selected) && Directory.Exists(selected))
            {
                await WriteJson(ctx, 200, new { ok = true, path = Path.GetFullPath(selected) });
            }
            else
            {
                await WriteJson(ctx, 200, new { ok = false, cancelled = true });
            }
        }
        catch (Exception ex)
        {
            await WriteError(ctx, 500, "dialog_failed", "打开系统选择框异常: " + ex.Message);
        }
    }

    private async Task HandleApiSystemLogs(HttpContext ctx)
    {
        string limitParam = ctx.Request.Query["limit"];
        // A positive limit is capped at 1000, and anything else uses 200; for example "5000" gives
        // 1000, while "0" or "abc" give 200.
        int limit = int.TryParse(limitParam, out var l) && l > 0 ? Math.Min(l, 1000) : 200;
        var lines = AppLog.GetRecentLogs(limit);
        await WriteJson(ctx, 200, new
        {
            path = AppLog.LogFilePath,
            exists = !string.IsNullOrEmpty(AppLog.LogFilePath) && File.Exists(AppLog.LogFilePath),
            lines
        });
    }

    private async Task HandleApiSystemLogsOpen(HttpContext ctx)
    {
        string logFile = AppLog.LogFilePath;
        if (string.IsNullOrEmpty(logFile))
        {
            await WriteError(ctx, 404, "not_found", "日志路径尚未初始化");
            return;
        }
        // When the log file is missing, an initial line is written first so Notepad has an
        // existing file to open.
        if (!File.Exists(logFile))
        {
            string? logDir = Path.GetDirectoryName(logFile);
            if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            await File.WriteAllTextAsync(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 随声记忆运行日志初始化\r\n", ctx.RequestAborted);
        }

        // Only Windows launches an editor; elsewhere ok=true is returned without opening anything.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("notepad.exe", logFile)
                {
                    UseShellExecute = true
                };
                // The editor process is not waited for, so the response returns right away.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                await WriteError(ctx, 500, "open_failed", "启动记事本打开日志失败: " + ex.Message);
                return;
            }
        }
        await WriteJson(ctx, 200, new { ok = true, path = logFile });
    }

    private async Task HandleApiSystemLogsDownload(HttpContext ctx)
    {
        string logFile = AppLog.LogFilePath;
        if (string.IsNullOrEmpty(logFile) || !File.Exists(logFile))
        {
            await WriteError(ctx, 404, "not_found", "日志文件不存在");
            return;
        }
        // The file is sent as a UTF-8 text attachment with a fixed download name.
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        ctx.Response.Headers["Content-Disposition"] = "attachment; filename=\"valnero.log\"";
        await ctx.Response.SendFileAsync(logFile, ctx.RequestAborted);
    }

    /// <summary>
    /// One static client is reused across requests, and its six-second timeout applies to every
    /// geocoding call.
    /// </summary>
    private static readonly HttpClient GeoHttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(6)
    };
        /// <summary>
        /// With ListenNetwork set, Kestrel binds all IPv4 interfaces on the configured port and
        /// ignores the configured IP. The upload limit is megabytes shifted left by 20, so 512
        /// becomes 536870912 bytes, and the cast to long before the shift keeps values from 2048 up
        /// from overflowing int.
        /// </summary>
        void ConfigureKestrel(KestrelServerOptions o)
{
    var (ip, port) = ParseListen(_cfg.Listen);
    if (_cfg.ListenNetwork) o.Listen(IPAddress.Any, port); else o.Listen(ip, port);
    o.Limits.MaxRequestBodySize = (long)_cfg.MaxUploadMB << 20;
}
/// <summary>
/// The CORS handler receives the ListenNetwork flag and the token handler receives the configured
/// API token; the calling pipeline decides their order.
/// </summary>
RequestDelegate MakeCORS(RequestDelegate next) => ctx =>CorsMiddleware.Handle(ctx, next, _cfg.ListenNetwork);
RequestDelegate MakeTokenAuth(RequestDelegate next) => ctx =>TokenAuthMiddleware.Handle(ctx, next, _cfg.ApiToken);

/// <summary>
/// Sums file lengths over every subdirectory using a single recursive enumeration. A missing
/// directory returns 0, and any exception also returns 0 total; fileCount is still 0 if the
/// enumeration itself failed.
/// </summary>
internal static long GetDirectorySize(string path, out int fileCount)
    {
        fileCount = 0;
        if (!Directory.Exists(path)) return 0;
        try
        {
            var dirInfo = new DirectoryInfo(path);
            var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
            fileCount = files.Length;
            long size = 0;
            foreach (var f in files) size += f.Length;
            return size;
        }
        catch { return 0; }
    }

/// <summary>
/// Computes the same total and file count as GetDirectorySize with the same enumeration, and
/// returns 0 on any exception.
/// </summary>
internal static long CalculateDirectorySize(string path, out int fileCount)
    {
        fileCount = 0;
        if (!Directory.Exists(path)) return 0;
        try
        {
            var info = new DirectoryInfo(path);
            var allFiles = info.GetFiles("*", SearchOption.AllDirectories);
            fileCount = allFiles.Length;
            long total = 0;
            foreach (var file in allFiles) total += file.Length;
            return total;
        }
        catch { return 0; }
    }
}
