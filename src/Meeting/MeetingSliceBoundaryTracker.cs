namespace ValneRo.Meeting;

/// <summary>
/// 会议音频切片边界跟踪器：累计喂入 PCM 样本数，按"目标时长 + 静音优先 + 强刀上限"选定真实切刀点。
///
/// <para>
/// 设计动机：保证每份切片约 3 分钟，且优先在静音处切。切刀点是真实的绝对样本边界，
/// 时间可与切片长度严格对齐。
/// </para>
///
/// <para>
/// 判切语义（每批样本喂入后检查，样本累计数足够才判切）：
/// <list type="bullet">
///   <item>已累计样本 &lt; 目标：只累加，不判切。</item>
///   <item>target ≤ 已累计 &lt; max：若当前为静音且静音已持续 ≥ 静音判定时长 → 立即切；否则继续累加。</item>
///   <item>已累计 ≥ max：强制切（无论是否静音）。</item>
/// </list>
/// 切刀点 = 切刀时 <see cref="TotalSamples"/>（切过静音样本之后的位置）。
/// 已切过的静音样本不计入下一片，避免连续多个静音反复切出 1~2 秒的碎片。
/// </para>
///
/// <para>
/// <see cref="Finish"/> 处理最后一片尾部：若尾部不足 5 秒，则吞进上一片末尾；否则作为新一片。
/// 第一刀可使用 <c>firstSliceTargetSeconds</c> / <c>firstSliceMaxSeconds</c> 单独调小，
/// 用于让首份切片更短。
/// </para>
/// </summary>
public sealed class MeetingSliceBoundaryTracker
{
    /// <summary>
    /// Sample counts are seconds times 16000; at the default 180 s target that is 2,880,000, well
    /// inside int range.
    /// </summary>
    private readonly int _targetSamples;
    private readonly int _maxSamples;

    /// <summary>
    /// Null means the first slice uses the regular target and max; set only when the first slice
    /// should differ.
    /// </summary>
    private readonly int? _firstSliceTargetSamples;
    private readonly int? _firstSliceMaxSamples;

    private readonly int _silenceBreakSamples;
    private readonly int _minTailSamples;

    private long _totalSamples;
    /// <summary>
    /// Counts samples since the last cut only, so silence that was already cut on never counts
    /// toward the next slice.
    /// </summary>
    private long _sinceBoundarySamples;
    private int _silenceRunSamples;
    private readonly List<long> _boundaries = new();
    private bool _finished;

    /// <param name="sliceTargetSeconds">单片目标时长下限（秒，默认 180）。</param>
    /// <param name="sliceMaxSeconds">单片时长硬上限（秒，默认 300）。</param>
    /// <param name="silenceBreakSeconds">判定"刀前静音"所需连续静音时长（秒，默认 0.8）。</param>
    /// <param name="firstSliceTargetSeconds">
    /// 第一刀的目标时长下限（秒，默认=null，即与后续一致用 target）。
    /// 用于让首份切片更短。
    /// </param>
    /// <param name="firstSliceMaxSeconds">
    /// 第一刀的强切上限（秒，默认=null，即与后续一致用 max）；必须 ≥ firstSliceTargetSeconds（如果两者都给出）。
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">参数非正或 max &lt; target。</exception>
    public MeetingSliceBoundaryTracker(
        int sliceTargetSeconds = MeetingSlicePolicy.DefaultSliceTargetSeconds,
        int sliceMaxSeconds = MeetingSlicePolicy.DefaultSliceMaxSeconds,
        double silenceBreakSeconds = MeetingSlicePolicy.DefaultSilenceBreakSeconds,
        int? firstSliceTargetSeconds = null,
        int? firstSliceMaxSeconds = null)
    {
        // The first-slice max is not checked against the regular target here, so a first-slice max
        // alone may sit below the regular target.
        if (sliceTargetSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(sliceTargetSeconds), "切片目标时长必须为正数。");
        if (sliceMaxSeconds < sliceTargetSeconds)
            throw new ArgumentOutOfRangeException(nameof(sliceMaxSeconds), "切片上限不能小于目标时长。");
        if (silenceBreakSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(silenceBreakSeconds), "静音判定时长必须为正数。");
        if (firstSliceTargetSeconds.HasValue && firstSliceTargetSeconds.Value <= 0)
            throw new ArgumentOutOfRangeException(nameof(firstSliceTargetSeconds), "第一刀切片目标时长必须为正数。");
        if (firstSliceMaxSeconds.HasValue && firstSliceTargetSeconds.HasValue
            && firstSliceMaxSeconds.Value < firstSliceTargetSeconds.Value)
            throw new ArgumentOutOfRangeException(nameof(firstSliceMaxSeconds), "第一刀切片上限不能小于目标时长。");

        // checked makes a seconds value whose sample count overflows int throw instead of
        // wrapping.
        _targetSamples = checked(sliceTargetSeconds * MeetingSlicePolicy.SampleRate);
        _maxSamples = checked(sliceMaxSeconds * MeetingSlicePolicy.SampleRate);
        _firstSliceTargetSamples = firstSliceTargetSeconds is null
            ? null
            : checked(firstSliceTargetSeconds.Value * MeetingSlicePolicy.SampleRate);
        _firstSliceMaxSamples = firstSliceMaxSeconds is null
            ? null
            : checked(firstSliceMaxSeconds.Value * MeetingSlicePolicy.SampleRate);
        long breakSamples = MeetingSlicePolicy.SecondsToSamples(silenceBreakSeconds);
        // Clamped to at least one sample so a tiny silence duration that rounds to zero still
        // needs some silence before a cut.
        _silenceBreakSamples = (int)Math.Max(1L, breakSamples);
        _minTailSamples = (int)Math.Max(1L, MeetingSlicePolicy.SecondsToSamples(MeetingSlicePolicy.MinTailSeconds));
    }

    /// <summary>已累计喂入的样本总数（绝对样本坐标）。</summary>
    public long TotalSamples => _totalSamples;

    /// <summary>已确定的切刀点（绝对样本坐标，单调递增）；收尾后最后一个等于 <see cref="TotalSamples"/>。</summary>
    public IReadOnlyList<long> Boundaries => _boundaries;

    /// <summary>是否已收尾（<see cref="Finish"/> 调用过）。</summary>
    public bool IsFinished => _finished;

    /// <summary>
    /// 喂入 <paramref name="addedSamples"/> 个样本（PCM 绝对样本坐标从 0 起）。
    /// </summary>
    /// <param name="addedSamples">本批新增样本数。</param>
    /// <param name="isSilence">本批样本是否为静音。</param>
    /// <returns>本次喂入后是否新增了一个切刀点。</returns>
    /// <exception cref="InvalidOperationException">已收尾后继续喂入。</exception>
    public bool Feed(int addedSamples, bool isSilence)
    {
        if (_finished)
            throw new InvalidOperationException("跟踪器已收尾，不能再喂入音频。");
        // Zero or negative batches neither move the counters nor reset the silence run.
        if (addedSamples <= 0) return false;

        _totalSamples += addedSamples;
        _sinceBoundarySamples += addedSamples;
        // Any non-silent batch resets the run, so a cut on silence needs one unbroken run of at
        // least the break length.
        _silenceRunSamples = isSilence ? _silenceRunSamples + addedSamples : 0;

        // The first-slice limits apply only until the first boundary exists.
        bool isFirstSlice = _boundaries.Count == 0;
        int targetSamples = isFirstSlice && _firstSliceTargetSamples is int firstTarget ? firstTarget : _targetSamples;
        int maxSamples = isFirstSlice && _firstSliceMaxSamples is int firstMax ? firstMax : _maxSamples;

        // Below the target nothing is cut even under long silence, so a slice is never shorter
        // than the target through Feed alone, unless the max is lower (a first-slice max given
        // alone may sit below the regular target) and the max cuts first.
        if (_sinceBoundarySamples < Math.Min(targetSamples, maxSamples)) return false;

        // Example with defaults: 0.8 s is 12,800 samples, so a cut on silence needs 12,800 silent
        // samples in a row once 2,880,000 have built up.
        bool silenceBreakReached = _silenceRunSamples >= _silenceBreakSamples;
        bool maxReached = _sinceBoundarySamples >= maxSamples;
        if (!silenceBreakReached && !maxReached) return false;

        // The boundary lands after the silent samples, so that silence ends the current slice
        // rather than starting the next.
        _boundaries.Add(_totalSamples);
        _sinceBoundarySamples = 0;
        _silenceRunSamples = 0;
        return true;
    }

    /// <summary>
    /// 收尾：确保覆盖整段音频。末尾不足 5 秒（&lt; <see cref="MeetingSlicePolicy.MinTailSeconds"/>）的尾巴
    /// 直接并入上一片末尾；
    /// 长度 ≥ 5 秒的尾巴独立成片。无切片点时把整段音频记为单片。
    /// </summary>
    public void Finish()
    {
        if (_finished) return;   // 幂等：已收尾直接返回
        _finished = true;

        // Empty audio leaves Boundaries empty, so callers must handle a plan with no slices.
        if (_totalSamples <= 0) return; // 空音频不产生切刀点

        if (_boundaries.Count == 0)
        {
            _boundaries.Add(_totalSamples); // 单片覆盖整段音频
            return;
        }

        long tailSamples = _totalSamples - _boundaries[^1];
        // Example: a 4 s tail is 64,000 samples, below the 80,000-sample minimum, so the last
        // slice is stretched to cover it.
        if (tailSamples < _minTailSamples)
        {
            _boundaries[^1] = _totalSamples; // 吞进上一片末尾
        }
        else
        {
            _boundaries.Add(_totalSamples);  // 尾部独立成片
        }
    }
}
