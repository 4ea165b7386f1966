/*
 * Stores and queries the app's SQLite data: transcribed recordings with their timed speaker
 * segments and FTS5 rows, summaries, requirement specs, settings, routing rules, knowledge docs
 * with their own FTS5 index, users, daily digests and projects. Most methods open a fresh
 * connection from MemoryDb, run parameterized SQL and map rows back through shared readers such as
 * ReadRecording, ReadDoc and ReadDailyDigest, which rely on a fixed column order in every SELECT
 * that feeds them. Writes that touch a base table and its full-text shadow (segments and
 * segments_fts, docs and docs_fts) run inside one transaction so the two move together. A
 * recording enters through SaveTaskResultAsync, may later have speakers rewritten by
 * UpdateSegmentSpeakersAsync or text replaced by UpdateRefinedTranscriptAsync, and then feeds the
 * pending-ambient, digest, doc and project queries.
 */
using Microsoft.Data.Sqlite;
using ValneRo.App;
using ValneRo.Transcript;

namespace ValneRo.Memory;

/// <summary>
/// Repository over the MemoryDb store; it holds no state of its own beyond the database handle, so
/// all coordination between calls happens through the tables.
/// </summary>
public sealed class MemoryRepository
{
    /// <summary>
    /// Source of connections, the write lock taken by SaveTaskResultAsync, and the static
    /// ResetDefaultDocRules helper.
    /// </summary>
    private readonly MemoryDb _db;

    /// <summary>
    /// The repository only keeps the handle; connections are created per call and disposed before
    /// each method returns.
    /// </summary>
    public MemoryRepository(MemoryDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Upserts one finished queue task as a recording row and, when the result carries sentence
    /// info, replaces that recording's segments and their FTS rows. Everything runs under the
    /// MemoryDb write lock and in one transaction, so a retry of the same task rewrites the row in
    /// place instead of adding a second copy.
    /// </summary>
    public async Task SaveTaskResultAsync(ValneRo.Queue.TaskEntry entry)
    {
        // The lock is held across connection, transaction and commit, and the finally block
        // releases it even when a statement throws; an uncommitted transaction is disposed and so
        // rolled back.
        await _db.WriteLock.WaitAsync();
        try
        {
            // All later values come from this one snapshot so that every column describes the same
            // moment of the task, not fields read at different times.
            var snapshot = entry.Snapshot();
            using var conn = _db.CreateConnection();
            using var tx = conn.BeginTransaction();

            // 1. Save recording
            var finalTitle = !string.IsNullOrWhiteSpace(entry.Request.Title)
                                ? entry.Request.Title
                                : Path.GetFileNameWithoutExtension(snapshot.Filename);
            // Fallback chain: a blank request title becomes the file name without extension, so
            // "meet_0412.wav" is stored with the title "meet_0412"; a blank mode becomes "ambient"
            // and a blank topic reuses the final title.
            var finalMode = !string.IsNullOrWhiteSpace(entry.Request.Mode) ? entry.Request.Mode : "ambient";
            var finalTopic = !string.IsNullOrWhiteSpace(entry.Request.Topic) ? entry.Request.Topic : finalTitle;
            // User id prefers the snapshot, then the request, then the literal "user_default", so
            // the inserted value is never empty.
            var finalUserId = !string.IsNullOrWhiteSpace(snapshot.UserId) ? snapshot.UserId : (!string.IsNullOrWhiteSpace(entry.Request.UserId) ? entry.Request.UserId : "user_default");

            // Project prefers the snapshot and otherwise takes the request value even when that is
            // null or blank; null becomes SQL NULL below.
            var finalProject = !string.IsNullOrWhiteSpace(snapshot.Project) ? snapshot.Project : entry.Request.Project;

            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // On a repeat id the upsert never touches filename, title, audio_path, size_bytes or
            // created_at, and keeps an existing user_id. Status, stage, error, duration, texts and
            // finished_at take the new values, while location, mode, topic and project only change
            // when the new value is non-null.
            cmd.CommandText = """
                INSERT INTO recordings (
                    id, user_id, filename, title, audio_path, duration_sec, size_bytes,
                    status, stage, error, location, record_mode, meeting_topic, project, full_text, raw_text, created_at, finished_at
                ) VALUES (
                    $id, $user_id, $filename, $title, $audio_path, $duration_sec, $size_bytes,
                    $status, $stage, $error, $location, $record_mode, $meeting_topic, $project, $full_text, $raw_text, $created_at, $finished_at
                ) ON CONFLICT(id) DO UPDATE SET
                    user_id = COALESCE(recordings.user_id, excluded.user_id),
                    status = excluded.status,
                    stage = excluded.stage,
                    error = excluded.error,
                    duration_sec = excluded.duration_sec,
                    location = COALESCE(excluded.location, recordings.location),
                    record_mode = COALESCE(excluded.record_mode, recordings.record_mode),
                    meeting_topic = COALESCE(excluded.meeting_topic, recordings.meeting_topic),
                    project = COALESCE(excluded.project, recordings.project),
                    full_text = excluded.full_text,
                    raw_text = excluded.raw_text,
                    finished_at = excluded.finished_at;
                """;
            cmd.Parameters.AddWithValue("$id", snapshot.ID);
            cmd.Parameters.AddWithValue("$user_id", finalUserId);
            cmd.Parameters.AddWithValue("$filename", snapshot.Filename);
            cmd.Parameters.AddWithValue("$title", finalTitle);
            // Nullable inputs are passed as DBNull.Value because a C# null parameter value is not
            // accepted by the provider as SQL NULL.
            cmd.Parameters.AddWithValue("$audio_path", (object?)entry.Request.SrcPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$duration_sec", snapshot.AudioSeconds);
            cmd.Parameters.AddWithValue("$size_bytes", snapshot.SizeBytes);
            cmd.Parameters.AddWithValue("$status", snapshot.Status);
            cmd.Parameters.AddWithValue("$stage", (object?)snapshot.Stage ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$error", (object?)snapshot.Error ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$location", (object?)entry.Request.Location ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$record_mode", finalMode);
            cmd.Parameters.AddWithValue("$meeting_topic", (object?)finalTopic ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$project", (object?)finalProject ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$full_text", (object?)snapshot.Result?.Text ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$raw_text", (object?)snapshot.Result?.RawText ?? DBNull.Value);
            // Timestamps are stored as round-trip "o" strings; other queries cut the first 10
            // characters as the yyyy-MM-dd date and compare these strings as text.
            cmd.Parameters.AddWithValue("$created_at", snapshot.CreatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("$finished_at", snapshot.FinishedAt.HasValue ? snapshot.FinishedAt.Value.ToString("o") : DBNull.Value);

            await cmd.ExecuteNonQueryAsync();

            // 2. Save segments and FTS index
            var segments = snapshot.Result?.SentenceInfo;
            // With no segments in the result the old segments and FTS rows are left as they are;
            // only a non-empty result replaces them.
            if (segments != null && segments.Count > 0)
            {
                // Clear existing FTS entries for this recording (to avoid duplicates on retry)
                var clearCmd = conn.CreateCommand();
                // Both tables are cleared for this recording in one command so that inserting the
                // fresh list does not leave stale or duplicate rows from an earlier save.
                clearCmd.Transaction = tx;
                clearCmd.CommandText = "DELETE FROM segments WHERE recording_id = $id; DELETE FROM segments_fts WHERE recording_id = $id;";
                clearCmd.Parameters.AddWithValue("$id", snapshot.ID);
                await clearCmd.ExecuteNonQueryAsync();

                foreach (var seg in segments)
                {
                    var insSegCmd = conn.CreateCommand();
                    insSegCmd.Transaction = tx;
                    // The segment text is bound to both text and raw_text, so on first save the
                    // raw copy equals the displayed text; later refinement keeps raw_text and
                    // changes text. The trailing SELECT returns the new rowid in the same command.
                    insSegCmd.CommandText = """
                    INSERT INTO segments (recording_id, spk, start_ms, end_ms, text, raw_text, spk_confidence, spk_source, spk_local)
                    VALUES ($rec_id, $spk, $start_ms, $end_ms, $text, $text, $spk_conf, $spk_src, $spk_local);
                    SELECT last_insert_rowid();
                    """;
                    insSegCmd.Parameters.AddWithValue("$rec_id", snapshot.ID);
                    // Missing speaker labels default to "S01", confidence to 1.0 and source to
                    // "asr"; the same "S01" default is written to the FTS row so speaker search
                    // agrees with the table.
                    insSegCmd.Parameters.AddWithValue("$spk", seg.Spk ?? "S01");
                    insSegCmd.Parameters.AddWithValue("$start_ms", seg.Start);
                    insSegCmd.Parameters.AddWithValue("$end_ms", seg.End);
                    insSegCmd.Parameters.AddWithValue("$text", seg.Text ?? "");
                    insSegCmd.Parameters.AddWithValue("$spk_conf", seg.SpkConfidence ?? 1.0);
                    insSegCmd.Parameters.AddWithValue("$spk_src", seg.SpkSource ?? "asr");
                    insSegCmd.Parameters.AddWithValue("$spk_local", (object?)seg.SpkLocal ?? DBNull.Value);

                    // The rowid comes back from the SELECT inside the same command and is what
                    // links the FTS row to its segment.
                    var segId = (long)(await insSegCmd.ExecuteScalarAsync())!;

                    var insFtsCmd = conn.CreateCommand();
                    insFtsCmd.Transaction = tx;
                    // segments_fts stores segment_id and recording_id next to spk and text so
                    // search and delete can address rows by either id.
                    insFtsCmd.CommandText = """
                    INSERT INTO segments_fts (segment_id, recording_id, spk, text)
                    VALUES ($seg_id, $rec_id, $spk, $text);
                    """;
                    insFtsCmd.Parameters.AddWithValue("$seg_id", segId);
                    insFtsCmd.Parameters.AddWithValue("$rec_id", snapshot.ID);
                    insFtsCmd.Parameters.AddWithValue("$spk", seg.Spk ?? "S01");
                    insFtsCmd.Parameters.AddWithValue("$text", seg.Text ?? "");

                    await insFtsCmd.ExecuteNonQueryAsync();
                }
            }

            // Commit makes the recording row and all segment and FTS rows visible together;
            // without it the disposed transaction discards them.
            await tx.CommitAsync();
        }
        finally
        {
            _db.WriteLock.Release();
        }
    }

    // =============================================
    // Duplex Dual-Track Lazy Refinement
    // =============================================

    public async Task SetRecordingRefineStatusAsync(string recordingId, string status)
    {
        // Sets only refine_status; a missing id updates nothing and raises no error.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE recordings SET refine_status = $status WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$id", recordingId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null when the recording does not exist. When is_audio_deleted is non-zero, the path
    /// and slice boundaries come back null while the stored duration is still returned, so a caller
    /// can tell "no audio" from "no recording".
    /// </summary>
    public async Task<(string? AudioPath, double DurationSec, string? SliceBoundariesJson)?> GetReanalysisInputsAsync(string recordingId)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT audio_path, duration_sec, slice_boundaries_json, is_audio_deleted
            FROM recordings WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", recordingId);
        using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        // A NULL is_audio_deleted counts as not deleted; any non-zero integer counts as deleted.
        var isDeleted = reader.IsDBNull(3) ? false : reader.GetInt64(3) != 0L;
        if (isDeleted) return (null, reader.IsDBNull(1) ? 0 : reader.GetDouble(1), null);
        var audioPath = reader.IsDBNull(0) ? null : reader.GetString(0);
        var durationSec = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
        var boundaries = reader.IsDBNull(2) ? null : reader.GetString(2);
        return (audioPath, durationSec, boundaries);
    }

    /// <summary>
    /// Segments come back in start time order with their ids, so a caller can compute new speakers
    /// and hand them to UpdateSegmentSpeakersAsync keyed by those ids. A NULL spk is read as an
    /// empty string and spk_local stays nullable.
    /// </summary>
    public async Task<List<ReanalysisSegment>> GetSegmentsForReanalysisAsync(string recordingId)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, start_ms, end_ms, spk, spk_local
            FROM segments WHERE recording_id = $id ORDER BY start_ms ASC;
            """;
        cmd.Parameters.AddWithValue("$id", recordingId);
        using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<ReanalysisSegment>();
        while (await reader.ReadAsync())
        {
            list.Add(new ReanalysisSegment(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2),
                reader.IsDBNull(3) ? "" : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return list;
    }

    /// <summary>
    /// Applies new speaker labels, confidences and sources to segments of one recording in a single
    /// transaction and returns how many segment rows changed. An empty map returns 0 before any
    /// connection is opened.
    /// </summary>
    public async Task<int> UpdateSegmentSpeakersAsync(string recordingId,
        IReadOnlyDictionary<long, (string NewSpk, double Confidence, string Source)> bySegmentId)
    {
        if (bySegmentId.Count == 0) return 0;
        using var conn = _db.CreateConnection();
        using var tx = conn.BeginTransaction();

        int updated = 0;
        foreach (var (segId, v) in bySegmentId)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The recording_id condition means an id belonging to a different recording changes no
            // segment row and adds 0 to the count.
            cmd.CommandText = """
                UPDATE segments SET spk = $spk, spk_confidence = $conf, spk_source = $src
                WHERE id = $id AND recording_id = $rec;
                """;
            cmd.Parameters.AddWithValue("$spk", v.NewSpk);
            cmd.Parameters.AddWithValue("$conf", v.Confidence);
            cmd.Parameters.AddWithValue("$src", v.Source);
            cmd.Parameters.AddWithValue("$id", segId);
            cmd.Parameters.AddWithValue("$rec", recordingId);
            // Only segment updates are counted; the FTS updates that follow are not part of the
            // returned total.
            updated += await cmd.ExecuteNonQueryAsync();

            // 同步刷新 FTS 索引里的 spk 字段，保证按说话人搜索准确
            var ftsCmd = conn.CreateCommand();
            // The FTS row carries its own copy of spk, so it is rewritten in the same transaction
            // to keep search by speaker in line with the segments table.
            ftsCmd.Transaction = tx;
            ftsCmd.CommandText = "UPDATE segments_fts SET spk = $spk WHERE segment_id = $id;";
            ftsCmd.Parameters.AddWithValue("$spk", v.NewSpk);
            ftsCmd.Parameters.AddWithValue("$id", segId);
            await ftsCmd.ExecuteNonQueryAsync();
        }

        // Commit once after the loop so either every listed speaker change lands or none does.
        await tx.CommitAsync();
        return updated;
    }

    /// <summary>
    /// 会议转写切片后，把切片边界快照与说话人拆分的实况一起落库。
    /// 注意：历史重分析 reanalysis-speakers 会 UPDATE segments，原切分边界无法反推，
    /// 因此切片边界必须在首次转写完成时一次性快照到 recordings.slice_boundaries_json。
    /// </summary>
    public async Task SetMeetingSliceInfoAsync(string recordingId, int sliceCount, string boundariesJson,
        string? diarizationModel, string? speakerFallbackReason)
    {
        // Marks the recording as a meeting slice root: kind "meeting", index 0 and offset 0.
        // sliceCount, diarizationModel and speakerFallbackReason are not stored; they only go into
        // the log line.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        // COALESCE keeps an existing snapshot when no new JSON is passed, so a second call with
        // null cannot wipe boundaries that later reanalysis depends on.
        cmd.CommandText = """
            UPDATE recordings SET
                slice_kind = 'meeting',
                slice_index = 0,
                slice_offset_ms = 0,
                slice_boundaries_json = COALESCE($boundaries, slice_boundaries_json)
            WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", recordingId);
        cmd.Parameters.AddWithValue("$boundaries", (object?)boundariesJson ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();

        // The fallback reason is wrapped in full-width parentheses only when present, so the log
        // line carries no empty brackets.
        var fallback = speakerFallbackReason is null ? "" : $"（{speakerFallbackReason}）";
        AppLog.Log($"[MeetingPipeline] {recordingId}: 切片元信息已落库（{sliceCount} 片，" +
                 $"diarization={diarizationModel ?? "未启用"}{fallback}）");
    }

    /// <summary>
    /// Replaces a recording's display text with refined segments in one transaction and sets
    /// refine_status to 'done'. When segment counts match, rows keep their ids, speakers and times
    /// and only text changes; otherwise all segments are rebuilt and each new one borrows the
    /// speaker of the old segment it overlaps most.
    /// </summary>
    public async Task UpdateRefinedTranscriptAsync(string recordingId, string refinedRawText, List<RawSegment> refinedSegments)
    {
        using var conn = _db.CreateConnection();
        using var tx = conn.BeginTransaction();

        // Update recordings table
        var joinedRefinedText = TextUtil.JoinTexts(refinedSegments.Select(s => s.Text).ToList());
        // full_text is rebuilt from the refined segment texts through TextUtil.JoinTexts; the
        // refinedRawText argument is not written anywhere in this method.
        var updRecCmd = conn.CreateCommand();
        updRecCmd.Transaction = tx;
        updRecCmd.CommandText = """
            UPDATE recordings
            SET full_text = $full_text,
                refine_status = 'done'
            WHERE id = $id;
            """;
        updRecCmd.Parameters.AddWithValue("$full_text", joinedRefinedText);
        updRecCmd.Parameters.AddWithValue("$id", recordingId);
        await updRecCmd.ExecuteNonQueryAsync();

        // 1. Read existing segments (to keep stable IDs and speakers)
        var existingSegs = new List<(long Id, string Spk, long Start, long End, string Text, string? RawText, double SpkConfidence, string SpkSource)>();
        // The old segments are read inside the transaction, before any change, because the rebuild
        // path deletes them and still needs their speakers, times and texts.
        var readSegCmd = conn.CreateCommand();
        readSegCmd.Transaction = tx;
        readSegCmd.CommandText = "SELECT id, spk, start_ms, end_ms, text, raw_text, spk_confidence, spk_source FROM segments WHERE recording_id = $id ORDER BY start_ms ASC;";
        readSegCmd.Parameters.AddWithValue("$id", recordingId);
        using (var reader = await readSegCmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // The FieldCount checks let the same reader code work on rows with fewer columns;
                // NULL raw_text becomes null, NULL confidence 1.0 and NULL source "asr".
                existingSegs.Add((
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetInt64(2),
                    reader.GetInt64(3),
                    reader.GetString(4),
                    reader.FieldCount > 5 && !reader.IsDBNull(5) ? reader.GetString(5) : null,
                    reader.FieldCount > 6 && !reader.IsDBNull(6) ? reader.GetDouble(6) : 1.0,
                    reader.FieldCount > 7 && !reader.IsDBNull(7) ? reader.GetString(7) : "asr"
                ));
            }
        }

        // If the count matches exactly, we can do a direct 1-to-1 text update, keeping all speakers/timestamps EXACTLY!
        if (existingSegs.Count == refinedSegments.Count)
        {
            // Pairing is purely by position after sorting by start_ms, so old segment i receives
            // refined segment i's text.
            for (int i = 0; i < existingSegs.Count; i++)
            {
                var ex = existingSegs[i];
                var refined = refinedSegments[i];

                // If raw_text is empty, set it to current text before update
                var rawText = !string.IsNullOrEmpty(ex.RawText) ? ex.RawText : ex.Text;

                // raw_text keeps the first text ever stored: if raw_text is already set it is
                // kept, otherwise the current text is moved into it before text is overwritten.
                // Repeated refinement therefore never loses the original.
                var updCmd = conn.CreateCommand();
                updCmd.Transaction = tx;
                // The FTS row is deleted and reinserted with the same segment id and the existing
                // speaker so the search index matches the new text.
                updCmd.CommandText = """
                UPDATE segments
                SET text = $text, raw_text = $raw_text
                WHERE id = $id;

                DELETE FROM segments_fts WHERE segment_id = $id;
                INSERT INTO segments_fts (segment_id, recording_id, spk, text)
                VALUES ($id, $rec_id, $spk, $text);
                """;
                updCmd.Parameters.AddWithValue("$text", refined.Text);
                updCmd.Parameters.AddWithValue("$raw_text", rawText);
                updCmd.Parameters.AddWithValue("$id", ex.Id);
                updCmd.Parameters.AddWithValue("$rec_id", recordingId);
                updCmd.Parameters.AddWithValue("$spk", ex.Spk);

                await updCmd.ExecuteNonQueryAsync();
            }
        }
        else
        {
            // Fallback for paragraphs: take the speaker of the most overlapping old segment
            var clearCmd = conn.CreateCommand();
            // Rebuild path: every segment and FTS row for the recording is removed, and the list
            // read above is the only remaining source for speakers.
            clearCmd.Transaction = tx;
            clearCmd.CommandText = "DELETE FROM segments WHERE recording_id = $id; DELETE FROM segments_fts WHERE recording_id = $id;";
            clearCmd.Parameters.AddWithValue("$id", recordingId);
            await clearCmd.ExecuteNonQueryAsync();

            for (int i = 0; i < refinedSegments.Count; i++)
            {
                var seg = refinedSegments[i];
                // raw_text is taken from the old segment at the same index; when there are more
                // new segments than old, the new text itself is used.
                var rawText = i < existingSegs.Count ? existingSegs[i].Text : seg.Text;
                // New segment times are converted to integer milliseconds through TextUtil.Ms so
                // they can be compared with the stored start_ms and end_ms.
                var startMs = TextUtil.Ms(seg.Start);
                var endMs = TextUtil.Ms(seg.End);

                var best = FindBestOverlap(existingSegs, startMs, endMs);
                // Speaker choice: the most-overlapping old speaker when it is non-blank, else the
                // refined segment's own speaker, else "S01". Source and confidence follow the old
                // segment, or "asr" and 1.0 when none overlaps.
                var spk = !string.IsNullOrWhiteSpace(best?.Spk) ? best!.Value.Spk : (string.IsNullOrWhiteSpace(seg.Speaker) ? "S01" : seg.Speaker);
                var source = best?.Source ?? "asr";
                var confidence = best?.Confidence ?? 1.0;

                var insCmd = conn.CreateCommand();
                insCmd.Transaction = tx;
                // spk_local is not part of this insert, so rebuilt rows leave it at the column
                // default.
                insCmd.CommandText = """
                INSERT INTO segments (recording_id, spk, start_ms, end_ms, text, raw_text, spk_confidence, spk_source)
                VALUES ($rec_id, $spk, $start_ms, $end_ms, $text, $raw_text, $spk_conf, $spk_src);
                SELECT last_insert_rowid();
                """;
                insCmd.Parameters.AddWithValue("$rec_id", recordingId);
                insCmd.Parameters.AddWithValue("$spk", spk);
                insCmd.Parameters.AddWithValue("$start_ms", startMs);
                insCmd.Parameters.AddWithValue("$end_ms", endMs);
                insCmd.Parameters.AddWithValue("$text", seg.Text ?? "");
                insCmd.Parameters.AddWithValue("$raw_text", rawText);
                insCmd.Parameters.AddWithValue("$spk_conf", confidence);
                insCmd.Parameters.AddWithValue("$spk_src", source);

                // The new rowid is read back so the FTS row can point at the freshly inserted
                // segment.
                var newSegId = (long)(await insCmd.ExecuteScalarAsync())!;

                var ftsCmd = conn.CreateCommand();
                ftsCmd.Transaction = tx;
                ftsCmd.CommandText = "INSERT INTO segments_fts (segment_id, recording_id, spk, text) VALUES ($seg_id, $rec_id, $spk, $text);";
                ftsCmd.Parameters.AddWithValue("$seg_id", newSegId);
                ftsCmd.Parameters.AddWithValue("$rec_id", recordingId);
                ftsCmd.Parameters.AddWithValue("$spk", spk);
                ftsCmd.Parameters.AddWithValue("$text", seg.Text ?? "");

                await ftsCmd.ExecuteNonQueryAsync();
            }
        }

        // Committing once keeps readers from seeing the recording with its segments half deleted
        // or half rebuilt.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Picks the old segment with the largest positive time overlap and returns its speaker,
    /// confidence and source, or null when the list is empty or nothing overlaps. Example: old
    /// [0,1000] S01 and [1000,3000] S02, new [800,2000]: overlaps are 200 and 1000, so S02 wins.
    /// </summary>
    private static (string Spk, double Confidence, string Source)? FindBestOverlap(
        List<(long Id, string Spk, long Start, long End, string Text, string? RawText, double SpkConfidence, string SpkSource)> existing,
        long startMs,
        long endMs)
    {
        if (existing.Count == 0) return null;
        // A zero or reversed span is widened to one millisecond so a point segment can still fall
        // inside an old segment.
        if (endMs <= startMs) endMs = startMs + 1;

        long maxOverlap = 0;
        (string Spk, double Confidence, string Source) best = ("", 1.0, "asr");
        // found separates "no positive overlap" from a real winner, since best starts with
        // placeholder values.
        bool found = false;

        foreach (var ex in existing)
        {
            var overlapStart = Math.Max(ex.Start, startMs);
            var overlapEnd = Math.Min(ex.End, endMs);
            var overlap = overlapEnd - overlapStart;

            // Strictly greater: on equal overlap the earlier segment in start order stays the
            // winner, and touching spans (overlap 0) or gaps (negative overlap) never win.
            if (overlap > maxOverlap)
            {
                maxOverlap = overlap;
                best = (ex.Spk, ex.SpkConfidence, ex.SpkSource);
                found = true;
            }
        }

        return found ? best : null;
    }

    /// <summary>
    /// 首页列表查询，支持筛选和按时间倒序。
    /// </summary>
    public async Task<List<RecordingRecord>> ListRecordingsAsync(
        string? keyword = null,
        string? mode = null,
        int limit = 100,
        int offset = 0,
        string? userId = null,
        string? project = null)
    {
        // Builds the list query from optional filters and pages it newest first;
        // CountRecordingsAsync repeats the same filter text so a page and its total agree, and a
        // change to one filter needs the same change in the other.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN gives has_summary 1 when a summaries row exists for the recording. The
        // column list is the 23-column layout ReadRecording expects; keep order and count
        // unchanged.
        var query = """
            SELECT r.id, r.filename, r.title, r.audio_path, r.duration_sec, r.size_bytes,
                   r.status, r.stage, r.error, r.is_audio_deleted, r.created_at, r.finished_at,
                   CASE WHEN s.recording_id IS NOT NULL THEN 1 ELSE 0 END AS has_summary,
                   r.location, r.full_text, r.raw_text, r.record_mode, r.meeting_topic, r.user_id,
                   r.project, r.requirements_json, r.refine_status, r.memory_status
            FROM recordings r
            LEFT JOIN summaries s ON r.id = s.recording_id
            WHERE 1=1
            """;

        // "all" and blank both mean no filter; the value is trimmed only after this check, so "
        // all " with spaces is used as a real id.
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND r.user_id = $uid ";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(mode) && mode != "all")
        {
            var normalizedMode = mode.Trim().ToLowerInvariant();
            if (normalizedMode == "call")
            {
                // A recording counts as a call when its mode is 'call' or when location, title or
                // filename contain the marker substring, which covers rows saved without a mode.
                query += " AND (r.record_mode = 'call' OR r.location LIKE '%通话录音%' OR r.title LIKE '%通话录音%' OR r.filename LIKE '%通话录音%') ";
            }
            else if (normalizedMode == "ambient")
            {
                // Ambient means mode 'ambient', NULL or empty, and no marker in location or title;
                // the NULL checks are needed because NOT LIKE on NULL yields NULL and would drop
                // the row.
                query += " AND (r.record_mode = 'ambient' OR r.record_mode IS NULL OR r.record_mode = '') AND (r.location NOT LIKE '%通话录音%' OR r.location IS NULL) AND (r.title NOT LIKE '%通话录音%' OR r.title IS NULL) ";
            }
            else
            {
                // Any other mode is matched exactly after lowercasing, so "Meeting" filters on
                // 'meeting'.
                query += " AND r.record_mode = $mode ";
                cmd.Parameters.AddWithValue("$mode", normalizedMode);
            }
        }

        if (!string.IsNullOrWhiteSpace(project) && project != "all")
        {
            query += " AND r.project = $project ";
            cmd.Parameters.AddWithValue("$project", project.Trim());
        }

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The keyword is wrapped in % on both sides and matched against filename, title, topic
            // and project.
            query += " AND (r.filename LIKE $kw OR r.title LIKE $kw OR r.meeting_topic LIKE $kw OR r.project LIKE $kw) ";
            cmd.Parameters.AddWithValue("$kw", $"%{keyword.Trim()}%");
        }

        // created_at strings sort lexically, which for the stored "o" format follows time order;
        // LIMIT and OFFSET are bound as parameters.
        query += " ORDER BY r.created_at DESC LIMIT $limit OFFSET $offset;";
        
        cmd.CommandText = query;
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$offset", offset);

        var list = new List<RecordingRecord>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(ReadRecording(reader));
        }
        return list;
    }

    /// <summary>
    /// 筛选后的总数统计。
    /// </summary>
    public async Task<int> CountRecordingsAsync(string? keyword = null, string? mode = null, string? userId = null, string? project = null)
    {
        // Same filters as ListRecordingsAsync without the summaries join, paging or ordering;
        // COUNT(*) always returns one row.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        var query = "SELECT COUNT(*) FROM recordings r WHERE 1=1";

        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND r.user_id = $uid ";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(mode) && mode != "all")
        {
            var normalizedMode = mode.Trim().ToLowerInvariant();
            if (normalizedMode == "call")
            {
                query += " AND (r.record_mode = 'call' OR r.location LIKE '%通话录音%' OR r.title LIKE '%通话录音%' OR r.filename LIKE '%通话录音%') ";
            }
            else if (normalizedMode == "ambient")
            {
                query += " AND (r.record_mode = 'ambient' OR r.record_mode IS NULL OR r.record_mode = '') AND (r.location NOT LIKE '%通话录音%' OR r.location IS NULL) AND (r.title NOT LIKE '%通话录音%' OR r.title IS NULL) ";
            }
            else
            {
                query += " AND r.record_mode = $mode ";
                cmd.Parameters.AddWithValue("$mode", normalizedMode);
            }
        }

        if (!string.IsNullOrWhiteSpace(project) && project != "all")
        {
            query += " AND r.project = $project ";
            cmd.Parameters.AddWithValue("$project", project.Trim());
        }

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query += " AND (r.filename LIKE $kw OR r.title LIKE $kw OR r.meeting_topic LIKE $kw OR r.project LIKE $kw) ";
            cmd.Parameters.AddWithValue("$kw", $"%{keyword.Trim()}%");
        }

        cmd.CommandText = query;
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// 获取待清理音频（done = true & is_audio_deleted = false，排除会议/通话）。
    /// </summary>
    public async Task<List<RecordingRecord>> GetPrunableRecordingsAsync(int limit = 50)
    {
        // Finds the oldest finished recordings whose audio still exists, leaving out meeting,
        // requirement and call recordings, up to limit rows. has_summary is the literal 0 here, so
        // HasSummary is always false in these results.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT r.id, r.filename, r.title, r.audio_path, r.duration_sec, r.size_bytes,
                   r.status, r.stage, r.error, r.is_audio_deleted, r.created_at, r.finished_at,
                   0 AS has_summary, r.location, r.full_text, r.raw_text, r.record_mode, r.meeting_topic, r.user_id,
                   r.project, r.requirements_json, r.refine_status, r.memory_status
            FROM recordings r
            WHERE r.status = 'done'
              AND r.is_audio_deleted = 0
              AND (r.record_mode IS NULL OR LOWER(r.record_mode) NOT IN ('meeting', 'requirement', 'call'))
              AND (r.location IS NULL OR r.location NOT LIKE '%通话录音%')
              AND (r.title IS NULL OR r.title NOT LIKE '%通话录音%')
              AND (r.filename IS NULL OR r.filename NOT LIKE '%通话录音%')
            ORDER BY r.created_at ASC
            LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$limit", limit);

        var list = new List<RecordingRecord>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(ReadRecording(reader));
        }
        return list;
    }

    /// <summary>
    /// 按分类清理音频文件释放磁盘空间（保留转写文本）。
    /// </summary>
    public async Task<int> CleanCategoryAudiosAsync(string category)
    {
        // Deletes audio files for one category and flags every selected recording as
        // audio-deleted, returning how many were flagged. "meeting"/"meetings" and "call"/"calls"
        // match without case; any other value selects everything outside those two groups.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();

        if (string.Equals(category, "meeting", StringComparison.OrdinalIgnoreCase) || 
            string.Equals(category, "meetings", StringComparison.OrdinalIgnoreCase))
        {
            // NULL record_mode never matches the meeting group, since LOWER(NULL) IN (...) is not
            // true.
            cmd.CommandText = """
                SELECT id, audio_path FROM recordings
                WHERE is_audio_deleted = 0
                  AND LOWER(record_mode) IN ('meeting', 'requirement');
                """;
        }
        else if (string.Equals(category, "call", StringComparison.OrdinalIgnoreCase) || 
                 string.Equals(category, "calls", StringComparison.OrdinalIgnoreCase))
        {
            cmd.CommandText = """
                SELECT id, audio_path FROM recordings
                WHERE is_audio_deleted = 0
                  AND (LOWER(record_mode) = 'call' OR location LIKE '%通话录音%' OR title LIKE '%通话录音%' OR filename LIKE '%通话录音%');
                """;
        }
        else
        {
            cmd.CommandText = """
                SELECT id, audio_path FROM recordings
                WHERE is_audio_deleted = 0
                  AND (record_mode IS NULL OR LOWER(record_mode) NOT IN ('meeting', 'requirement', 'call'))
                  AND (location IS NULL OR location NOT LIKE '%通话录音%')
                  AND (title IS NULL OR title NOT LIKE '%通话录音%')
                  AND (filename IS NULL OR filename NOT LIKE '%通话录音%');
                """;
        }

        var items = new List<(string Id, string? AudioPath)>();
        // Rows are read fully into memory before deleting files, so the reader is closed before
        // MarkAudioDeletedAsync opens further connections.
        using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var id = reader.GetString(0);
                var audioPath = reader.IsDBNull(1) ? null : reader.GetString(1);
                items.Add((id, audioPath));
            }
        }

        int cleaned = 0;
        foreach (var item in items)
        {
            // A missing path, a file already gone, or a failed delete still leads to the row being
            // marked deleted and counted.
            if (!string.IsNullOrEmpty(item.AudioPath))
            {
                try
                {
                    if (File.Exists(item.AudioPath))
                    {
                        File.Delete(item.AudioPath);
                    }
                }
                catch { /* 忽略删除失败 */ }
            }
            // Each mark runs on its own connection outside any transaction, so rows flagged before
            // a later failure stay flagged.
            await MarkAudioDeletedAsync(item.Id);
            cleaned++;
        }

        return cleaned;
    }

    /// <summary>
    /// 获取纪要详情及说话人。
    /// </summary>
    public async Task<RecordingDetail?> GetRecordingDetailAsync(string id)
    {
        // Assembles one recording for display on a single connection: the recording row, its
        // speaker aliases, its segments with alias names applied, its summary and its parsed
        // requirement spec. Returns null when the id is unknown, before the other queries run.
        using var conn = _db.CreateConnection();

        // 1. Recording info
        RecordingRecord? rec = null;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT r.id, r.filename, r.title, r.audio_path, r.duration_sec, r.size_bytes,
                       r.status, r.stage, r.error, r.is_audio_deleted, r.created_at, r.finished_at,
                       CASE WHEN s.recording_id IS NOT NULL THEN 1 ELSE 0 END AS has_summary,
                       r.location, r.full_text, r.raw_text, r.record_mode, r.meeting_topic, r.user_id,
                       r.project, r.requirements_json, r.refine_status, r.memory_status
                FROM recordings r
                LEFT JOIN summaries s ON r.id = s.recording_id
                WHERE r.id = $id;
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                rec = ReadRecording(reader);
            }
        }

        if (rec == null) return null;

        // 2. Speaker aliases
        var aliases = new Dictionary<string, string>();
        using (var cmd = conn.CreateCommand())
        {
            // Aliases are keyed by the raw speaker label; a later row with the same label
            // overwrites an earlier one in the dictionary.
            cmd.CommandText = "SELECT spk, real_name FROM speaker_aliases WHERE recording_id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                aliases[reader.GetString(0)] = reader.GetString(1);
            }
        }

        // 3. Segments
        var segments = new List<SegmentRecord>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, recording_id, spk, start_ms, end_ms, text, raw_text, spk_confidence, spk_source FROM segments WHERE recording_id = $id ORDER BY start_ms ASC;";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var spkRaw = reader.GetString(2);
                // DisplaySpk uses the alias only when it is non-blank; otherwise it shows the raw
                // label, e.g. "S02" with no alias stays "S02".
                segments.Add(new SegmentRecord
                {
                    Id = reader.GetInt64(0),
                    RecordingId = reader.GetString(1),
                    Spk = spkRaw,
                    DisplaySpk = aliases.TryGetValue(spkRaw, out var alias) && !string.IsNullOrWhiteSpace(alias) ? alias : spkRaw,
                    StartMs = reader.GetInt64(3),
                    EndMs = reader.GetInt64(4),
                    Text = reader.GetString(5),
                    RawText = reader.FieldCount > 6 && !reader.IsDBNull(6) ? reader.GetString(6) : null,
                    SpkConfidence = reader.FieldCount > 7 && !reader.IsDBNull(7) ? reader.GetDouble(7) : null,
                    SpkSource = reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetString(8) : null
                });
            }
        }

        // 4. Summary
        var summary = await GetSummaryInternalAsync(conn, id);

        // 5. Requirements
        RequirementSpec? reqSpec = null;
        // Invalid requirements JSON is swallowed and leaves Requirements null, so a bad stored
        // spec never blocks loading the rest of the detail.
        if (!string.IsNullOrWhiteSpace(rec.RequirementsJson))
        {
            try
            {
                reqSpec = System.Text.Json.JsonSerializer.Deserialize<RequirementSpec>(rec.RequirementsJson);
            }
            catch { }
        }

        return new RecordingDetail
        {
            Recording = rec,
            Segments = segments,
            SpeakerAliases = aliases,
            Summary = summary,
            Requirements = reqSpec
        };
    }

    /// <summary>
    /// A blank realName removes the alias for that speaker; otherwise the trimmed name is inserted
    /// or replaces the existing one, relying on a unique (recording_id, spk) constraint for ON
    /// CONFLICT.
    /// </summary>
    public async Task UpdateSpeakerAliasAsync(string recordingId, string spk, string realName)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();

        if (string.IsNullOrWhiteSpace(realName))
        {
            cmd.CommandText = "DELETE FROM speaker_aliases WHERE recording_id = $rec_id AND spk = $spk;";
            cmd.Parameters.AddWithValue("$rec_id", recordingId);
            cmd.Parameters.AddWithValue("$spk", spk);
        }
        else
        {
            cmd.CommandText = """
                INSERT INTO speaker_aliases (recording_id, spk, real_name)
                VALUES ($rec_id, $spk, $real_name)
                ON CONFLICT(recording_id, spk) DO UPDATE SET real_name = excluded.real_name;
                """;
            cmd.Parameters.AddWithValue("$rec_id", recordingId);
            cmd.Parameters.AddWithValue("$spk", spk);
            cmd.Parameters.AddWithValue("$real_name", realName.Trim());
        }

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns finished ambient recordings not yet processed into memory, oldest first. NULL and
    /// empty memory_status count as pending, the same rule used by the two methods that follow.
    /// </summary>
    public async Task<List<RecordingRecord>> GetPendingAmbientRecordingsAsync(string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        
        var query = """
            SELECT r.id, r.filename, r.title, r.audio_path, r.duration_sec, r.size_bytes,
                   r.status, r.stage, r.error, r.is_audio_deleted, r.created_at, r.finished_at,
                   0 AS has_summary, r.location, r.full_text, r.raw_text, r.record_mode, r.meeting_topic, r.user_id,
                   r.project, r.requirements_json, r.refine_status, r.memory_status
            FROM recordings r
            WHERE r.status = 'done'
              AND r.record_mode = 'ambient'
              AND (r.memory_status = 'pending' OR r.memory_status IS NULL OR r.memory_status = '')
            """;
        
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND r.user_id = $uid ";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }
        
        query += " ORDER BY r.created_at ASC;";
        cmd.CommandText = query;

        var list = new List<RecordingRecord>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(ReadRecording(reader));
        }
        return list;
    }

    /// <summary>
    /// Lists the distinct yyyy-MM-dd days that still hold pending ambient recordings, taken as the
    /// first 10 characters of created_at, in ascending order. NULL dates are skipped when reading.
    /// </summary>
    public async Task<List<string>> GetUnaggregatedDaysAsync(string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        
        var query = """
            SELECT DISTINCT substr(r.created_at, 1, 10) as dt
            FROM recordings r
            WHERE r.status = 'done'
              AND r.record_mode = 'ambient'
              AND (r.memory_status = 'pending' OR r.memory_status IS NULL OR r.memory_status = '')
            """;
        
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND r.user_id = $uid ";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }
        
        query += " ORDER BY dt ASC;";
        cmd.CommandText = query;

        var list = new List<string>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (!reader.IsDBNull(0))
            {
                list.Add(reader.GetString(0));
            }
        }
        return list;
    }

    /// <summary>
    /// Sets memory_status on a set of recording ids, deduplicated first, in one transaction. Ids go
    /// into IN lists of at most 100 parameters; 250 ids run as three updates of 100, 100 and 50
    /// with names $id0 upward.
    /// </summary>
    public async Task MarkRecordingsMemoryStatusAsync(IEnumerable<string> ids, string status)
    {
        var idList = ids.Distinct().ToList();
        if (idList.Count == 0) return;

        using var conn = _db.CreateConnection();
        using var tx = conn.BeginTransaction();

        const int chunkSize = 100;
        for (int offset = 0; offset < idList.Count; offset += chunkSize)
        {
            // Each chunk gets a new command, so parameter names restart at $id0 without clashing
            // with the previous chunk.
            var chunk = idList.Skip(offset).Take(chunkSize).ToList();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;

            var paramNames = new List<string>();
            for (int i = 0; i < chunk.Count; i++)
            {
                var paramName = $"$id{i}";
                paramNames.Add(paramName);
                cmd.Parameters.AddWithValue(paramName, chunk[i]);
            }
            cmd.Parameters.AddWithValue("$status", status);

            cmd.CommandText = $"UPDATE recordings SET memory_status = $status WHERE id IN ({string.Join(",", paramNames)});";
            await cmd.ExecuteNonQueryAsync();
        }

        // Commit once after all chunks so the status change applies to every id or, if a chunk
        // throws, to none.
        tx.Commit();
    }

    /// <summary>
    /// Counts pending ambient recordings with their oldest and newest day, then adds the list of
    /// days from GetUnaggregatedDaysAsync, which runs on its own connection. With no pending rows
    /// the count is 0 and both dates stay null.
    /// </summary>
    public async Task<AmbientPendingStats> GetPendingAmbientStatsAsync(string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        
        var query = """
            SELECT COUNT(*), MIN(substr(r.created_at, 1, 10)), MAX(substr(r.created_at, 1, 10))
            FROM recordings r
            WHERE r.status = 'done'
              AND r.record_mode = 'ambient'
              AND (r.memory_status = 'pending' OR r.memory_status IS NULL OR r.memory_status = '')
            """;
        
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND r.user_id = $uid ";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }

        cmd.CommandText = query;
        using var reader = await cmd.ExecuteReaderAsync();
        var stats = new AmbientPendingStats();
        if (await reader.ReadAsync())
        {
            stats.PendingCount = reader.GetInt32(0);
            stats.OldestDate = reader.IsDBNull(1) ? null : reader.GetString(1);
            stats.NewestDate = reader.IsDBNull(2) ? null : reader.GetString(2);
        }

        stats.UnaggregatedDays = await GetUnaggregatedDaysAsync(userId);
        return stats;
    }

    /// <summary>
    /// 全文搜索。
    /// </summary>
    public async Task<List<SearchHit>> SearchAsync(string query, int limit = 50)
    {
        // Searches transcript segments: first an FTS5 phrase match, then, if that throws or finds
        // nothing, a LIKE scan. Results carry the speaker alias when one exists and are ordered
        // newest recording first, up to limit hits. Blank input returns an empty list with no
        // query.
        if (string.IsNullOrWhiteSpace(query))
            return new List<SearchHit>();

        var cleanQuery = query.Trim();
        using var conn = _db.CreateConnection();
        var hits = new List<SearchHit>();

        // 1. Try FTS5 MATCH
        try
        {
            using var cmd = conn.CreateCommand();
            // snippet column 3 is text in segments_fts (segment_id, recording_id, spk, text),
            // highlighted with mark tags and cut to about 15 tokens. COALESCE shows the alias name
            // when one is set for that speaker.
            cmd.CommandText = """
                SELECT f.recording_id, r.title, r.filename, f.spk, s.start_ms, s.end_ms,
                       snippet(segments_fts, 3, '<mark>', '</mark>', '…', 15) AS snippet,
                       r.created_at,
                       COALESCE(a.real_name, f.spk) AS display_spk,
                       r.location
                FROM segments_fts f
                JOIN recordings r ON f.recording_id = r.id
                JOIN segments s ON f.segment_id = s.id
                LEFT JOIN speaker_aliases a ON a.recording_id = r.id AND a.spk = f.spk
                WHERE segments_fts MATCH $match
                ORDER BY r.created_at DESC
                LIMIT $limit;
                """;
            // Basic MATCH query wrapper (wrap in double quotes for phrase search, escape internal quotes)
            string matchQuery = $"\"{cleanQuery.Replace("\"", "\"\"")}\"";
            // The input is turned into one quoted phrase with inner quotes doubled, so He said
            // "hi" becomes "He said ""hi""" and cannot be read as FTS5 operators.
            cmd.Parameters.AddWithValue("$match", matchQuery);
            cmd.Parameters.AddWithValue("$limit", limit);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                hits.Add(new SearchHit
                {
                    RecordingId = reader.GetString(0),
                    Title = reader.GetString(1),
                    Filename = reader.GetString(2),
                    Spk = reader.GetString(3),
                    StartMs = reader.GetInt64(4),
                    EndMs = reader.GetInt64(5),
                    Snippet = reader.GetString(6),
                    RecordedAt = DateTime.Parse(reader.GetString(7)),
                    DisplaySpk = reader.GetString(8),
                    Location = reader.IsDBNull(9) ? null : reader.GetString(9)
                });
            }
        }
        catch
        {
            // FTS5 MATCH parse might fail for special characters; fall back to LIKE
        }

        // 2. Fallback to standard LIKE if FTS5 matched nothing
        if (hits.Count == 0)
        {
            // The fallback runs on the same connection; any error there is swallowed too, so the
            // method returns whatever hits were gathered, possibly none.
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    SELECT s.recording_id, r.title, r.filename, s.spk, s.start_ms, s.end_ms, s.text, r.created_at,
                           COALESCE(a.real_name, s.spk) AS display_spk,
                           r.location
                    FROM segments s
                    JOIN recordings r ON s.recording_id = r.id
                    LEFT JOIN speaker_aliases a ON a.recording_id = r.id AND a.spk = s.spk
                    WHERE s.text LIKE $kw
                    ORDER BY r.created_at DESC
                    LIMIT $limit;
                    """;
                // A plain substring match over segment text with no token rules, used when the FTS
                // query yielded nothing.
                cmd.Parameters.AddWithValue("$kw", $"%{cleanQuery}%");
                cmd.Parameters.AddWithValue("$limit", limit);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var fullText = reader.GetString(6);
                    // highlight manually
                    var highlighted = fullText.Replace(cleanQuery, $"<mark>{cleanQuery}</mark>");
                    // The snippet is the whole segment text with each exact, case-sensitive
                    // occurrence of the query wrapped in mark tags.
                    hits.Add(new SearchHit
                    {
                        RecordingId = reader.GetString(0),
                        Title = reader.GetString(1),
                        Filename = reader.GetString(2),
                        Spk = reader.GetString(3),
                        StartMs = reader.GetInt64(4),
                        EndMs = reader.GetInt64(5),
                        Snippet = highlighted,
                        RecordedAt = DateTime.Parse(reader.GetString(7)),
                        DisplaySpk = reader.GetString(8),
                        Location = reader.IsDBNull(9) ? null : reader.GetString(9)
                    });
                }
            }
            catch { }
        }

        return hits;
    }

    /// <summary>
    /// 保存摘要。
    /// </summary>
    public async Task SaveSummaryAsync(SummaryRecord summary)
    {
        // Upserts one summary per recording; a repeat save replaces every column including
        // created_at. List fields go in as JSON text, and an unset CreatedAt is stored as the
        // current local time.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO summaries (
                recording_id, scene, brief, background, tags_json, sections_json,
                key_points_json, decisions_json, speaker_insights_json, ai_insights_json,
                todos_json, open_questions_json, chapters_json, raw_response, created_at
            ) VALUES (
                $rec_id, $scene, $brief, $background, $tags, $sections,
                $key_points, $decisions, $speaker_insights, $ai_insights,
                $todos, $open_q, $chapters, $raw, $created_at
            ) ON CONFLICT(recording_id) DO UPDATE SET
                scene = excluded.scene,
                brief = excluded.brief,
                background = excluded.background,
                tags_json = excluded.tags_json,
                sections_json = excluded.sections_json,
                key_points_json = excluded.key_points_json,
                decisions_json = excluded.decisions_json,
                speaker_insights_json = excluded.speaker_insights_json,
                ai_insights_json = excluded.ai_insights_json,
                todos_json = excluded.todos_json,
                open_questions_json = excluded.open_questions_json,
                chapters_json = excluded.chapters_json,
                raw_response = excluded.raw_response,
                created_at = excluded.created_at;
            """;

        cmd.Parameters.AddWithValue("$rec_id", summary.RecordingId);
        cmd.Parameters.AddWithValue("$scene", summary.Scene);
        cmd.Parameters.AddWithValue("$brief", summary.Brief);
        cmd.Parameters.AddWithValue("$background", (object?)summary.Background ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tags", System.Text.Json.JsonSerializer.Serialize(summary.Tags));
        cmd.Parameters.AddWithValue("$sections", System.Text.Json.JsonSerializer.Serialize(summary.Sections));
        cmd.Parameters.AddWithValue("$key_points", System.Text.Json.JsonSerializer.Serialize(summary.KeyPoints));
        cmd.Parameters.AddWithValue("$decisions", System.Text.Json.JsonSerializer.Serialize(summary.Decisions));
        cmd.Parameters.AddWithValue("$speaker_insights", System.Text.Json.JsonSerializer.Serialize(summary.SpeakerInsights));
        cmd.Parameters.AddWithValue("$ai_insights", System.Text.Json.JsonSerializer.Serialize(summary.AiInsights));
        cmd.Parameters.AddWithValue("$todos", System.Text.Json.JsonSerializer.Serialize(summary.Todos));
        cmd.Parameters.AddWithValue("$open_q", System.Text.Json.JsonSerializer.Serialize(summary.OpenQuestions));
        cmd.Parameters.AddWithValue("$chapters", System.Text.Json.JsonSerializer.Serialize(summary.Chapters));
        cmd.Parameters.AddWithValue("$raw", (object?)summary.RawResponse ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created_at", (summary.CreatedAt == default ? DateTime.Now : summary.CreatedAt).ToString("o"));

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Opens a connection and delegates to the static reader, which GetRecordingDetailAsync also
    /// uses on its own connection.
    /// </summary>
    public async Task<SummaryRecord?> GetSummaryAsync(string recordingId)
    {
        using var conn = _db.CreateConnection();
        return await GetSummaryInternalAsync(conn, recordingId);
    }

    /// <summary>
    /// Reads the summary row for a recording or returns null. The first eight columns are read
    /// directly; the six newer ones fall back to an empty background or "[]" when NULL, so older
    /// rows still deserialize into empty lists.
    /// </summary>
    private static async Task<SummaryRecord?> GetSummaryInternalAsync(SqliteConnection conn, string recordingId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT scene, brief, key_points_json, decisions_json, todos_json,
                   open_questions_json, raw_response, created_at,
                   background, tags_json, sections_json, speaker_insights_json,
                   ai_insights_json, chapters_json
            FROM summaries WHERE recording_id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", recordingId);

        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            var background = reader.IsDBNull(8) ? "" : reader.GetString(8);
            var tagsJson = reader.IsDBNull(9) ? "[]" : reader.GetString(9);
            var sectionsJson = reader.IsDBNull(10) ? "[]" : reader.GetString(10);
            var speakerInsightsJson = reader.IsDBNull(11) ? "[]" : reader.GetString(11);
            var aiInsightsJson = reader.IsDBNull(12) ? "[]" : reader.GetString(12);
            var chaptersJson = reader.IsDBNull(13) ? "[]" : reader.GetString(13);

            return new SummaryRecord
            {
                RecordingId = recordingId,
                Scene = reader.GetString(0),
                Brief = reader.GetString(1),
                KeyPoints = System.Text.Json.JsonSerializer.Deserialize<List<string>>(reader.GetString(2)) ?? new List<string>(),
                Decisions = System.Text.Json.JsonSerializer.Deserialize<List<string>>(reader.GetString(3)) ?? new List<string>(),
                Todos = System.Text.Json.JsonSerializer.Deserialize<List<TodoItem>>(reader.GetString(4)) ?? new List<TodoItem>(),
                OpenQuestions = System.Text.Json.JsonSerializer.Deserialize<List<string>>(reader.GetString(5)) ?? new List<string>(),
                RawResponse = reader.IsDBNull(6) ? null : reader.GetString(6),
                CreatedAt = DateTime.Parse(reader.GetString(7)),
                Background = background,
                Tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(tagsJson) ?? new List<string>(),
                Sections = System.Text.Json.JsonSerializer.Deserialize<List<ThematicSection>>(sectionsJson) ?? new List<ThematicSection>(),
                SpeakerInsights = System.Text.Json.JsonSerializer.Deserialize<List<SpeakerInsight>>(speakerInsightsJson) ?? new List<SpeakerInsight>(),
                AiInsights = System.Text.Json.JsonSerializer.Deserialize<List<string>>(aiInsightsJson) ?? new List<string>(),
                Chapters = System.Text.Json.JsonSerializer.Deserialize<List<MeetingChapter>>(chaptersJson) ?? new List<MeetingChapter>()
            };
        }
        return null;
    }

    /// <summary>
    /// 标记音频已被清理。
    /// </summary>
    public async Task MarkAudioDeletedAsync(string recordingId)
    {
        // Only flips the flag; the file itself is deleted by the caller, as
        // CleanCategoryAudiosAsync does before calling this.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE recordings SET is_audio_deleted = 1 WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", recordingId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// 删除纪要及文件。
    /// </summary>
    public async Task<string?> DeleteRecordingAsync(string recordingId)
    {
        // Removes a recording's FTS rows and recording row in one transaction and returns its
        // audio path, or null when there is none, so the caller can delete the file. No file is
        // touched here.
        using var conn = _db.CreateConnection();

        string? audioPath = null;
        using (var cmd = conn.CreateCommand())
        {
            // The path is read before the delete, outside the transaction, because afterwards the
            // row is gone.
            cmd.CommandText = "SELECT audio_path FROM recordings WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", recordingId);
            var res = await cmd.ExecuteScalarAsync();
            if (res != null && res != DBNull.Value)
            {
                audioPath = res.ToString();
            }
        }

        using var tx = conn.BeginTransaction();

        var delFtsCmd = conn.CreateCommand();
        delFtsCmd.Transaction = tx;
        delFtsCmd.CommandText = "DELETE FROM segments_fts WHERE recording_id = $id;";
        delFtsCmd.Parameters.AddWithValue("$id", recordingId);
        await delFtsCmd.ExecuteNonQueryAsync();

        var delRecCmd = conn.CreateCommand();
        delRecCmd.Transaction = tx;
        delRecCmd.CommandText = "DELETE FROM recordings WHERE id = $id;";
        delRecCmd.Parameters.AddWithValue("$id", recordingId);
        await delRecCmd.ExecuteNonQueryAsync();

        await tx.CommitAsync();

        return audioPath;
    }

    /// <summary>
    /// Returns the stored value, or defaultValue when the key is missing or its value is NULL.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key, string? defaultValue = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $key;";
        cmd.Parameters.AddWithValue("$key", key);
        var val = await cmd.ExecuteScalarAsync();
        return val != null && val != DBNull.Value ? val.ToString() : defaultValue;
    }

    /// <summary>
    /// Inserts the key or overwrites its value.
    /// </summary>
    public async Task SetSettingAsync(string key, string value)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO settings (key, value) VALUES ($key, $val)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value;
            """;
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$val", value);
        await cmd.ExecuteNonQueryAsync();
    }

    // ========== 需求 Spec 结构化落库 ==========

    public async Task SaveRequirementSpecAsync(string recordingId, RequirementSpec spec)
    {
        // The spec is stamped with the recording id before serializing, which also changes the
        // caller's object; the JSON replaces requirements_json on that recording.
        spec.RecordingId = recordingId;
        var json = System.Text.Json.JsonSerializer.Serialize(spec);

        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE recordings SET requirements_json = $json WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", recordingId);
        cmd.Parameters.AddWithValue("$json", json);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null for a missing recording, a NULL or blank column, or JSON that fails to parse.
    /// </summary>
    public async Task<RequirementSpec?> GetRequirementSpecAsync(string recordingId)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT requirements_json FROM recordings WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", recordingId);
        var result = await cmd.ExecuteScalarAsync();

        if (result == null || result == DBNull.Value) return null;
        var json = result.ToString();
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<RequirementSpec>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps the shared 23-column recording layout to a RecordingRecord. Columns 0 to 12 must be
    /// present; the FieldCount checks let shorter selects omit later ones, which then get defaults
    /// such as mode "ambient", user "user_default", refine "none" and memory "pending".
    /// </summary>
    private static RecordingRecord ReadRecording(System.Data.IDataRecord r)
    {
        // requirements_json / refine_status 列索引为 20/21；
        // 列值为 NULL 时（老数据）按缺省值处理。
        var hasRequirements = false;
        // HasRequirements is true only when requirements_json is present and not whitespace.
        string? requirementsJson = null;
        if (r.FieldCount > 20 && !r.IsDBNull(20))
        {
            requirementsJson = r.GetString(20);
            hasRequirements = !string.IsNullOrWhiteSpace(requirementsJson);
        }

        return new RecordingRecord
        {
            Id = r.GetString(0),
            Filename = r.GetString(1),
            Title = r.GetString(2),
            AudioPath = r.IsDBNull(3) ? null : r.GetString(3),
            DurationSec = r.GetDouble(4),
            SizeBytes = r.GetInt64(5),
            Status = r.GetString(6),
            Stage = r.IsDBNull(7) ? null : r.GetString(7),
            Error = r.IsDBNull(8) ? null : r.GetString(8),
            IsAudioDeleted = r.GetInt32(9) == 1,
            CreatedAt = DateTime.Parse(r.GetString(10)),
            FinishedAt = r.IsDBNull(11) ? null : DateTime.Parse(r.GetString(11)),
            HasSummary = r.GetInt32(12) == 1,
            Location = r.FieldCount > 13 && !r.IsDBNull(13) ? r.GetString(13) : null,
            FullText = r.FieldCount > 14 && !r.IsDBNull(14) ? r.GetString(14) : null,
            RawText = r.FieldCount > 15 && !r.IsDBNull(15) ? r.GetString(15) : null,
            RecordMode = r.FieldCount > 16 && !r.IsDBNull(16) ? r.GetString(16) : "ambient",
            MeetingTopic = r.FieldCount > 17 && !r.IsDBNull(17) ? r.GetString(17) : null,
            UserId = r.FieldCount > 18 && !r.IsDBNull(18) ? r.GetString(18) : "user_default",
            Project = r.FieldCount > 19 && !r.IsDBNull(19) ? r.GetString(19) : null,
            RequirementsJson = requirementsJson,
            HasRequirements = hasRequirements,
            // 索引 21 是 refine_status，SQLite 的 NULL 视为 "none"。
            RefineStatus = r.FieldCount > 21 && !r.IsDBNull(21) ? r.GetString(21) : "none",
            MemoryStatus = r.FieldCount > 22 && !r.IsDBNull(22) ? r.GetString(22) : "pending"
        };
    }

    // ==========================================
    // Knowledge Base / Auto-Routing Rules & Docs
    // ==========================================

    public async Task<List<DocRule>> ListDocRulesAsync()
    {
        // Rules come back highest priority first and, on equal priority, oldest first;
        // MatchBestRuleAsync depends on this order when it picks the first match.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, enabled, target_category, match_keywords, match_scene, system_prompt, priority, created_at, updated_at
            FROM doc_rules
            ORDER BY priority DESC, created_at ASC;
            """;
        var list = new List<DocRule>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(ReadDocRule(r));
        }
        return list;
    }

    /// <summary>
    /// Same column layout as ListDocRulesAsync so both go through ReadDocRule.
    /// </summary>
    public async Task<DocRule?> GetDocRuleAsync(string id)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, enabled, target_category, match_keywords, match_scene, system_prompt, priority, created_at, updated_at
            FROM doc_rules WHERE id = $id LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return ReadDocRule(r);
        }
        return null;
    }

    /// <summary>
    /// A rule with no id gets "rule_" plus the first 8 hex characters of a new GUID, and UpdatedAt
    /// is set to now on the caller's object. On conflict created_at is left as first stored.
    /// </summary>
    public async Task SaveDocRuleAsync(DocRule rule)
    {
        bool isNew = string.IsNullOrWhiteSpace(rule.Id);
        if (isNew)
        {
            rule.Id = "rule_" + Guid.NewGuid().ToString("N")[..8];
        }
        rule.UpdatedAt = DateTime.Now;

        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO doc_rules (id, name, enabled, target_category, match_keywords, match_scene, system_prompt, priority, created_at, updated_at)
            VALUES ($id, $name, $enabled, $cat, $kw, $scene, $prompt, $priority, $created_at, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                name = excluded.name,
                enabled = excluded.enabled,
                target_category = excluded.target_category,
                match_keywords = excluded.match_keywords,
                match_scene = excluded.match_scene,
                system_prompt = excluded.system_prompt,
                priority = excluded.priority,
                updated_at = excluded.updated_at;
            """;
        cmd.Parameters.AddWithValue("$id", rule.Id);
        cmd.Parameters.AddWithValue("$name", rule.Name);
        cmd.Parameters.AddWithValue("$enabled", rule.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$cat", rule.TargetCategory);
        cmd.Parameters.AddWithValue("$kw", (object?)rule.MatchKeywords ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$scene", (object?)rule.MatchScene ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$prompt", rule.SystemPrompt);
        cmd.Parameters.AddWithValue("$priority", rule.Priority);
        cmd.Parameters.AddWithValue("$created_at", rule.CreatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$updated_at", rule.UpdatedAt.ToString("o"));

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns true only when a row with that id was removed.
    /// </summary>
    public async Task<bool> DeleteDocRuleAsync(string id)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM doc_rules WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// 重置为默认的内置路由规则
    /// </summary>
    public async Task ResetDefaultDocRulesAsync()
    {
        // The reset runs synchronously on this connection through the static MemoryDb helper; the
        // await only keeps the async signature.
        using var conn = _db.CreateConnection();
        MemoryDb.ResetDefaultDocRules(conn);
        await Task.CompletedTask;
    }

    /// <summary>
    /// 根据场景与转写内容关键词寻找最佳匹配路由规则
    /// 优先匹配：场景匹配 + 关键词命中 > 场景匹配 > all匹配 > 默认
    /// </summary>
    public async Task<DocRule?> MatchBestRuleAsync(string text, string scene)
    {
        // Picks a routing rule for a transcript: a scene-matching rule whose keyword hits the text
        // wins at once; otherwise the first scene-specific rule without keywords, then the first
        // "all" rule without keywords, then the first enabled rule. Rules are scanned in priority
        // order, so "first" means highest priority.
        var rules = await ListDocRulesAsync();
        var enabled = rules.Where(r => r.Enabled).ToList();
        if (enabled.Count == 0) return null;

        // Both the input scene and each rule's scene go through NormalizeScene, so "会议" and
        // "requirement" both become "meeting" and match each other.
        var normalizedScene = NormalizeScene(scene);

        DocRule? matchedWithKw = null;
        DocRule? matchedScene = null;
        DocRule? matchedAll = null;

        foreach (var r in enabled)
        {
            var ruleScene = NormalizeScene(r.MatchScene);
            // A blank or "all" MatchScene applies to every scene.
            bool isAll = string.IsNullOrWhiteSpace(r.MatchScene) || r.MatchScene.Equals("all", StringComparison.OrdinalIgnoreCase);
            bool sceneMatch = isAll || string.Equals(ruleScene, normalizedScene, StringComparison.OrdinalIgnoreCase);

            if (sceneMatch)
            {
                bool hasKeywords = !string.IsNullOrWhiteSpace(r.MatchKeywords);
                if (hasKeywords)
                {
                    // Keywords split on ASCII comma, full-width comma, the ideographic enumeration
                    // comma and space; "a, b" yields "a" and "b". Any one found in the text,
                    // without case, is a hit.
                    var kws = r.MatchKeywords!.Split(new[] { ',', '，', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    bool matched = kws.Any(kw => text.Contains(kw, StringComparison.OrdinalIgnoreCase));
                    if (matched)
                    {
                        matchedWithKw = r;
                        // Stops at the first keyword hit because rules are already in priority
                        // order.
                        break; // Highest priority match, break out
                    }
                    // 带关键词的规则只有命中关键词才匹配，否则跳过
                    continue;
                }

                // ??= keeps the first rule seen in each tier, which is the highest-priority one.
                if (!isAll)
                {
                    matchedScene ??= r;
                }
                else
                {
                    matchedAll ??= r;
                }
            }
        }

        // The last fallback returns the top enabled rule even when its scene does not match; null
        // only comes back when no rule is enabled.
        return matchedWithKw ?? matchedScene ?? matchedAll ?? enabled.FirstOrDefault();
    }

    /// <summary>
    /// Blank becomes "ambient"; listed aliases collapse to "meeting" or "ambient"; any other value
    /// is returned trimmed and lowercased.
    /// </summary>
    private static string NormalizeScene(string? scene)
    {
        if (string.IsNullOrWhiteSpace(scene)) return "ambient";
        var s = scene.Trim().ToLowerInvariant();
        if (s == "meeting" || s == "会议" || s == "1v1" || s == "interview" || s == "requirement") return "meeting";
        if (s == "ambient" || s == "daily" || s == "日常" || s == "日常记录" || s == "随身对话" || s == "个人备忘" || s == "交流讨论") return "ambient";
        return s;
    }

    /// <summary>
    /// Column order follows the rule SELECTs: id, name, enabled, category, keywords, scene, prompt,
    /// priority, created, updated. Enabled is true only for the stored value 1.
    /// </summary>
    private static DocRule ReadDocRule(System.Data.IDataRecord r)
    {
        return new DocRule
        {
            Id = r.GetString(0),
            Name = r.GetString(1),
            Enabled = r.GetInt32(2) == 1,
            TargetCategory = r.GetString(3),
            MatchKeywords = r.IsDBNull(4) ? null : r.GetString(4),
            MatchScene = r.IsDBNull(5) ? null : r.GetString(5),
            SystemPrompt = r.GetString(6),
            Priority = r.GetInt32(7),
            CreatedAt = DateTime.Parse(r.GetString(8)),
            UpdatedAt = DateTime.Parse(r.GetString(9))
        };
    }

    // ==========================================
    // Knowledge Docs CRUD & Search
    // ==========================================

    public async Task SaveDocAsync(KnowledgeDoc doc)
    {
        // A doc without id gets "doc_" plus local yyyyMMdd_HHmmss plus 6 GUID hex characters.
        // UpdatedAt is set to now on the caller's object, and a blank user becomes "user_default".
        if (string.IsNullOrWhiteSpace(doc.Id))
        {
            doc.Id = "doc_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6];
        }
        doc.UpdatedAt = DateTime.Now;

        var userId = string.IsNullOrWhiteSpace(doc.UserId) ? "user_default" : doc.UserId;

        using var conn = _db.CreateConnection();
        using var tx = conn.BeginTransaction();

        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // On conflict, file path, source recording and rule id keep their stored values when the
        // new ones are null; title, category, tags, content and status always take the new values,
        // and created_at is never changed.
        cmd.CommandText = """
            INSERT INTO docs (id, user_id, title, category_path, tags_json, content_md, file_path, source_recording_id, rule_id, status, created_at, updated_at)
            VALUES ($id, $user_id, $title, $cat, $tags, $content, $file_path, $src_id, $rule_id, $status, $created_at, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                user_id = COALESCE(excluded.user_id, docs.user_id),
                title = excluded.title,
                category_path = excluded.category_path,
                tags_json = excluded.tags_json,
                content_md = excluded.content_md,
                file_path = COALESCE(excluded.file_path, docs.file_path),
                source_recording_id = COALESCE(excluded.source_recording_id, docs.source_recording_id),
                rule_id = COALESCE(excluded.rule_id, docs.rule_id),
                status = excluded.status,
                updated_at = excluded.updated_at;
            """;
        cmd.Parameters.AddWithValue("$id", doc.Id);
        cmd.Parameters.AddWithValue("$user_id", userId);
        cmd.Parameters.AddWithValue("$title", doc.Title);
        cmd.Parameters.AddWithValue("$cat", doc.CategoryPath);
        // Tags are stored as a JSON array string; a null list is stored as "[]", which
        // ListDocsAsync's tag filter and GetAllTagsAsync parse later.
        cmd.Parameters.AddWithValue("$tags", System.Text.Json.JsonSerializer.Serialize(doc.Tags ?? new List<string>(), ValneRo.Http.JsonOptions.Compact));
        cmd.Parameters.AddWithValue("$content", doc.ContentMd);
        cmd.Parameters.AddWithValue("$file_path", (object?)doc.FilePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$src_id", (object?)doc.SourceRecordingId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rule_id", (object?)doc.RuleId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$status", doc.Status);
        cmd.Parameters.AddWithValue("$created_at", doc.CreatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$updated_at", doc.UpdatedAt.ToString("o"));

        await cmd.ExecuteNonQueryAsync();

        // The FTS row is rebuilt in the same transaction so the index reflects the status just
        // saved: approved docs are indexed, others are removed.
        await UpdateDocFtsAsync(conn, tx, doc);

        tx.Commit();
    }

    /// <summary>
    /// Joins the source recording title and rule name, either of which is null when the link is
    /// missing; user_id is selected last as column 13 for ReadDoc.
    /// </summary>
    public async Task<KnowledgeDoc?> GetDocAsync(string id)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT d.id, d.title, d.category_path, d.tags_json, d.content_md, d.file_path,
                   d.source_recording_id, d.rule_id, d.status, d.created_at, d.updated_at,
                   r.title AS source_title, rl.name AS rule_name, d.user_id
            FROM docs d
            LEFT JOIN recordings r ON d.source_recording_id = r.id
            LEFT JOIN doc_rules rl ON d.rule_id = rl.id
            WHERE d.id = $id LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return ReadDoc(r);
        }
        return null;
    }

    /// <summary>
    /// Filters docs by user, status, category subtree and tag, newest update first, with paging.
    /// CountDocsAsync mirrors these filters and must change along with them.
    /// </summary>
    public async Task<List<KnowledgeDoc>> ListDocsAsync(string? status = null, string? category = null, string? tag = null, int limit = 50, int offset = 0, string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        
        var query = """
            SELECT d.id, d.title, d.category_path, d.tags_json, d.content_md, d.file_path,
                   d.source_recording_id, d.rule_id, d.status, d.created_at, d.updated_at,
                   r.title AS source_title, rl.name AS rule_name, d.user_id
            FROM docs d
            LEFT JOIN recordings r ON d.source_recording_id = r.id
            LEFT JOIN doc_rules rl ON d.rule_id = rl.id
            WHERE 1=1
            """;

        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND d.user_id = $uid";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            query += " AND d.status = $status";
            cmd.Parameters.AddWithValue("$status", status);
        }
        if (!string.IsNullOrWhiteSpace(category))
        {
            // A category matches itself or anything below it: "work/a" matches "work/a" and
            // "work/a/x" but not "work/ab", because the prefix pattern ends in "/%".
            query += " AND (d.category_path = $cat OR d.category_path LIKE $cat_prefix)";
            cmd.Parameters.AddWithValue("$cat", category);
            cmd.Parameters.AddWithValue("$cat_prefix", category.TrimEnd('/') + "/%");
        }
        if (!string.IsNullOrWhiteSpace(tag))
        {
            query += " AND d.tags_json LIKE $tag";
            // The tag is searched as a quoted JSON string inside tags_json, e.g. tag "plan"
            // becomes %"plan"%, so "planning" does not match.
            cmd.Parameters.AddWithValue("$tag", "%\"" + tag + "\"%");
        }

        query += " ORDER BY d.updated_at DESC LIMIT $limit OFFSET $offset;";
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$offset", offset);
        cmd.CommandText = query;

        var list = new List<KnowledgeDoc>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(ReadDoc(r));
        }
        return list;
    }

    /// <summary>
    /// Same filters as ListDocsAsync without paging or ordering; the ?? 0 guards a null scalar
    /// before conversion.
    /// </summary>
    public async Task<int> CountDocsAsync(string? status = null, string? category = null, string? tag = null, string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        
        var query = "SELECT COUNT(*) FROM docs d WHERE 1=1";

        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND d.user_id = $uid";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            query += " AND d.status = $status";
            cmd.Parameters.AddWithValue("$status", status);
        }
        if (!string.IsNullOrWhiteSpace(category))
        {
            query += " AND (d.category_path = $cat OR d.category_path LIKE $cat_prefix)";
            cmd.Parameters.AddWithValue("$cat", category);
            cmd.Parameters.AddWithValue("$cat_prefix", category.TrimEnd('/') + "/%");
        }
        if (!string.IsNullOrWhiteSpace(tag))
        {
            query += " AND d.tags_json LIKE $tag";
            cmd.Parameters.AddWithValue("$tag", "%\"" + tag + "\"%");
        }
        cmd.CommandText = query;
        return Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
    }

    /// <summary>
    /// Returns approved docs created or updated on the given day, comparing the first 10 characters
    /// of the timestamps and also SQLite date(), so either form of the input day can match.
    /// Optionally limited to one user, ordered by creation time.
    /// </summary>
    public async Task<List<KnowledgeDoc>> GetDocsByDateAsync(string date, string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        var query = """
            SELECT d.id, d.title, d.category_path, d.tags_json, d.content_md, d.file_path,
                   d.source_recording_id, d.rule_id, d.status, d.created_at, d.updated_at,
                   r.title AS source_title, rl.name AS rule_name, d.user_id
            FROM docs d
            LEFT JOIN recordings r ON d.source_recording_id = r.id
            LEFT JOIN doc_rules rl ON d.rule_id = rl.id
            WHERE d.status = 'approved' AND (
                substr(d.created_at, 1, 10) = $date OR date(d.created_at) = date($date) OR
                substr(d.updated_at, 1, 10) = $date OR date(d.updated_at) = date($date)
            )
            """;
        cmd.Parameters.AddWithValue("$date", date);

        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND d.user_id = $uid";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }

        query += " ORDER BY d.created_at ASC;";
        cmd.CommandText = query;

        var list = new List<KnowledgeDoc>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(ReadDoc(r));
        }
        return list;
    }

    /// <summary>
    /// Sets a doc to approved with its file path and time, and optionally replaces title, category,
    /// tags and content. Blank title, category or content leave the stored value; a non-null tag
    /// list, even empty, replaces the tags. Returns false when no row has that id.
    /// </summary>
    public async Task<bool> ApproveDocAsync(string id, string filePath, string? newTitle = null, string? newCategory = null, List<string>? newTags = null, string? newContentMd = null)
    {
        using var conn = _db.CreateConnection();
        using var tx = conn.BeginTransaction();

        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        var now = DateTime.Now.ToString("o");
        var updateClauses = """
            UPDATE docs SET 
                status = 'approved',
                file_path = $filePath,
                updated_at = $now
            """;
        
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$filePath", filePath);
        cmd.Parameters.AddWithValue("$now", now);

        if (!string.IsNullOrWhiteSpace(newTitle))
        {
            updateClauses += ", title = $title";
            cmd.Parameters.AddWithValue("$title", newTitle);
        }
        if (!string.IsNullOrWhiteSpace(newCategory))
        {
            updateClauses += ", category_path = $cat";
            cmd.Parameters.AddWithValue("$cat", newCategory);
        }
        if (newTags != null)
        {
            updateClauses += ", tags_json = $tags";
            cmd.Parameters.AddWithValue("$tags", System.Text.Json.JsonSerializer.Serialize(newTags, ValneRo.Http.JsonOptions.Compact));
        }
        if (!string.IsNullOrWhiteSpace(newContentMd))
        {
            updateClauses += ", content_md = $content";
            cmd.Parameters.AddWithValue("$content", newContentMd);
        }

        // The WHERE is appended last so the optional SET clauses land between the fixed ones and
        // it.
        updateClauses += " WHERE id = $id;";
        cmd.CommandText = updateClauses;

        var numRows = await cmd.ExecuteNonQueryAsync();
        // Returning here skips the commit; disposing the transaction rolls back, though with no
        // row matched nothing was changed anyway.
        if (numRows <= 0) return false;

        // Update the FTS index to make it searchable
        var doc = await GetDocInternalAsync(conn, tx, id);
        // The doc is read back inside the transaction so the index gets the merged final values,
        // not only the fields passed in.
        if (doc != null)
        {
            await UpdateDocFtsAsync(conn, tx, doc);
        }

        tx.Commit();
        return true;
    }

    /// <summary>
    /// Marks a doc discarded and drops its FTS row in one transaction; the FTS delete runs even
    /// when no doc matched, and the result reports only whether the docs row existed.
    /// </summary>
    public async Task<bool> DiscardDocAsync(string id)
    {
        using var conn = _db.CreateConnection();
        using var tx = conn.BeginTransaction();
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE docs SET status = 'discarded', updated_at = $now WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("o"));
        var numRows = await cmd.ExecuteNonQueryAsync();
        bool ok = numRows > 0;

        // Clear from index if discarded
        var delFts = conn.CreateCommand();
        delFts.Transaction = tx;
        delFts.CommandText = "DELETE FROM docs_fts WHERE doc_id = $id;";
        delFts.Parameters.AddWithValue("$id", id);
        await delFts.ExecuteNonQueryAsync();

        tx.Commit();
        return ok;
    }

    /// <summary>
    /// Deletes the doc and its FTS row and returns its file path, or null, for the caller to remove
    /// the file; no file is touched here.
    /// </summary>
    public async Task<string?> DeleteDocAsync(string id)
    {
        using var conn = _db.CreateConnection();
        using var tx = conn.BeginTransaction();

        string? filePath = null;
        var getCmd = conn.CreateCommand();
        getCmd.Transaction = tx;
        getCmd.CommandText = "SELECT file_path FROM docs WHERE id = $id LIMIT 1;";
        getCmd.Parameters.AddWithValue("$id", id);
        var res = await getCmd.ExecuteScalarAsync();
        if (res != null && res != DBNull.Value)
        {
            filePath = res.ToString();
        }

        var delCmd = conn.CreateCommand();
        delCmd.Transaction = tx;
        delCmd.CommandText = "DELETE FROM docs WHERE id = $id; DELETE FROM docs_fts WHERE doc_id = $id;";
        delCmd.Parameters.AddWithValue("$id", id);
        await delCmd.ExecuteNonQueryAsync();

        tx.Commit();
        return filePath;
    }

    /// <summary>
    /// 获取整个知识库的所有层级分类目录（树形层级展开及数量映射）
    /// </summary>
    public async Task<List<DocTreeNode>> GetCategoryTreeAsync()
    {
        // Builds a category tree from approved docs. Each path splits on / or \, nodes merge by
        // name without case, and the count is added only to the node for the full path; parents
        // are not summed. Example: "work/a" with 3 docs and "work" with 2 give work(2) with child
        // a(3).
        using var conn = _db.CreateConnection();
        
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT category_path, COUNT(*) FROM docs
            WHERE status = 'approved'
            GROUP BY category_path;
            """;
        
        var roots = new List<DocTreeNode>();
        using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var path = r.GetString(0);
                var count = r.GetInt32(1);

                // 构建树形层级
                var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // Every path starts its walk from the root list and moves one level down per part,
                // creating nodes that are not there yet.
                var currentList = roots;
                var currentPath = "";

                for (int i = 0; i < parts.Length; i++)
                {
                    var part = parts[i];
                    currentPath = string.IsNullOrEmpty(currentPath) ? part : $"{currentPath}/{part}";

                    // Case-insensitive lookup means "Work" and "work" share one node; that node
                    // keeps the name and FullPath of whichever row created it first.
                    var node = currentList.FirstOrDefault(n => n.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
                    if (node == null)
                    {
                        node = new DocTreeNode { Name = part, FullPath = currentPath };
                        currentList.Add(node);
                    }

                    if (i == parts.Length - 1)
                    {
                        node.DocCount += count;
                    }

                    currentList = node.Children;
                }
            }
        }

        return roots;
    }

    /// <summary>
    /// 统计知识库下的所有标签词频
    /// </summary>
    public async Task<Dictionary<string, int>> GetAllTagsAsync()
    {
        // Counts tags over approved docs. Names are trimmed, compared without case, and keyed by
        // the first spelling seen; a tag repeated in one doc counts each time. Rows whose JSON
        // does not parse are skipped.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT tags_json FROM docs WHERE status = 'approved';";
        
        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var jsonStr = r.GetString(0);
            try
            {
                var tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(jsonStr);
                if (tags != null)
                {
                    foreach (var t in tags)
                    {
                        var clean = t.Trim();
                        if (!string.IsNullOrEmpty(clean))
                        {
                            dict[clean] = dict.GetValueOrDefault(clean, 0) + 1;
                        }
                    }
                }
            }
            catch { }
        }

        return dict;
    }

    /// <summary>
    /// 全文知识搜索
    /// </summary>
    public async Task<List<DocSearchHit>> SearchDocsAsync(string query, int limit = 50)
    {
        // Searches approved docs through docs_fts ranked by relevance, falling back to a LIKE scan
        // over title, content and category when the FTS query throws or returns nothing. Blank
        // input returns an empty list.
        if (string.IsNullOrWhiteSpace(query))
            return new List<DocSearchHit>();

        var q = query.Trim();
        using var conn = _db.CreateConnection();

        using var cmd = conn.CreateCommand();
        // snippet with column -1 lets FTS5 choose the best-matching column, cut to about 16 tokens
        // with mark tags.
        cmd.CommandText = """
            SELECT d.id, d.title, d.category_path, d.tags_json, d.status, d.updated_at,
                   snippet(docs_fts, -1, '<mark>', '</mark>', '…', 16) AS snip
            FROM docs_fts f
            JOIN docs d ON f.doc_id = d.id
            WHERE docs_fts MATCH $q AND d.status = 'approved'
            ORDER BY rank
            LIMIT $limit;
            """;
        
        // 构造模糊匹配或者精确匹配
        var matchQuery = q.Contains(' ') ? $"\"{q}\"" : $"{q}*";
        // Input with a space is searched as one quoted phrase; otherwise as a prefix, so "budget"
        // becomes budget* and also finds "budgets".
        cmd.Parameters.AddWithValue("$q", matchQuery);
        cmd.Parameters.AddWithValue("$limit", limit);

        var list = new List<DocSearchHit>();
        try
        {
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(ReadDocSearchHit(r));
            }
        }
        catch
        {
            // FTS5 语法错误，回退到 LIKE 搜索
            list.Clear();
        }

        // FTS5 匹配不到或者出错，HIT 为 0 时执行回退查询
        if (list.Count == 0)
        {
            using var fbCmd = conn.CreateCommand();
            fbCmd.CommandText = """
                SELECT id, title, category_path, tags_json, status, updated_at,
                       SUBSTR(content_md, 1, 120) AS snip
                FROM docs
                WHERE status = 'approved' AND (title LIKE $like OR content_md LIKE $like OR category_path LIKE $like)
                ORDER BY updated_at DESC
                LIMIT $limit;
                """;
            // The fallback snippet is the first 120 characters of the markdown, ordered by latest
            // update.
            fbCmd.Parameters.AddWithValue("$like", $"%{q}%");
            fbCmd.Parameters.AddWithValue("$limit", limit);

            using var fallbackReader = await fbCmd.ExecuteReaderAsync();
            while (await fallbackReader.ReadAsync())
            {
                var hit = ReadDocSearchHit(fallbackReader);
                // 手动高亮关键词
                hit.Snippet = hit.Snippet.Replace(q, $"<mark>{q}</mark>", StringComparison.OrdinalIgnoreCase);
                // Highlighting is case-insensitive but inserts the query's own spelling, so "Plan"
                // in text searched as "plan" is shown as <mark>plan</mark>.
                list.Add(hit);
            }
        }

        return list;
    }

    /// <summary>
    /// Keeps docs_fts in step with one doc: the old row is always removed, and a new one is added
    /// only when status is approved, so drafts and discarded docs stay out of search.
    /// </summary>
    private static async Task UpdateDocFtsAsync(SqliteConnection conn, SqliteTransaction tx, KnowledgeDoc doc)
    {
        // 先全量删除旧索引
        var delCmd = conn.CreateCommand();
        delCmd.Transaction = tx;
        delCmd.CommandText = "DELETE FROM docs_fts WHERE doc_id = $id;";
        delCmd.Parameters.AddWithValue("$id", doc.Id);
        await delCmd.ExecuteNonQueryAsync();

        // 仅 approved 状态的文档加入全文索引
        if (doc.Status == "approved")
        {
            // Tags are indexed as a space-joined string so each tag is a searchable token.
            var insCmd = conn.CreateCommand();
            insCmd.Transaction = tx;
            insCmd.CommandText = """
                INSERT INTO docs_fts (doc_id, title, category_path, tags, content_md)
                VALUES ($id, $title, $cat, $tags, $content);
                """;
            insCmd.Parameters.AddWithValue("$id", doc.Id);
            insCmd.Parameters.AddWithValue("$title", doc.Title);
            insCmd.Parameters.AddWithValue("$cat", doc.CategoryPath);
            insCmd.Parameters.AddWithValue("$tags", string.Join(" ", doc.Tags ?? new List<string>()));
            insCmd.Parameters.AddWithValue("$content", doc.ContentMd);
            await insCmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Reads a doc inside the caller's transaction so uncommitted changes are visible. The
    /// join-only columns are NULL and user_id is absent, so ReadDoc gives UserId "user_default";
    /// the result is used here only for reindexing, which does not need it.
    /// </summary>
    private static async Task<KnowledgeDoc?> GetDocInternalAsync(SqliteConnection conn, SqliteTransaction tx, string id)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT d.id, d.title, d.category_path, d.tags_json, d.content_md, d.file_path,
                   d.source_recording_id, d.rule_id, d.status, d.created_at, d.updated_at,
                   NULL AS source_title, NULL AS rule_name
            FROM docs d WHERE d.id = $id LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return ReadDoc(r);
        }
        return null;
    }

    /// <summary>
    /// Maps the shared doc column layout; columns 11 to 13 are optional through FieldCount checks.
    /// Tags that fail to parse become an empty list instead of failing the whole read.
    /// </summary>
    private static KnowledgeDoc ReadDoc(System.Data.IDataRecord r)
    {
        var doc = new KnowledgeDoc
        {
            Id = r.GetString(0),
            Title = r.GetString(1),
            CategoryPath = r.GetString(2),
            ContentMd = r.GetString(4),
            FilePath = r.IsDBNull(5) ? null : r.GetString(5),
            SourceRecordingId = r.IsDBNull(6) ? null : r.GetString(6),
            RuleId = r.IsDBNull(7) ? null : r.GetString(7),
            Status = r.GetString(8),
            CreatedAt = DateTime.Parse(r.GetString(9)),
            UpdatedAt = DateTime.Parse(r.GetString(10)),
            SourceRecordingTitle = r.FieldCount > 11 && !r.IsDBNull(11) ? r.GetString(11) : null,
            RuleName = r.FieldCount > 12 && !r.IsDBNull(12) ? r.GetString(12) : null,
            UserId = r.FieldCount > 13 && !r.IsDBNull(13) ? r.GetString(13) : "user_default"
        };

        var tagsJson = r.GetString(3);
        try
        {
            doc.Tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(tagsJson) ?? new List<string>();
        }
        catch
        {
            doc.Tags = new List<string>();
        }

        return doc;
    }

    // ==========================================
    // 多用户档案 (Users)
    // ==========================================

    public async Task<List<UserProfile>> ListUsersAsync()
    {
        // Lists users oldest first; PinHash is null when no PIN is set.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, avatar, pin_hash, role, created_at FROM users ORDER BY created_at ASC;";
        var list = new List<UserProfile>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new UserProfile
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Avatar = reader.GetString(2),
                PinHash = reader.IsDBNull(3) ? null : reader.GetString(3),
                Role = reader.GetString(4),
                CreatedAt = DateTime.Parse(reader.GetString(5))
            });
        }
        return list;
    }

    /// <summary>
    /// Same mapping as ListUsersAsync for one id, or null when not found.
    /// </summary>
    public async Task<UserProfile?> GetUserAsync(string id)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, avatar, pin_hash, role, created_at FROM users WHERE id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return new UserProfile
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Avatar = reader.GetString(2),
                PinHash = reader.IsDBNull(3) ? null : reader.GetString(3),
                Role = reader.GetString(4),
                CreatedAt = DateTime.Parse(reader.GetString(5))
            };
        }
        return null;
    }

    /// <summary>
    /// Creates a user with id "u_" plus 8 GUID hex characters. A blank name or avatar gets a fixed
    /// default, any role other than "admin" becomes "member", and a PIN is stored only as the hash
    /// from UserProfile.HashPin.
    /// </summary>
    public async Task<UserProfile> CreateUserAsync(CreateUserRequest req)
    {
        var id = "u_" + Guid.NewGuid().ToString("N")[..8];
        var name = string.IsNullOrWhiteSpace(req.Name) ? "新成员" : req.Name.Trim();
        var avatar = string.IsNullOrWhiteSpace(req.Avatar) ? "👤" : req.Avatar.Trim();
        var role = req.Role == "admin" ? "admin" : "member";
        var pinHash = !string.IsNullOrWhiteSpace(req.Pin) ? UserProfile.HashPin(req.Pin!) : null;
        var now = DateTime.Now;

        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO users (id, name, avatar, pin_hash, role, created_at)
            VALUES ($id, $name, $avatar, $pin_hash, $role, $created_at);
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$avatar", avatar);
        cmd.Parameters.AddWithValue("$pin_hash", (object?)pinHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.Parameters.AddWithValue("$created_at", now.ToString("o"));
        await cmd.ExecuteNonQueryAsync();

        // The returned profile is built from the values just inserted, not read back from the
        // table.
        return new UserProfile
        {
            Id = id,
            Name = name,
            Avatar = avatar,
            PinHash = pinHash,
            Role = role,
            CreatedAt = now
        };
    }

    /// <summary>
    /// Updates only the non-blank fields passed in; with nothing to change it returns true without
    /// a query. The default user's role can only be set to "admin", so that account cannot be
    /// demoted through this method.
    /// </summary>
    public async Task<bool> UpdateUserAsync(string id, UpdateUserRequest req)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        
        var setClauses = new List<string>();
        if (!string.IsNullOrWhiteSpace(req.Name))
        {
            setClauses.Add("name = $name");
            cmd.Parameters.AddWithValue("$name", req.Name.Trim());
        }
        if (!string.IsNullOrWhiteSpace(req.Avatar))
        {
            setClauses.Add("avatar = $avatar");
            cmd.Parameters.AddWithValue("$avatar", req.Avatar.Trim());
        }
        if (!string.IsNullOrWhiteSpace(req.Role))
        {
            if (id != "user_default" || req.Role == "admin")
            {
                setClauses.Add("role = $role");
                cmd.Parameters.AddWithValue("$role", req.Role);
            }
        }

        if (setClauses.Count == 0) return true;

        cmd.CommandText = "UPDATE users SET " + string.Join(", ", setClauses) + " WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        var affected = await cmd.ExecuteNonQueryAsync();
        return affected > 0;
    }

    /// <summary>
    /// False for an unknown user; otherwise the check is left to UserProfile.VerifyPin.
    /// </summary>
    public async Task<bool> VerifyUserPinAsync(string id, string pin)
    {
        var user = await GetUserAsync(id);
        if (user == null) return false;
        return user.VerifyPin(pin);
    }

    /// <summary>
    /// When the user already has a PIN the old one must verify, with a missing old PIN checked as
    /// an empty string. A blank newPin clears the PIN by storing NULL.
    /// </summary>
    public async Task<bool> SetUserPinAsync(string id, string newPin, string? oldPin = null)
    {
        var user = await GetUserAsync(id);
        if (user == null) return false;

        if (user.HasPin)
        {
            if (!user.VerifyPin(oldPin ?? ""))
            {
                return false;
            }
        }

        var newHash = !string.IsNullOrWhiteSpace(newPin) ? UserProfile.HashPin(newPin!) : null;

        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE users SET pin_hash = $pin_hash WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$pin_hash", (object?)newHash ?? DBNull.Value);
        var affected = await cmd.ExecuteNonQueryAsync();
        return affected > 0;
    }

    /// <summary>
    /// "user_default" is refused before any query; for other ids the result says whether a row was
    /// removed.
    /// </summary>
    public async Task<bool> DeleteUserAsync(string id)
    {
        if (id == "user_default") return false; // 默认用户不可删

        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM users WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        var affected = await cmd.ExecuteNonQueryAsync();
        return affected > 0;
    }

    /// <summary>
    /// Finds the day's recording ids, optionally for one user, then loads each full detail one by
    /// one; each GetRecordingDetailAsync call opens its own connection, and ids that vanish in
    /// between are skipped.
    /// </summary>
    public async Task<List<RecordingDetail>> GetRecordingsByDateAsync(string date, string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        var query = "SELECT id FROM recordings WHERE (substr(created_at, 1, 10) = $date OR date(created_at) = date($date))";
        cmd.Parameters.AddWithValue("$date", date);
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND user_id = $uid";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }
        query += " ORDER BY created_at ASC;";
        cmd.CommandText = query;
        var ids = new List<string>();
        using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                ids.Add(reader.GetString(0));
            }
        }
        var details = new List<RecordingDetail>();
        foreach (var id in ids)
        {
            var d = await GetRecordingDetailAsync(id);
            if (d != null) details.Add(d);
        }
        return details;
    }

    /// <summary>
    /// Upserts one digest per (user_id, date); a repeat save replaces content and updated_at while
    /// created_at stays as first stored.
    /// </summary>
    public async Task SaveDailyDigestAsync(DailyDigestRecord digest)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO daily_digests (
                date, user_id, title, timeline_json, key_facts_json,
                todos_json, content_md, recording_ids_json, file_path, created_at, updated_at
            ) VALUES (
                $date, $user_id, $title, $timeline, $key_facts,
                $todos, $content, $rec_ids, $file_path, $created_at, $updated_at
            ) ON CONFLICT(user_id, date) DO UPDATE SET
                user_id = excluded.user_id,
                title = excluded.title,
                timeline_json = excluded.timeline_json,
                key_facts_json = excluded.key_facts_json,
                todos_json = excluded.todos_json,
                content_md = excluded.content_md,
                recording_ids_json = excluded.recording_ids_json,
                file_path = excluded.file_path,
                updated_at = excluded.updated_at;
            """;
        cmd.Parameters.AddWithValue("$date", digest.Date);
        cmd.Parameters.AddWithValue("$user_id", digest.UserId);
        cmd.Parameters.AddWithValue("$title", digest.Title);
        cmd.Parameters.AddWithValue("$timeline", digest.TimelineJson);
        cmd.Parameters.AddWithValue("$key_facts", digest.KeyFactsJson);
        cmd.Parameters.AddWithValue("$todos", digest.TodosJson);
        cmd.Parameters.AddWithValue("$content", digest.ContentMd);
        cmd.Parameters.AddWithValue("$rec_ids", digest.RecordingIdsJson);
        cmd.Parameters.AddWithValue("$file_path", (object?)digest.FilePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created_at", digest.CreatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$updated_at", digest.UpdatedAt.ToString("o"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Without a user filter LIMIT 1 returns one row for that date, whichever user it belongs to.
    /// </summary>
    public async Task<DailyDigestRecord?> GetDailyDigestAsync(string date, string? userId = null)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        var query = "SELECT date, user_id, title, timeline_json, key_facts_json, todos_json, content_md, recording_ids_json, file_path, created_at, updated_at FROM daily_digests WHERE date = $date";
        cmd.Parameters.AddWithValue("$date", date);
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND user_id = $uid";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }
        query += " LIMIT 1;";
        cmd.CommandText = query;
        using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return ReadDailyDigest(r);
        }
        return null;
    }

    /// <summary>
    /// Newest dates first, at most limit rows.
    /// </summary>
    public async Task<List<DailyDigestRecord>> ListDailyDigestsAsync(string? userId = null, int limit = 30)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        var query = "SELECT date, user_id, title, timeline_json, key_facts_json, todos_json, content_md, recording_ids_json, file_path, created_at, updated_at FROM daily_digests WHERE 1=1";
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            query += " AND user_id = $uid";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }
        query += " ORDER BY date DESC LIMIT $limit;";
        cmd.CommandText = query;
        cmd.Parameters.AddWithValue("$limit", limit);

        var list = new List<DailyDigestRecord>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(ReadDailyDigest(r));
        }
        return list;
    }

    /// <summary>
    /// Returns days whose digest is missing or older than the latest activity on that day, oldest
    /// first, up to limitDays. Activity is the newest finished or created time of done recordings
    /// not marked 'skipped_empty', merged with the newest update of approved docs, per day and
    /// user.
    /// </summary>
    public async Task<List<string>> GetOutdatedOrMissingDigestDatesAsync(string? userId = null, int limitDays = 30)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        // Timestamps are compared as text; since writers here store them in "o" format this
        // follows time order. The digest join matches on date only, and a length of exactly 10
        // drops malformed date prefixes.
        var query = """
            WITH dates_with_activity AS (
                SELECT substr(r.created_at, 1, 10) AS dt,
                       MAX(COALESCE(r.finished_at, r.created_at)) AS latest_activity,
                       r.user_id
                FROM recordings r
                WHERE r.status = 'done'
                  AND (r.memory_status IS NULL OR r.memory_status != 'skipped_empty')
                GROUP BY substr(r.created_at, 1, 10), r.user_id

                UNION ALL

                SELECT substr(d.created_at, 1, 10) AS dt,
                       MAX(COALESCE(d.updated_at, d.created_at)) AS latest_activity,
                       d.user_id
                FROM docs d
                WHERE d.status = 'approved'
                GROUP BY substr(d.created_at, 1, 10), d.user_id
            ),
            combined_activity AS (
                SELECT dt, MAX(latest_activity) AS latest_activity, user_id
                FROM dates_with_activity
                WHERE dt IS NOT NULL AND length(dt) = 10
                GROUP BY dt, user_id
            )
            SELECT DISTINCT c.dt
            FROM combined_activity c
            LEFT JOIN daily_digests d ON d.date = c.dt
            WHERE (d.date IS NULL OR c.latest_activity > d.updated_at)
            """;
        
        if (!string.IsNullOrWhiteSpace(userId) && userId != "all")
        {
            // A user filter also keeps activity with no user or the default user, so shared rows
            // count toward that user's days.
            query += " AND (c.user_id = $uid OR c.user_id IS NULL OR c.user_id = 'user_default') ";
            cmd.Parameters.AddWithValue("$uid", userId.Trim());
        }

        query += " ORDER BY c.dt ASC LIMIT $limit;";
        cmd.CommandText = query;
        cmd.Parameters.AddWithValue("$limit", limitDays);

        var dates = new List<string>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            dates.Add(reader.GetString(0));
        }
        return dates;
    }

    /// <summary>
    /// Column order must match the two digest SELECTs: date, user, title, four JSON columns,
    /// content, path, created, updated.
    /// </summary>
    private static DailyDigestRecord ReadDailyDigest(System.Data.IDataRecord r)
    {
        return new DailyDigestRecord
        {
            Date = r.GetString(0),
            UserId = r.GetString(1),
            Title = r.GetString(2),
            TimelineJson = r.GetString(3),
            KeyFactsJson = r.GetString(4),
            TodosJson = r.GetString(5),
            ContentMd = r.GetString(6),
            RecordingIdsJson = r.GetString(7),
            FilePath = r.IsDBNull(8) ? null : r.GetString(8),
            CreatedAt = DateTime.Parse(r.GetString(9)),
            UpdatedAt = DateTime.Parse(r.GetString(10))
        };
    }

    // ==========================================
    // 项目管理与项目维度记忆 (Projects)
    // ==========================================

    public async Task SaveProjectAsync(ProjectRecord proj)
    {
        // A project without id gets "proj_" plus 8 GUID hex characters. The upsert is keyed on
        // name, so saving under an existing name updates that row and keeps its stored id and
        // created_at, even if proj.Id differs.
        if (string.IsNullOrWhiteSpace(proj.Id))
        {
            proj.Id = "proj_" + Guid.NewGuid().ToString("N")[..8];
        }

        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO projects (
                id, name, description, status, requirements_md, decisions_md,
                changelog_md, dir_path, created_at, updated_at
            ) VALUES (
                $id, $name, $description, $status, $req_md, $dec_md,
                $ch_md, $dir_path, $created_at, $updated_at
            ) ON CONFLICT(name) DO UPDATE SET
                description = excluded.description,
                status = excluded.status,
                requirements_md = excluded.requirements_md,
                decisions_md = excluded.decisions_md,
                changelog_md = excluded.changelog_md,
                dir_path = excluded.dir_path,
                updated_at = excluded.updated_at;
            """;
        cmd.Parameters.AddWithValue("$id", proj.Id);
        cmd.Parameters.AddWithValue("$name", proj.Name);
        cmd.Parameters.AddWithValue("$description", (object?)proj.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$status", proj.Status);
        cmd.Parameters.AddWithValue("$req_md", proj.RequirementsMd);
        cmd.Parameters.AddWithValue("$dec_md", proj.DecisionsMd);
        cmd.Parameters.AddWithValue("$ch_md", proj.ChangelogMd);
        cmd.Parameters.AddWithValue("$dir_path", (object?)proj.DirPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created_at", proj.CreatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$updated_at", proj.UpdatedAt.ToString("o"));

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Matches either id or name after trimming; LIMIT 1 returns a single row even when one
    /// project's id equals another's name.
    /// </summary>
    public async Task<ProjectRecord?> GetProjectAsync(string idOrName)
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, description, status, requirements_md, decisions_md,
                   changelog_md, dir_path, created_at, updated_at
            FROM projects
            WHERE id = $val OR name = $val
            LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$val", idOrName.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return ReadProjectRecord(r);
        }
        return null;
    }

    /// <summary>
    /// Most recently updated projects first.
    /// </summary>
    public async Task<List<ProjectRecord>> ListProjectsAsync()
    {
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, description, status, requirements_md, decisions_md,
                   changelog_md, dir_path, created_at, updated_at
            FROM projects
            ORDER BY updated_at DESC;
            """;
        var list = new List<ProjectRecord>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(ReadProjectRecord(r));
        }
        return list;
    }

    /// <summary>
    /// Resolves a project name to its id when possible and links the recording; if nothing matches,
    /// the input itself is used as the project id. INSERT OR IGNORE makes a repeated link a no-op.
    /// </summary>
    public async Task LinkRecordingToProjectAsync(string projectIdOrName, string recordingId)
    {
        using var conn = _db.CreateConnection();

        var actualId = projectIdOrName;
        using (var findCmd = conn.CreateCommand())
        {
            findCmd.CommandText = "SELECT id FROM projects WHERE id = $val OR name = $val LIMIT 1;";
            findCmd.Parameters.AddWithValue("$val", projectIdOrName);
            var res = await findCmd.ExecuteScalarAsync();
            if (res != null && res != DBNull.Value)
            {
                actualId = res.ToString()!;
            }
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR IGNORE INTO project_recordings (project_id, recording_id, created_at)
            VALUES ($pid, $rid, $now);
            """;
        cmd.Parameters.AddWithValue("$pid", actualId);
        cmd.Parameters.AddWithValue("$rid", recordingId);
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("o"));

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Resolves the name in the same way as LinkRecordingToProjectAsync, then returns linked
    /// recording ids newest link first; an unknown project yields an empty list.
    /// </summary>
    public async Task<List<string>> GetProjectRecordingIdsAsync(string projectIdOrName)
    {
        using var conn = _db.CreateConnection();

        var actualId = projectIdOrName;
        using (var findCmd = conn.CreateCommand())
        {
            findCmd.CommandText = "SELECT id FROM projects WHERE id = $val OR name = $val LIMIT 1;";
            findCmd.Parameters.AddWithValue("$val", projectIdOrName);
            var res = await findCmd.ExecuteScalarAsync();
            if (res != null && res != DBNull.Value)
            {
                actualId = res.ToString()!;
            }
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT recording_id FROM project_recordings WHERE project_id = $pid ORDER BY created_at DESC;";
        cmd.Parameters.AddWithValue("$pid", actualId);
        var list = new List<string>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(r.GetString(0));
        }
        return list;
    }

    /// <summary>
    /// NULL description becomes an empty string and NULL dir_path stays null; other columns are
    /// required.
    /// </summary>
    private static ProjectRecord ReadProjectRecord(System.Data.IDataRecord r)
    {
        return new ProjectRecord
        {
            Id = r.GetString(0),
            Name = r.GetString(1),
            Description = r.IsDBNull(2) ? "" : r.GetString(2),
            Status = r.GetString(3),
            RequirementsMd = r.GetString(4),
            DecisionsMd = r.GetString(5),
            ChangelogMd = r.GetString(6),
            DirPath = r.IsDBNull(7) ? null : r.GetString(7),
            CreatedAt = DateTime.Parse(r.GetString(8)),
            UpdatedAt = DateTime.Parse(r.GetString(9))
        };
    }

    /// <summary>
    /// Both doc search queries select the same seven columns in this order so FTS and LIKE hits
    /// share one mapper. A NULL snippet becomes empty, and unparseable tags become an empty list.
    /// </summary>
    private static DocSearchHit ReadDocSearchHit(System.Data.IDataRecord r)
    {
        var hit = new DocSearchHit
        {
            DocId = r.GetString(0),
            Title = r.GetString(1),
            CategoryPath = r.GetString(2),
            Status = r.GetString(4),
            UpdatedAt = DateTime.Parse(r.GetString(5)),
            Snippet = r.IsDBNull(6) ? "" : r.GetString(6)
        };

        var tagsJson = r.GetString(3);
        try
        {
            hit.Tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(tagsJson) ?? new List<string>();
        }
        catch
        {
            hit.Tags = new List<string>();
        }

        return hit;
    }
    /// <summary>
    /// Row shape returned by GetSegmentsForReanalysisAsync: segment id, start and end in
    /// milliseconds, current speaker and optional spk_local.
    /// </summary>
    public sealed record ReanalysisSegment(long Id, long StartMs, long EndMs, string Spk, string? SpkLocal);
}
