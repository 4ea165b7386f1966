/*
 * Turns the ascending slice end points into numbered half-open sample ranges and decides whether a
 * recording is rejected, transcribed whole or sliced. PlanAll walks the end list in order and
 * calls ComputeRange for each index, passing in the range just built and the previous slice's last
 * transcribed segment. A slice normally starts exactly where the previous one ended. When that
 * last segment is zero-length or ends within 0.3 s of the slice end, the next slice instead
 * restarts 0.5 s before that segment's start.
 */
namespace ValneRo.Meeting;

/// <summary>一片的区间（绝对样本坐标）：主区间 [StartSample, EndSample)。</summary>
/// <param name="Index">片序号（0 起）。</param>
/// <param name="StartSample">主区间起始样本。</param>
/// <param name="EndSample">主区间结束样本。</param>
public sealed record MeetingSliceRange(int Index, long StartSample, long EndSample)
{
    /// <summary>起始秒。</summary>
    public double StartSeconds => StartSample / (double)MeetingSlicePolicy.SampleRate;

    /// <summary>结束秒。</summary>
    public double EndSeconds => EndSample / (double)MeetingSlicePolicy.SampleRate;

    /// <summary>主区间样本数（片时长近似）。</summary>
    public long SampleCount => EndSample - StartSample;

    /// <summary>时长（秒）。</summary>
    public double DurationSeconds => (EndSample - StartSample) / (double)MeetingSlicePolicy.SampleRate;

    public override string ToString()
        => $"slice#{Index} [{StartSeconds:F1}s ~ {EndSeconds:F1}s] ({DurationSeconds:F1}s)";
}

/// <summary>上一片最后一段的 (StartSeconds, EndSeconds)。用于计算下一片的起始点。</summary>
public sealed record MeetingLastSegment(double StartSeconds, double EndSeconds)
{
    public bool IsZeroLength => EndSeconds <= StartSeconds;
}

public static class MeetingSlicePolicy
{
    public const int SampleRate = 16000;
    public const int DefaultSliceTargetSeconds = 180;
    public const int DefaultSliceMaxSeconds = 300;
    public const double DefaultSilenceBreakSeconds = 0.8;
    public const double MinTailSeconds = 5d;
    public const double TruncationTailSeconds = 0.3;
    public const double MinOverlapSeconds = 0d;
    public const double RestartMarginSeconds = 0.5;
    public const double DirtyDataFallbackSpanSeconds = 1.0;

    /// <summary>
    /// Equals 5400 s. Reading the const before its declaration is fine, because a const is a
    /// compile-time value.
    /// </summary>
    public static readonly double MaxSafeSliceSeconds = FullAnalysisMaxSeconds;

    /// <summary>静音判定的逐样本 RMS 阈值。</summary>
    public const double SilenceRmsThreshold = 0.018d;

    /// <summary>≤90 分钟 → FullMode（全量转写，无切片）。</summary>
    public const double FullAnalysisMaxSeconds = 5400;

    /// <summary>FullMode 最大输出 Token 数。</summary>
    public const int FullAnalysisMaxOutputTokens = 56172;

    /// <summary>会议转写总时长默认硬上限（3 小时）。</summary>
    public const double MaxMeetingTotalSeconds = 3600 * 3;

    /// <summary>根据音频长度、切片阈值和总时长上限决定路径。</summary>
    public static (MeetingInferencePath Path, string? RejectReason) ResolveInferencePath(
        double audioSeconds,
        int sliceCapMinutes = 60,
        int maxTotalMinutes = 180)
    {
        // A non-positive limit falls back to 10800 s; the default of 180 minutes gives the same
        // 10800 s.
        double maxTotal = maxTotalMinutes > 0 ? maxTotalMinutes * 60d : MaxMeetingTotalSeconds;
        // Only strictly longer audio is rejected, so audio exactly at the limit continues to the
        // next checks.
        if (audioSeconds > maxTotal)
        {
            // The hour label is added only when the limit is a whole number of hours.
            var hourLabel = maxTotal >= 3600 && maxTotal % 3600 == 0 ? $"（{maxTotal / 3600d:F0} 小时）" : "";
            return (MeetingInferencePath.Rejected,
                $"音频 {audioSeconds / 60d:F1} 分钟超过会议转写总时长上限 {maxTotal / 60d:F0} 分钟{hourLabel}，无法转写。");
        }

        // The rejection check runs first, so only audio within the total limit gets here. With the
        // default cap of 60, audio up to 3600 s inclusive is transcribed whole.
        if (audioSeconds <= sliceCapMinutes * 60d)
            return (MeetingInferencePath.FullAnalysis, null);

        return (MeetingInferencePath.Slice, null);
    }

    /// <summary>客户端驱动：根据客户端意图决定路径。
    /// - useSlice=true → 直接走 Slice 路径
    /// - useSlice=false → 按 FullAnalysisMaxSeconds 判断：≤90min Full，否则 Rejected</summary>
    public static (MeetingInferencePath Path, string? RejectReason) ResolveInferencePath(
        double audioSeconds,
        bool useSlice)
    {
        // No length check is made on this path, so even audio above MaxMeetingTotalSeconds gets
        // Slice.
        if (useSlice)
            return (MeetingInferencePath.Slice, null);

        if (audioSeconds <= FullAnalysisMaxSeconds)
            return (MeetingInferencePath.FullAnalysis, null);

        return (MeetingInferencePath.Rejected,
            $"音频 {audioSeconds / 60d:F1} 分钟超过会议全量转写上限 {FullAnalysisMaxSeconds / 60d:F0} 分钟，无法转写。" +
            $"如需处理，请裁剪音频后重新上传，或改选「切片转写」");
    }

    /// <summary>会议模式下的音频时长上限（秒）：
    /// - mode="cpu": 60 分钟（CPU 推理延迟过长）
    /// - 其他: tier 上限与 180 分钟取较大者</summary>
    public static int ResolveMeetingCapSeconds(int tierMaxMinutes, string? deviceMode = null)
    {
        // A null mode does not match "cpu" and takes the GPU branch. For example, tierMaxMinutes
        // 240 gives 14400 and tierMaxMinutes 60 gives 10800.
        if (string.Equals(deviceMode, "cpu", StringComparison.OrdinalIgnoreCase))
            return 3600; // CPU 模式：60 分钟（CPU 推理延迟过长）
        // GPU：至少 180 分钟
        return Math.Max(tierMaxMinutes * 60, 3600 * 3);
    }

    /// <summary>秒转样本数（乘 16k 后四舍五入）。供 MeetingSliceBoundaryTracker 等调用方共用，避免各处魔法数字。</summary>
    public static long SecondsToSamples(double seconds)
        => (long)Math.Round(seconds * SampleRate, MidpointRounding.AwayFromZero);
}

public static class MeetingSlicePlanner
{
    /// <summary>计算第 <paramref name="index"/> 片的主区间（绝对样本坐标）。
    /// sliceEnds[index] 须已定。非首片从上一片结束点开始；若上一片最后一段为零长或紧贴片尾，
    /// 则从该段起点再往左退 RestartMarginSeconds。</summary>
    public static MeetingSliceRange ComputeRange(
        int index,
        IReadOnlyList<long> sliceEnds,
        MeetingSliceRange? previous = null,
        MeetingLastSegment? previousLastSegment = null)
    {
        ArgumentNullException.ThrowIfNull(sliceEnds);
        if (index < 0 || index >= sliceEnds.Count)
            throw new ArgumentOutOfRangeException(nameof(index), $"切片序号 {index} 超出范围（共 {sliceEnds.Count} 片）。");
        if (index > 0 && previous is null)
            throw new ArgumentNullException(nameof(previous), "非首片必须提供上一片的区间。");
        // The check at 289 guarantees previous is non-null here, and it must be exactly the slice
        // before this one.
        if (index > 0 && previous!.Index != index - 1)
            throw new ArgumentException($"上一片序号应为 {index - 1}，实际为 {previous.Index}。", nameof(previous));

        long endSample = sliceEnds[index];
        if (endSample <= 0)
            throw new ArgumentException($"第 {index} 片的结束边界必须为正数，实际为 {endSample}。", nameof(sliceEnds));

        long startSample;
        // previous can be null here only for index 0, because 289 throws otherwise.
        if (index == 0 || previous is null)
        {
            startSample = 0;
        }
        else
        {
            // MinOverlapSeconds is 0, so this is 0 samples and consecutive slices abut without
            // overlap.
            long minOverlapSamples = MeetingSlicePolicy.SecondsToSamples(MeetingSlicePolicy.MinOverlapSeconds);

            // 上一片最后一段为零长或距片尾 ≤ TruncationTailSeconds → 从该段起点往左退 0.5s；否则从上一片结束点
            long restartMarginSamples = MeetingSlicePolicy.SecondsToSamples(MeetingSlicePolicy.RestartMarginSeconds);
            long rawStart = previous.EndSample - minOverlapSamples;
            // When no segment is given this is 0, but the test below also requires a segment, so
            // the value is then unused.
            double lastTailSeconds = previous.EndSeconds - (previousLastSegment?.EndSeconds ?? previous.EndSeconds);
            // The segment is compared in the same absolute seconds as the slice. Example: the
            // previous slice ends at 180.0 s and its last segment is 179.2–179.9 s, leaving a 0.1
            // s tail (≤ 0.3). The restart is round(179.2·16000) − 8000 = 2,859,200 samples, which
            // is 178.7 s. A segment ending at 179.0 s leaves a 1.0 s tail, so the start stays at
            // 2,880,000.
            if (previousLastSegment is { } lastSeg && (lastSeg.IsZeroLength || lastTailSeconds <= MeetingSlicePolicy.TruncationTailSeconds))
            {
                rawStart = MeetingSlicePolicy.SecondsToSamples(lastSeg.StartSeconds) - restartMarginSamples;
            }

            // A segment starting before 0.5 s yields a negative value, which is clamped to 0 (0.2
            // s → −4800 → 0).
            startSample = Math.Max(0L, rawStart);

            // 极端情况兜底
            if (startSample <= previous.StartSample) startSample = previous.StartSample + 1;
            // When the computed start reaches the end, the start falls back to 1 s (16000 samples)
            // before the end, but never at or before the previous start. Example: an end of
            // 3,000,000 gives a start of 2,984,000.
            if (startSample >= endSample)
            {
                long safeSpan = Math.Max(minOverlapSamples, MeetingSlicePolicy.SecondsToSamples(MeetingSlicePolicy.DirtyDataFallbackSpanSeconds));
                startSample = Math.Max(previous.StartSample + 1, endSample - safeSpan);
            }

            startSample = Math.Max(0L, startSample);
        }

        return new MeetingSliceRange(index, startSample, endSample);
    }

    /// <summary>一次性对已知的切刀点数组（单调递增）计算所有片的区间。末片覆盖到最后一个切刀点。</summary>
    public static IReadOnlyList<MeetingSliceRange> PlanAll(
        IReadOnlyList<long> sliceEnds,
        IReadOnlyDictionary<int, MeetingLastSegment>? lastSegments = null)
    {
        ArgumentNullException.ThrowIfNull(sliceEnds);
        var ranges = new List<MeetingSliceRange>(sliceEnds.Count);
        MeetingSliceRange? previous = null;
        for (int i = 0; i < sliceEnds.Count; i++)
        {
            MeetingLastSegment? prevLast = null;
            // Segments are keyed by the previous slice's index, so slice 0 looks up −1. A missing
            // key means the slice simply starts at the previous end.
            if (lastSegments is not null && lastSegments.TryGetValue(i - 1, out var last))
                prevLast = last;

            var range = ComputeRange(i, sliceEnds, previous, prevLast);
            ranges.Add(range);
            // Chaining each range forward meets ComputeRange's requirement that previous be index
            // − 1.
            previous = range;
        }
        return ranges;
    }

    /// <summary>某一片是否超过安全时长上限（&gt; MaxSafeSliceSeconds）。</summary>
    public static bool IsOversized(MeetingSliceRange range)
        => range.DurationSeconds > MeetingSlicePolicy.MaxSafeSliceSeconds;
}
