/*
 * Keeps task entries in memory keyed by ID, mirrors each one to a JSON file in the out directory,
 * and tracks the directories where task audio is stored. Load rebuilds the entries from those
 * files, turning interrupted tasks into failed ones and reattaching audio through FindAudioPath.
 * Put and Persist write each file under the lock and then raise TaskChanged. Delete removes the
 * entry before cleaning up, so a concurrent Persist finds it missing and writes nothing. List,
 * QueuePosition and FindActiveDuplicate work from entry snapshots.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ValneRo.App;
using ValneRo.Http;
using ValneRo.Util;

namespace ValneRo.Queue;

public sealed class TaskStore
{
    private readonly string _dataDir;
    /// <summary>
    /// Not readonly, because UpdateCustomDirs can replace it; the same holds for the out and calls
    /// directories.
    /// </summary>
    private string _meetingsDir;
    private string _outDir;
    private string _callsDir;
    private readonly object _lock = new();
    /// <summary>
    /// Guarded by _lock in Put, Persist, Get, Delete, List, QueuePosition and FindActiveDuplicate.
    /// </summary>
    private readonly Dictionary<string, TaskEntry> _entries = new();

    /// <summary>
    /// Blank custom directories default to subfolders of dataDir, and all five directories are
    /// created up front.
    /// </summary>
    public TaskStore(string dataDir, string? meetingsDir = null, string? outDir = null, string? callsDir = null)
    {
        _dataDir = dataDir;
        _meetingsDir = string.IsNullOrWhiteSpace(meetingsDir) ? Path.Combine(dataDir, "meetings") : meetingsDir;
        _outDir = string.IsNullOrWhiteSpace(outDir) ? Path.Combine(dataDir, "out") : outDir;
        _callsDir = string.IsNullOrWhiteSpace(callsDir) ? Path.Combine(dataDir, "calls") : callsDir;
        Directory.CreateDirectory(Path.Combine(dataDir, "uploads"));
        Directory.CreateDirectory(Path.Combine(dataDir, "tmp"));
        Directory.CreateDirectory(_meetingsDir);
        Directory.CreateDirectory(_outDir);
        Directory.CreateDirectory(_callsDir);
    }

    public string Dir => _dataDir;
    public string UploadsDir => Path.Combine(_dataDir, "uploads");
    public string MeetingsDir => _meetingsDir;
    public string CallsDir => _callsDir;
    public string TmpDir => Path.Combine(_dataDir, "tmp");
    public string OutDir => _outDir;

    /// <summary>
    /// Blank arguments keep the current directory; files are not moved, so later lookups and
    /// deletes search only the new locations.
    /// </summary>
    public void UpdateCustomDirs(string? meetingsDir, string? outDir, string? callsDir = null)
    {
        if (!string.IsNullOrWhiteSpace(meetingsDir))
        {
            _meetingsDir = meetingsDir;
            Directory.CreateDirectory(_meetingsDir);
        }
        if (!string.IsNullOrWhiteSpace(outDir))
        {
            _outDir = outDir;
            Directory.CreateDirectory(_outDir);
        }
        if (!string.IsNullOrWhiteSpace(callsDir))
        {
            _callsDir = callsDir;
            Directory.CreateDirectory(_callsDir);
        }
    }

    /// <summary>
    /// Lookup order: the request's SrcPath if that file exists, then the stored name in uploads,
    /// meetings and calls, then any file whose name starts with the task ID in the same three
    /// folders; the first hit wins. An ID of "ab" would also match a file named "abc.wav".
    /// </summary>
    public string? FindAudioPath(TaskEntry entry)
    {
        var info = entry.Snapshot();
        if (!string.IsNullOrEmpty(entry.Request.SrcPath) && File.Exists(entry.Request.SrcPath)) return entry.Request.SrcPath;
        var name = entry.StoredName();
        var p = Path.Combine(UploadsDir, name); if (File.Exists(p)) return p;
        p = Path.Combine(MeetingsDir, name); if (File.Exists(p)) return p;
        p = Path.Combine(CallsDir, name); if (File.Exists(p)) return p;
        if (Directory.Exists(UploadsDir))
        {
            var hit = Directory.EnumerateFiles(UploadsDir, info.ID + "*").FirstOrDefault();
            if (hit != null) return hit;
        }
        if (Directory.Exists(MeetingsDir))
        {
            var hit = Directory.EnumerateFiles(MeetingsDir, info.ID + "*").FirstOrDefault();
            if (hit != null) return hit;
        }
        if (Directory.Exists(CallsDir))
        {
            var hit = Directory.EnumerateFiles(CallsDir, info.ID + "*").FirstOrDefault();
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>启动时从 out/*.json 恢复任务记录，中断的任务标记为失败。</summary>
    public int Load()
    {
        var restored = 0;
        foreach (var f in Directory.EnumerateFiles(OutDir, "*.json"))
        {
            TaskInfo? info;
            try { info = JsonSerializer.Deserialize<TaskInfo>(File.ReadAllText(f), JsonOptions.Compact); }
            catch { continue; }
            // Unreadable or malformed files, and records without an ID, are skipped without
            // counting.
            if (info == null || string.IsNullOrEmpty(info.ID)) continue;
            // The failed status is set only in memory here; the file on disk keeps its old status
            // until the entry is persisted again.
            if (info.Status == "queued" || info.Status == "running")
            {
                info.Status = "failed";
                info.Error = "服务重启，任务中断";
            }
            var entry = new TaskEntry(info);
            var audioPath = FindAudioPath(entry);
            // Request fields are filled only when audio is found, with Mode defaulting to ambient
            // and UserId to user_default.
            if (audioPath != null)
            {
                entry.Request.SrcPath = audioPath;
                entry.Request.Mode = info.Mode ?? "ambient";
                entry.Request.Title = info.Title;
                entry.Request.Topic = info.Topic;
                entry.Request.UserId = info.UserId ?? "user_default";
                entry.Request.Project = info.Project;
            }
            // A later file with the same ID replaces the earlier entry while still counting as
            // restored.
            _entries[info.ID] = entry;
            restored++;
        }
        if (restored > 0) AppLog.Log($"已恢复 {restored} 条历史任务");
        return restored;
    }

    /// <summary>
    /// Raised by Persist after the file is written, outside the lock, with the snapshot that was
    /// just saved.
    /// </summary>
    public event EventHandler<TaskInfo>? TaskChanged;

    public void Put(TaskEntry e)
    {
        // Inserting first lets Persist's existence check pass.
        lock (_lock) _entries[e.ID] = e;
        Persist(e);
    }

    public void Persist(TaskEntry e)
    {
        // Serialization happens before taking the lock, so only the check and the write are held
        // under it.
        if (e.IsDeleted) return;
        var info = e.Snapshot();
        var json = JsonSerializer.Serialize(info, JsonOptions.Indented);
        // Checked and written under the lock, so a Delete between the two cannot be undone.
        lock (_lock)
        {
            if (!_entries.ContainsKey(e.ID)) return;
            File.WriteAllText(Path.Combine(OutDir, info.ID + ".json"), json + "\n");
        }
        TaskChanged?.Invoke(this, info);
    }

    public TaskEntry? Get(string id) { lock (_lock) return _entries.TryGetValue(id, out var e) ? e : null; }

    public (TaskInfo Info, bool Found) Snapshot(string id)
    {
        var e = Get(id);
        // An unknown id returns an empty TaskInfo paired with false.
        return e == null ? (new TaskInfo(), false) : (e.Snapshot(), true);
    }

    public void Delete(string id)
    {
        TaskEntry? e;
        // Removal comes first, under the lock, so a concurrent Persist stops writing; cancellation
        // and file cleanup run afterwards, outside the lock.
        lock (_lock) _entries.Remove(id, out e);
        if (e == null) return;
        e.IsDeleted = true;
        e.Cancel();
        var info = e.Snapshot();
        // Each deletion is best-effort, so a missing or locked file does not stop the others.
        try { File.Delete(Path.Combine(OutDir, id + ".json")); } catch { }
        // Stored audio is named ID_sanitized-filename, with "audio" used when there is no
        // filename.
        try { File.Delete(Path.Combine(UploadsDir, info.ID + "_" + PathResolver.SanitizeName(info.Filename ?? "audio"))); } catch { }
        try { File.Delete(Path.Combine(MeetingsDir, info.ID + "_" + PathResolver.SanitizeName(info.Filename ?? "audio"))); } catch { }
        try { File.Delete(Path.Combine(CallsDir, info.ID + "_" + PathResolver.SanitizeName(info.Filename ?? "audio"))); } catch { }
        try
        {
            // Temporary files for the task are matched by the norm_ plus sanitized ID plus
            // underscore prefix.
            foreach (var f in Directory.EnumerateFiles(TmpDir, "norm_" + PathResolver.SanitizeName(id) + "_*"))
                File.Delete(f);
        }
        catch { }
    }

    public List<TaskInfo> List()
    {
        List<TaskEntry> snapshot;
        lock (_lock) snapshot = _entries.Values.ToList();
        var items = snapshot.Select(e => e.Snapshot()).ToList();
        // Newest first.
        items.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
        foreach (var t in items)
        {
            // Each call to QueuePosition takes the lock again and snapshots every entry; Result is
            // nulled on every returned item.
            if (t.Status is "queued" or "running") t.QueuePos = QueuePosition(t.ID);
            t.Result = null;
        }
        return items;
    }

    public int QueuePosition(string id)
    {
        TaskInfo? target = null;
        List<(string Status, DateTime CreatedAt)> others;
        lock (_lock)
        {
            if (_entries.TryGetValue(id, out var e)) target = e.Snapshot();
            others = _entries.Values.Select(t => t.Snapshot()).Select(t => (t.Status, t.CreatedAt)).ToList();
        }
        if (target == null) return 0;
        // Counts only queued tasks created strictly earlier, so running tasks are ignored: two
        // older queued tasks plus one running task give 2. An unknown id also returns 0.
        return others.Count(o => o.Status == "queued" && o.CreatedAt < target.CreatedAt);
    }

    /// <summary>优先级 title > filename+size，仅匹配进行中（queued/running）的任务。</summary>
    public TaskEntry? FindActiveDuplicate(string filename, long sizeBytes, string title)
    {
        lock (_lock)
        {
            foreach (var e in _entries.Values)
            {
                var info = e.Snapshot();
                // Only active tasks are considered; finished or failed ones never count as
                // duplicates.
                if (info.Status is not ("queued" or "running")) continue;

                // 策略 1：题目（title）匹配 — 优先级最高
                if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(info.Title))
                {
                    if (string.Equals(info.Title, title, StringComparison.Ordinal))
                        return e;
                    // When both titles are present but differ, the filename check is skipped for
                    // this entry, so differing titles never match on file.
                    continue;
                }

                // 策略 2：文件名 + 尺寸匹配 — 降级
                if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(info.Filename))
                {
                    // The filename is compared case-insensitively and the size must match exactly.
                    if (string.Equals(info.Filename, filename, StringComparison.OrdinalIgnoreCase)
                        && info.SizeBytes == sizeBytes)
                        return e;
                }
            }
        }
        return null;
    }
}
