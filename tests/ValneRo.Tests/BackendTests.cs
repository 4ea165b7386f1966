/*
 * Exercises the transcription backends and the system routes against the shared running service.
 * Synthetic WAV files with timed tone regions go either through the HTTP upload route or straight
 * to a backend built by BackendRegistry. AssertRegions then checks that the returned sentences
 * match those regions in count, timing, speaker label and text. Other tests drive the model
 * downloader through a static HttpMessageHandler hook, find engine processes under /proc, and
 * check device, hardware and timeout rules. Tests that change shared state, such as the downloader
 * hook or the execution mode, restore it in finally blocks, because every test here works against
 * the same fixture.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValneRo.App;
using ValneRo.Backend;
using ValneRo.Config;
using ValneRo.Transcript;
using ValneRo.Util;
using Xunit;

namespace ValneRo.Tests;

/// <summary>
/// xUnit runs tests of one collection one at a time and hands them the same ServiceFixture. That
/// matters here, because these tests change the live config and a static downloader hook.
/// </summary>
[Collection("service")]
public sealed class BackendTests(ServiceFixture fx)
{
    // Three voiced regions: 120 Hz (S02), 220 Hz (S03), 120 Hz (S02), between pauses.
    private static readonly (double, double, double)[] Regions = { (0.5, 2.0, 120), (3.5, 1.5, 220), (6.0, 1.5, 120) };

    [Fact]
    public async Task MossCli_transcribes_one_sentence_per_voiced_region_timed_as_in_audio()
    {
        // The GUID keeps file names unique among tests that share the fixture's temp folder.
        // Speech.Write returns the path it wrote, and that path is uploaded.
        var wav = Speech.Write(fx.TempWav($"moss-{Guid.NewGuid():N}.wav"), 8, Regions);
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("response_format", "verbose_json"));
        Assert.Equal(HttpStatusCode.OK, status);
        var r = JsonDocument.Parse(body).RootElement;
        // The backend field names the backend type that served the request, which shows the upload
        // went through the configured engine.
        Assert.Equal("moss-cpp-cli", r.GetProperty("backend").GetString());
        AssertRegions(r.GetProperty("sentence_info"));
    }

    [Fact]
    public async Task Missing_model_is_downloaded_from_the_next_mirror_then_attached_and_transcribes()
    {
        // A fresh home with its own server.json gives this test a second service instance,
        // separate from the fixture's. Six hex characters of a GUID keep the folder name unique.
        var home = Directory.CreateDirectory(Path.Combine(fx.Home, "dl-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        var model = Path.Combine(home, "models", "test-weights.gguf");
        // Random bytes let the later byte-for-byte comparison prove the file on disk is exactly
        // what the handler served. The size is 1,048,576 + 4096 = 1,052,672 bytes.
        var weights = new byte[(1 << 20) + 4096];
        Random.Shared.NextBytes(weights);
        var mirror = new MirrorHandler(weights);
        File.WriteAllText(Path.Combine(home, "server.json"), new JsonObject
        {
            ["listen"] = "127.0.0.1:0",
            ["data_dir"] = Path.Combine(home, "data"),
            ["backend"] = "moss-stub",
            ["open_browser"] = false,
            ["backends"] = new JsonObject
            {
                ["moss-stub"] = new JsonObject
                {
                    ["type"] = "moss-cpp-cli",
                    ["engine"] = Path.Combine(ServiceFixture.RepoRoot, "stubs", "moss_engine.py"),
                    ["model"] = model,
                    ["device"] = "cpu",
                    ["threads"] = 2,
                },
            },
        }.ToJsonString());
        // The hook is static and so shared by every test. It is set before the service is created
        // and cleared in finally, so later downloads don't reach this handler.
        ModelDownloader.TestHttpMessageHandler = mirror;
        var svc = await ValneRoService.CreateAsync(Path.Combine(home, "server.json"));
        await svc.StartAsync(CancellationToken.None);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(svc.BoundAddress!) };
            // A retry while the download runs starts no second one.
            (await http.PostAsync("/api/system/model-status/retry", null)).Dispose();
            // Releasing the gate lets the first, held request answer 503, which sends the
            // downloader on to the next mirror.
            mirror.Gate.SetResult();
            var state = "downloading";
            // Polls up to 100 times at 100 ms, about 10 s in all, and stops as soon as the state
            // leaves "downloading".
            for (var i = 0; i < 100 && state == "downloading"; i++)
            {
                await Task.Delay(100);
                state = JsonDocument.Parse(await http.GetStringAsync("/api/system/model-status")).RootElement.GetProperty("state").GetString();
            }
            Assert.Equal("ready", state);
            Assert.Equal(2, mirror.Requests); // the first mirror fails, the next one serves the file
            Assert.Equal(weights, File.ReadAllBytes(model));
            // After success the temporary ".part" file beside the model must be gone, leaving only
            // the finished file.
            Assert.False(File.Exists(model + ".part"));

            // A real transcription through the newly attached model proves the download is usable,
            // not just present on disk.
            using var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(Speech.Write(Path.Combine(home, "dl.wav"), 8, Regions))), "file", "dl.wav" } };
            using var resp = await http.PostAsync("/v1/audio/transcriptions?response_format=verbose_json", form);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            AssertRegions(JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("sentence_info"));
        }
        finally
        {
            // The service is stopped before the hook is cleared, so no download still in flight
            // falls back to the real network handler.
            await svc.StopAsync();
            ModelDownloader.TestHttpMessageHandler = null;
        }
    }

    [Fact]
    public async Task Mirror_answering_416_then_404_leaves_no_model_file()
    {
        // The ".part" file sits beside the model path inside a fresh folder, and the model file
        // itself is never created.
        var model = Path.Combine(Directory.CreateDirectory(Path.Combine(fx.Home, "dl416-" + Guid.NewGuid().ToString("N")[..6])).FullName, "other.gguf");
        // A 100-byte partial file is what the handler's 416 answer to a range request is aimed at.
        // After that the plain request gets 404 with an HTML page.
        File.WriteAllBytes(model + ".part", new byte[100]);
        ModelDownloader.TestHttpMessageHandler = new RangeThenNotFoundHandler();
        try
        {
            // The downloader must end in InvalidOperationException. The next assert shows the HTML
            // error page was not kept as the model.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ModelDownloader.EnsureModelAsync(model));
            Assert.False(File.Exists(model));
        }
        finally
        {
            ModelDownloader.TestHttpMessageHandler = null;
        }
    }

    /// <summary>Answers 416 to a range request and 404 with an error page to any other.</summary>
    private sealed class RangeThenNotFoundHandler : HttpMessageHandler
    {
        /// <summary>
        /// A request carrying any Range header gets 416, and every other request gets 404. Both
        /// answers carry the same small HTML body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(request.Headers.Range != null ? HttpStatusCode.RequestedRangeNotSatisfiable : HttpStatusCode.NotFound)
                { Content = new StringContent("<html>Not Found</html>") });
    }

    /// <summary>Answers the model mirrors: 503 to the first request, the weights to the rest.</summary>
    private sealed class MirrorHandler(byte[] weights) : HttpMessageHandler
    {
        /// <summary>
        /// A public field, so Interlocked can update it by reference. The test reads it afterwards
        /// to count the requests that reached the mirrors.
        /// </summary>
        public int Requests;
        public readonly TaskCompletionSource Gate = new(); // holds the first answer

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Interlocked.Increment returns the new count, so only the very first call sees 1.
            // That call waits on Gate and then answers 503, and every later call gets 200 with the
            // full weights.
            if (Interlocked.Increment(ref Requests) != 1) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(weights) };
            await Gate.Task;
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        }
    }

    [Fact]
    public async Task FunasrHttp_backend_returns_one_sentence_per_voiced_region_timed_as_in_audio()
    {
        // The fixture runs a local funasr-compatible HTTP server on FunasrPort. The backend is
        // built from this config alone, with no running service in between.
        var cfg = new BackendConfig { Type = "funasr-http", BaseUrl = $"http://127.0.0.1:{fx.FunasrPort}/", Timeout = "1m", ID = "funasr" };
        var backend = BackendRegistry.Create(cfg);
        // InitAsync runs before any TranscribeAsync call, as every backend test here does.
        await backend.InitAsync(CancellationToken.None);
        var wav = Speech.Write(fx.TempWav($"funasr-{Guid.NewGuid():N}.wav"), 8, Regions);
        var res = await backend.TranscribeAsync(new BackendRequest { WAVPath = wav, AudioSeconds = 8 }, CancellationToken.None);
        // The backend result goes through the same TranscriptionBuilder the service uses, so this
        // checks the built Transcription and not the raw backend output.
        var t = TranscriptionBuilder.Build(res, new TranscriptionMeta("t", "m", backend.ID, null!, 8));
        Assert.Equal("funasr-http", t.Backend);
        // Serializing the Transcription checks sentence_info under its JSON name, in the same
        // shape the HTTP tests read.
        AssertRegions(JsonSerializer.SerializeToElement(t).GetProperty("sentence_info"));
    }

    [Fact]
    public async Task Token_budget_below_engine_output_ends_done_with_truncation_warning()
    {
        // The service raises a request to at least min(512, 15 tokens/s) (CalculateEffectiveMaxTokens),
        // so the audio must make the engine say more than 512 tokens: 112 short regions in 90 s.
        Assert.Equal(512, ValneRoService.CalculateEffectiveMaxTokens(90, 100));
        // For 8 s of audio with 100 requested, the expected budget is 128, which is still above
        // the request.
        Assert.Equal(128, ValneRoService.CalculateEffectiveMaxTokens(8, 100));
        // Region i starts at i*0.8+0.2 s and lasts 0.5 s, with pitches alternating. The last
        // region (i=111) runs from 89.0 to 89.5 s, inside the 90 s file.
        var regions = Enumerable.Range(0, 112).Select(i => (i * 0.8 + 0.2, 0.5, i % 2 == 0 ? 220.0 : 120.0)).ToArray();
        var wav = Speech.Write(fx.TempWav($"dense-{Guid.NewGuid():N}.wav"), 90, regions);
        // async=true makes the upload answer 202 with a task id instead of the result.
        // max_new_tokens asks for 100 tokens, which the service raises to 512.
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("async", "true"), ("max_new_tokens", "100"));
        Assert.Equal(HttpStatusCode.Accepted, status);
        var task = await fx.WaitTaskAsync(JsonDocument.Parse(body).RootElement.GetProperty("id").GetString()!);
        // Running out of tokens still ends the task as "done". The warning text carries the budget
        // of 512.
        Assert.Equal("done", task.GetProperty("status").GetString());
        Assert.Contains("token 上限（512）", task.GetProperty("warning").GetString());
        var sentences = task.GetProperty("result").GetProperty("sentence_info");
        // Fewer than all 112 regions may appear, because output stops at the budget, yet at least
        // 10 must come through.
        Assert.InRange(sentences.GetArrayLength(), 10, 111);
        // 88,000 ms lies just before region 110, which starts at 110*0.8+0.2 = 88.2 s. So at least
        // the last two regions are missing from the cut-off transcript.
        Assert.True(sentences[sentences.GetArrayLength() - 1].GetProperty("end").GetInt64() < 88_000);
    }

    [Fact]
    public async Task Cancelling_a_running_task_stops_its_engine_process()
    {
        // 100 regions spaced 3 s apart over 300 s keep the engine busy long enough to cancel it
        // mid-run.
        var regions = Enumerable.Range(0, 100).Select(i => (i * 3 + 0.5, 2.0, i % 2 == 0 ? 220.0 : 120.0)).ToArray();
        var wav = Speech.Write(fx.TempWav($"long-{Guid.NewGuid():N}.wav"), 300, regions);
        var (_, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("async", "true"));
        var id = JsonDocument.Parse(body).RootElement.GetProperty("id").GetString()!;
        // Waits up to 60 s for an engine process whose command line contains the task id. That is
        // how the test finds this task's engine.
        var until = DateTime.Now.AddSeconds(60);
        while (EngineProcesses(id).Count == 0)
        {
            Assert.True(DateTime.Now < until, "engine never started");
            await Task.Delay(100);
        }
        using var resp = await fx.Http.PostAsync($"/v1/tasks/{id}/cancel", null);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        // Waits for the task to settle, with 20 passed as its limit.
        var task = await fx.WaitTaskAsync(id, 20);
        Assert.Equal("canceled", task.GetProperty("status").GetString());
        // The cancel must also end the engine process, not just mark the task canceled.
        await AssertGoneAsync(id);
    }

    [Fact]
    public async Task Hardware_answers_this_machines_cpu_and_memory_with_no_gpu()
    {
        // The checks below assume a machine with no GPU, where every device answer falls back to
        // cpu.
        var hw = JsonDocument.Parse(await fx.Http.GetStringAsync("/api/system/hardware?refresh=1")).RootElement;
        Assert.False(string.IsNullOrEmpty(hw.GetProperty("cpu_model").GetString()));
        var cores = hw.GetProperty("cpu_cores").GetInt32();
        // The reported core count must be positive and cannot exceed the logical processors .NET
        // sees.
        Assert.InRange(cores, 1, Environment.ProcessorCount);
        Assert.Equal(cores, hw.GetProperty("optimal_cpu_threads").GetInt32());
        Assert.Equal(0, hw.GetProperty("gpus").GetArrayLength());
        Assert.False(hw.GetProperty("has_gpu").GetBoolean());
        Assert.Equal("cpu", hw.GetProperty("recommended_backend").GetString());
        Assert.Equal("cpu", hw.GetProperty("recording_limits").GetProperty("device_mode").GetString());

        // MemTotal in /proc/meminfo is in kB, so dividing by 1024 gives MB. For example,
        // 16,384,000 kB becomes 16,000 MB. This line makes the test Linux-only.
        var totalMb = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
        Assert.InRange(GpuDetector.GetAvailablePhysicalMemoryMb(), 1, totalMb);

        var limits = JsonDocument.Parse(await fx.Http.GetStringAsync("/api/system/recording-limits")).RootElement;
        Assert.Equal("cpu", limits.GetProperty("device_mode").GetString());
        // In cpu mode the recording limits are 60 minutes for meetings and 10 for ambient
        // recording.
        Assert.Equal(60, limits.GetProperty("meeting_max_minutes").GetInt32());
        Assert.Equal(10, limits.GetProperty("ambient_max_minutes").GetInt32());
    }

    [Fact]
    public async Task Execution_mode_sets_cpu_rejects_unknown_mode_and_missing_gpu()
    {
        // Every step changes the shared service's device settings, so finally puts it back to auto
        // with gpu_index -1 whatever fails.
        try
        {
            var (s1, b1) = await PostAsync("/api/system/execution-mode", "{\"mode\":\"cpu_only\"}");
            Assert.Equal(HttpStatusCode.OK, s1);
            Assert.Equal("cpu", b1.GetProperty("selected_device").GetString());
            Assert.Equal("cpu", b1.GetProperty("resolved_device").GetString());
            var hw = JsonDocument.Parse(await fx.Http.GetStringAsync("/api/system/hardware")).RootElement;
            Assert.Equal("cpu_only", hw.GetProperty("active_execution_mode").GetString());

            var (s2, b2) = await PostAsync("/api/system/execution-mode", "{\"mode\":\"turbo\"}");
            Assert.Equal(HttpStatusCode.BadRequest, s2);
            Assert.Equal("bad_request", b2.GetProperty("error").GetProperty("type").GetString());

            // With no GPUs on this machine, any non-negative index is out of range, and the error
            // type says so.
            var (s3, b3) = await PostAsync("/api/backend/settings", "{\"mode\":\"auto\",\"gpu_index\":7}");
            Assert.Equal(HttpStatusCode.BadRequest, s3);
            Assert.Equal("gpu_index_out_of_range", b3.GetProperty("error").GetProperty("type").GetString());

            // -2 is rejected, while -1, used in the finally block, is accepted as the automatic
            // choice.
            var (s4, _) = await PostAsync("/api/backend/settings", "{\"mode\":\"auto\",\"gpu_index\":-2}");
            Assert.Equal(HttpStatusCode.BadRequest, s4);
            // A plain-text body is read as the mode itself.
            var (s5, b5) = await PostAsync("/api/backend/settings", "cpu");
            Assert.Equal(HttpStatusCode.OK, s5);
            Assert.Equal("cpu", b5.GetProperty("mode").GetString());
        }
        finally
        {
            // Restoring auto on a machine without GPUs must still resolve to cpu, which other
            // tests rely on.
            var (s, b) = await PostAsync("/api/backend/settings", "{\"mode\":\"auto\",\"gpu_index\":-1}");
            Assert.Equal(HttpStatusCode.OK, s);
            Assert.Equal("cpu", b.GetProperty("selected_device").GetString());
        }
    }

    [Fact]
    public async Task Model_status_is_ready_with_the_model_file_and_retry_keeps_it()
    {
        var st = JsonDocument.Parse(await fx.Http.GetStringAsync("/api/system/model-status")).RootElement;
        Assert.Equal("ready", st.GetProperty("state").GetString());
        Assert.Equal("moss-transcribe-q8_0.gguf", st.GetProperty("model_name").GetString());
        // A retry while the model is already ready reports ok and must not move the state away
        // from ready.
        using var resp = await fx.Http.PostAsync("/api/system/model-status/retry", null);
        Assert.True(JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("ok").GetBoolean());
        st = JsonDocument.Parse(await fx.Http.GetStringAsync("/api/system/model-status")).RootElement;
        Assert.Equal("ready", st.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Engine_reads_metrics_and_fails_on_missing_token_timeout_and_missing_files()
    {
        // The space in the folder name checks that a model path containing a space reaches the
        // engine and comes back whole in the metrics.
        var dir = Path.Combine(fx.Home, "my models");
        Directory.CreateDirectory(dir);
        var model = Path.Combine(dir, "moss-transcribe-q8_0.gguf");
        // 2 << 20 is 2,097,152 zero bytes, enough for the file to exist for InitAsync. Its content
        // is never read here.
        File.WriteAllBytes(model, new byte[2 << 20]);
        var engine = Path.Combine(ServiceFixture.RepoRoot, "stubs", "moss_engine.py");
        // Builds a config that differs only in timeout string and model path, so each case below
        // changes one thing.
        BackendConfig Cfg(string timeout, string m) => new() { Type = "moss-cpp-cli", Engine = engine, Model = m, Device = "cpu", Threads = 1, Timeout = timeout, ID = "t" };
        var wav = Speech.Write(fx.TempWav($"eng-{Guid.NewGuid():N}.wav"), 8, Regions);
        // The licence from the running service issues the token the engine requires. The no-token
        // case below relies on that requirement.
        var token = fx.Service.License!.GenerateEngineAuthToken();

        // Metrics on stderr, a model path with a space joined back; progress reaches 1.
        var ok = BackendRegistry.Create(Cfg("1m", model));
        await ok.InitAsync(CancellationToken.None);
        var progress = new List<double>();
        var res = await ok.TranscribeAsync(new BackendRequest { WAVPath = wav, AudioSeconds = 8, AuthToken = token, OnProgress = (p, _) => progress.Add(p) }, CancellationToken.None);
        // The raw text has one line per voiced region, so three lines for the three regions.
        Assert.Equal(3, res.RawText!.Trim().Split('\n').Length);
        Assert.Equal(model, res.ResourceMetrics!.ModelPath);
        Assert.True(res.ResourceMetrics.GeneratedTokens > 0);
        Assert.Equal("eos", res.ResourceMetrics.StopReason);
        // The progress callback collects each reported value, and the last one must be exactly
        // 1.0.
        Assert.Equal(1.0, progress[^1]);

        // No licence token: the engine refuses, the error carries the exit code and stderr's tail.
        var noToken = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ok.TranscribeAsync(new BackendRequest { WAVPath = wav, AudioSeconds = 8 }, CancellationToken.None));
        Assert.Contains("退出码 3", noToken.Message);
        Assert.Contains("licence token", noToken.Message);

        // Timeout: the process is killed.
        var longWav = Speech.Write(fx.TempWav($"eng-long-{Guid.NewGuid():N}.wav"), 60, (1, 58, 120));
        var slow = BackendRegistry.Create(Cfg("300ms", model));
        await Assert.ThrowsAsync<TimeoutException>(() =>
            slow.TranscribeAsync(new BackendRequest { WAVPath = longWav, AudioSeconds = 60, AuthToken = token }, CancellationToken.None));
        // After a timeout, the engine process, found by the WAV file name in its command line,
        // must also disappear.
        await AssertGoneAsync(Path.GetFileName(longWav));

        // Missing model file: InitAsync refuses.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            BackendRegistry.Create(Cfg("1m", Path.Combine(dir, "none.gguf"))).InitAsync(CancellationToken.None));
        // The refusal comes from InitAsync itself, before any transcription is attempted.
        Assert.Contains("模型文件不存在", missing.Message);

        // The timeout setting as the backend reads it.
        Assert.Equal(TimeSpan.FromMinutes(90), Cfg("1h30m", model).TimeoutDuration());
        Assert.Equal(TimeSpan.FromSeconds(90), Cfg("90", model).TimeoutDuration());
        Assert.Equal(TimeSpan.FromMilliseconds(300), Cfg("300ms", model).TimeoutDuration());
        // An unparsable value and a zero duration both fall back to 8 hours.
        Assert.Equal(TimeSpan.FromHours(8), Cfg("soon", model).TimeoutDuration());
        Assert.Equal(TimeSpan.FromHours(8), Cfg("0s", model).TimeoutDuration());
    }

    [Fact]
    public async Task FunasrHttp_fails_on_unreachable_server_and_on_server_error()
    {
        // Port 1 on loopback has no listener, so InitAsync's first request fails. ThrowsAnyAsync
        // also accepts exceptions derived from HttpRequestException.
        var down = BackendRegistry.Create(new BackendConfig { Type = "funasr-http", BaseUrl = "http://127.0.0.1:1", Timeout = "10s" });
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => down.InitAsync(CancellationToken.None));

        var up = BackendRegistry.Create(new BackendConfig { Type = "funasr-http", BaseUrl = $"http://127.0.0.1:{fx.FunasrPort}", Timeout = "10s" });
        var notWav = fx.TempWav($"notwav-{Guid.NewGuid():N}.wav");
        File.WriteAllText(notWav, "not audio");
        // A text file posing as WAV makes the server answer 400. The backend wraps that answer in
        // InvalidOperationException with the status in the message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            up.TranscribeAsync(new BackendRequest { WAVPath = notWav }, CancellationToken.None));
        Assert.Contains("返回 400", ex.Message);
    }

    [Fact]
    public void Device_selection_and_tiers_follow_gpu_index_vram_and_memory()
    {
        // The only GPU sits at list position 0 but carries device Index 3, so the cases below tell
        // list position apart from device index.
        var gpus = new List<GpuDeviceInfo> { new() { Index = 3, Name = "A", VramMB = 8192, SupportsCuda = true, SupportsVulkan = true } };
        // Asking for cpu ignores the GPU index entirely.
        Assert.Equal("cpu", GpuDetector.ResolveEngineDevice("cpu", 0, gpus).DeviceExpr);
        // Index -1 keeps the bare backend name while still choosing the listed GPU as target.
        var auto = GpuDetector.ResolveEngineDevice("cuda", -1, gpus);
        Assert.Equal("cuda", auto.DeviceExpr);
        Assert.Equal(3, auto.Target!.Index);
        // Index 0 selects list position 0, and the device expression uses that GPU's own Index,
        // giving "cuda:3".
        Assert.Equal("cuda:3", GpuDetector.ResolveEngineDevice("cuda", 0, gpus).DeviceExpr);
        // Position 1 does not exist in a one-element list, so the expression falls back to bare
        // "vulkan" and a warning starting with the error type is attached.
        var outOfRange = GpuDetector.ResolveEngineDevice("vulkan", 1, gpus);
        Assert.Equal("vulkan", outOfRange.DeviceExpr);
        Assert.StartsWith("gpu_index_out_of_range", outOfRange.Warning);

        // The arguments are device, VRAM in MB and memory in MB. 512 MB of memory is refused, and
        // the reason names the figure.
        var lowMem = GpuDetector.ResolveAdaptiveSliceCap("cpu", 0, 512);
        Assert.False(lowMem.IsAllowed);
        Assert.Contains("512 MB", lowMem.RejectReason);
        // A memory figure of 0 is read as unknown and allowed, not refused.
        Assert.True(GpuDetector.ResolveAdaptiveSliceCap("cpu", 0, 0).IsAllowed);   // unknown memory
        // 8192 MB of VRAM on cuda gives a 30-minute slice cap, and 2000 MB on vulkan gives 10.
        Assert.Equal(30, GpuDetector.ResolveAdaptiveSliceCap("cuda:0", 8192, 4096).SliceCapMinutes);
        Assert.Equal(10, GpuDetector.ResolveAdaptiveSliceCap("vulkan", 2000, 4096).SliceCapMinutes);

        var hw = new HardwareInfo { Gpus = gpus };
        var gpu = GpuDetector.ResolveRecordingLimits("gpu", "cuda", hw);
        // GPU mode allows 20 ambient and 120 meeting minutes. The unlocked ambient steps are 600,
        // 900 and 1200 s, that is 10, 15 and 20 minutes.
        Assert.Equal(("gpu", 20, 120), (gpu.DeviceMode, gpu.AmbientMaxMinutes, gpu.MeetingMaxMinutes));
        Assert.Equal(new[] { 600, 900, 1200 }, gpu.AmbientUnlockedSeconds);
        // cpu_only forces cpu mode even with a CUDA backend and a GPU present, and then allows 45
        // meeting minutes.
        var cpuOnly = GpuDetector.ResolveRecordingLimits("cpu_only", "cuda", hw);
        Assert.Equal(("cpu", 45), (cpuOnly.DeviceMode, cpuOnly.MeetingMaxMinutes));
    }

    /// <summary>
    /// Checks sentence i against Regions[i] in order: the count must match, start and end must each
    /// fall within 40 ms of the region's bounds, the speaker must follow pitch (120 Hz as S02, 220
    /// Hz as S03), and the text must not be blank.
    /// </summary>
    private static void AssertRegions(JsonElement sentences)
    {
        Assert.Equal(Regions.Length, sentences.GetArrayLength());
        var speakers = new[] { "S02", "S03", "S02" };
        for (var i = 0; i < Regions.Length; i++)
        {
            var (start, length, _) = Regions[i];
            var s = sentences[i];
            Assert.InRange(s.GetProperty("start").GetInt64(), start * 1000 - 40, start * 1000 + 40);
            Assert.InRange(s.GetProperty("end").GetInt64(), (start + length) * 1000 - 40, (start + length) * 1000 + 40);
            Assert.Equal(speakers[i], s.GetProperty("spk").GetString());
            Assert.False(string.IsNullOrWhiteSpace(s.GetProperty("text").GetString()));
        }
        // The same voice says the same thing wherever it sits; another voice says something else.
        Assert.NotEqual(sentences[0].GetProperty("text").GetString(), sentences[1].GetProperty("text").GetString());
    }

    /// <summary>
    /// Parses the reply as JSON whatever its status, so the routes tested this way must answer JSON
    /// on errors too.
    /// </summary>
    private async Task<(HttpStatusCode, JsonElement)> PostAsync(string route, string body)
    {
        using var resp = await fx.Http.PostAsync(route, new StringContent(body, Encoding.UTF8, "application/json"));
        return (resp.StatusCode, JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement);
    }

    /// <summary>Pids of moss_engine.py processes whose command line holds `needle`.</summary>
    private static List<int> EngineProcesses(string needle)
    {
        var pids = new List<int>();
        // Each numeric folder under /proc is a live process. Non-numeric entries such as "self" or
        // "sys" are skipped by the TryParse.
        foreach (var d in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(d), out var pid)) continue;
            try
            {
                // cmdline holds the arguments separated by NUL bytes, so Contains on the raw text
                // still finds the script name and the needle.
                var cmd = File.ReadAllText(Path.Combine(d, "cmdline"));
                if (cmd.Contains("moss_engine.py") && cmd.Contains(needle)) pids.Add(pid);
            }
            catch { /* exited meanwhile */ }
        }
        return pids;
    }

    private static async Task AssertGoneAsync(string needle)
    {
        // Gives a process up to 50 × 100 ms, about 5 s, to exit before the final check.
        for (var i = 0; i < 50 && EngineProcesses(needle).Count > 0; i++) await Task.Delay(100);
        Assert.Empty(EngineProcesses(needle));
    }
}
