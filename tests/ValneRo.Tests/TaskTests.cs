/*
 * End-to-end tests for the transcription service, driven over HTTP and through the service object
 * held by the shared fixture. Each test builds synthetic WAVs whose tones map to known speakers,
 * uploads them in sync, async, raw-body or queue form, and checks the returned sentences,
 * millisecond times and task states. Several tests first submit a long WAV to keep the worker
 * busy, so later uploads stay queued and can be cancelled, deduplicated or retried. They then
 * cancel or delete that long task so the queue can move on. Tests that create tasks delete them at
 * the end, some in finally blocks, because every test shares one store and queue.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ValneRo.Backend;
using ValneRo.Transcript;
using Xunit;

namespace ValneRo.Tests;

/// <summary>
/// xUnit runs tests in the same collection one after another and shares the fixture between them,
/// so these tests never race on the one queue and store.
/// </summary>
[Collection("service")]
public sealed class TaskTests(ServiceFixture fx)
{
    // 120 Hz reads as S02 and 220 Hz as S03 in the engine stand-in.
    private string WavA() => Speech.Write(fx.TempWav("task_a.wav"), 6, (0.5, 1.5, 120), (3, 2, 220));
    /// <summary>
    /// Speech.Write takes a path, a total length in seconds, then (start seconds, length seconds,
    /// Hz) tones; this WAV puts the 220 Hz voice first, so its speakers come back in the reverse
    /// order of WavA.
    /// </summary>
    private string WavB() => Speech.Write(fx.TempWav("task_b.wav"), 5, (0.3, 1.2, 220), (2.5, 1.8, 120));
    /// <summary>
    /// Sixty 2.5 s tones, one every 4 s, alternating voices over 240 s. Tests submit it first so
    /// that it occupies the worker and the tasks that follow it are still "queued" when inspected.
    /// </summary>
    private string LongWav(string name) =>
        Speech.Write(fx.TempWav(name), 240, Enumerable.Range(0, 60).Select(i => (i * 4 + 0.5, 2.5, i % 2 == 0 ? 120.0 : 220.0)).ToArray());

    private static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement;
    /// <summary>
    /// GetProperty throws if the body has no "id", so a failed upload shows up as an exception here
    /// rather than as a later assertion.
    /// </summary>
    private static string Id(string body) => Json(body).GetProperty("id").GetString()!;

    /// <summary>
    /// Reads one task record; later checks rely on it carrying "status", "result", "error" and
    /// "finished_at".
    /// </summary>
    private async Task<JsonElement> GetTask(string id) => Json(await fx.Http.GetStringAsync($"/v1/tasks/{id}"));

    [Fact]
    public async Task Two_wavs_come_back_as_text_json_and_verbose_json()
    {
        // Both WAVs are rewritten at fixed temp paths on each call, so repeated uploads have the
        // same name and size.
        var a = WavA();
        var b = WavB();

        // verbose_json returns sentence times in milliseconds: the tone (0.5, 1.5) becomes start
        // 500 and end 0.5 + 1.5 = 2.0 s, so 2000.
        var verbose = await fx.UploadAsync("/v1/audio/transcriptions", a, ("response_format", "verbose_json"));
        Assert.Equal(HttpStatusCode.OK, verbose.Status);
        var v = Json(verbose.Body);
        var s = v.GetProperty("sentence_info");
        Assert.Equal(2, s.GetArrayLength());
        Assert.Equal(("S02", 500L, 2000L), (s[0].GetProperty("spk").GetString(), s[0].GetProperty("start").GetInt64(), s[0].GetProperty("end").GetInt64()));
        Assert.Equal(("S03", 3000L, 5000L), (s[1].GetProperty("spk").GetString(), s[1].GetProperty("start").GetInt64(), s[1].GetProperty("end").GetInt64()));
        // The top-level text must be the sentence texts joined by a single space, in sentence
        // order.
        var joined = s[0].GetProperty("text").GetString() + " " + s[1].GetProperty("text").GetString();
        Assert.Equal(joined, v.GetProperty("text").GetString());
        // Duration stays in seconds, as the length given to Speech.Write.
        Assert.Equal(6.0, v.GetProperty("duration").GetDouble());

        // The "text" format answers with the bare string rather than JSON.
        var text = await fx.UploadAsync("/v1/tasks", a, ("response_format", "text"));
        Assert.Equal(joined, text.Body);

        var json = await fx.UploadAsync("/v1/tasks", b, ("response_format", "json"));
        var jb = Json(json.Body);
        // The "json" format holds exactly one property, "text".
        Assert.Equal(["text"], jb.EnumerateObject().Select(p => p.Name));
        Assert.False(string.IsNullOrWhiteSpace(jb.GetProperty("text").GetString()));
        // The other WAV has its voices the other way round.
        var vb = Json((await fx.UploadAsync("/v1/tasks", b)).Body).GetProperty("sentence_info");
        Assert.Equal(["S03", "S02"], vb.EnumerateArray().Select(x => x.GetProperty("spk").GetString()));
        Assert.Equal(jb.GetProperty("text").GetString(), string.Join(" ", vb.EnumerateArray().Select(x => x.GetProperty("text").GetString())));
    }

    [Fact]
    public async Task Async_upload_answers_202_and_is_polled_to_done()
    {
        // With async set, the upload returns at once with 202 and a poll path instead of the
        // result.
        var (status, body) = await fx.UploadAsync("/v1/tasks", WavB(), ("async", "1"), ("title", "task-async"));
        Assert.Equal(HttpStatusCode.Accepted, status);
        var id = Id(body);
        Assert.Equal($"/v1/tasks/{id}", Json(body).GetProperty("poll").GetString());
        var done = await fx.WaitTaskAsync(id);
        Assert.Equal("done", done.GetProperty("status").GetString());
        // size_bytes must equal the uploaded file's length on disk.
        Assert.Equal(new FileInfo(fx.TempWav("task_b.wav")).Length, done.GetProperty("size_bytes").GetInt64());
        Assert.Equal(2, done.GetProperty("result").GetProperty("sentence_info").GetArrayLength());
    }

    [Fact]
    public async Task Raw_body_upload_and_refusals()
    {
        var b = WavB();
        // Sends the WAV as the whole request body rather than as a multipart form.
        using var raw = new ByteArrayContent(File.ReadAllBytes(b));
        raw.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        using var req = new HttpRequestMessage(HttpMethod.Post, "/v1/audio/transcriptions") { Content = raw };
        // Without a multipart file name, the task's filename is taken from this header, as the
        // listing check below shows.
        req.Headers.Add("X-File-Name", "task_raw.wav");
        using var resp = await fx.Http.SendAsync(req);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        var r = Json(await resp.Content.ReadAsStringAsync());
        Assert.Equal(2, r.GetProperty("sentence_info").GetArrayLength());
        // The sync answer includes task_id, so the finished task can be looked up afterwards.
        var listed = Json(await fx.Http.GetStringAsync($"/v1/tasks/{r.GetProperty("task_id").GetString()}"));
        Assert.Equal("task_raw.wav", listed.GetProperty("filename").GetString());

        // No file part.
        using var noFile = new MultipartFormDataContent { { new StringContent("text"), "response_format" } };
        using var nf = await fx.Http.PostAsync("/v1/tasks", noFile);
        Assert.Equal(HttpStatusCode.BadRequest, nf.StatusCode);
        // Unknown response_format.
        var (fmtStatus, fmtBody) = await fx.UploadAsync("/v1/tasks", b, ("response_format", "srt"));
        Assert.Equal(HttpStatusCode.BadRequest, fmtStatus);
        Assert.Contains("response_format", fmtBody);
        // Hotwords on a backend without them.
        var (hwStatus, hwBody) = await fx.UploadAsync("/v1/tasks", b, ("hotwords", "甲,乙"));
        Assert.Equal((HttpStatusCode)501, hwStatus);
        Assert.Contains("hotwords_unsupported", hwBody);
    }

    [Fact]
    public async Task Queued_task_is_reused_cancelled_retried_and_deleted()
    {
        // The long task is submitted async first and deleted in the finally block.
        var longId = Id((await fx.UploadAsync("/v1/tasks", LongWav("task_long1.wav"), ("async", "1"))).Body);
        try
        {
            var a = WavA();
            // A random suffix makes the title unique, so the keyword search below finds only this
            // task.
            var title = "task-cancel-" + Guid.NewGuid().ToString("N")[..6];
            // Not awaited: this sync upload stays pending until its task ends, which lets the test
            // check how a waiting client is answered on cancel.
            var waiting = fx.UploadAsync("/v1/tasks", a, ("title", title));
            string? id = null;
            // Polls the list up to 100 times 50 ms apart, about 5 s, until the sync upload's task
            // appears.
            for (var i = 0; i < 100 && id == null; i++)
            {
                var list = Json(await fx.Http.GetStringAsync($"/v1/tasks?q={title}")).GetProperty("items");
                if (list.GetArrayLength() > 0) id = list[0].GetProperty("id").GetString();
                else await Task.Delay(50);
            }
            Assert.NotNull(id);
            Assert.Equal("queued", (await GetTask(id!)).GetProperty("status").GetString());

            // The same upload again reuses the active task.
            var dup = await fx.UploadAsync("/v1/tasks", a, ("title", title), ("async", "1"));
            Assert.Equal(id, Id(dup.Body));
            // Without a title the duplicate is still matched, by file name and size.
            var dupByNameAndSize = await fx.UploadAsync("/v1/tasks", a, ("async", "1"));
            Assert.Equal(id, Id(dupByNameAndSize.Body));

            using (var c = await fx.Http.PostAsync($"/v1/tasks/{id}/cancel", null))
                Assert.Equal(HttpStatusCode.OK, c.StatusCode);
            // The client waiting on it is answered at once, not when the queue reaches the task.
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(3000)));
            var (waitStatus, waitBody) = await waiting;
            Assert.Equal(HttpStatusCode.Conflict, waitStatus);
            Assert.Contains("task_canceled", waitBody);
            Assert.Equal("canceled", (await GetTask(id!)).GetProperty("status").GetString());
            // A task that is already canceled cannot be cancelled again.
            using (var again = await fx.Http.PostAsync($"/v1/tasks/{id}/cancel", null))
                Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

            // The queue still holds the cancelled copy: the retried task must run once only.
            var runs = new System.Collections.Concurrent.ConcurrentDictionary<DateTime, bool>();
            EventHandler<ValneRo.Queue.TaskInfo> count = (_, t) => { if (t.ID == id && t.StartedAt is { } s) runs[s] = true; };
            fx.Service.Store.TaskChanged += count;
            // Retry puts the canceled task back to "queued"; a second retry while queued is
            // refused with 400.
            using (var rt = await fx.Http.PostAsync($"/v1/tasks/{id}/retry", null))
                Assert.Equal("queued", Json(await rt.Content.ReadAsStringAsync()).GetProperty("task").GetProperty("status").GetString());
            using (var rt2 = await fx.Http.PostAsync($"/v1/tasks/{id}/retry", null))
                Assert.Equal(HttpStatusCode.BadRequest, rt2.StatusCode);
            // Cancelling the long task frees the worker so the retried task can run.
            await fx.Http.PostAsync($"/v1/tasks/{longId}/cancel", null);

            var done = await fx.WaitTaskAsync(id!);
            Assert.Equal("done", done.GetProperty("status").GetString());
            // Leaves time for a second, unwanted run to start and register before the handler is
            // removed.
            await Task.Delay(1500);
            fx.Service.Store.TaskChanged -= count;
            Assert.Single(runs);

            // Deleting removes the task record, its JSON in OutDir and every upload file whose
            // name starts with the id.
            using (var del = await fx.Http.DeleteAsync($"/v1/tasks/{id}"))
                Assert.Equal(HttpStatusCode.OK, del.StatusCode);
            using (var gone = await fx.Http.GetAsync($"/v1/tasks/{id}"))
                Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
            Assert.False(File.Exists(Path.Combine(fx.Service.Store.OutDir, id + ".json")));
            Assert.Empty(Directory.EnumerateFiles(fx.Service.Store.UploadsDir, id + "*"));
        }
        finally
        {
            await fx.Http.DeleteAsync($"/v1/tasks/{longId}");
        }
    }

    [Fact]
    public async Task Retry_failed_requeues_a_failed_task()
    {
        var bad = fx.TempWav("task_bad.wav");
        // Text saved under a .wav name, so transcription fails and the task ends as failed.
        File.WriteAllText(bad, "this is not audio");
        var title = "task-bad-" + Guid.NewGuid().ToString("N")[..6];
        var (status, body) = await fx.UploadAsync("/v1/tasks", bad, ("title", title));
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("transcription_failed", body);
        // The sync error answer carries no id, so the task is found in the store by its unique
        // title.
        var id = fx.Service.Store.List().First(t => t.Title == title).ID;
        var first = (await GetTask(id)).GetProperty("finished_at").GetString();

        // With the queue full, the single, batch and service retries leave every task as it was.
        var longId = fx.Service.SubmitFile(LongWav("task_long3.wav")).ID;
        try
        {
            while (fx.Service.Store.Get(longId)!.Snapshot().Status == "queued") await Task.Delay(50);
            // Submit returns false once the queue is full; deleted filler entries fill every free
            // slot.
            while (fx.Service.Queue.Submit(new ValneRo.Queue.TaskEntry("filler", 0, "x") { IsDeleted = true })) { }
            // With no slot left, single retry gives 429, the batch endpoint reports the full queue
            // in its body, and the service call throws; the failed task must stay failed and
            // nothing may be left queued.
            using (var full = await fx.Http.PostAsync($"/v1/tasks/{id}/retry", null))
                Assert.Equal(HttpStatusCode.TooManyRequests, full.StatusCode);
            using (var batch = await fx.Http.PostAsync("/v1/tasks/retry-failed", null))
                Assert.Contains("队列已满", await batch.Content.ReadAsStringAsync());
            Assert.Throws<InvalidOperationException>(() => fx.Service.RetryTask(id));
            Assert.Equal("failed", (await GetTask(id)).GetProperty("status").GetString());
            Assert.DoesNotContain(fx.Service.Store.List(), t => t.Status == "queued");
        }
        finally
        {
            // Deleting the long task and waiting for Pending to reach zero lets the fillers drain
            // before the next retry needs a slot.
            fx.Service.Store.Delete(longId);
            while (fx.Service.Queue.Pending > 0) await Task.Delay(50);
        }

        using var resp = await fx.Http.PostAsync("/v1/tasks/retry-failed", null);
        var r = Json(await resp.Content.ReadAsStringAsync());
        // At least one, since failed tasks left by other tests may be resubmitted too.
        Assert.True(r.GetProperty("resubmitted").GetInt32() >= 1);
        var again = await fx.WaitTaskAsync(id);
        Assert.Equal("failed", again.GetProperty("status").GetString());
        // The same bad file fails again, but a new finished_at proves the task really ran a second
        // time.
        Assert.NotEqual(first, again.GetProperty("finished_at").GetString());
        Assert.Contains(id, (await fx.Http.GetStringAsync("/v1/tasks?status=failed")));
        await fx.Http.DeleteAsync($"/v1/tasks/{id}");
    }

    [Fact]
    public async Task Export_holds_the_sentences()
    {
        var (_, body) = await fx.UploadAsync("/v1/tasks", WavA(), ("title", "task-export-" + Guid.NewGuid().ToString("N")[..6]));
        var id = Json(body).GetProperty("task_id").GetString();

        using var srt = await fx.Http.GetAsync($"/v1/tasks/{id}/export?format=srt");
        Assert.Equal("attachment", srt.Content.Headers.ContentDisposition!.DispositionType);
        var srtText = await srt.Content.ReadAsStringAsync();
        // SRT uses 1-based cue numbers, HH:MM:SS,mmm times and a [speaker] prefix; 500 ms becomes
        // 00:00:00,500.
        Assert.StartsWith("1\n00:00:00,500 --> 00:00:02,000\n[S02] ", srtText);
        Assert.Contains("2\n00:00:03,000 --> 00:00:05,000\n[S03] ", srtText);

        var txt = await fx.Http.GetStringAsync($"/v1/tasks/{id}/export?format=txt");
        // The txt export puts a [speaker] line, then mm:ss, two spaces and the text, with blank
        // lines between speaker blocks; 3000 ms prints as 00:03.
        Assert.Matches(@"\[S02\]\n00:00  \S.*\n\n\n\[S03\]\n00:03  \S", txt);
        // The raw export writes start times in seconds with two decimals: 500 ms is [0.50].
        Assert.Contains("[0.50] [S02]", await fx.Http.GetStringAsync($"/v1/tasks/{id}/export?format=raw"));
        Assert.Equal(2, Json(await fx.Http.GetStringAsync($"/v1/tasks/{id}/export?format=json")).GetProperty("sentence_info").GetArrayLength());

        // Format names are matched case-sensitively, so "SRT" is refused.
        using var bad = await fx.Http.GetAsync($"/v1/tasks/{id}/export?format=SRT");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // An unknown task gives 404 even with no format given.
        using var missing = await fx.Http.GetAsync("/v1/tasks/no-such-task/export");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Queue_upload_creates_a_task_that_runs()
    {
        // The queue upload endpoint takes a multipart form with mode, title and a file part named
        // "file".
        using var form = new MultipartFormDataContent
        {
            { new StringContent("meeting"), "mode" },
            { new StringContent("task-queue-upload"), "title" },
            { new ByteArrayContent(File.ReadAllBytes(WavB())), "file", "task_q.wav" },
        };
        using var resp = await fx.Http.PostAsync("/api/queue/upload", form);
        var r = Json(await resp.Content.ReadAsStringAsync());
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal("task_q.wav", r.GetProperty("file_name").GetString());
        var done = await fx.WaitTaskAsync(r.GetProperty("task_id").GetString()!);
        Assert.Equal("done", done.GetProperty("status").GetString());
        Assert.Equal("meeting", done.GetProperty("mode").GetString());
        Assert.Equal(2, done.GetProperty("result").GetProperty("sentence_info").GetArrayLength());
        // A meeting-mode task keeps its stored copy in MeetingsDir under the name given by
        // StoredName.
        Assert.True(File.Exists(Path.Combine(fx.Service.Store.MeetingsDir, fx.Service.Store.Get(r.GetProperty("task_id").GetString()!)!.StoredName())));

        using var noFile = new MultipartFormDataContent { { new StringContent("x"), "title" } };
        using var nf = await fx.Http.PostAsync("/api/queue/upload", noFile);
        Assert.Equal(HttpStatusCode.BadRequest, nf.StatusCode);
    }

    [Fact]
    public async Task Task_list_filters_by_mode_status_and_keyword()
    {
        var tag = "task-filter-" + Guid.NewGuid().ToString("N")[..6];
        // Both tasks share one unique tag, so every query below sees only these two.
        var meeting = Id((await fx.UploadAsync("/v1/tasks", WavB(), ("async", "1"), ("mode", "meeting"), ("title", tag + "-m"))).Body);
        var file = Id((await fx.UploadAsync("/v1/tasks", WavA(), ("async", "1"), ("title", tag + "-f"))).Body);
        await fx.WaitTaskAsync(meeting);
        await fx.WaitTaskAsync(file);

        async Task<string[]> Ids(string query)
        {
            var d = Json(await fx.Http.GetStringAsync("/v1/tasks?" + query));
            return d.GetProperty("items").EnumerateArray().Select(t => t.GetProperty("id").GetString()!).ToArray();
        }
        // The later-created task comes first in the listing.
        Assert.Equal(new[] { file, meeting }, await Ids($"q={tag}"));
        Assert.Equal(new[] { meeting }, await Ids($"q={tag}&mode=meeting"));
        // A task uploaded through /v1/tasks without a mode is listed under mode=upload.
        Assert.Equal(new[] { file }, await Ids($"q={tag}&mode=upload"));
        // Status filtering ignores case: DONE matches "done".
        Assert.Equal(new[] { file, meeting }, await Ids($"q={tag}&status=DONE"));
        Assert.Empty(await Ids($"q={tag}&status=failed"));
        var all = Json(await fx.Http.GetStringAsync($"/v1/tasks?q={tag}"));
        Assert.True(all.GetProperty("all").GetInt32() >= 2);
        // List items carry a null result; the full result is only in the single-task view.
        Assert.Equal(JsonValueKind.Null, all.GetProperty("items")[0].GetProperty("result").ValueKind);
    }

    [Fact]
    public async Task Task_list_survives_a_restart_and_interrupted_tasks_are_failed()
    {
        var (_, body) = await fx.UploadAsync("/v1/tasks", WavA(), ("title", "task-restart-" + Guid.NewGuid().ToString("N")[..6]));
        var doneId = Json(body).GetProperty("task_id").GetString()!;
        var outDir = fx.Service.Store.OutDir;
        // A made-up id with a random suffix so it cannot clash with a real task.
        var interrupted = "20200101-000000-task" + Guid.NewGuid().ToString("N")[..4];
        await fx.StopServiceAsync();
        try
        {
            // What a process stopped mid-run leaves behind.
            File.WriteAllText(Path.Combine(outDir, interrupted + ".json"),
                $$"""{"id":"{{interrupted}}","filename":"x.wav","status":"running","created_at":"2020-01-01T00:00:00"}""");
        }
        finally
        {
            // Restarting in finally keeps the shared service up for later tests even if writing
            // the file fails.
            await fx.StartServiceAsync();
        }
        // The finished task, its result and its export must all come back from disk after the
        // restart.
        var done = await GetTask(doneId);
        Assert.Equal("done", done.GetProperty("status").GetString());
        Assert.Equal(2, done.GetProperty("result").GetProperty("sentence_info").GetArrayLength());
        Assert.Contains("[S03]", await fx.Http.GetStringAsync($"/v1/tasks/{doneId}/export?format=srt"));
        var failed = await GetTask(interrupted);
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        // On start-up an interrupted running task is marked failed with this fixed error text.
        Assert.Equal("服务重启，任务中断", failed.GetProperty("error").GetString());
        await fx.Http.DeleteAsync($"/v1/tasks/{interrupted}");
    }

    [Fact]
    public async Task Service_calls_submit_cancel_and_retry()
    {
        // The long task keeps the worker busy so the next submission stays queued.
        var longInfo = fx.Service.SubmitFile(LongWav("task_long2.wav"));
        try
        {
            // SubmitFile files it as ambient: over 10 s of speech keeps it.
            var wav = Speech.Write(fx.TempWav("task_svc.wav"), 14, (0.5, 6, 120), (7.5, 6, 220));
            var info = fx.Service.SubmitFile(wav);
            Assert.Equal("queued", info.Status);

            // CancelTask returns true on a queued task and completes its Done task at once; on a
            // canceled task it returns false.
            Assert.True(fx.Service.CancelTask(info.ID));
            Assert.True(fx.Service.Store.Get(info.ID)!.Done.Task.IsCompleted);
            Assert.Equal("canceled", (await GetTask(info.ID)).GetProperty("status").GetString());
            Assert.False(fx.Service.CancelTask(info.ID));

            // RetryTask returns the requeued info; retrying it again while queued throws.
            Assert.Equal("queued", fx.Service.RetryTask(info.ID).Status);
            Assert.Throws<InvalidOperationException>(() => fx.Service.RetryTask(info.ID));
            fx.Service.CancelTask(longInfo.ID);
            var done = await fx.WaitTaskAsync(info.ID);
            Assert.Equal("done", done.GetProperty("status").GetString());
            // The two 6 s tones give 12 s of speech, over the 10 s limit, so the ambient task is
            // kept and runs to done.
            Assert.Equal("ambient", done.GetProperty("mode").GetString());
            Assert.Equal(2, done.GetProperty("result").GetProperty("sentence_info").GetArrayLength());
            fx.Service.Store.Delete(info.ID);

            // Service calls report problems by exception: hotwords give InvalidOperationException,
            // a missing file FileNotFoundException, an unknown id on retry KeyNotFoundException;
            // CancelTask just returns false.
            Assert.Throws<InvalidOperationException>(() => fx.Service.SubmitFile(wav, hotwords: "甲"));
            Assert.Throws<FileNotFoundException>(() => fx.Service.SubmitFile(fx.TempWav("task_none.wav")));
            Assert.Throws<KeyNotFoundException>(() => fx.Service.RetryTask("no-such-task"));
            Assert.False(fx.Service.CancelTask("no-such-task"));
        }
        finally
        {
            fx.Service.Store.Delete(longInfo.ID);
        }
    }

    [Fact]
    public void Builder_reads_tagged_transcripts()
    {
        // The last argument is the audio length in seconds; the untagged fallback below turns 9
        // into an end of 9000 ms.
        var meta = new TranscriptionMeta("t1", "m", "b", "", 9);
        // Whitespace between the start tag and the speaker tag, none, and a speaker-only continuation.
        var t = TranscriptionBuilder.Build(new BackendResult { RawText = "[0.40]  [S01] 你好 [1.70]\n[2.00][S02]世界[3.30] [S01] 再见 [4.00]" }, meta);
        Assert.Equal(
            new[] { ("S01", 400L, 1700L, "你好"), ("S02", 2000L, 3300L, "世界"), ("S01", 3300L, 4000L, "再见") },
            t.SentenceInfo!.Select(s => (s.Spk, s.Start, s.End, s.Text)).ToArray());
        // Timestamp holds one [start, end] pair per sentence, here 0.40 s and 1.70 s as 400 and
        // 1700.
        Assert.Equal(new long[] { 400, 1700 }, t.Timestamp![0]);
        Assert.Equal(9, t.Duration);

        // Untagged output falls back to one sentence over the whole audio.
        var plain = TranscriptionBuilder.Build(new BackendResult { RawText = "只有文字" }, meta);
        // Text with no tags becomes one S01 sentence from 0 to the full duration in milliseconds.
        Assert.Equal(("S01", 0L, 9000L, "只有文字"), plain.SentenceInfo!.Select(s => (s.Spk, s.Start, s.End, s.Text)).Single());
        // Nothing at all gives an empty text.
        Assert.Equal("", TranscriptionBuilder.Build(new BackendResult(), meta).Text);
    }
}
