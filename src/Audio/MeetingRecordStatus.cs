/*
 * Holds the live state of a hardware meeting recording as a JSON object whose property names are
 * fixed per property by attributes, whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Audio;

/// <summary>会议硬件直录的实时状态（HostAudioRecorder.GetMeetingStatus，GET /api/meeting-record/status）；未录制时为默认值。</summary>
public sealed class MeetingRecordStatus
{
    [JsonPropertyName("is_recording")] public bool IsRecording { get; set; }
    [JsonPropertyName("topic")] public string? Topic { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("device_name")] public string? DeviceName { get; set; }
    /// <summary>仅 is_recording=true 时有值：本场会议开始录制的本地时间。</summary>
    [JsonPropertyName("start_time")] public DateTime? StartTime { get; set; }
    /// <summary>
    /// Seconds as a double, the same unit as max_seconds below, which is an integer.
    /// </summary>
    [JsonPropertyName("elapsed_seconds")] public double ElapsedSeconds { get; set; }
    [JsonPropertyName("current_volume")] public double CurrentVolume { get; set; }
    /// <summary>单场会议录制时长上限（秒）。</summary>
    [JsonPropertyName("max_seconds")] public int MaxSeconds { get; set; }
}
