using ValneRo.Util;

namespace ValneRo.Queue;

/// <summary>
/// One task: its request, its state (TaskInfo, guarded by a re-entrant lock so Snapshot may be
/// called inside Update), its cancellation and its completion signal.
/// </summary>
public sealed class TaskEntry
{
    private readonly object _lock = new();
    private readonly TaskInfo _info;
    private CancellationTokenSource _cts = new();

    public TaskEntry(string filename, long size, string backendId)
    {
        _info = new TaskInfo
        {
            ID = TaskId.New(),
            Filename = filename,
            SizeBytes = size,
            Backend = backendId,
            Status = "queued",
            Stage = "排队中",
            CreatedAt = DateTime.Now,
        };
    }

    public TaskEntry(TaskInfo restored)
    {
        _info = restored;
    }

    public string ID => _info.ID;
    public TaskRequest Request { get; set; } = new();
    public bool IsDeleted { get; set; }
    public TaskCompletionSource Done { get; private set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public CancellationToken Token { get { lock (_lock) return _cts.Token; } }

    /// <summary>The name the audio is stored under: &lt;id&gt;_&lt;sanitized filename&gt; (as TaskStore.Delete removes it).</summary>
    public string StoredName() => ID + "_" + PathResolver.SanitizeName(_info.Filename ?? "audio");

    public TaskInfo Snapshot()
    {
        lock (_lock)
        {
            SyncRequest();
            return _info.Clone();
        }
    }

    public void Update(Action<TaskInfo> change)
    {
        lock (_lock)
        {
            SyncRequest();
            change(_info);
        }
    }

    public void Cancel()
    {
        lock (_lock)
        {
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Re-arms the entry for another run: new cancellation, new Done, cleared state.</summary>
    public void ResetForRetry(string audioPath)
    {
        lock (_lock)
        {
            _cts = new CancellationTokenSource();
            Done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Request.SrcPath = audioPath;
            _info.Status = "queued";
            _info.Error = null;
            _info.Warning = null;
            _info.Progress = 0;
        }
    }

    // Request fields set after construction (title, mode, topic, user, project) reach the state here.
    private void SyncRequest()
    {
        if (!string.IsNullOrEmpty(Request.Title)) _info.Title = Request.Title;
        if (!string.IsNullOrEmpty(Request.Topic)) _info.Topic = Request.Topic;
        if (!string.IsNullOrEmpty(Request.Mode)) _info.Mode = Request.Mode;
        if (!string.IsNullOrEmpty(Request.UserId)) _info.UserId = Request.UserId;
        if (!string.IsNullOrEmpty(Request.Project)) _info.Project = Request.Project;
    }
}
