/*
 * Runs submitted entries through a bounded channel read by a fixed number of workers, each calling
 * the run delegate with a token linked to the stop token and the entry's own token.
 */
using System.Threading.Channels;
using ValneRo.App;

namespace ValneRo.Queue;

/// <summary>
/// A bounded FIFO of task entries worked by maxConcurrency workers. Each run gets a token that the
/// queue's stop and the entry's own Cancel() both cancel.
/// </summary>
public sealed class TaskQueue
{
    /// <summary>
    /// TryWrite returns false once 256 entries are waiting, so Submit fails instead of blocking.
    /// </summary>
    private const int Capacity = 256;
    private readonly TaskStore _store;
    private readonly int _maxConcurrency;
    private readonly Func<CancellationToken, TaskEntry, Task> _run;
    private readonly Channel<TaskEntry> _channel = Channel.CreateBounded<TaskEntry>(Capacity);

    public TaskQueue(TaskStore store, int maxConcurrency, Func<CancellationToken, TaskEntry, Task> run)
    {
        _store = store;
        // Zero or a negative value still gives one worker.
        _maxConcurrency = Math.Max(1, maxConcurrency);
        _run = run;
    }

    public int Pending => _channel.Reader.Count;

    public bool Submit(TaskEntry entry) => _channel.Writer.TryWrite(entry);

    public void Start(CancellationToken ct)
    {
        for (var i = 0; i < _maxConcurrency; i++)
            _ = Task.Run(() => WorkAsync(ct), CancellationToken.None);
    }

    private async Task WorkAsync(CancellationToken ct)
    {
        // Cancelling the stop token ends ReadAllAsync with OperationCanceledException, which ends
        // the worker quietly.
        try
        {
            await foreach (var entry in _channel.Reader.ReadAllAsync(ct))
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, entry.Token);
                try { await _run(linked.Token, entry); }
                catch (Exception ex)
                {
                    AppLog.Log($"[TaskQueue] 任务 {entry.ID} 执行异常: {ex.Message}");
                    entry.Update(t => { t.Status = "failed"; t.Error = ex.Message; t.FinishedAt = DateTime.Now; });
                    _store.Persist(entry);
                    // When the delegate throws, anything awaiting Done for this entry is released
                    // only here.
                    entry.Done.TrySetResult();
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
