/*
 * Plain data shapes for reporting storage use as JSON. There is a global total with a limit and an
 * audio-delete flag, plus nested breakdowns for ambient recognition, meetings and calls. Callers
 * set the byte counts and limits. The MB figures and usage ratios are worked out each time they
 * are read.
 */
using System;
using System.Text.Json.Serialization;

namespace ValneRo.Storage;

/// <summary>
/// 分类(会议/通话)的使用统计
/// </summary>
public sealed class CategoryStorageUsage
{
    [JsonPropertyName("used_bytes")] public long UsedBytes { get; set; }
    /// <summary>
    /// Divides bytes by 1024*1024 and rounds to two decimals, so 1572864 bytes gives 1.5. It has no
    /// setter, so it is written to JSON but not read back.
    /// </summary>
    [JsonPropertyName("used_mb")] public double UsedMB => Math.Round(UsedBytes / (1024.0 * 1024.0), 2);
    [JsonPropertyName("file_count")] public int FileCount { get; set; }
}

/// <summary>
/// 环境识别存储的使用统计
/// </summary>
public sealed class AmbientStorageUsage
{
    [JsonPropertyName("used_bytes")] public long UsedBytes { get; set; }
    [JsonPropertyName("used_mb")] public double UsedMB => Math.Round(UsedBytes / (1024.0 * 1024.0), 2);
    /// <summary>
    /// This limit is in MB, while UsedBytes is in bytes. A value of zero or less turns the ratio
    /// off.
    /// </summary>
    [JsonPropertyName("max_storage_mb")] public int MaxStorageMB { get; set; }
    [JsonPropertyName("file_count")] public int FileCount { get; set; }
    /// <summary>
    /// Share of the limit in use, computed from the already rounded MB value and rounded to four
    /// places. It is capped at 1.0, so 60 MB used of 50 gives 1.2, reported as 1.0. A limit of zero
    /// or less yields 0 instead of dividing by zero.
    /// </summary>
    [JsonPropertyName("usage_ratio")] public double UsageRatio => MaxStorageMB > 0 ? Math.Min(1.0, Math.Round(UsedMB / MaxStorageMB, 4)) : 0.0;
}

/// <summary>
/// 全局存储使用情况总览
/// </summary>
public sealed class StorageUsage
{
    [JsonPropertyName("used_bytes")] public long UsedBytes { get; set; }
    [JsonPropertyName("used_mb")] public double UsedMB => Math.Round(UsedBytes / (1024.0 * 1024.0), 2);
    /// <summary>
    /// Global limit in MB. The global ratio below is derived from it.
    /// </summary>
    [JsonPropertyName("max_storage_mb")] public int MaxStorageMB { get; set; }
    [JsonPropertyName("file_count")] public int FileCount { get; set; }
    [JsonPropertyName("delete_audio_after_done")] public bool DeleteAudioAfterDone { get; set; }
    /// <summary>
    /// Same capped ratio as the ambient one, taken over the global limit and the global byte total.
    /// </summary>
    [JsonPropertyName("usage_ratio")] public double UsageRatio => MaxStorageMB > 0 ? Math.Min(1.0, Math.Round(UsedMB / MaxStorageMB, 4)) : 0.0;

    /// <summary>
    /// 原始临时音频文件占用的字节总数
    /// </summary>
    [JsonPropertyName("total_audio_bytes")] public long TotalAudioBytes { get; set; }
    /// <summary>
    /// 原始临时音频文件占用的 MB 总数
    /// </summary>
    [JsonPropertyName("total_audio_mb")] public double TotalAudioMB => Math.Round(TotalAudioBytes / (1024.0 * 1024.0), 2);

    /// <summary>
    /// 环境识别存储明细
    /// </summary>
    [JsonPropertyName("ambient")] public AmbientStorageUsage Ambient { get; set; } = new AmbientStorageUsage();

    /// <summary>
    /// 会议存储明细
    /// </summary>
    [JsonPropertyName("meetings")] public CategoryStorageUsage Meetings { get; set; } = new CategoryStorageUsage();

    /// <summary>
    /// 通话存储明细
    /// </summary>
    [JsonPropertyName("calls")] public CategoryStorageUsage Calls { get; set; } = new CategoryStorageUsage();
}
