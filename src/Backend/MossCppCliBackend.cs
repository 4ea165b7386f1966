/*
 * Runs an external engine process per transcription and maps its output into a BackendResult.
 * InitAsync and HealthAsync only check that the configured files exist. TranscribeAsync builds the
 * argument list, starts the process, drains stdout in one task and parses stderr line by line in
 * another, then waits for exit under a token that combines caller cancellation with the timeout.
 * The device goes through GpuDetector when a GPU index is configured, and metrics lines are mapped
 * onto EngineResourceMetrics by reflection.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ValneRo.App;
using ValneRo.Config;
using ValneRo.Util;

namespace ValneRo.Backend;

// 每个请求启动一次引擎可执行文件（cfg.Engine）转写一个 16 kHz 单声道 WAV。
//
// 命令行：
//   <engine> --model <模型路径> --audio <wav> --threads <n> --device <设备>
//            [--max-new-tokens <n>] --language <语言|auto> [--auth-token <授权令牌>]
//   设备：cpu | cuda | vulkan，配置了显卡编号时为 "cuda:N" / "vulkan:N"（GpuDetector.ResolveEngineDevice）；
//   --max-new-tokens 在 <= 0 时省略；--auth-token 为空时省略。
//
// stdout（UTF-8）：带标签转写，每段一行 "[0.40] [S01] 文本 [1.70]"，整体作为 RawText。
// stderr（UTF-8，逐行）：
//   "progress: <0..1>"                 → OnProgress(比例, "转写中（NN%）")
//   "token_limit_reached"               → OnTokenLimitReached()
//   含 "repetition_detected" 的行        → EngineNote = "repetition_detected"
//   "metrics: key=value key=value ..."  → ResourceMetrics，键为 EngineResourceMetrics 属性的 snake_case 名
//                                         （值里的空格：不带 "=" 的片段接到上一个值后面，如含空格的 model_path）
//   其他行                              → 保留最后 20 行，退出码非 0 时随错误返回
// 取消或超过 cfg.TimeoutDuration() 时结束整个进程树。
public sealed class MossCppCliBackend : IBackend
{
    private const int StderrTailLines = 20;
    private readonly BackendConfig _cfg;

    public MossCppCliBackend(BackendConfig cfg) { _cfg = cfg; }

    public string ID => "moss-cpp-cli";

    /// <summary>
    /// Rebuilt on every read; quantization is derived from the model name.
    /// </summary>
    public BackendCapabilities Capabilities => new()
    {
        ID = ID, Device = _cfg.Device ?? "cpu", Quantization = QuantHelper.QuantFromName(_cfg.Model),
        Diarization = true, Timestamps = true, Hotwords = false, Streaming = false, MaxConcurrent = 1,
    };

    public Task InitAsync(CancellationToken ct)
    {
        var engine = PathResolver.Resolve(_cfg.Engine);
        var model = PathResolver.Resolve(_cfg.Model ?? "");
        // Both checks throw at initialization, so a misconfigured backend fails before any
        // request, and the message names the server.json key to correct.
        if (!File.Exists(engine))
            throw new InvalidOperationException($"推理引擎不存在：{(engine == "" ? "未配置 engine" : engine)}（请检查 server.json backends.{_cfg.ID}.engine）");
        if (!File.Exists(model))
            throw new InvalidOperationException($"模型文件不存在：{(model == "" ? "未配置 model" : model)}（请检查 server.json backends.{_cfg.ID}.model）");
        AppLog.Log($"[moss-cpp-cli] 引擎就绪: {engine} (model={Path.GetFileName(model)}, device={_cfg.Device ?? "cpu"}, threads={Threads})");
        return Task.CompletedTask;
    }

    public async Task<BackendResult> TranscribeAsync(BackendRequest req, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(req.WAVPath)) throw new InvalidOperationException("WAVPath 为空");
        var engine = PathResolver.Resolve(_cfg.Engine);
        var device = ResolveDevice();
        // A provider callback, when set, wins over the fixed token and is called once per request.
        var token = req.AuthTokenProvider?.Invoke() ?? req.AuthToken;

        var psi = new ProcessStartInfo(engine)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        var args = new List<string>
        {
            "--model", PathResolver.Resolve(_cfg.Model ?? ""), "--audio", req.WAVPath,
            "--threads", Threads.ToString(CultureInfo.InvariantCulture), "--device", device,
        };
        // Zero or a negative value leaves the flag off.
        if (req.MaxNewTokens > 0) args.AddRange(new[] { "--max-new-tokens", req.MaxNewTokens.ToString(CultureInfo.InvariantCulture) });
        args.AddRange(new[] { "--language", string.IsNullOrWhiteSpace(req.Language) ? "auto" : req.Language });
        // The debug line is written before the token is appended, so the real token never reaches
        // the log; only a mask shows that one was sent.
        if (_cfg.Debug) AppLog.Log($"[moss-cpp-cli] 命令行: {engine} {string.Join(' ', args)}{(string.IsNullOrEmpty(token) ? "" : " --auth-token ***")}");
        if (!string.IsNullOrEmpty(token)) args.AddRange(new[] { "--auth-token", token });
        // ArgumentList passes each entry as a separate argument, so paths with spaces need no
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);

        var tail = new Queue<string>();
        string? note = null;
        EngineResourceMetrics? metrics = null;
        var sw = Stopwatch.StartNew();
        Process proc;
        // A start failure, including a null Process, is rethrown with the engine path in the
        // message.
        try { proc = Process.Start(psi) ?? throw new InvalidOperationException(); }
        catch (Exception ex) { throw new InvalidOperationException($"无法启动推理引擎 {engine}：{ex.Message}", ex); }
        using var _ = proc;
        // Both streams are drained concurrently from the start, so neither pipe can fill and stall
        // the engine while the code waits for exit.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await proc.StandardError.ReadLineAsync()) != null)
            {
                try
                {
                    var s = line.Trim();
                    // s[9..] skips "progress:". "progress: 0.5" reports 0.5 with a 50% label, and
                    // values outside 0..1 are clamped, so 1.2 shows 100%.
                    if (s.StartsWith("progress:") && double.TryParse(s[9..], NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction))
                    {
                        fraction = Math.Clamp(fraction, 0, 1);
                        req.OnProgress?.Invoke(fraction, $"转写中（{fraction * 100:F0}%）");
                        continue;
                    }
                    if (s.StartsWith("metrics:"))
                    {
                        // The metrics object is created on the first metrics line and later lines
                        // add to it; it stays null when the engine reports none.
                        ParseMetrics(s[8..], metrics ??= new EngineResourceMetrics());
                        continue;
                    }
                    // token_limit_reached and repetition lines do not continue, so they also enter
                    // the tail and appear in any exit error.
                    if (s == "token_limit_reached") req.OnTokenLimitReached?.Invoke();
                    if (s.Contains("repetition_detected")) note = "repetition_detected";
                    // Blank lines are kept out of the tail so they never push out useful lines.
                    if (s.Length == 0) continue;
                    tail.Enqueue(s);
                    if (tail.Count > StderrTailLines) tail.Dequeue();
                    if (_cfg.Debug) AppLog.Log($"[moss-cpp-cli] {s}");
                }
                catch (Exception ex)
                {
                    // 回调异常不能中断读取，否则管道写满会卡住引擎。
                    AppLog.Log($"[moss-cpp-cli] 处理引擎输出失败: {ex.Message}");
                }
            }
        });

        var timeout = _cfg.TimeoutDuration();
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            // The linked token fires on caller cancellation or when the configured timeout
            // elapses.
            await proc.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* 已退出 */ }
            // Caller cancellation surfaces as OperationCanceledException; only when the caller did
            // not cancel is the timeout reported.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"推理引擎超过 {timeout} 仍未结束，已终止进程（backends.{_cfg.ID}.timeout）");
        }
        // Both readers are awaited after exit, so stdout is complete and every stderr line,
        // including note and metrics, is handled before the result is built.
        var stdout = await stdoutTask;
        await stderrTask;
        sw.Stop();

        // On a nonzero exit stdout is discarded and the kept stderr lines become the error
        // message.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"推理引擎异常退出（退出码 {proc.ExitCode}）：{string.Join("\n", tail)}");

        // DecodeSeconds is wall time from just before the process starts until both streams
        // finish. Device is the expression actually passed to the engine.
        return new BackendResult
        {
            RawText = stdout,
            DecodeSeconds = sw.Elapsed.TotalSeconds,
            AudioSeconds = req.AudioSeconds,
            EngineNote = note,
            Device = device,
            ResourceMetrics = metrics,
        };
    }

    public Task HealthAsync(CancellationToken ct)
    {
        var engine = PathResolver.Resolve(_cfg.Engine);
        if (!File.Exists(engine)) throw new InvalidOperationException($"推理引擎不存在：{engine}");
        return Task.CompletedTask;
    }

    public Task CloseAsync() => Task.CompletedTask;

    /// <summary>
    /// A positive configured value wins; otherwise the physical core count from the cached
    /// detection is used.
    /// </summary>
    private int Threads => _cfg.Threads > 0 ? _cfg.Threads : GpuDetector.ResolveOptimalCpuThreads();

    /// <summary>配置了显卡编号时按当前检测到的显卡解析成 "cuda:N" 等，否则用配置的设备原样。</summary>
    private string ResolveDevice()
    {
        var device = string.IsNullOrWhiteSpace(_cfg.Device) ? "cpu" : _cfg.Device;
        // With a negative index the configured string passes through unchanged, including an
        // explicit suffix such as "cuda:1".
        if (_cfg.GpuIndex < 0) return device;
        // With an index, any ":N" suffix in the device is dropped in favour of the selected card,
        // and detection uses the configured execution mode (auto when unset).
        var sel = GpuDetector.ResolveEngineDevice(device, _cfg.GpuIndex, GpuDetector.GetHardwareInfo(_cfg.ExecutionMode ?? "auto").Gpus);
        if (sel.Warning != null) AppLog.Log($"[moss-cpp-cli] {sel.Warning}");
        return sel.DeviceExpr;
    }

    /// <summary>
    /// Keys are lower snake_case property names, so a property FooBar is looked up as foo_bar.
    /// Read-only properties are left out, and the table is built once.
    /// </summary>
    private static readonly Dictionary<string, System.Reflection.PropertyInfo> MetricProps =
        typeof(EngineResourceMetrics).GetProperties()
            .Where(p => p.CanWrite)
            .ToDictionary(p => JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name));

    private static void ParseMetrics(string text, EngineResourceMetrics m)
    {
        var pairs = new List<(string Key, string Value)>();
        foreach (var part in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // eq > 0 rules out a leading "=", so such a token joins the previous value, and tokens
            // before the first pair are dropped. "model_path=/a b threads=4" gives model_path "/a
            // b" and threads "4"; runs of spaces collapse to one.
            if (eq > 0) pairs.Add((part[..eq], part[(eq + 1)..]));
            else if (pairs.Count > 0) pairs[^1] = (pairs[^1].Key, pairs[^1].Value + " " + part);
        }
        foreach (var (key, value) in pairs)
        {
            // Unknown keys are skipped. A repeated key is set again, so the last value wins.
            if (!MetricProps.TryGetValue(key, out var p)) continue;
            // Nullable properties convert to their underlying type, and the invariant culture
            // makes "1.5" parse the same under any locale.
            try { p.SetValue(m, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType, CultureInfo.InvariantCulture)); }
            catch { /* 值格式不对：忽略此项 */ }
        }
    }
}
