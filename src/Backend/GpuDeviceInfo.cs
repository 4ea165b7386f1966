/*
 * JSON form of one detected graphics card. GpuDetector fills it from nvidia-smi output, and the
 * two capability flags decide which device type it can serve.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Backend;

/// <summary>一块检测到的显卡（HardwareInfo.Gpus 的元素）。</summary>
public sealed class GpuDeviceInfo
{
    /// <summary>驱动给出的设备编号（nvidia-smi index），用于拼引擎设备表达式。</summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("vram_mb")]
    public long VramMB { get; set; }

    [JsonPropertyName("supports_cuda")]
    public bool SupportsCuda { get; set; }

    [JsonPropertyName("supports_vulkan")]
    public bool SupportsVulkan { get; set; }
}
