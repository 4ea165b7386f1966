/*
 * Packs short audio clips of known speakers, each preceded by silence, in front of a slice so that
 * a single ASR pass covers both. It then reads the ASR output back to map ASR speaker labels onto
 * global ids. TryAdd collects clips in order, and BuildParts lays them out and records each clip's
 * output offsets in LastLayout. ReadMapping must run after BuildParts, because it measures
 * overlaps against that layout. SpeakerSource holds the speaker-origin string constants.
 */
using ValneRo.Transcript;

namespace ValneRo.Meeting;

/// <summary>新说话人短采样打包：保留窗口顺序以便精化后回读映射。</summary>
public sealed class SpeakerSamplePack
{
    public const double DefaultGapSeconds = 0.3;
    public const double DefaultMinSampleSeconds = 2.0;
    public const double DefaultMaxSampleSeconds = 8.0;

    private readonly List<SpeakerSample> _samples = new();

    public IReadOnlyList<SpeakerSample> Samples => _samples;

    /// <summary>相邻采样之间插入的静音时长（秒）。</summary>
    public double GapSeconds { get; init; } = DefaultGapSeconds;

    public double MinSampleSeconds { get; init; } = DefaultMinSampleSeconds;
    public double MaxSampleSeconds { get; init; } = DefaultMaxSampleSeconds;

    public bool IsEmpty => _samples.Count == 0;

    public bool TryAdd(string globalId, long startSample, long sampleCount)
    {
        if (string.IsNullOrWhiteSpace(globalId) || sampleCount <= 0)
        {
            return false;
        }

        // Each global id may appear only once; a second add with the same id, compared
        // case-sensitively, is refused rather than replacing the first.
        if (_samples.Any(s => string.Equals(s.GlobalId, globalId, StringComparison.Ordinal)))
        {
            return false;
        }

        _samples.Add(new SpeakerSample(globalId, startSample, sampleCount));
        return true;
    }

    /// <summary>包内采样占用的 16k 单声道采样数（各段 + 采样间静音）。</summary>
    public long PackSampleCount { get; private set; }

    /// <summary>
    /// 构建喂给 ASR 的段列表：[静音][S1]…[静音][Sn][静音][slice]。
    /// 末尾静音作 Sn 出包哨兵。
    /// </summary>
    public IReadOnlyList<WavPart> BuildParts(
        long sliceStartSample,
        long sliceSampleCount)
    {
        if (sliceSampleCount <= 0)
        {
            // Throws before any state changes, so PackSampleCount and LastLayout keep their
            // previous values.
            throw new ArgumentOutOfRangeException(
                nameof(sliceSampleCount),
                "切片采样数必须为正。");
        }

        var gapSamples = MeetingSlicePolicy.SecondsToSamples(GapSeconds);
        var parts = new List<WavPart>(_samples.Count * 2 + 1);
        var layout = new List<SampleWindow>(_samples.Count);
        long cursor = 0;

        if (_samples.Count > 0)
        {
            foreach (var sample in _samples)
            {
                parts.Add(WavPart.Silence(gapSamples));
                cursor += gapSamples;
                parts.Add(new WavPart(sample.StartSample, sample.SampleCount));
                // OutStart is taken after the gap is added, so it points at the clip's first
                // sample in the packed output. With a gap of g and two 32000-sample clips, S1
                // starts at g and S2 at 2g + 32000, and the pack ends at 3g + 64000.
                layout.Add(new SampleWindow(sample, cursor, sample.SampleCount));
                cursor += sample.SampleCount;
            }

            // 末静音哨兵：Sn 之后再补一段静音。
            parts.Add(WavPart.Silence(gapSamples));
            cursor += gapSamples;
        }

        parts.Add(new WavPart(sliceStartSample, sliceSampleCount));
        // Counts only clips and gaps, not the slice, so it is the offset where the slice begins in
        // the output; with no clips it is 0.
        PackSampleCount = cursor;
        LastLayout = layout;
        return parts;
    }

    /// <summary>最近一次 <see cref="BuildParts"/> 生成的采样窗口布局。</summary>
    public IReadOnlyList<SampleWindow> LastLayout { get; private set; } = Array.Empty<SampleWindow>();

    /// <summary>
    /// 将精化输出中与各采样窗口总重叠最长的 speaker 标签映射回 global_id。
    /// </summary>
    public SampleMappingResult ReadMapping(IReadOnlyList<RawSegment> outputSegments)
    {
        ArgumentNullException.ThrowIfNull(outputSegments);

        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        var unmapped = new List<string>();
        var ambiguous = new List<string>();

        // Segment times are read as seconds from the start of the packed audio, at the same 16 kHz
        // as the pack. Without a prior BuildParts the layout is empty and all three results are
        // empty.
        const int sampleRateHz = 16_000;
        foreach (var window in LastLayout)
        {
            var windowStartSec = (double)window.OutStart / sampleRateHz;
            var windowEndSec = (double)window.OutEnd / sampleRateHz;
            var overlapBySpeaker = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var segment in outputSegments)
            {
                // A window of 0.3–2.3 s and a segment of 2.0–5.0 s overlap by 0.3 s; segments that
                // only touch or miss the window give zero or less and are skipped.
                var overlap = Math.Min(segment.End, windowEndSec) - Math.Max(segment.Start, windowStartSec);
                if (overlap <= 0)
                {
                    continue;
                }

                overlapBySpeaker[segment.Speaker] = overlapBySpeaker.GetValueOrDefault(segment.Speaker) + overlap;
            }

            if (overlapBySpeaker.Count == 0)
            {
                unmapped.Add(window.Sample.GlobalId);
                continue;
            }

            // OrderByDescending is stable, so on a tie the speaker first seen in segment order
            // wins.
            var winner = overlapBySpeaker
                .OrderByDescending(kv => kv.Value)
                .First()
                .Key;
            // If the same label wins two windows, the later window's global id replaces the
            // earlier one.
            mapping[winner] = window.Sample.GlobalId;
            // A window heard by several labels is still mapped to its winner but is also listed as
            // ambiguous.
            if (overlapBySpeaker.Count > 1)
            {
                ambiguous.Add(window.Sample.GlobalId);
            }
        }

        return new SampleMappingResult(mapping, unmapped, ambiguous);
    }
}

/// <summary>说话人来源常量。</summary>
public static class SpeakerSource
{
    public const string Anchor = "anchor";
    public const string Sample = "sample";
    public const string Asr = "asr";
    public const string LowConfidence = "low_confidence";
    public const string Manual = "manual";

    /// <summary>未知说话人虚拟 ID：本段有人声、声纹未知时的临时身份。</summary>
    public const string UnknownSpeaker = "S00";

    /// <summary>临时身份 ID 前缀。</summary>
    public const string TransientPrefix = "X";

    /// <summary>临时身份来源。</summary>
    public const string Transient = "x_series";

    /// <summary>
    /// Null or empty ids are never transient, and the prefix check is case-sensitive, so a
    /// lowercase x does not match.
    /// </summary>
    public static bool IsTransientId(string? speakerId) =>
        !string.IsNullOrEmpty(speakerId) && speakerId.StartsWith(TransientPrefix, StringComparison.Ordinal);
}
