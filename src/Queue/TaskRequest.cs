/*
 * TaskEntry.SyncRequest copies a non-empty Title, Topic, Mode, UserId and Project into TaskInfo,
 * and ResetForRetry sets SrcPath to the new audio path.
 */
namespace ValneRo.Queue;

// TaskRequest 是一次转写请求的输入参数（不对外序列化）。
public sealed class TaskRequest
{
    public string? SrcPath { get; set; }
    public string? Mode { get; set; }
    public string? Title { get; set; }
    public string? Topic { get; set; }
    public string? Project { get; set; }
    public string? UserId { get; set; }
    public string? Location { get; set; }
    public string? Language { get; set; }
    /// <summary>
    /// Starts empty, so it is never null on a new request.
    /// </summary>
    public List<string> Hotwords { get; set; } = new();
    public int MaxNewTokens { get; set; }
    /// <summary>use_slice 显式覆盖；null 时按自适应策略选择路径。</summary>
    public bool? UseSlice { get; set; }
}
