using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using ValneRo.App;
using ValneRo.Http;
using ValneRo.License;
using Xunit;

namespace ValneRo.Tests;

/// <summary>Storage quota and cleaning, licence and its gate, folders, transcription settings.</summary>
[Collection("service")]
public sealed class StorageTests(ServiceFixture fx)
{
    private const long MB = 1024 * 1024;

    private async Task<JsonElement> GetJson(string route, HttpClient? http = null) =>
        JsonDocument.Parse(await (http ?? fx.Http).GetStringAsync(route)).RootElement;

    private async Task<(HttpStatusCode Status, JsonElement Body)> PostJson(string route, string json, HttpClient? http = null)
    {
        using var resp = await (http ?? fx.Http).PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json"));
        var text = await resp.Content.ReadAsStringAsync();
        return (resp.StatusCode, JsonDocument.Parse(text).RootElement);
    }

    private static long UsedOf(JsonElement usage, string category) => usage.GetProperty(category).GetProperty("used_bytes").GetInt64();

    /// <summary>Uploads and waits for the result; returns the task id.</summary>
    private async Task<string> Transcribe(string wav, params (string, string)[] fields)
    {
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, fields);
        Assert.True(status == HttpStatusCode.OK, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("task_id").GetString()!;
    }

    private string Wav(string name, double seconds) =>
        Speech.Write(fx.TempWav($"{name}-{Guid.NewGuid():N}"[..24] + ".wav"), seconds, (0.3, 1.0, 120));

    private async Task<bool> AudioDeleted(string id) =>
        (await GetJson($"/api/records/{id}")).GetProperty("recording").GetProperty("is_audio_deleted").GetBoolean();

    [Fact]
    public async Task Storage_usage_counts_uploaded_audio_by_category()
    {
        var before = await GetJson("/api/storage");
        string file = Wav("file", 2), meeting = Wav("meet", 3), call = Wav("call", 4);
        await Transcribe(file);
        await Transcribe(meeting, ("mode", "meeting"));
        await Transcribe(call, ("mode", "call"));
        var after = await GetJson("/api/storage");

        Assert.Equal(new FileInfo(file).Length, UsedOf(after, "ambient") - UsedOf(before, "ambient"));
        Assert.Equal(new FileInfo(meeting).Length, UsedOf(after, "meetings") - UsedOf(before, "meetings"));
        Assert.Equal(new FileInfo(call).Length, UsedOf(after, "calls") - UsedOf(before, "calls"));
        Assert.Equal(UsedOf(after, "ambient") + UsedOf(after, "meetings") + UsedOf(after, "calls"), after.GetProperty("used_bytes").GetInt64());
        Assert.Equal(before.GetProperty("file_count").GetInt32() + 3, after.GetProperty("file_count").GetInt32());
    }

    [Fact]
    public async Task Storage_llm_and_execution_mode_settings_outlive_a_restart()
    {
        var quota = (await GetJson("/api/storage")).GetProperty("max_storage_mb").GetInt32();
        var llm = await fx.Http.GetStringAsync("/api/llm/config");
        var changed = JsonNode.Parse(llm)!;
        var active = changed["active_profile_id"]!.GetValue<string>();
        changed["profiles"]!.AsArray().First(p => p!["id"]!.GetValue<string>() == active)!["model"] = "restart-model";
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await PostJson("/api/storage", "{\"max_audio_storage_mb\":200}")).Status);
            Assert.Equal(HttpStatusCode.OK, (await PostJson("/api/llm/config", changed.ToJsonString())).Status);
            Assert.Equal(HttpStatusCode.OK, (await PostJson("/api/system/execution-mode", "{\"mode\":\"cpu_only\"}")).Status);
            await fx.StopServiceAsync();
            await fx.StartServiceAsync();
            Assert.Equal(200, (await GetJson("/api/storage")).GetProperty("max_storage_mb").GetInt32());
            Assert.Equal("restart-model", fx.Service.Config.Llm.Model);
            Assert.Equal("cpu_only", (await GetJson("/api/system/hardware")).GetProperty("active_execution_mode").GetString());
        }
        finally
        {
            await PostJson("/api/storage", $"{{\"max_audio_storage_mb\":{quota}}}");
            await PostJson("/api/llm/config", llm);
            await PostJson("/api/system/execution-mode", "{\"mode\":\"auto\"}");
        }
    }

    [Fact]
    public async Task Quota_fits_exactly_prunes_done_uploads_and_refuses_with_413()
    {
        var original = (await GetJson("/api/storage")).GetProperty("max_storage_mb").GetInt32();
        await PostJson("/api/storage/clean?type=ambient", "{}");
        try
        {
            var start = await GetJson("/api/storage");
            var used = start.GetProperty("used_bytes").GetInt64();
            string first = Wav("q1", 40), second = Wav("q2", 40);
            var size = new FileInfo(first).Length; // over 1 MB, so it is more than the slack below the quota
            var quotaMb = (int)((used + size + MB - 1) / MB);
            var (st, _) = await PostJson("/api/storage", $"{{\"max_audio_storage_mb\":{quotaMb}}}");
            Assert.Equal(HttpStatusCode.OK, st);

            // Fits the quota exactly (the uploaded file is counted once).
            var firstId = await Transcribe(first);
            Assert.False(await AudioDeleted(firstId));

            // Does not fit until the done upload's audio is freed; meeting and call audio stay.
            var secondId = await Transcribe(second);
            Assert.True(await AudioDeleted(firstId));
            Assert.False(File.Exists(Path.Combine(fx.Service.Store.UploadsDir, $"{firstId}_{Path.GetFileName(first)}")));
            var mid = await GetJson("/api/storage");
            Assert.Equal(UsedOf(start, "meetings"), UsedOf(mid, "meetings"));
            Assert.Equal(UsedOf(start, "calls"), UsedOf(mid, "calls"));

            // Larger than the whole quota: refused after pruning, nothing left behind, no task.
            var big = Speech.Write(fx.TempWav("big.wav"), quotaMb * MB / 32000.0 + 1, (0.3, 1.0, 120));
            var tasks = fx.Service.Store.List().Count;
            var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", big);
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, status);
            Assert.Equal("storage_quota_exceeded", JsonDocument.Parse(body).RootElement.GetProperty("error").GetProperty("type").GetString());
            Assert.True(await AudioDeleted(secondId));
            Assert.Equal(tasks, fx.Service.Store.List().Count);
            Assert.Empty(Directory.GetFiles(fx.Service.Store.UploadsDir, "*_big.wav"));
        }
        finally
        {
            await PostJson("/api/storage", $"{{\"max_audio_storage_mb\":{original}}}");
        }
    }

    [Fact]
    public async Task Delete_audio_after_done_removes_a_file_upload_and_keeps_meetings_and_calls()
    {
        var (_, set) = await PostJson("/api/storage", "{\"delete_audio_after_done\":true}");
        Assert.True(set.GetProperty("usage").GetProperty("delete_audio_after_done").GetBoolean());
        try
        {
            string file = Wav("del", 2), meeting = Wav("delm", 2), call = Wav("delc", 2);
            var fileId = await Transcribe(file);
            var meetingId = await Transcribe(meeting, ("mode", "meeting"));
            var callId = await Transcribe(call, ("title", "通话录音 张三"));

            Assert.False(File.Exists(Path.Combine(fx.Service.Store.UploadsDir, $"{fileId}_{Path.GetFileName(file)}")));
            Assert.True(await AudioDeleted(fileId));
            Assert.True(File.Exists(Path.Combine(fx.Service.Store.MeetingsDir, $"{meetingId}_{Path.GetFileName(meeting)}")));
            Assert.False(await AudioDeleted(meetingId));
            Assert.True(File.Exists(Path.Combine(fx.Service.Store.CallsDir, $"{callId}_{Path.GetFileName(call)}")));
            Assert.False(await AudioDeleted(callId));
        }
        finally
        {
            await PostJson("/api/storage", "{\"delete_audio_after_done\":false}");
        }
    }

    [Fact]
    public async Task Clean_by_type_frees_that_category_only_and_keeps_the_transcript()
    {
        string meeting = Wav("cm", 2), call = Wav("cc", 2);
        var meetingId = await Transcribe(meeting, ("mode", "meeting"));
        var callId = await Transcribe(call, ("mode", "call"));

        var (status, body) = await PostJson("/api/storage/clean", "{\"type\":\"meetings\"}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("cleaned").GetInt32() >= 1);
        Assert.Equal(0, UsedOf(body.GetProperty("usage"), "meetings"));
        Assert.False(File.Exists(Path.Combine(fx.Service.Store.MeetingsDir, $"{meetingId}_{Path.GetFileName(meeting)}")));
        Assert.True(await AudioDeleted(meetingId));
        Assert.False(string.IsNullOrEmpty((await GetJson($"/api/records/{meetingId}")).GetProperty("recording").GetProperty("full_text").GetString()));
        Assert.True(File.Exists(Path.Combine(fx.Service.Store.CallsDir, $"{callId}_{Path.GetFileName(call)}")));

        var (_, calls) = await PostJson("/api/storage/clean?type=call", "");
        Assert.True(calls.GetProperty("cleaned").GetInt32() >= 1);
        Assert.True(await AudioDeleted(callId));
    }

    [Fact]
    public async Task License_shows_trial_refuses_a_code_and_a_deactivate_without_activation()
    {
        var lic = await GetJson("/api/license");
        Assert.Equal("trial", lic.GetProperty("status").GetString());
        Assert.InRange(lic.GetProperty("days_left").GetInt32(), 29, 30);
        Assert.Contains("试用期剩余", lic.GetProperty("message").GetString());

        var (st, act) = await PostJson("/api/license/activate", "{\"license_code\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
        Assert.Equal(HttpStatusCode.BadRequest, st);
        Assert.Contains("激活码无效", act.GetProperty("message").GetString());
        Assert.Equal("trial", act.GetProperty("license").GetProperty("status").GetString());

        var (st2, de) = await PostJson("/api/license/deactivate", "");
        Assert.Equal(HttpStatusCode.BadRequest, st2);
        Assert.Equal("软件尚未激活，无需解除激活", de.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Expired_trial_answers_402_on_every_transcription_route_and_runs_no_engine()
    {
        var id = await Transcribe(Wav("lic", 2));
        var dir = Directory.CreateDirectory(Path.Combine(fx.Home, "lic-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        var now = DateTime.Now;
        var license = new LicenseManager(dir, null, null, () => now);
        now = now.AddDays(31);
        var s = fx.Service;
        var server = new HttpApiServer(s.Config, s.Backend, s.Store, s.Queue, s.ModelId, s.MemoryRepo, s.Storage, s.Llm, s.AutoRecorder,
            s.DocFiles, null, license, s.MemoryFiles, s.AmbientConsolidator, () => s.ModelStatus);
        await server.StartAsync(CancellationToken.None);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(server.BoundAddress!) };
            Assert.Equal("expired", (await GetJson("/api/license", http)).GetProperty("status").GetString());
            Assert.Null(license.GenerateEngineAuthToken());
            var tasks = s.Store.List().Count;
            var wav = File.ReadAllBytes(Wav("exp", 2));
            foreach (var route in new[] { "/v1/audio/transcriptions", "/v1/tasks", "/api/queue/upload" })
            {
                using var form = new MultipartFormDataContent { { new ByteArrayContent(wav), "file", "exp.wav" } };
                using var resp = await http.PostAsync(route, form);
                Assert.Equal(HttpStatusCode.PaymentRequired, resp.StatusCode);
                Assert.Contains("license_expired", await resp.Content.ReadAsStringAsync());
            }
            foreach (var route in new[] { $"/v1/tasks/{id}/retry", "/v1/tasks/retry-failed", "/api/auto-record/start", "/api/meeting-record/start" })
            {
                var (st, body) = await PostJson(route, "{}", http);
                Assert.True(st == HttpStatusCode.PaymentRequired, route);
                Assert.Equal("license_expired", body.GetProperty("error").GetProperty("type").GetString());
            }
            var licenseProp = typeof(ValneRoService).GetProperty(nameof(ValneRoService.License))!;
            var trial = s.License;
            licenseProp.SetValue(s, license);
            try { Assert.Throws<InvalidOperationException>(() => s.SubmitFile(Wav("exp", 2))); }
            finally { licenseProp.SetValue(s, trial); }
            Assert.Equal(tasks, s.Store.List().Count);
            Assert.Equal("done", s.Store.Get(id)!.Snapshot().Status);
        }
        finally
        {
            await server.StopAsync();
        }
    }

    [Fact]
    public void License_trial_counts_down_from_the_first_start_and_cannot_be_reset_or_turned_back()
    {
        var dir = Directory.CreateDirectory(Path.Combine(fx.Home, "lic-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        var t0 = DateTime.Now;
        var now = t0;
        var lic = new LicenseManager(dir, null, null, () => now);
        Assert.Equal(30, lic.GetStatus().DaysLeft);
        Assert.Contains(lic.GetStatus().MachineCode, lic.GenerateEngineAuthToken());

        // A restart keeps the first start.
        now = t0.AddDays(10);
        var restarted = new LicenseManager(dir, null, null, () => now);
        Assert.Equal(20, restarted.GetStatus().DaysLeft);
        now = t0.AddDays(29.5);
        Assert.Equal(1, restarted.GetStatus().DaysLeft);
        now = t0.AddDays(30);
        Assert.Equal("expired", restarted.GetStatus().Status);
        Assert.False(restarted.CanTranscribe());
        Assert.Null(restarted.GenerateEngineAuthToken());

        // A new data folder takes the machine's start; an edited machine record ends the trial.
        now = t0.AddDays(10);
        var other = Directory.CreateDirectory(dir + "-2").FullName;
        var fresh = new LicenseManager(other, null, null, () => now).GetStatus();
        Assert.Equal(restarted.GetStatus().TrialStart, fresh.TrialStart);
        Assert.Equal(20, fresh.DaysLeft);
        var machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValneRo", ".sysid");
        Assert.StartsWith(fx.Home, machine);
        var record = File.ReadAllText(machine);
        File.WriteAllText(machine, $"{t0.ToUniversalTime().Ticks}|{record.Split('|')[1]}");
        try { Assert.Equal("expired", new LicenseManager(other, null, null, () => now).GetStatus().Status); }
        finally { File.WriteAllText(machine, record); }

        // Turning the clock back after the end does not reopen the trial.
        now = t0.AddDays(5);
        var back = new LicenseManager(dir, null, null, () => now).GetStatus();
        Assert.Equal("expired", back.Status);
        Assert.Contains("系统时间", back.Message);

        // Removing the trial record (the witness file stays) does not start a new trial.
        using (var conn = new SqliteConnection($"Data Source={Path.Combine(dir, "valnero.db")};Pooling=false"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM _sys_identity;";
            cmd.ExecuteNonQuery();
        }
        var wiped = new LicenseManager(dir, null, null, () => t0).GetStatus();
        Assert.Equal("expired", wiped.Status);
        Assert.Contains("篡改", wiped.Message);
    }

    [Fact]
    public async Task Dirs_answer_real_disk_space_and_a_new_meetings_folder_takes_the_next_meeting()
    {
        var dirs = await GetJson("/api/config/dirs");
        var drive = new DriveInfo(dirs.GetProperty("data_full_path").GetString()!);
        Assert.Equal(drive.TotalSize, dirs.GetProperty("data_total_bytes").GetInt64());
        Assert.InRange(dirs.GetProperty("data_free_bytes").GetInt64(), drive.AvailableFreeSpace - 512 * MB, drive.AvailableFreeSpace + 512 * MB);
        Assert.Equal(drive.TotalSize, dirs.GetProperty("meetings_total_bytes").GetInt64());

        var originalMeetings = dirs.GetProperty("meetings_dir").GetString()!;
        var folder = Path.Combine(fx.Home, "meetings-" + Guid.NewGuid().ToString("N")[..6]);
        try
        {
            var (st, set) = await PostJson("/api/config/dirs", JsonSerializer.Serialize(new { meetings_dir = folder }));
            Assert.Equal(HttpStatusCode.OK, st);
            Assert.Equal(folder, set.GetProperty("meetings_full_path").GetString());
            Assert.True(set.GetProperty("meetings_free_bytes").GetInt64() > 0);
            Assert.Contains(folder, File.ReadAllText(Path.Combine(fx.Home, "server.json")));

            var wav = Wav("dir", 2);
            var id = await Transcribe(wav, ("mode", "meeting"));
            Assert.True(File.Exists(Path.Combine(folder, $"{id}_{Path.GetFileName(wav)}")));
        }
        finally
        {
            await PostJson("/api/config/dirs", JsonSerializer.Serialize(new { meetings_dir = originalMeetings }));
        }
    }

    [Fact]
    public async Task Transcription_profile_change_is_saved_and_read_back_after_a_restart()
    {
        var original = (await GetJson("/api/transcription/config")).GetRawText();
        try
        {
            var changed = JsonNode.Parse(original)!;
            changed["active_profile_id"] = "t8";
            changed["profiles"]!.AsArray().Add(new JsonObject { ["id"] = "t8", ["name"] = "存储测试", ["language"] = "en", ["hotwords"] = "Alpha, Beta" });
            var (st, _) = await PostJson("/api/transcription/config", changed.ToJsonString());
            Assert.Equal(HttpStatusCode.OK, st);
            Assert.Contains("存储测试", File.ReadAllText(Path.Combine(fx.Home, "server.json")));

            await fx.StopServiceAsync();
            await fx.StartServiceAsync();
            var back = await GetJson("/api/transcription/config");
            Assert.Equal("t8", back.GetProperty("active_profile_id").GetString());
            var profile = back.GetProperty("profiles").EnumerateArray().Single(p => p.GetProperty("id").GetString() == "t8");
            Assert.Equal("en", profile.GetProperty("language").GetString());
            Assert.Equal("Alpha, Beta", profile.GetProperty("hotwords").GetString());

            var (bad, err) = await PostJson("/api/transcription/config", "{\"profiles\":");
            Assert.Equal(HttpStatusCode.BadRequest, bad);
            Assert.Equal("invalid_params", err.GetProperty("error").GetProperty("type").GetString());
            Assert.Equal("t8", (await GetJson("/api/transcription/config")).GetProperty("active_profile_id").GetString());
        }
        finally
        {
            await PostJson("/api/transcription/config", original);
        }
    }
}
