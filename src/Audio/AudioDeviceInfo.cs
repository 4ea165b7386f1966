/*
 * Two JSON shapes for audio capture: an input device entry and a snapshot of the Windows local
 * slice-recording state. Every property is bound to a snake_case key by JsonPropertyName, so a C#
 * rename leaves the JSON unchanged, while a key edit changes the wire format.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Audio;

/// <summary>输入设备；JSON 字段名镜像 audio_devices.py::query_devices 的字典键。</summary>
public sealed record AudioDeviceInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("is_default")] bool IsDefault);

/// <summary>Windows 本地录音切片采集结果（AutoRecordService::status）；JSON 字段镜像现存手写 dict。</summary>
public sealed class AutoRecordStatus
{
    [JsonPropertyName("is_running")] public bool IsRunning { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("device_name")] public string? DeviceName { get; set; }
    [JsonPropertyName("location")] public string? Location { get; set; }
    /// <summary>
    /// The C# name differs from its key "running_seconds", so search by the key when matching JSON
    /// consumers.
    /// </summary>
    [JsonPropertyName("running_seconds")] public double ElapsedSeconds { get; set; }
    /// <summary>
    /// Defaults of 300 s slices and a 0.4 s silence break hold until a caller assigns other values.
    /// </summary>
    [JsonPropertyName("slice_seconds")] public int SliceSeconds { get; set; } = 300;
    [JsonPropertyName("silence_break_seconds")] public double SilenceBreakSeconds { get; set; } = 0.4;
    /// <summary>
    /// Serialized as "slice_count", not under the property's own name.
    /// </summary>
    [JsonPropertyName("slice_count")] public int ChunksCreated { get; set; }
    [JsonPropertyName("current_volume")] public double CurrentVolume { get; set; }
    [JsonPropertyName("is_waiting_break")] public bool IsWaitingBreak { get; set; }
    /// <summary>仅 is_running=true 时有值：当前录音会话的 UTC 起始时间（规范 ISO 8601 + Z）。</summary>
    [JsonPropertyName("start_time")] public DateTime? StartTime { get; set; }
}
