/*
 * Turns pending ambient recording slices into daily digests and, when a rule matches, experience
 * documents. ConsolidatePendingAsync takes a non-blocking lock so only one run proceeds at a time.
 * It groups pending recordings by user and then by calendar day, marks blank or noise-only slices
 * as skipped, and builds segment lists for the rest. BuildVolumeChunks packs those segments into
 * text volumes of at most MaxChunkChars characters, and each volume is sent to the LLM for a
 * digest that is saved both to file and to the repository. Each day's slices are then marked
 * aggregated or failed, and an index rebuild is started in the background.
 */
using System.Text;
using System.Text.Json.Serialization;
using ValneRo.App;
using ValneRo.Config;
using ValneRo.Llm;

namespace ValneRo.Memory;

/// <summary>
/// Counters accumulate across every user and day of one run; Success stays true unless the run is
/// refused or some day throws.
/// </summary>
public sealed class AmbientConsolidationResult
{
    [JsonPropertyName("success")] public bool Success { get; set; } = true;
    [JsonPropertyName("in_progress")] public bool InProgress { get; set; }
    [JsonPropertyName("processed_days")] public List<string> ProcessedDays { get; set; } = new();
    [JsonPropertyName("aggregated_count")] public int AggregatedCount { get; set; }
    [JsonPropertyName("skipped_empty_count")] public int SkippedEmptyCount { get; set; }
    [JsonPropertyName("generated_digests")] public int GeneratedDigests { get; set; }
    [JsonPropertyName("generated_docs")] public int GeneratedDocs { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

public sealed class AmbientMemoryConsolidator
{
    private readonly MemoryRepository _repo;
    private readonly MemoryFileManager _files;
    private readonly LlmClient _llm;
    private readonly ServerConfig _cfg;
    /// <summary>
    /// Single-slot semaphore that is only ever taken with a zero timeout; IsConsolidating reads its
    /// count.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Upper bound on characters per volume; a single line longer than this still becomes its own
    /// volume, because a split only happens when the buffer already holds text.
    /// </summary>
    public const int MaxChunkChars = 64000;

    public AmbientMemoryConsolidator(MemoryRepository repo, MemoryFileManager files, LlmClient llm, ServerConfig cfg)
    {
        _repo = repo;
        _files = files;
        _llm = llm;
        _cfg = cfg;
    }

    /// <summary>
    /// A momentary read: a run may start or finish right after it returns.
    /// </summary>
    public bool IsConsolidating => _lock.CurrentCount == 0;

    public async Task<AmbientConsolidationResult> ConsolidatePendingAsync(string? userId = null, CancellationToken ct = default)
    {
        // Zero timeout, so a second caller gets an InProgress result immediately instead of
        // queueing behind the running one.
        if (!await _lock.WaitAsync(0, ct))
        {
            return new AmbientConsolidationResult { Success = false, InProgress = true, Message = "记忆聚合正在执行中，请稍候…" };
        }

        try
        {
            // Checked inside the try so the finally still releases the lock on this early return.
            if (_cfg.Llm?.Enabled != true || _llm == null)
            {
                return new AmbientConsolidationResult { Success = false, Message = "大模型服务未启用或未配置，无法执行提炼" };
            }

            var pendings = await _repo.GetPendingAmbientRecordingsAsync(userId);
            if (pendings.Count == 0)
            {
                return new AmbientConsolidationResult { Success = true, Message = "暂无待聚合的随身录音切片" };
            }

            var result = new AmbientConsolidationResult();

            // Blank user ids fall into the user_default bucket and other ids are trimmed, so " a"
            // and "a" are consolidated together.
            var recByUser = pendings.GroupBy(r => string.IsNullOrWhiteSpace(r.UserId) ? "user_default" : r.UserId.Trim());
            foreach (var userGroup in recByUser)
            {
                var curUserId = userGroup.Key;
                // The yyyy-MM-dd key sorts as a string in chronological order, so days are handled
                // oldest first.
                var byDate = userGroup.GroupBy(r => r.CreatedAt.ToString("yyyy-MM-dd")).OrderBy(g => g.Key).ToList();
                foreach (var group in byDate)
                {
                    var date = group.Key;
                    var recs = group.OrderBy(r => r.CreatedAt).ToList();
                    
                    var emptyIds = new List<string>();
                    var validRecordings = new List<RecordingRecord>();
                    foreach (var r in recs)
                    {
                        // FullText is preferred over RawText; the same choice is made again when
                        // building synthetic segments.
                        var text = (!string.IsNullOrWhiteSpace(r.FullText) ? r.FullText : r.RawText ?? "").Trim();
                        var isBlank = text.Contains("[BLANK_AUDIO]", StringComparison.OrdinalIgnoreCase) || text.Contains("[空白音频]");
                        // A slice counts as empty when nothing but whitespace and punctuation
                        // remains, or when a blank-audio marker appears anywhere in it; for
                        // example ". , !" or "hello [BLANK_AUDIO]" are both skipped.
                        if (string.IsNullOrWhiteSpace(text) || text.Count(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)) == 0 || isBlank)
                        {
                            emptyIds.Add(r.Id);
                        }
                        else
                        {
                            validRecordings.Add(r);
                        }
                    }

                    if (emptyIds.Count > 0)
                    {
                        await _repo.MarkRecordingsMemoryStatusAsync(emptyIds, "skipped_empty");
                        result.SkippedEmptyCount += emptyIds.Count;
                        AppLog.Log($"[AmbientConsolidator] 日期 {date} 用户 {curUserId} 自动跳过 {emptyIds.Count} 个空白噪音切片");
                    }

                    // A day whose slices were all empty still counts as processed.
                    if (validRecordings.Count == 0)
                    {
                        result.ProcessedDays.Add(date);
                        continue;
                    }

                    var details = new List<RecordingDetail>();
                    foreach (var rec in validRecordings)
                    {
                        var detail = await _repo.GetRecordingDetailAsync(rec.Id);
                        var recText = !string.IsNullOrWhiteSpace(rec.FullText) ? rec.FullText : rec.RawText;
                        // Recordings without stored segments get one synthetic segment covering
                        // the whole recording so they pass through the same chunking; a 12.5 s
                        // recording gives EndMs 12500.
                        if (detail != null && detail.Segments.Count > 0)
                        {
                            details.Add(detail);
                        }
                        else if (!string.IsNullOrWhiteSpace(recText))
                        {
                            var synthDetail = new RecordingDetail
                            {
                                Recording = rec,
                                Segments = new List<SegmentRecord> { new SegmentRecord { RecordingId = rec.Id, Spk = "S01", DisplaySpk = "说话人", StartMs = 0, EndMs = (long)(rec.DurationSec * 1000), Text = recText } }
                            };
                            details.Add(synthDetail);
                        }
                    }

                    if (details.Count == 0)
                    {
                        await _repo.MarkRecordingsMemoryStatusAsync(validRecordings.Select(r => r.Id), "skipped_empty");
                        result.SkippedEmptyCount += validRecordings.Count;
                        result.ProcessedDays.Add(date);
                        continue;
                    }

                    var chunks = BuildVolumeChunks(details);
                    AppLog.Log($"[AmbientConsolidator] 日期 {date} 用户 {curUserId} 包含 {details.Count} 个切片，拆分为 {chunks.Count} 卷进行提炼...");

                    try
                    {
                        // The day's existing docs are fetched once and passed to every volume's
                        // digest call.
                        var dailyDocs = await _repo.GetDocsByDateAsync(date, curUserId);
                        foreach (var chunk in chunks)
                        {
                            // One digest per volume, so a long day can produce several digests,
                            // each written to file before the repository.
                            var digest = await _llm.ConsolidateDailyDigestFromCombinedTextAsync(date, chunk.TimeRange, chunk.CombinedText, dailyDocs, curUserId, chunk.RecordingIds, null, ct);
                            await _files.SaveDailyDigestAsync(digest);
                            await _repo.SaveDailyDigestAsync(digest);
                            result.GeneratedDigests++;

                            // The rule is matched per volume, and a doc is only extracted when the
                            // rule has keywords; a failed extraction is logged and does not fail
                            // the day.
                            var rule = await _repo.MatchBestRuleAsync(chunk.CombinedText, "ambient");
                            if (rule != null && !string.IsNullOrWhiteSpace(rule.MatchKeywords))
                            {
                                try
                                {
                                    var doc = await _llm.ExtractExperienceDocFromCombinedTextAsync(chunk.TimeRange, chunk.CombinedText, rule, curUserId, chunk.RecordingIds.FirstOrDefault(), null, ct);
                                    await _repo.SaveDocAsync(doc);
                                    result.GeneratedDocs++;
                                    AppLog.Log($"[AmbientConsolidator] 日期 {date} 提炼随身记忆文档《{doc.Title}》存入等待区 (规则: {rule.Name})");
                                }
                                catch (Exception exDoc)
                                {
                                    AppLog.Log("[AmbientConsolidator] 提炼经验文档异常: " + exDoc.Message);
                                }
                            }
                        }

                        // Reached only after every volume succeeded; an exception from any digest
                        // call jumps to the catch below, which marks the whole day failed even if
                        // earlier volumes' digests were already saved.
                        await _repo.MarkRecordingsMemoryStatusAsync(validRecordings.Select(r => r.Id), "aggregated");
                        result.AggregatedCount += validRecordings.Count;
                        result.ProcessedDays.Add(date);
                    }
                    catch (Exception ex)
                    {
                        // One failing day does not stop the remaining days; Success stays false,
                        // and the Message set here is replaced by the summary written after the
                        // loop.
                        AppLog.Log("[AmbientConsolidator] 日期 " + date + " 聚合失败: " + ex.Message);
                        await _repo.MarkRecordingsMemoryStatusAsync(validRecordings.Select(r => r.Id), "failed");
                        result.Success = false;
                        result.Message = "日期 " + date + " 提炼异常: " + ex.Message;
                    }
                }
            }

            // Fire-and-forget: the result is returned without waiting for the index rebuild, and
            // any exception from it is discarded.
            _ = Task.Run(async () =>
            {
                try
                {
                    var projs = await _repo.ListProjectsAsync();
                    var digests = await _repo.ListDailyDigestsAsync(null, 14);
                    var recentMeetings = await _repo.ListRecordingsAsync(null, "meeting", 10, 0);
                    await _files.RebuildIndexAsync(projs, digests, recentMeetings);
                }
                catch { }
            });

            result.Message = $"聚合完成：处理 {result.ProcessedDays.Count} 天，聚合 {result.AggregatedCount} 个切片，生成 {result.GeneratedDigests} 篇日结，提炼 {result.GeneratedDocs} 篇记忆备忘。";
            return result;
        }
        finally
        {
            // Only reached after WaitAsync succeeded, since the refused path returns before
            // entering the try.
            _lock.Release();
        }
    }

    /// <summary>
    /// One volume: its time-range label, the joined speaker lines, and the distinct recordings that
    /// contributed to it.
    /// </summary>
    public sealed class VolumeChunk
    {
        public string TimeRange { get; set; } = "";
        public string CombinedText { get; set; } = "";
        public List<string> RecordingIds { get; set; } = new();
    }

    /// <summary>
    /// Appends one "- speaker: text" line per segment, in order; before each append, if the buffer
    /// is non-empty and the line would exceed maxChars, the current volume is closed. With maxChars
    /// 100, a buffer of 90 and a 15-character line gives 105 &gt; 100, so the line starts a new
    /// volume.
    /// </summary>
    public static List<VolumeChunk> BuildVolumeChunks(List<RecordingDetail> details, int maxChars = MaxChunkChars)
    {
        var chunks = new List<VolumeChunk>();
        if (details.Count == 0) return chunks;

        var sb = new StringBuilder();
        var currentRecIds = new List<string>();
        DateTime? volStart = null;
        DateTime? volEnd = null;

        foreach (var detail in details)
        {
            var start = detail.Recording.CreatedAt;
            // Without FinishedAt, the end is estimated as CreatedAt plus DurationSec.
            var end = detail.Recording.FinishedAt ?? start.AddSeconds(detail.Recording.DurationSec);

            foreach (var seg in detail.Segments)
            {
                var spk = !string.IsNullOrWhiteSpace(seg.DisplaySpk) ? seg.DisplaySpk : seg.Spk;
                var line = $"- {spk}: {seg.Text.Trim()}\n";

                if (sb.Length > 0 && sb.Length + line.Length > maxChars)
                {
                    // The closed volume spans from its first recording's start to the end of the
                    // recording that supplied its last line.
                    var range = FormatTimeRange(volStart ?? start, volEnd ?? start);
                    chunks.Add(new VolumeChunk { TimeRange = range, CombinedText = sb.ToString().Trim(), RecordingIds = new List<string>(currentRecIds) });
                    sb.Clear();
                    currentRecIds.Clear();
                    // The new volume starts at the current recording, so a recording split across
                    // volumes has its id in both.
                    volStart = start;
                }

                if (volStart == null) volStart = start;
                volEnd = end;
                sb.Append(line);
                // Each recording id is listed once per volume, however many of its segments it
                // holds.
                if (!currentRecIds.Contains(detail.Id))
                {
                    currentRecIds.Add(detail.Id);
                }
            }
        }

        if (sb.Length > 0)
        {
            var range = FormatTimeRange(volStart ?? details.First().Recording.CreatedAt, volEnd ?? details.Last().Recording.CreatedAt);
            chunks.Add(new VolumeChunk { TimeRange = range, CombinedText = sb.ToString().Trim(), RecordingIds = new List<string>(currentRecIds) });
        }

        return chunks;
    }

    /// <summary>
    /// Same-day ranges show only times, such as "09:05 - 10:40"; ranges crossing midnight include
    /// both dates.
    /// </summary>
    private static string FormatTimeRange(DateTime start, DateTime end)
    {
        if (start.Date == end.Date)
        {
            return $"{start:HH:mm} - {end:HH:mm}";
        }
        return $"{start:yyyy-MM-dd HH:mm} - {end:yyyy-MM-dd HH:mm}";
    }
}
