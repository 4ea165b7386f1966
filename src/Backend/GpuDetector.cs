/*
 * Detects the CPU model, physical core count and NVIDIA cards, keeps that snapshot under a lock,
 * and derives from it a device type ("cpu", "cuda" or "vulkan"), an engine device expression, a
 * thread count and limits from the tier table. Tier choice depends only on whether the device is
 * CPU and on VRAM. Admission also checks available memory. ResolveRecordingLimits joins both
 * paths: it resolves the device from the mode when none is given and picks the tier from the
 * largest card.
 */
using System.Diagnostics;

namespace ValneRo.Backend;

/// <summary>引擎设备表达式：DeviceExpr 直接作为引擎 --device 参数；Warning 非空时需记录或回显。</summary>
public sealed record EngineDeviceSelection(string DeviceExpr, string? Warning, GpuDeviceInfo? Target);

/// <summary>任务准入门禁与自适应切片上限（分钟）。</summary>
public sealed record AdaptiveSliceCapPolicy(
    bool IsAllowed, string DeviceMode, string? RejectReason, int SliceCapMinutes, int MeetingMaxTotalMinutes);

/// <summary>
/// 硬件探测（/proc/cpuinfo、/proc/meminfo、PATH 上的 nvidia-smi）与按档位的限额策略。
/// 探测结果缓存到 ResetCache 或 useCache=false 为止；任何探测失败都按"无此硬件"处理。
/// </summary>
public static class GpuDetector
{
    // ── 档位表（全部限额数字只在此处）──────────────────────────────────────────────
    //  档位               显存下限   单片上限   会议总长上限   随身录上限   会议录音档位   最低可用内存
    //  CPU                   —       10 分钟    240 分钟       10 分钟      45 分钟       1024 MB
    //  GPU 入门（<4GB）      0 MB    10 分钟    240 分钟       10 分钟      60 分钟        512 MB
    //  GPU 标准（4~8GB）  4096 MB    20 分钟    240 分钟       15 分钟      90 分钟        512 MB
    //  GPU 高性能（8~12GB）8192 MB   30 分钟    300 分钟       20 分钟     120 分钟        512 MB
    //  GPU 旗舰（≥12GB） 12288 MB    45 分钟    360 分钟       30 分钟     180 分钟        512 MB
    // CPU 的随身录/会议录音数字即 RecordingLimitsPolicy 的默认值（HardwareInfo.cs）。
    // 显存未知（非 NVIDIA 卡或探测失败）按 GPU 入门档。可用内存未知（0）时不拦截。
    private sealed record Tier(string Name, long MinVramMb, int SliceCapMinutes, int MeetingMaxTotalMinutes,
        int AmbientMaxMinutes, int MeetingMaxMinutes, long MinPhysMb);

    private static readonly Tier CpuTier = new("CPU 模式", 0, 10, 240, 10, 45, 1024);
    /// <summary>
    /// Ordered from the highest VRAM floor to the lowest so TierFor's First picks the best tier a
    /// card qualifies for; the last floor of 0 matches any VRAM of 0 or more. Example: 6144 MB
    /// fails 12288 and 8192 and lands on the standard tier.
    /// </summary>
    private static readonly Tier[] GpuTiers =
    {
        new("GPU 旗舰档（显存 ≥12GB）", 12288, 45, 360, 30, 180, 512),
        new("GPU 高性能档（显存 8~12GB）", 8192, 30, 300, 20, 120, 512),
        new("GPU 标准档（显存 4~8GB）", 4096, 20, 240, 15, 90, 512),
        new("GPU 入门档（显存 <4GB）", 0, 10, 240, 10, 60, 512),
    };
    /// <summary>
    /// Selectable recording lengths in seconds. ResolveRecordingLimits keeps those not above the
    /// tier cap; the 20-minute high-performance ambient cap (1200 s) unlocks 600, 900 and 1200.
    /// </summary>
    private static readonly int[] AmbientOptionsSeconds = { 600, 900, 1200, 1800 };
    private static readonly int[] MeetingOptionsSeconds = { 1800, 2700, 3600, 5400, 7200, 10800 };
    /// <summary>auto 模式下显卡至少要有这么多显存才优先于 CPU（gpu 模式不限）。</summary>
    private const long AutoMinVramMb = 1024;

    private sealed record Detected(string CpuModel, int PhysicalCores, List<GpuDeviceInfo> Gpus);
    private static readonly object Lock = new();
    /// <summary>
    /// Single detection snapshot. Every read and write takes Lock, so concurrent callers run
    /// detection one at a time.
    /// </summary>
    private static Detected? _cache;

    public static void ResetCache()
    {
        lock (Lock) _cache = null;
    }

    public static HardwareInfo GetHardwareInfo(string mode, bool useCache = true)
    {
        var d = Detect(useCache);
        // The GPU list is copied but the GpuDeviceInfo objects are not, so adding or removing
        // entries leaves the cache intact.
        return new HardwareInfo
        {
            CpuModel = d.CpuModel,
            CpuCores = d.PhysicalCores,
            Gpus = new List<GpuDeviceInfo>(d.Gpus),
            RecommendedBackend = DeviceFor(mode, d.Gpus),
            ActiveExecutionMode = mode,
            OptimalCpuThreads = OptimalThreads(d),
        };
    }

    /// <summary>/proc/meminfo 的 MemAvailable（MB）；读不到时为 0（未知）。</summary>
    public static long GetAvailablePhysicalMemoryMb()
    {
        try
        {
            // meminfo values are in kB and the number is the second token, so "MemAvailable:
            // 8192000 kB" yields 8000 MB.
            foreach (var line in File.ReadLines("/proc/meminfo"))
                if (line.StartsWith("MemAvailable:"))
                    return long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
        }
        catch { /* 非 Linux 或无权限：未知 */ }
        return 0;
    }

    /// <summary>物理核数（不超过本进程可用的逻辑核数），至少 1。</summary>
    public static int ResolveOptimalCpuThreads() => OptimalThreads(Detect(true));

    /// <summary>执行模式 → 设备类型：cpu_only/cpu → "cpu"；gpu/auto → "cuda" / "vulkan"，没有合适显卡时 "cpu"。</summary>
    public static string ResolveActualDevice(string execMode) => DeviceFor(execMode, Detect(true).Gpus);

    /// <summary>
    /// 设备类型 + 显卡下拉编号 → 引擎设备表达式。cpu 原样；gpuIndex=-1 交给引擎自选（Target 为
    /// 首块匹配的卡）；编号有效时为 "cuda:N" / "vulkan:N"（N 为驱动编号）；编号越界时设备原样并给出
    /// 以 gpu_index_out_of_range 开头的 Warning。
    /// </summary>
    public static EngineDeviceSelection ResolveEngineDevice(string? device, int gpuIndex, IReadOnlyList<GpuDeviceInfo> gpus)
    {
        // Only the text before any colon is kept, so "CUDA:1" becomes "cuda"; a blank device
        // counts as cpu.
        var kind = (string.IsNullOrWhiteSpace(device) ? "cpu" : device).Split(':')[0].Trim().ToLowerInvariant();
        if (kind == "cpu") return new(kind, null, null);
        if (gpuIndex < 0)
            return new(kind, null, gpus.FirstOrDefault(g => kind == "cuda" ? g.SupportsCuda : g.SupportsVulkan) ?? gpus.FirstOrDefault());
        // gpuIndex is a position in the list, not the driver index. Index 2 with two cards reports
        // card 3 of 2 and returns the bare kind with no Target.
        if (gpuIndex >= gpus.Count)
            return new(kind, $"gpu_index_out_of_range：指定的第 {gpuIndex + 1} 张显卡不存在（当前检测到 {gpus.Count} 张），已改由引擎自动选择显卡", null);
        var target = gpus[gpuIndex];
        // Uses the card's driver index, which can differ from its position in the list.
        return new($"{kind}:{target.Index}", null, target);
    }

    /// <summary>按设备与显存取档位；可用物理内存低于档位下限时拒绝任务。</summary>
    public static AdaptiveSliceCapPolicy ResolveAdaptiveSliceCap(string? device, long vramMb, long physMb)
    {
        var cpu = IsCpu(device);
        var t = TierFor(cpu, vramMb);
        var mode = cpu ? "cpu" : "gpu";
        // physMb of 0 (unknown) never blocks. A CPU device with 900 MB available is rejected
        // against the 1024 MB CPU floor, while a GPU device at 900 MB passes its 512 MB floor.
        if (physMb > 0 && physMb < t.MinPhysMb)
            return new(false, mode, $"可用物理内存仅 {physMb} MB，低于{t.Name}推理所需的 {t.MinPhysMb} MB，请关闭其他程序释放内存后重试",
                t.SliceCapMinutes, t.MeetingMaxTotalMinutes);
        return new(true, mode, null, t.SliceCapMinutes, t.MeetingMaxTotalMinutes);
    }

    /// <summary>录音时长档位：CPU（含 cpu_only 模式）为 RecordingLimitsPolicy 默认值，GPU 按最大显存取档。</summary>
    public static RecordingLimitsPolicy ResolveRecordingLimits(string mode, string? device, HardwareInfo? hw)
    {
        // cpu_only and cpu force CPU limits even when a GPU device string is passed. Otherwise a
        // blank device is resolved from the mode through the cached detection.
        var dev = NormMode(mode) is "cpu_only" or "cpu" ? "cpu"
            : string.IsNullOrWhiteSpace(device) ? ResolveActualDevice(mode) : device;
        if (IsCpu(dev)) return new RecordingLimitsPolicy();
        // Uses the largest VRAM among the cards, so no cards gives 0 and the entry tier. When hw
        // is null the cached snapshot is read.
        var vram = (hw ?? GetHardwareInfo(mode)).Gpus.Select(g => g.VramMB).DefaultIfEmpty(0).Max();
        var t = TierFor(false, vram);
        return new RecordingLimitsPolicy
        {
            VramMB = vram,
            DeviceMode = "gpu",
            AmbientMaxMinutes = t.AmbientMaxMinutes,
            MeetingMaxMinutes = t.MeetingMaxMinutes,
            AmbientUnlockedSeconds = AmbientOptionsSeconds.Where(s => s <= t.AmbientMaxMinutes * 60).ToList(),
            MeetingUnlockedSeconds = MeetingOptionsSeconds.Where(s => s <= t.MeetingMaxMinutes * 60).ToList(),
            TierDescription = $"{t.Name}（随身录限 {t.AmbientMaxMinutes} 分钟 / 长音频按 {t.SliceCapMinutes} 分钟切片）",
        };
    }

    private static Tier TierFor(bool cpu, long vramMb) => cpu ? CpuTier : GpuTiers.First(t => vramMb >= t.MinVramMb);

    /// <summary>
    /// Null, blank or anything starting with "cpu" in any case counts as CPU, so an unset device
    /// gets CPU limits.
    /// </summary>
    private static bool IsCpu(string? device) =>
        string.IsNullOrWhiteSpace(device) || device.Trim().StartsWith("cpu", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null mode is treated as auto.
    /// </summary>
    private static string NormMode(string? mode) => (mode ?? "auto").Trim().ToLowerInvariant();

    private static string DeviceFor(string? mode, List<GpuDeviceInfo> gpus)
    {
        var m = NormMode(mode);
        if (m is "cpu_only" or "cpu") return "cpu";
        // In gpu mode every detected card counts. In auto mode cards under AutoMinVramMb are
        // dropped, so a 512 MB card, or one whose memory failed to parse, falls back to cpu. CUDA
        // is preferred over Vulkan.
        var usable = gpus.Where(g => m == "gpu" || g.VramMB >= AutoMinVramMb).ToList();
        if (usable.Any(g => g.SupportsCuda)) return "cuda";
        if (usable.Any(g => g.SupportsVulkan)) return "vulkan";
        return "cpu";
    }

    /// <summary>
    /// Physical cores capped by the logical CPUs this process may use. 8 physical cores with
    /// ProcessorCount 4 gives 4.
    /// </summary>
    private static int OptimalThreads(Detected d) => Math.Max(1, Math.Min(d.PhysicalCores, Environment.ProcessorCount));

    private static Detected Detect(bool useCache)
    {
        lock (Lock)
        {
            // With useCache false detection runs again and replaces the cache for later callers.
            if (useCache && _cache != null) return _cache;
            var (model, cores) = DetectCpu();
            return _cache = new Detected(model, cores, DetectGpus());
        }
    }

    private static (string Model, int PhysicalCores) DetectCpu()
    {
        var model = "未知 CPU";
        // Physical cores are counted as distinct "physical id/core id" pairs, so hyper-threaded
        // siblings count once and equal core ids on different sockets stay apart.
        var cores = new HashSet<string>();
        try
        {
            var phys = "";
            foreach (var line in File.ReadLines("/proc/cpuinfo"))
            {
                var colon = line.IndexOf(':');
                if (colon < 0) continue;
                var key = line[..colon].Trim();
                var val = line[(colon + 1)..].Trim();
                // Only the first model name is kept. This relies on physical id appearing before
                // core id in each processor block, so phys holds the current socket.
                if (key == "model name" && model == "未知 CPU") model = val;
                else if (key == "physical id") phys = val;
                else if (key == "core id") cores.Add(phys + "/" + val);
            }
        }
        catch { /* 非 Linux：用逻辑核数 */ }
        // When no core id lines were found, or the file could not be read, the logical processor
        // count is used.
        return (model, cores.Count > 0 ? cores.Count : Environment.ProcessorCount);
    }

    private static List<GpuDeviceInfo> DetectGpus()
    {
        var list = new List<GpuDeviceInfo>();
        try
        {
            using var p = Process.Start(new ProcessStartInfo("nvidia-smi",
                "--query-gpu=index,name,memory.total --format=csv,noheader,nounits")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            });
            if (p == null) return list;
            // stdout is read asynchronously before waiting, so output can flow while the process
            // runs.
            var output = p.StandardOutput.ReadToEndAsync();
            // Waits at most 5 seconds. A hung nvidia-smi is killed with its child processes, and
            // the result is no cards.
            if (!p.WaitForExit(5000))
            {
                p.Kill(true);
                return list;
            }
            if (p.ExitCode != 0) return list;
            foreach (var line in output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var fields = line.Split(',', StringSplitOptions.TrimEntries);
                // Lines with fewer than three fields or a non-numeric index are skipped, and a
                // memory field that fails to parse leaves VramMB at 0. "0, Card, 8192" gives Index
                // 0, Name "Card", VramMB 8192.
                if (fields.Length < 3 || !int.TryParse(fields[0], out var idx)) continue;
                long.TryParse(fields[2], out var vram);
                // NVIDIA 驱动同时提供 CUDA 与 Vulkan。
                list.Add(new GpuDeviceInfo { Index = idx, Name = fields[1], VramMB = vram, SupportsCuda = true, SupportsVulkan = true });
            }
        }
        catch { /* 不在 PATH 或执行失败：视为无显卡 */ }
        return list;
    }
}
