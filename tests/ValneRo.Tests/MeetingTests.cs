using System.Net;
using System.Text.Json;
using ValneRo.Backend;
using ValneRo.Meeting;
using ValneRo.Transcript;
using Xunit;

namespace ValneRo.Tests;

/// <summary>Meeting pipeline (slices, speakers across slices, paths and caps), call/requirement folders, ambient filtering.</summary>
[Collection("service")]
public sealed class MeetingTests(ServiceFixture fx)
{
    private static string TaskId(string body) => JsonDocument.Parse(body).RootElement.GetProperty("task_id").GetString()!;

    private static List<(long Start, string Spk, string? Source)> Sentences(JsonElement result) =>
        result.GetProperty("sentence_info").EnumerateArray()
            .Select(s => (s.GetProperty("start").GetInt64(), s.GetProperty("spk").GetString()!,
                s.TryGetProperty("spk_source", out var src) ? src.GetString() : null))
            .ToList();

    /// <summary>Two voices (120 Hz, 220 Hz) of 5 s each, once a minute, in mostly silent audio.</summary>
    private string TwoVoices(string name, double seconds, double every)
    {
        var regions = new List<(double, double, double)>();
        for (var t = 1.0; t + 13 < seconds; t += every) { regions.Add((t, 5, 120)); regions.Add((t + 7, 5, 220)); }
        return Speech.Write(fx.TempWav(name), seconds, regions.ToArray());
    }

    [Fact]
    public async Task Long_meeting_is_sliced_with_both_voices_unified_in_every_slice()
    {
        // 20 min 10 s > the CPU tier's 10-minute slice cap: slices of 600 s, 600 s and 16 s.
        var wav = TwoVoices("meeting-long.wav", 1216, 60);
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "meeting"), ("async", "true"));
        File.Delete(wav);
        Assert.Equal(HttpStatusCode.Accepted, status);
        var id = JsonDocument.Parse(body).RootElement.GetProperty("id").GetString()!;
        var task = await fx.WaitTaskAsync(id, 180);
        Assert.Equal("done", task.GetProperty("status").GetString());

        // The record (with its slice boundaries) is stored just after the task reads done.
        var stored = await fx.Service.MemoryRepo.GetReanalysisInputsAsync(id);
        for (var i = 0; i < 50 && stored?.SliceBoundariesJson == null; i++)
        {
            await Task.Delay(200);
            stored = await fx.Service.MemoryRepo.GetReanalysisInputsAsync(id);
        }
        var ends = JsonSerializer.Deserialize<long[]>(stored!.Value.SliceBoundariesJson!)!;
        Assert.Equal(3, ends.Length);

        var sentences = Sentences(task.GetProperty("result"));
        Assert.All(sentences, s => Assert.Equal("sample", s.Source));
        // Voice A starts at second 1 + 60k, voice B 7 s later: each keeps one unified label.
        var labelA = sentences.Where(s => (s.Start - 1000) % 60000 == 0).Select(s => s.Spk).Distinct().Single();
        var labelB = sentences.Where(s => (s.Start - 8000) % 60000 == 0).Select(s => s.Spk).Distinct().Single();
        Assert.NotEqual(labelA, labelB);
        long from = 0;
        foreach (var end in ends)
        {
            var inSlice = sentences.Where(s => s.Start >= from / 16 && s.Start < end / 16).Select(s => s.Spk).ToHashSet();
            Assert.Equal(new HashSet<string> { labelA, labelB }, inSlice);
            from = end;
        }

        var record = JsonDocument.Parse(await fx.Http.GetStringAsync($"/api/records/{id}")).RootElement;
        Assert.Equal(sentences.Count, record.GetProperty("segments").GetArrayLength());
    }

    [Fact]
    public async Task Short_meeting_runs_in_one_pass()
    {
        var wav = TwoVoices("meeting-short.wav", 30, 15);
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "meeting"));
        Assert.Equal(HttpStatusCode.OK, status);
        // The engine's own pitch-band labels, no sample unification, no slice boundaries stored.
        var sentences = Sentences(JsonDocument.Parse(body).RootElement);
        Assert.Equal(new[] { "S02", "S03", "S02", "S03" }, sentences.Select(s => s.Spk));
        Assert.All(sentences, s => Assert.Null(s.Source));
        Assert.Null((await fx.Service.MemoryRepo.GetReanalysisInputsAsync(TaskId(body)))!.Value.SliceBoundariesJson);
    }

    [Fact]
    public async Task Use_slice_true_slices_short_audio_and_a_bad_value_is_refused()
    {
        var wav = TwoVoices("meeting-useslice.wav", 30, 15);
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "meeting"), ("use_slice", "true"));
        Assert.Equal(HttpStatusCode.OK, status);
        var sentences = Sentences(JsonDocument.Parse(body).RootElement);
        Assert.Equal(new[] { "S01", "S02", "S01", "S02" }, sentences.Select(s => s.Spk));
        Assert.All(sentences, s => Assert.Equal("sample", s.Source));
        Assert.Equal("[480000]", (await fx.Service.MemoryRepo.GetReanalysisInputsAsync(TaskId(body)))!.Value.SliceBoundariesJson);
        // The sliced result keeps the tagged form, so the LLM refine of the meeting succeeds.
        JsonElement rec;
        for (var i = 0; ; i++)
        {
            rec = JsonDocument.Parse(await fx.Http.GetStringAsync($"/api/records/{TaskId(body)}")).RootElement.GetProperty("recording");
            if (rec.GetProperty("refine_status").GetString() is "done" or "failed" || i == 150) break;
            await Task.Delay(200);
        }
        Assert.Equal("done", rec.GetProperty("refine_status").GetString());
        Assert.StartsWith("[1.00] [S01] ", rec.GetProperty("raw_text").GetString());

        var (bad, badBody) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "meeting"), ("use_slice", "maybe"));
        Assert.Equal(HttpStatusCode.BadRequest, bad);
        Assert.Contains("use_slice", badBody);
    }

    /// <summary>
    /// A 90+ minute upload (175 MB, ~12 s of decoding) is not sent through the route here: the worker
    /// passes the request's use_slice and the hardware policy's caps to these calls (the route wiring
    /// is covered by the use_slice=true test above). Checked by hand through the route once.
    /// </summary>
    [Fact]
    public void Meeting_paths_refuse_past_the_full_analysis_limit_and_the_meeting_cap()
    {
        var cpu = GpuDetector.ResolveAdaptiveSliceCap("cpu", 0, 0);
        Assert.True(cpu.IsAllowed);
        Assert.Equal((10, 240), (cpu.SliceCapMinutes, cpu.MeetingMaxTotalMinutes));

        var (path, reason) = MeetingSlicePolicy.ResolveInferencePath(91 * 60, useSlice: false);
        Assert.Equal(MeetingInferencePath.Rejected, path);
        Assert.Contains("90 分钟", reason);
        Assert.Equal(MeetingInferencePath.FullAnalysis, MeetingSlicePolicy.ResolveInferencePath(90 * 60, useSlice: false).Path);
        Assert.Equal(MeetingInferencePath.Slice, MeetingSlicePolicy.ResolveInferencePath(91 * 60, useSlice: true).Path);

        // Adaptive choice with the CPU tier: at the slice cap one pass, past it slices, past the total cap refused.
        Assert.Equal(MeetingInferencePath.FullAnalysis, MeetingSlicePolicy.ResolveInferencePath(600, cpu.SliceCapMinutes, cpu.MeetingMaxTotalMinutes).Path);
        Assert.Equal(MeetingInferencePath.Slice, MeetingSlicePolicy.ResolveInferencePath(601, cpu.SliceCapMinutes, cpu.MeetingMaxTotalMinutes).Path);
        var (capPath, capReason) = MeetingSlicePolicy.ResolveInferencePath(241 * 60, cpu.SliceCapMinutes, cpu.MeetingMaxTotalMinutes);
        Assert.Equal(MeetingInferencePath.Rejected, capPath);
        Assert.Contains("240 分钟", capReason);
        // A non-positive total cap falls back to 3 hours.
        Assert.Equal(MeetingInferencePath.Rejected, MeetingSlicePolicy.ResolveInferencePath(181 * 60, 10, 0).Path);

        // Too little free memory refuses the task before any path is chosen.
        var low = GpuDetector.ResolveAdaptiveSliceCap("cpu", 0, 100);
        Assert.False(low.IsAllowed);
        Assert.Contains("100 MB", low.RejectReason);
    }

    [Fact]
    public void First_slice_max_below_the_regular_target_cuts_the_first_slice_at_that_max()
    {
        var tracker = new MeetingSliceBoundaryTracker(sliceTargetSeconds: 180, sliceMaxSeconds: 300, firstSliceMaxSeconds: 60);
        for (var s = 0; s < 400; s++) tracker.Feed(16000, isSilence: false);
        Assert.Equal(new long[] { 60 * 16000, 360 * 16000 }, tracker.Boundaries);
    }

    [Fact]
    public void Merge_keeps_a_longer_later_segment_around_a_short_earlier_one_and_drops_a_repeat()
    {
        // Slice 0 is 0-60 s, slice 1 is 55-120 s; "好的" (58-59 s) lies inside slice 1's longer 57.5-64 s
        // sentence, while slice 1's own "好的" repeats it.
        var first = new MeetingSliceRange(0, 0, 60 * 16_000);
        var second = new MeetingSliceRange(1, 55 * 16_000, 120 * 16_000);
        var merged = MeetingTranscriptMerger.Merge(new (MeetingSliceRange, IReadOnlyList<MergedMeetingSegment>)[]
        {
            (first, MeetingTranscriptMerger.Rebase(first, [new RawSegment(10, 20, "S01", "开场"), new RawSegment(58, 59, "S02", "好的")])),
            (second, MeetingTranscriptMerger.Rebase(second, [new RawSegment(2.5, 9, "S01", "好的我们接着说"), new RawSegment(3.05, 4, "S02", "好的")])),
        });
        Assert.Equal(new[] { "开场", "好的我们接着说", "好的" }, merged.Select(s => s.Text));
    }

    [Fact]
    public async Task Meeting_recording_cap_follows_the_device_mode()
    {
        var limits = JsonDocument.Parse(await fx.Http.GetStringAsync("/api/system/recording-limits")).RootElement;
        Assert.Equal("cpu", limits.GetProperty("device_mode").GetString());
        Assert.Equal(60, limits.GetProperty("meeting_max_minutes").GetInt32());
        Assert.Equal(180 * 60, MeetingSlicePolicy.ResolveMeetingCapSeconds(60, "gpu"));
        Assert.Equal(240 * 60, MeetingSlicePolicy.ResolveMeetingCapSeconds(240, null));
        // A meeting-record start sets the recorder's cap from the device mode before it tries the
        // microphone (Windows only: here it answers an error, the cap stays set).
        if (OperatingSystem.IsWindows()) return;
        using var start = await fx.Http.PostAsync("/api/meeting-record/start",
            new StringContent("{\"topic\":\"t\"}", System.Text.Encoding.UTF8, "application/json"));
        Assert.False(start.IsSuccessStatusCode);
        var rec = JsonDocument.Parse(await fx.Http.GetStringAsync("/api/meeting-record/status")).RootElement;
        Assert.Equal(3600, rec.GetProperty("max_seconds").GetInt32());
    }

    [Fact]
    public async Task Call_and_requirement_audio_is_kept_in_their_folders()
    {
        var wav = Speech.Write(fx.TempWav("phone.wav"), 8, (1, 5, 120));
        var (s1, call) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "call"));
        var (s2, req) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "requirement"), ("title", "需求评审"));
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (s1, s2));
        Assert.True(File.Exists(Path.Combine(fx.Service.Store.CallsDir, TaskId(call) + "_phone.wav")));
        Assert.True(File.Exists(Path.Combine(fx.Service.Store.MeetingsDir, TaskId(req) + "_phone.wav")));
        var recCall = JsonDocument.Parse(await fx.Http.GetStringAsync($"/api/records/{TaskId(call)}")).RootElement.GetProperty("recording");
        var recReq = JsonDocument.Parse(await fx.Http.GetStringAsync($"/api/records/{TaskId(req)}")).RootElement.GetProperty("recording");
        Assert.Equal(("call", "requirement"), (recCall.GetProperty("record_mode").GetString(), recReq.GetProperty("record_mode").GetString()));
    }

    [Fact]
    public async Task Ambient_clips_without_enough_speech_are_skipped_and_deleted()
    {
        // Silence fails the energy check before transcription; 66 bursts of 0.16 s pass it (10.6 s
        // active) but are too short for the engine to hear, so they fail the check after it.
        var silence = Speech.Write(fx.TempWav("amb-silence.wav"), 20);
        var bursts = Speech.Write(fx.TempWav("amb-bursts.wav"), 33.5,
            Enumerable.Range(0, 66).Select(i => (0.5 + i * 0.5, 0.16, 120.0)).ToArray());
        foreach (var (wav, why) in new[] { (silence, "活跃能量"), (bursts, "有效识别文字为 0") })
        {
            var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "ambient"), ("async", "true"));
            Assert.Equal(HttpStatusCode.Accepted, status);
            var id = JsonDocument.Parse(body).RootElement.GetProperty("id").GetString()!;
            var task = await fx.WaitTaskAsync(id);
            // The task is published as done before the ambient check rewrites its stage.
            for (var i = 0; i < 50 && !task.GetProperty("stage").GetString()!.Contains("已跳过"); i++)
            {
                await Task.Delay(100);
                task = await fx.WaitTaskAsync(id);
            }
            Assert.Equal("done", task.GetProperty("status").GetString());
            Assert.Contains("已跳过无效切片", task.GetProperty("stage").GetString());
            Assert.Contains(why, task.GetProperty("stage").GetString());
            Assert.Empty(Directory.GetFiles(fx.Service.Store.UploadsDir, id + "*"));
            using var rec = await fx.Http.GetAsync($"/api/records/{id}");
            Assert.Equal(HttpStatusCode.NotFound, rec.StatusCode);
        }
    }

    [Fact]
    public async Task Ambient_clip_with_enough_speech_is_stored()
    {
        var wav = Speech.Write(fx.TempWav("amb-speech.wav"), 20, (1, 6, 120), (8, 6, 220));
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "ambient"));
        Assert.Equal(HttpStatusCode.OK, status);
        var rec = JsonDocument.Parse(await fx.Http.GetStringAsync($"/api/records/{TaskId(body)}")).RootElement;
        Assert.Equal(2, rec.GetProperty("segments").GetArrayLength());
        Assert.True(File.Exists(rec.GetProperty("recording").GetProperty("audio_path").GetString()));
    }
}
