/*
 * Defines snake_case JSON records for detected hardware, the chosen execution mode and the limits
 * on recording length. HasGpu is computed from the Gpus list rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValneRo.Backend
{
    /// <summary>
    /// 硬件嗅探与匹配评估结果。
    /// </summary>
    public sealed class HardwareInfo
    {
        [JsonPropertyName("cpu_model")]
        public string CpuModel { get; set; } = "未知 CPU";

        [JsonPropertyName("cpu_cores")]
        public int CpuCores { get; set; } = Environment.ProcessorCount;

        [JsonPropertyName("gpus")]
        public List<GpuDeviceInfo> Gpus { get; set; } = new();

        /// <summary>
        /// True when any GPU reports CUDA, reports Vulkan or has at least 1024 MB of VRAM, and an
        /// empty list gives false.
        /// </summary>
        [JsonPropertyName("has_gpu")]
        public bool HasGpu => Gpus.Any(g => g.SupportsCuda || g.SupportsVulkan || g.VramMB >= 1024);

        [JsonPropertyName("recommended_backend")]
        public string RecommendedBackend { get; set; } = "cpu";

        [JsonPropertyName("active_execution_mode")]
        public string ActiveExecutionMode { get; set; } = "auto"; // "auto", "cpu", "gpu"

        [JsonPropertyName("gpu_index")]
        public int GpuIndex { get; set; } = -1; // -1 表示自动

        [JsonPropertyName("memory_channels")]
        public int MemoryChannels { get; set; } = 2;

        [JsonPropertyName("optimal_cpu_threads")]
        public int OptimalCpuThreads { get; set; } = 8;

        /// <summary>
        /// The limits object is left out of the output JSON when it is null.
        /// </summary>
        [JsonPropertyName("recording_limits")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RecordingLimitsPolicy? RecordingLimits { get; set; }
    }

    public sealed class RecordingLimitsPolicy
    {
        [JsonPropertyName("vram_mb")]
        public long VramMB { get; set; }

        [JsonPropertyName("device_mode")]
        public string DeviceMode { get; set; } = "cpu";

        [JsonPropertyName("ambient_max_minutes")]
        public int AmbientMaxMinutes { get; set; } = 10;

        [JsonPropertyName("meeting_max_minutes")]
        public int MeetingMaxMinutes { get; set; } = 45;

        /// <summary>
        /// The default of 600 seconds is 10 minutes, matching AmbientMaxMinutes.
        /// </summary>
        [JsonPropertyName("ambient_unlocked_seconds")]
        public List<int> AmbientUnlockedSeconds { get; set; } = new() { 600 };

        /// <summary>
        /// The defaults of 1800 and 2700 seconds are 30 and 45 minutes, and the 45 matches
        /// MeetingMaxMinutes.
        /// </summary>
        [JsonPropertyName("meeting_unlocked_seconds")]
        public List<int> MeetingUnlockedSeconds { get; set; } = new() { 1800, 2700 };

        [JsonPropertyName("tier_description")]
        public string TierDescription { get; set; } = "CPU 模式（随身录动态3~5分钟智能切片 / 会议限45分钟）";
    }
}
