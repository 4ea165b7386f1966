/*
 * Carries one task's state. TaskEntry owns one instance, changes it only inside Update under its
 * lock, and hands out copies through Snapshot, first copying a non-empty Title, Topic, Mode,
 * UserId and Project from its TaskRequest. TaskQueue sets Status to failed with Error and
 * FinishedAt when a run throws, and ResetForRetry puts Status back to queued.
 */
using System.Text.Json.Serialization;
using ValneRo.Transcript;

namespace ValneRo.Queue;

// TaskInfo 是任务的对外状态，持久化为 out/<id>.json，并由 /v1/tasks 返回。
public sealed class TaskInfo
{
    [JsonPropertyName("id")]
    public string ID { get; set; } = "";

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    /// <summary>queued | running | done | failed | canceled</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "queued";

    [JsonPropertyName("stage")]
    public string? Stage { get; set; }

    /// <summary>
    /// ResetForRetry sets this back to 0 and clears Error and Warning with it.
    /// </summary>
    [JsonPropertyName("progress")]
    public double Progress { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("warning")]
    public string? Warning { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("started_at")]
    public DateTime? StartedAt { get; set; }

    [JsonPropertyName("finished_at")]
    public DateTime? FinishedAt { get; set; }

    [JsonPropertyName("audio_seconds")]
    public double AudioSeconds { get; set; }

    [JsonPropertyName("decode_seconds")]
    public double DecodeSeconds { get; set; }

    [JsonPropertyName("rtf")]
    public double RTF { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("backend")]
    public string? Backend { get; set; }

    [JsonPropertyName("result")]
    public Transcription? Result { get; set; }

    [JsonPropertyName("queue_position")]
    public int? QueuePos { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("user_id")]
    public string? UserId { get; set; }

    [JsonPropertyName("project")]
    public string? Project { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow: the copy shares the same Transcription instance in Result, so a
    /// snapshot must not change that object; the strings are immutable and need no copy.
    /// </summary>
    public TaskInfo Clone() => (TaskInfo)MemberwiseClone();
}
