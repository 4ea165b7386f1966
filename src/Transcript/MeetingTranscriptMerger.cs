/*
 * Turns per-slice speech recognition output into one absolute timeline. Callers first shift each
 * slice's local segments onto meeting time with Rebase. They then pass all slices, ordered by
 * strictly rising end boundary, to Merge or MergeWithAnchors. Merging drops cut-off tails that the
 * next slice covers, then compares every remaining segment with the segments of earlier slices by
 * time containment or by normalized text. Each match yields a SpeakerAnchor linking the two
 * slices' local speaker labels, and the kept segments are sorted at the end.
 */
using ValneRo.Meeting;

namespace ValneRo.Transcript;

/// <summary>
/// 单片段的可合并表示：绝对时间位置（秒）+ 本切片内的局部说话人 + 来源切片序号 + 文本。
/// 时间是绝对的，但说话人仍是每切片独立编号。
/// </summary>
public sealed record MergedMeetingSegment(
    double StartSeconds,
    double EndSeconds,
    string LocalSpeaker,
    int SourceSliceIndex,
    string Text);

/// <summary>
/// 会议切片顺序归并器：把各切片的局部识别结果合并成按时间排序的单一时间线。
/// 相邻切片重叠区内被识别两遍的内容只保留一份，并记录两切片间的说话人对应关系。
/// 空输入返回空结果。
/// </summary>
public static class MeetingTranscriptMerger
{
    /// <summary>
    /// Durations at or below this many seconds count as instant, zero-length segments in every
    /// duration check below.
    /// </summary>
    private const double Eps = 0.001;

    /// <summary>前片尾部段被下一片覆盖时判为重复所需的最低覆盖率（片尾在下一片的多大比例被覆盖）。</summary>
    private const double TailCoverageRatio = 0.5;

    /// <summary>两段包含比例达到此值即视为重复。</summary>
    private const double DuplicateContainmentRatio = 0.9;

    /// <summary>瞬时判定（零长度段）的时间容差（秒），抑制识别边界抖动。</summary>
    private const double PointTolerance = 0.5;

    /// <summary>「同一句话被两个切片各识别一遍」判定的默认文本相似度阈值（归一化后按字符编辑距离，≥ 此值判为同一句）。</summary>
    private const double TextMatchSimilarity = 0.85;

    /// <summary>文本匹配判定的最短归一化长度，过短串的匹配无说服力、丢弃风险高，宁可不合并。</summary>
    private const int TextMatchMinChars = 4;

    /// <summary>文本匹配判定所需的最小时间重叠（秒），须足够表明同一句话而非独立短事件。</summary>
    private const double TextMatchMinOverlapSeconds = 0.3;

    /// <summary>
    /// 把单片局部识别结果重建为绝对时间段：start/end 统一加上切片起点，
    /// 再 clamp `end ≥ start`，不依赖前片任何识别产生的累积偏移。
    /// </summary>
    public static List<MergedMeetingSegment> Rebase(
        MeetingSliceRange range, IReadOnlyList<RawSegment> localSegments)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(localSegments);

        var merged = new List<MergedMeetingSegment>(localSegments.Count);
        foreach (var seg in localSegments)
        {
            // Only the slice start is added, so each slice stands alone; for a slice starting at
            // 120 s, a local segment 2.5–2.0 becomes 122.5–122.0 and is then clamped to
            // 122.5–122.5.
            double start = seg.Start + range.StartSeconds;
            double end = seg.End + range.StartSeconds;
            if (end < start) end = start;
            merged.Add(new MergedMeetingSegment(start, end, seg.Speaker, range.Index, seg.Text));
        }
        return merged;
    }

    /// <summary>
    /// 纯函数：判定切片的尾部段是否「可疑地被截断」——
    /// 即它是瞬时段，或结束于本切片结束边界附近（0.301 秒内）。
    /// </summary>
    public static bool IsSuspectTruncatedTail(MeetingSliceRange range, MergedMeetingSegment seg)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(seg);

        if (seg.EndSeconds <= seg.StartSeconds + Eps) return true; // 瞬时段
        // With a slice ending at 300 s, a segment ending at 299.8 is suspect (gap 0.2), while one
        // ending at 299.5 is not unless it is instant.
        return range.EndSeconds - seg.EndSeconds <= 0.301;
    }

    /// <summary>
    /// 合并各切片的绝对结果段为单一时间线，使用默认文本相似度阈值。
    /// </summary>
    public static IReadOnlyList<MergedMeetingSegment> Merge(
        IReadOnlyList<(MeetingSliceRange Range, IReadOnlyList<MergedMeetingSegment> Segments)> slices)
    {
        return MergeWithAnchors(slices).Segments;
    }

    /// <summary>
    /// 合并并返回发言人锚记录：切片须按结束边界严格升序。
    /// 前片中被下一片覆盖的可疑截断尾部段直接丢弃；其余段与所有更早切片的段比较，
    /// 时间上高度包含或文本上判为同一句时记录 SpeakerAnchor，并丢弃重复的后片段。
    /// </summary>
    public static MeetingMergeOutcome MergeWithAnchors(
        IReadOnlyList<(MeetingSliceRange Range, IReadOnlyList<MergedMeetingSegment> Segments)> slices,
        double textSimilarityThreshold = TextMatchSimilarity)
    {
        ArgumentNullException.ThrowIfNull(slices);
        if (slices.Count == 0) return new MeetingMergeOutcome([], []);

        // Rejects equal or falling end boundaries and names the offending index; slice order also
        // decides which segment counts as earlier for anchors and duplicate removal.
        for (int i = 1; i < slices.Count; i++)
            if (slices[i].Range.EndSeconds <= slices[i - 1].Range.EndSeconds)
                throw new ArgumentException(
                    $"切片结束边界必须严格升序，第 {i} 片为 {slices[i].Range.EndSeconds}，" +
                    $"前一片为 {slices[i - 1].Range.EndSeconds}。", nameof(slices));

        // Holds (slice, segment index) pairs of cut-off tails; both passes below skip them, so a
        // dropped tail neither survives nor absorbs later segments.
        var discardTails = new HashSet<(int Slice, int Index)>();

        // The last slice is left out because no following slice can cover its tail.
        for (int slice = 0; slice < slices.Count - 1; slice++)
        {
            var tails = slices[slice].Segments;
            if (tails.Count == 0) continue;
            // Picks the segment with the latest end; on ties the first index wins because the
            // comparison is strict.
            int best = 0;
            for (int i = 1; i < tails.Count; i++)
                if (tails[i].EndSeconds > tails[best].EndSeconds) best = i;
            var seg = tails[best];

            // Only the immediately following slice is checked, and a single covering segment must
            // reach the ratio on its own.
            if (IsSuspectTruncatedTail(slices[slice].Range, seg) &&
                HasSufficientCoverage(slices[slice + 1].Segments, seg))
                discardTails.Add((slice, best));
        }

        var retained = new List<MergedMeetingSegment>();
        var anchors = new List<SpeakerAnchor>();
        for (int slice = 0; slice < slices.Count; slice++)
        {
            var segments = slices[slice].Segments;
            for (int index = 0; index < segments.Count; index++)
            {
                if (discardTails.Contains((slice, index))) continue;
                var seg = segments[index];
                bool isDuplicate = false;

                // Each surviving segment is checked against every kept segment of every earlier
                // slice, and the scan continues after a match, so one later segment can produce
                // several anchors.
                for (int earlier = 0; earlier < slice; earlier++)
                {
                    var before = slices[earlier].Segments;
                    for (int old = 0; old < before.Count; old++)
                    {
                        if (discardTails.Contains((earlier, old))) continue;
                        var prior = before[old];

                        // 高覆盖即视为重复，不要求旧片段完全落在新片段内部。
                        if (Containment(prior, seg) >= DuplicateContainmentRatio)
                        {
                            // The anchor pairs the earlier slice's local speaker with the later
                            // slice's, and is recorded whether or not the later segment is then
                            // discarded.
                            anchors.Add(new SpeakerAnchor(
                                earlier, prior.LocalSpeaker, slice, seg.LocalSpeaker));
                            isDuplicate = true;
                        }
                        else if (IsSameUtteranceByText(prior, seg, textSimilarityThreshold))
                        {
                            anchors.Add(new SpeakerAnchor(
                                earlier, prior.LocalSpeaker, slice, seg.LocalSpeaker));
                            // After a text match the later segment is dropped only if its
                            // normalized text is no longer than the earlier one's; a longer later
                            // text stays in the timeline.
                            if (NormalizeText(seg.Text).Length <= NormalizeText(prior.Text).Length)
                                isDuplicate = true;
                        }
                    }
                }

                if (!isDuplicate) retained.Add(seg);
            }
        }

        // Orders by start, then end; List.Sort is not stable, so segments equal on both keys have
        // no guaranteed order.
        retained.Sort(static (a, b) =>
        {
            int c = a.StartSeconds.CompareTo(b.StartSeconds);
            return c != 0 ? c : a.EndSeconds.CompareTo(b.EndSeconds);
        });
        return new MeetingMergeOutcome(retained, anchors);
    }

    /// <summary>下一片是否存在与目标段时间重叠足够大的候选段（覆盖率 ≥ TailCoverageRatio）。</summary>
    private static bool HasSufficientCoverage(IReadOnlyList<MergedMeetingSegment> candidates, MergedMeetingSegment target)
    {
        foreach (var c in candidates)
        {
            // Returns at the first candidate covering at least half the target; coverage from
            // several candidates is not added up.
            if (OverlapRatioOfTarget(c, target) >= TailCoverageRatio) return true;
        }
        return false;
    }

    /// <summary>候选段与目标段的重叠长度相对目标段长度的覆盖率。
    /// 瞬时目标（零长度点锚）：候选段跨过该瞬时点即视为覆盖（覆盖率 1）；否则 0。</summary>
    private static double OverlapRatioOfTarget(MergedMeetingSegment candidate, MergedMeetingSegment target)
    {
        double targetLen = target.EndSeconds - target.StartSeconds;
        if (targetLen <= Eps)
        {
            // An instant target at 300 s counts as covered by a candidate starting at 300.4, since
            // that start lies within the 0.5 s tolerance.
            return SpansInstant(candidate, target.StartSeconds) ? 1.0 : 0.0;
        }
        double overlap = Math.Min(candidate.EndSeconds, target.EndSeconds) - Math.Max(candidate.StartSeconds, target.StartSeconds);
        // Example: target 298–300 and candidate 299–305 overlap by 1 s of a 2 s target, ratio 0.5,
        // just enough to count.
        return overlap <= 0 ? 0.0 : overlap / targetLen;
    }

    /// <summary>
    /// 后段 b 被前段 a 包含的比例 = 相交长度 / b 的长度。
    /// b 瞬时时：瞬时点与 a 重合（含容差）即视为完全包含（1），否则 0。
    /// </summary>
    private static double Containment(MergedMeetingSegment a, MergedMeetingSegment b)
    {
        // 容差只用于瞬时判定（SpansInstant），不可放大边界包含比，否则
        // [0,0.4] 与 [0.45,1.2] 会被误判为重复并丢弃第二片前缀。
        double aLen = a.EndSeconds - a.StartSeconds;
        double bLen = b.EndSeconds - b.StartSeconds;

        if (bLen <= Eps)
        {
            // When both are instant, the check is whether b lies within 0.5 s of a's instant;
            // otherwise it is whether a spans b's instant, e.g. a 10–12 and b at 12.3 gives 1.
            double instant = aLen <= Eps ? a.StartSeconds : b.StartSeconds;
            return SpansInstant(aLen <= Eps ? b : a, instant) ? 1.0 : 0.0;
        }

        // Example: a 10–20 and b 11–19 intersect for all 8 s of b, ratio 1; a 10–12 and b 9–15
        // give 2/6 ≈ 0.33, not a duplicate.
        double inter = Math.Min(a.EndSeconds, b.EndSeconds) - Math.Max(a.StartSeconds, b.StartSeconds);
        if (inter <= 0) return 0.0;
        // Dividing by b's length means a longer later b around a short a keeps its extra speech.
        return inter / bLen;
    }

    /// <summary>段是否覆盖（跨过）某瞬时点：含点容差。</summary>
    private static bool SpansInstant(MergedMeetingSegment seg, double instant) =>
        seg.StartSeconds <= instant + PointTolerance && seg.EndSeconds >= instant - PointTolerance;

    /// <summary>
    /// 按文本判定两段是否为同一句话：两边归一化后至少 TextMatchMinChars 字符，时间一致（见 <see cref="TimeAligned"/>），
    /// 长度比不低于阈值，且字符级归一化编辑相似度（Levenshtein）不低于阈值。
    /// </summary>
    private static bool IsSameUtteranceByText(MergedMeetingSegment a, MergedMeetingSegment b, double threshold)
    {
        // 过短串的文本匹配无说服力且丢弃风险高。
        string an = NormalizeText(a.Text);
        string bn = NormalizeText(b.Text);
        // Both normalized texts need at least four characters, so short fillers never merge by
        // text alone.
        if (an.Length < TextMatchMinChars || bn.Length < TextMatchMinChars) return false;

        if (!TimeAligned(a, b)) return false;

        // 长度比例防御：长度相差过大的两句不视为同一句。
        if ((double)Math.Min(an.Length, bn.Length) / Math.Max(an.Length, bn.Length) < threshold) return false;

        // The length check above already fails 10 against 12 characters (0.83 < 0.85); here one
        // substitution in ten characters gives 0.9 and passes.
        return Similarity(an, bn) >= threshold;
    }

    /// <summary>
    /// 判定两段时间一致（用于文本判定「同一句话」的前提）：非瞬时段需时间重叠 ≥ TextMatchMinOverlapSeconds 秒；
    /// 瞬时段需两段起点时间差 ≤ PointTolerance。
    /// </summary>
    private static bool TimeAligned(MergedMeetingSegment a, MergedMeetingSegment b)
    {
        bool aIsPt = (a.EndSeconds - a.StartSeconds) <= Eps;
        bool bIsPt = (b.EndSeconds - b.StartSeconds) <= Eps;

        if (aIsPt || bIsPt)
        {
            // 点只抗锚抖，不能把远处重播的同句当成同事件。
            double ptSec = aIsPt ? a.StartSeconds : b.StartSeconds;
            double otherSec = aIsPt ? b.StartSeconds : a.StartSeconds;
            // Only start times are compared, so a point at 50.0 aligns with a segment starting at
            // 50.4 however long that segment runs.
            return Math.Abs(ptSec - otherSec) <= PointTolerance;
        }

        double overlap = Math.Min(a.EndSeconds, b.EndSeconds) - Math.Max(a.StartSeconds, b.StartSeconds);
        // Example: 10–12 and 11.8–14 overlap by 0.2 s, under the 0.3 s minimum, so they are not
        // aligned.
        return overlap >= TextMatchMinOverlapSeconds;
    }

    /// <summary>两段归一化文本的字符相似度 ∈ [0,1]：1 = 完全相同；0 = 全不同或任一为空。</summary>
    public static double TextSimilarity(string a, string b) =>
        Similarity(NormalizeText(a), NormalizeText(b));

    /// <summary>归一化：仅保留字母与数字（含 CJK 字符），去掉空白和标点。用于文本比较，避免标点/空白差异影响相似度。</summary>
    private static string NormalizeText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new System.Text.StringBuilder(text.Length);
        // Filtering is per UTF-16 char, so "Hello, world!" becomes "Helloworld"; case is kept, so
        // a case difference still counts as an edit.
        foreach (char c in text)
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>归一化 Levenshtein 相似度 ∈ [0,1]，标准 DP 实现（两行滚动，O(n·m)）：
    /// <code>
    /// similarity = 1 - editDist(a, b) / max(|a|, |b|)
    /// </code>
    /// </summary>
    private static double Similarity(string x, string y)
    {
        if (x.Length == 0 || y.Length == 0) return 0.0;
        if (string.Equals(x, y, StringComparison.Ordinal)) return 1.0;

        int maxLength = Math.Max(x.Length, y.Length);
        var prev = new int[y.Length + 1];
        var curr = new int[y.Length + 1];
        for (int j = 0; j <= y.Length; j++) prev[j] = j;

        for (int i = 1; i <= x.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= y.Length; j++)
            {
                int cost = x[i - 1] == y[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }

        // After the final swap prev holds the last row; "kitten" against "sitting" has distance 3
        // over length 7, giving about 0.571.
        return 1.0 - prev[y.Length] / (double)maxLength;
    }

    /// <summary>
    /// 带发言人锚定的合并结果：合并后的时间线 + 合并过程中产生的"发言人锚记录"。
    /// </summary>
    public sealed record MeetingMergeOutcome(
        IReadOnlyList<MergedMeetingSegment> Segments,
        IReadOnlyList<SpeakerAnchor> Anchors);
}

/// 两切片间重复段的说话人对应记录（见 MergeWithAnchors）。
public sealed record SpeakerAnchor(
    int EarlierSlice,
    string EarlierSpeaker,
    int LaterSlice,
    string LaterSpeaker);
