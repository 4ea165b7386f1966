using ValneRo.App;
using ValneRo.Config;
using ValneRo.Memory;
using ValneRo.Queue;

namespace ValneRo.Storage;

/// <summary>
/// Audio quota over the uploads (ambient), meetings (meetings and requirements) and calls folders.
/// Only ambient audio of finished recordings is ever freed automatically; meetings and calls keep
/// theirs until the user cleans them. Folders are read from the store on every call because they
/// can be changed at run time.
/// </summary>
public sealed class StorageManager
{
    private const double MB = 1024.0 * 1024.0;
    private readonly ServerConfig _cfg;
    private readonly TaskStore _store;
    private readonly MemoryRepository _repo;

    public StorageManager(ServerConfig cfg, TaskStore store, MemoryRepository repo)
    {
        _cfg = cfg;
        _store = store;
        _repo = repo;
    }

    private long LimitBytes => _cfg.MaxAudioStorageMB * 1024L * 1024L;

    public bool CheckQuota(long bytes, out string msg)
    {
        var used = GetUsage().UsedBytes;
        msg = used + bytes <= LimitBytes ? "" : QuotaMessage(used, bytes);
        return msg == "";
    }

    /// <summary>
    /// When the new bytes do not fit, deletes the oldest prunable audio files (finished ambient
    /// recordings) and marks them deleted until they fit or none is left.
    /// </summary>
    public async Task<(bool Ok, string? Error)> CheckQuotaAndPruneAsync(long bytes, string? mode = null)
    {
        var used = GetUsage().UsedBytes;
        if (used + bytes <= LimitBytes) return (true, null);

        int freed = 0;
        while (used + bytes > LimitBytes)
        {
            var batch = await _repo.GetPrunableRecordingsAsync();
            if (batch.Count == 0) break;
            foreach (var r in batch)
            {
                if (!string.IsNullOrEmpty(r.AudioPath) && File.Exists(r.AudioPath))
                {
                    try
                    {
                        var len = new FileInfo(r.AudioPath).Length;
                        File.Delete(r.AudioPath);
                        used -= len;
                    }
                    catch (Exception ex) { AppLog.Log($"[Storage] 删除旧音频失败 {r.AudioPath}: {ex.Message}"); }
                }
                // Marked even when the file is gone or could not be deleted, so the row is not picked again.
                await _repo.MarkAudioDeletedAsync(r.Id);
                freed++;
                if (used + bytes <= LimitBytes) break;
            }
        }
        if (freed > 0) AppLog.Log($"[Storage] 存储配额不足（{(string.IsNullOrEmpty(mode) ? "ambient" : mode)}），已自动释放 {freed} 条最早的随身录音频");
        return used + bytes <= LimitBytes ? (true, null) : (false, QuotaMessage(used, bytes));
    }

    /// <summary>
    /// With delete_audio_after_done on, deletes the source audio of a finished task; meetings,
    /// requirements and calls keep theirs.
    /// </summary>
    public async Task OnTaskCompletedAsync(string id, string? srcPath, string? mode)
    {
        if (!_cfg.DeleteAudioAfterDone || string.IsNullOrEmpty(srcPath)) return;
        if (mode?.ToLowerInvariant() is "meeting" or "requirement" or "call" || Path.GetFileName(srcPath).Contains("通话录音")) return;
        if (File.Exists(srcPath))
        {
            File.Delete(srcPath);
            AppLog.Log($"[Storage] 任务 {id} 已完成，按设置删除原始音频: {Path.GetFileName(srcPath)}");
        }
        await _repo.MarkAudioDeletedAsync(id);
    }

    /// <summary>
    /// used_bytes counts the three audio folders (what the quota limits); total_audio_bytes adds the
    /// temporary normalized copies in tmp.
    /// </summary>
    public StorageUsage GetUsage()
    {
        var ambient = Measure(_store.UploadsDir);
        var meetings = Measure(_store.MeetingsDir);
        var calls = Measure(_store.CallsDir);
        var tmp = Measure(_store.TmpDir);
        var used = ambient.Bytes + meetings.Bytes + calls.Bytes;
        return new StorageUsage
        {
            UsedBytes = used,
            MaxStorageMB = _cfg.MaxAudioStorageMB,
            FileCount = ambient.Count + meetings.Count + calls.Count,
            DeleteAudioAfterDone = _cfg.DeleteAudioAfterDone,
            TotalAudioBytes = used + tmp.Bytes,
            Ambient = new AmbientStorageUsage { UsedBytes = ambient.Bytes, FileCount = ambient.Count, MaxStorageMB = _cfg.MaxAudioStorageMB },
            Meetings = new CategoryStorageUsage { UsedBytes = meetings.Bytes, FileCount = meetings.Count },
            Calls = new CategoryStorageUsage { UsedBytes = calls.Bytes, FileCount = calls.Count },
        };
    }

    public void UpdateSettings(int maxMb, bool deleteAfterDone)
    {
        _cfg.MaxAudioStorageMB = maxMb;
        _cfg.DeleteAudioAfterDone = deleteAfterDone;
        AppLog.Log($"[Storage] 存储设置已更新: 上限 {maxMb} MB, 完成后删除音频 {(deleteAfterDone ? "开启" : "关闭")}");
    }

    /// <summary>"meeting(s)", "call(s)", anything else the everyday (ambient) audio; transcripts stay.</summary>
    public async Task<int> CleanCompletedAudiosAsync(string? type)
    {
        var cleaned = await _repo.CleanCategoryAudiosAsync(type ?? "");
        AppLog.Log($"[Storage] 手动清理音频（{(string.IsNullOrWhiteSpace(type) ? "ambient" : type)}）: {cleaned} 条");
        return cleaned;
    }

    private string QuotaMessage(long used, long bytes) =>
        $"音频存储空间不足：已用 {used / MB:F1} MB，本次需要 {bytes / MB:F1} MB，上限 {_cfg.MaxAudioStorageMB} MB。请清理会议/通话音频或调高存储上限";

    private static (long Bytes, int Count) Measure(string dir)
    {
        long bytes = 0;
        int count = 0;
        if (!Directory.Exists(dir)) return (0, 0);
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                bytes += f.Length;
                count++;
            }
        }
        catch (Exception ex) { AppLog.Log($"[Storage] 统计目录失败 {dir}: {ex.Message}"); }
        return (bytes, count);
    }
}
