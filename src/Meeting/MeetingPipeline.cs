/*
 * Transcribes a long 16 kHz mono PCM16 meeting recording slice by slice and merges the pieces into
 * one transcription whose speaker IDs stay consistent across slices. RunAsync first scans the file
 * for silence-aware slice ends. For each slice it writes a temporary WAV with a prefix of
 * registered speaker samples followed by the slice body, sends it to the backend, reads the sample
 * labels back to link local labels to global IDs, and registers samples for new speakers. The
 * sample pack, per-slice label maps and ID counters are carried from slice to slice, so slices
 * must be processed in order; merging, speaker statistics and final sentence mapping follow the
 * loop.
 */
namespace ValneRo.Meeting;

using ValneRo.App;
using ValneRo.Audio;
using ValneRo.Backend;
using ValneRo.Config;
using ValneRo.Transcript;

/// <summary>
/// 会议转写管线：长音频按静音感知的切片边界逐片转写，再合并为一份转写结果。
///
/// 核心思想：
/// - 长音频按可控切片转写，切片只作为处理容器；
/// - 每片窗口前拼接已知说话人的样本区，样本标签读回即得全局 ID，实现跨切片说话人统一；
/// - 样本区未读回的标签视为新说话人，分配 S01/S02/…（体量不足者可归入 X 系列）；
/// - 各片按时间范围归档后做锚定式合并。
/// </summary>
public sealed class MeetingPipeline
{
    /// <summary>
    /// Transcribes each temporary slice WAV; its ID is also written into per-slice metadata and the
    /// final transcription.
    /// </summary>
    private readonly IBackend _backend;

    public MeetingPipeline(IBackend backend)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
    }

    /// <summary>
    /// Progress runs from 0 to 0.85 across the slices and then jumps to 1.0 at the end.
    /// Cancellation is checked at the start of each slice and is also passed to the backend call.
    /// </summary>
    public async Task<MeetingPipelineResult> RunAsync(
        string wavPath,
        string taskId,
        string modelId,
        List<string> hotwords,
        string language,
        int requestedMaxNewTokens,
        string? authToken,
        Func<string?>? authTokenProvider,
        Action<double, string?>? onProgress,
        CancellationToken ct,
        MeetingSliceOptions? sliceOptions = null,
        SpeakerTuningConfig? speakerTuning = null)
    {
        sliceOptions ??= MeetingSliceOptions.Default;
        // Normalized tuning supplies the sample length limits, the gap between samples, the
        // X-series switch and the text similarity threshold used by the merge.
        var tuning = (speakerTuning ?? new SpeakerTuningConfig()).Normalized();
        // ── 1. 读 WAV 头得到采样数（要求 16kHz 单声道 PCM16）──
        long totalSamples;
        await using (var probeFs = File.OpenRead(wavPath))
        {
            var header = OpenMono16kPcm(probeFs, wavPath);
            // DataSize is in bytes and each mono PCM16 sample takes two bytes, so a 32,000-byte
            // data chunk gives 16,000 samples, one second at 16 kHz.
            totalSamples = header.DataSize / 2L;
        }

        if (totalSamples <= 0) throw new InvalidDataException($"会议 WAV 无音频数据：{wavPath}");
        // ── 2. 语音感知的可控切片边界，只用于选窗口，不再参与全局拉链 ──
        var sliceEnds = ComputeBoundaries(wavPath, totalSamples, sliceOptions);
        double totalSeconds = (double)totalSamples / MeetingSlicePolicy.SampleRate;
        AppLog.Log($"[MeetingPipeline] {taskId}: {totalSeconds:F0}s 音频 → {sliceEnds.Count} 个切片边界");

        // ── 3. 逐个切片转写，收集每片的原始段/尾覆盖段 ──
        var slices = new List<(MeetingSliceRange Range, IReadOnlyList<MergedMeetingSegment> Segments)>(sliceEnds.Count);
        var stats = new List<MeetingSliceStat>(sliceEnds.Count);
        double totalDecode = 0;
        // 跨片统一：样本区方案。每片窗口前拼接已知说话人的样本区，
        // 样本标签读回（样本起点 → 全局 ID）即得本片标签与全局身份的对应。
        var pack = new SpeakerSamplePack
        {
            MinSampleSeconds = tuning.MinSampleSeconds,
            MaxSampleSeconds = tuning.MaxSampleSeconds,
            GapSeconds = tuning.SampleGapSeconds,
        };
        // 每片：本地标签 → 全局 ID（合并时据此把原始段的 Speaker 映射过去）
        var sliceLabelMaps = new Dictionary<int, Dictionary<string, string>>();
        // These lists are de-duplicated with Contains before Add, because the same speaker can
        // fail or be ambiguous in several slices; they feed both the warning text and the result.
        var unmappedSpeakers = new List<string>();      // 样本区未能读回标签的全局 ID
        var ambiguousSpeakers = new List<string>();     // 样本区读回多标签（取了主导标签）的全局 ID
        var truncatedSlices = new List<int>();          // 触发 token 上限的切片序号
        // Both counters live outside the loop, so numbering continues across slices: if slice 0
        // creates S01 and S02, the first new speaker in slice 1 becomes S03.
        int nextSpeakerOrdinal = 1;                     // S01, S02, … 全会议顺序编号
        int nextTransientOrdinal = 1;                   // X01, X02, … 体量不足者（见下）编号

        MeetingSliceRange? previousRange = null;
        MeetingLastSegment? lastSegment = null;
        for (int i = 0; i < sliceEnds.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // 切片窗口由边界、上一窗口与上一片末段共同决定
            var range = MeetingSlicePlanner.ComputeRange(i, sliceEnds, previousRange, lastSegment);
            // The parts list what the temporary WAV holds: sample ranges and silence runs for
            // registered speakers, then the slice body. PackSampleCount is the length of
            // everything before the body.
            var parts = pack.BuildParts(range.StartSample, range.SampleCount);
            long packSamples = pack.PackSampleCount;       // 可能为 0
            double packSeconds = packSamples / (double)MeetingSlicePolicy.SampleRate;
            double inputSeconds = (packSamples + range.SampleCount) / (double)MeetingSlicePolicy.SampleRate;
            // 输出 token 上限按输入时长计算，与主路径共用同一公式
            int maxTokens = ValneRoService.CalculateEffectiveMaxTokens(inputSeconds, requestedMaxNewTokens, true);
            bool oversized = MeetingSlicePlanner.IsOversized(range);
            if (oversized)
                AppLog.Log($"[MeetingPipeline] {taskId}: ⚠️ 切片 #{i} 时长 {range.DurationSeconds:F0}s 逼近上下文墙"
                    + $"（{MeetingSlicePolicy.MaxSafeSliceSeconds:F0}s），仅告警不裁剪");
            // The temporary name carries the task ID and slice index. The finally block removes
            // the file even when transcription throws, and a failed delete is ignored.
            string tempPath = Path.Combine(Path.GetTempPath(), $"valnero_{taskId}_slice{i}.wav");
            BackendResult result;
            try
            {
                WriteConcatenatedWav(wavPath, parts, tempPath);
                // Backend sub-progress is scaled into the slice's share: with 4 slices, slice 1 at
                // 50% reports 0.85 × 1.5 / 4 ≈ 0.319.
                result = await _backend.TranscribeAsync(new BackendRequest
                {
                    WAVPath = tempPath,
                    AudioSeconds = inputSeconds,
                    Hotwords = hotwords,
                    Language = language,
                    MaxNewTokens = maxTokens,
                    AuthToken = authToken,
                    OnProgress = (subPct, note) => onProgress?.Invoke(
                        0.85 * (i + Math.Clamp(subPct, 0, 1)) / sliceEnds.Count,
                        $"转写切片 {i + 1}/{sliceEnds.Count}（片内 {Math.Clamp(subPct, 0, 1)*100:F0}%）"),
                    AuthTokenProvider = authTokenProvider,
                    OnTokenLimitReached = () =>
                    {
                        // Records the slice once even if the backend signals the token limit more
                        // than once.
                        if (!truncatedSlices.Contains(i)) truncatedSlices.Add(i);
                    }
                }, ct);
            }
            finally
            {
                try { File.Delete(tempPath); } catch { /* 忽略 */ }
            }

            if (result.ResourceMetrics is { PeakRssMb: > 0 } rm)
                AppLog.Log($"[MeetingPipeline] 切片 {i + 1}/{sliceEnds.Count} (时长 {inputSeconds:F1}s) 转写完成，"
                    + $"引擎子进程已退出，释放峰值约 {rm.PeakRssMb:F1} MB 资源；进入说话人对齐");
            var transcription = TranscriptionBuilder.Build(result,
                new TranscriptionMeta(taskId, modelId, _backend.ID, language, inputSeconds));

            // Sentence times arrive in milliseconds and become seconds here. A missing or empty
            // SentenceInfo gives the slice no segments.
            var rawSegments = transcription.SentenceInfo is { Count: > 0 } s
                ? s.Select(sent => new RawSegment(sent.Start / 1000.0, sent.End / 1000.0, sent.Spk, sent.Text)).ToList()
                : new List<RawSegment>();

            // 本片标签分区：前 packSamples 个是样本区，其后是正文。
            // 标签映射经 ReadMapping 读回（样本起点 → 全局 ID）；正文侧据段中点
            // 是否 ≥ packSeconds 分区。
            var labelMap = new Dictionary<string, string>(StringComparer.Ordinal);
            List<RawSegment> bodySegments;
            if (packSamples > 0)
            {
                // Labels read from the sample prefix give the local-to-global map for this slice.
                // Unreadable and multi-label speakers are collected for the warning.
                var mapping = pack.ReadMapping(rawSegments);
                foreach (var kv in mapping.LabelToGlobal) labelMap[kv.Key] = kv.Value;
                foreach (var g in mapping.UnmappedGlobalIds)
                    if (!unmappedSpeakers.Contains(g)) unmappedSpeakers.Add(g);
                foreach (var g in mapping.AmbiguousGlobalIds)
                    if (!ambiguousSpeakers.Contains(g)) ambiguousSpeakers.Add(g);
                bodySegments = new List<RawSegment>(rawSegments.Count);
                foreach (var seg in rawSegments)
                {
                    // A segment belongs to the body when its midpoint is at or after packSeconds.
                    // With packSeconds 12, a segment from 11.0 to 14.0 has midpoint 12.5 and is
                    // kept as 0.0–2.0. A segment from 10.0 to 13.5 has midpoint 11.75 and is
                    // dropped.
                    double segMid = (seg.Start + seg.End) / 2;    // 以段中点归属正文（前置区的尾段不算）
                    if (segMid >= packSeconds)
                    {
                        double bodyStart = Math.Max(seg.Start, packSeconds);     // 夹断：段头可能溢进静音 gap
                        // Keeps the end at or after the clamped start, so a kept segment never
                        // gets a negative length.
                        double bodyEnd = Math.Max(seg.End, bodyStart);
                        bodySegments.Add(new RawSegment(bodyStart - packSeconds, bodyEnd - packSeconds, seg.Speaker, seg.Text));
                    }
                }
                AppLog.Log($"[MeetingPipeline] {taskId}: 切片 #{i} 前置样本 {pack.Samples.Count} 个、"
                    + $"拼接时长 {packSeconds:F1}s（正文 {range.DurationSeconds:F0}s）；"
                    + $"样本标签读回 {labelMap.Count}/{pack.Samples.Count}"
                    + (mapping.UnmappedGlobalIds.Count > 0 ? $"（未读回：{string.Join("、", mapping.UnmappedGlobalIds)}）" : string.Empty));
            }
            else
            {
                // Without a prefix, times are already relative to the slice start.
                bodySegments = rawSegments;
            }

            // 正文中样本区未读回的标签即本片新出现的说话人：分配全局 ID，
            // 体量足够者取样加入样本注册表，供后续切片读回同一身份。
            foreach (var label in bodySegments.Select(r => r.Speaker)
                         .Where(l => !string.IsNullOrWhiteSpace(l))
                         .Distinct(StringComparer.Ordinal))
            {
                // Labels already linked to a global ID through the samples keep that ID.
                if (labelMap.ContainsKey(label)) continue;
                var own = bodySegments.Where(r => string.Equals(r.Speaker, label, StringComparison.Ordinal)).ToList();
                // The longest single segment decides whether the speaker can supply a sample. The
                // list is non-empty because the label was taken from bodySegments.
                double longest = own.Max(r => r.End - r.Start);
                // With the X series disabled, short speakers still get an S ID but no sample.
                if (tuning.XSeriesEnabled && longest < pack.MinSampleSeconds)
                {
                    // X 系列：体量不足 MinSampleSeconds 的说话人——只在本片内有效，
                    // 不取样，故永不传播
                    var transient = FormatTransientId(nextTransientOrdinal++);
                    labelMap[label] = transient;
                    AppLog.Log($"[MeetingPipeline] {taskId}: 切片 #{i} 新增 {transient}（最长发言 {longest:F1}s < 门槛 {pack.MinSampleSeconds:F1}s）—— "
                        + "归入 X 系列：不取样、不参与跨片统一");
                }
                else
                {
                    // 常规说话人：体量不足的也给独立 ID，取样与否分别记录，让说话人数可解释
                    var global = FormatSpeakerId(nextSpeakerOrdinal++);
                    labelMap[label] = global;
                    if (longest < pack.MinSampleSeconds)
                        AppLog.Log($"[MeetingPipeline] {taskId}: 切片 #{i} 新增说话人 {global}（最长发言 {longest:F1}s < {pack.MinSampleSeconds:F1}s）—— "
                            + "**未取样**，该身份无法传递到后续片，后续出现会被当作新人");
                    else
                    {
                        // 优先取不超上限的段，其中取最长者
                        var best = own.Select(r => (Segment: r, Seconds: r.End - r.Start))
                            .Where(c => c.Seconds >= pack.MinSampleSeconds)
                            .OrderBy(c => c.Seconds <= pack.MaxSampleSeconds ? 0 : 1)
                            .ThenByDescending(c => c.Seconds)
                            .First();
                        double capped = Math.Min(best.Seconds, pack.MaxSampleSeconds);
                        // Converts the body-relative start into an absolute sample in the source
                        // file, so later prefixes copy from the original audio. A range starting
                        // at 960,000 with a segment at 2.5 s gives 1,000,000.
                        long bestStart = range.StartSample + (long)Math.Round(best.Segment.Start * MeetingSlicePolicy.SampleRate);
                        pack.TryAdd(global, bestStart, MeetingSlicePolicy.SecondsToSamples(capped));
                        AppLog.Log($"[MeetingPipeline] {taskId}: 切片 #{i} 新增说话人 {global}，已取样 {capped:F1}s"
                            + (best.Seconds > pack.MaxSampleSeconds ? $"（该人最长段 {best.Seconds:F1}s 超上限，已截断）" : string.Empty));
                    }
                }
            }
            // Kept per slice for the anchor cross-check and for mapping merged segments to global
            // IDs.
            sliceLabelMaps[i] = labelMap;

            // Rebased segments are what the merge consumes, and their last entry positions the
            // next window.
            var rebased = MeetingTranscriptMerger.Rebase(range, bodySegments);
            slices.Add((range, rebased));
            stats.Add(new MeetingSliceStat(i, range.StartSeconds, range.EndSeconds, range.DurationSeconds, rebased.Count, maxTokens,
                result.DecodeSeconds, oversized, packSeconds));

            // 记录本片末段，供下一切片定位窗口
            lastSegment = rebased.Count > 0 ? new MeetingLastSegment(rebased[^1].StartSeconds, rebased[^1].EndSeconds) : null;
            previousRange = range;
            totalDecode += result.DecodeSeconds;
            onProgress?.Invoke(0.85 * (i + 1) / sliceEnds.Count, $"转写切片 {i + 1}/{sliceEnds.Count}");
        }

        // ── 4. 锚定式合并（见 MergeWithAnchors）──
        var mergeOutcome = MeetingTranscriptMerger.MergeWithAnchors(slices, tuning.TextSimilarityThreshold);
        var merged = mergeOutcome.Segments;
        AppLog.Log($"[MeetingPipeline] {taskId}: 合并后 {merged.Count} 段（各片段数 {string.Join(",", slices.Select(s => s.Segments.Count))}）");

        // ── 5. 说话人统计：跨片身份已在切片循环中经样本区读回确定，这里只做统计 ──
        int unifiedCount = sliceLabelMaps.Values.SelectMany(m => m.Values).Where(g => !SpeakerSource.IsTransientId(g)).Distinct(StringComparer.Ordinal).Count();
        int transientCount = sliceLabelMaps.Values.SelectMany(m => m.Values).Where(SpeakerSource.IsTransientId).Distinct(StringComparer.Ordinal).Count();
        // 兜底说明：样本区读回失败（后续发言可能被当作新人）和读回多标签（取了主导标签），
        // 让用户知道说话人数为何可能不准。
        string? fallbackReason = null;
        // Up to three warnings (unmapped, ambiguous, anchor conflicts) are joined with "；". The
        // reason stays null when none apply.
        if (unmappedSpeakers.Count > 0)
            fallbackReason = $"有 {unmappedSpeakers.Count} 位说话人的样本未能在样本区读回标签" +
                $"（{string.Join("、", unmappedSpeakers)}）—— " +
                "其后续发言可能被当作新人，说话人数可能偏多";
        if (ambiguousSpeakers.Count > 0)
        {
            var amb = $"有 {ambiguousSpeakers.Count} 位说话人的样本区读回多个标签" +
                $"（{string.Join("、", ambiguousSpeakers)}）—— " +
                "样本夹带了他人插话，已取主导标签，身份可能偏";
            fallbackReason = fallbackReason is null ? amb : fallbackReason + "；" + amb;
        }
        // 样本注册表的映射与重叠区锚定(SpeakerAnchor)交叉校验；矛盾只记录，不阻断流水线
        var anchorConflicts = new List<string>();
        foreach (var anchor in mergeOutcome.Anchors)
        {
            // Anchors are skipped when either side's slice or label has no mapping, since there is
            // nothing to compare.
            if (!sliceLabelMaps.TryGetValue(anchor.EarlierSlice, out var earlierMap)
                || !earlierMap.TryGetValue(anchor.EarlierSpeaker, out var earlierGlobal)
                || !sliceLabelMaps.TryGetValue(anchor.LaterSlice, out var laterMap)
                || !laterMap.TryGetValue(anchor.LaterSpeaker, out var laterGlobal)) continue;
            // A conflict means the sample registry and the overlap anchor disagree about the same
            // person. All conflicts are counted, but only the first three are quoted in the
            // message.
            if (!string.Equals(earlierGlobal, laterGlobal, StringComparison.Ordinal))
                anchorConflicts.Add($"片{anchor.EarlierSlice}/{anchor.EarlierSpeaker}({earlierGlobal}) ≠ " +
                                    $"片{anchor.LaterSlice}/{anchor.LaterSpeaker}({laterGlobal})");
        }
        if (anchorConflicts.Count > 0)
        {
            var conflict = $"样本注册表与重叠区锚定有 {anchorConflicts.Count} 处矛盾" +
                $"（{string.Join("；", anchorConflicts.Take(3))}）—— 说话人可能不准";
            fallbackReason = fallbackReason is null ? conflict : fallbackReason + "；" + conflict;
        }
        AppLog.Log($"[MeetingPipeline] {taskId}: 说话人统一（样本注册表）→ {unifiedCount} 位、"
            + $"样本 {pack.Samples.Count} 个"
            + (ambiguousSpeakers.Count > 0 ? $"，其中 {ambiguousSpeakers.Count} 个样本含他人插话（已取主导标签）" : string.Empty)
            + $"，锚定交叉校验 {mergeOutcome.Anchors.Count} 对/{anchorConflicts.Count} 处矛盾"
            + (fallbackReason is null ? string.Empty : "；⚠ " + fallbackReason));

        // ── 6. 组装 Transcription ──
        var sentences = merged.Select(seg => ToUnifiedSentence(seg, sliceLabelMaps)).ToList();
        var text = TextUtil.JoinTexts(sentences.Select(s => s.Text).ToList());
        // Each timestamp entry is a millisecond start/end pair taken from the sentence.
        var timestamp = sentences.Select(s => new List<long> { s.Start, s.End }).ToList();

        // RTF is total decode time over audio length: 600 s of decoding for 3,600 s of audio gives
        // about 0.167. The zero check guards the division.
        var full = new Transcription
        {
            TaskID = taskId,
            Object = "audio.transcription",
            Text = text,
            RawText = string.Concat(sentences.Select(s => $"[{s.Start / 1000.0:0.00}] [{s.Spk}] {s.Text} [{s.End / 1000.0:0.00}]\n")),
            Timestamp = timestamp,
            SentenceInfo = sentences,
            Duration = totalSeconds,
            Model = modelId,
            Backend = _backend.ID,
            RTF = totalSeconds > 0 ? totalDecode / totalSeconds : 0,
            DecodeSeconds = totalDecode
        };
        // Language is set only when one was supplied.
        if (!string.IsNullOrEmpty(language)) full.Language = language;

        onProgress?.Invoke(1.0, "完成");
        return new MeetingPipelineResult
        {
            Transcription = full,
            Slices = stats,
            Boundaries = sliceEnds,
            UnifiedSpeakerCount = unifiedCount,
            SampleCount = pack.Samples.Count,
            UnmappedSampleSpeakers = unmappedSpeakers,
            AmbiguousSampleSpeakers = ambiguousSpeakers,
            TruncatedSliceIndexes = truncatedSlices,
            TransientSpeakerCount = transientCount,
            SpeakerFallbackReason = fallbackReason
        };
    }

    /// <summary>
    /// D2 pads to two digits, so 1 gives S01 and 12 gives S12; 100 and above print three digits.
    /// </summary>
    private static string FormatSpeakerId(int ordinal) => $"S{ordinal:D2}";

    private static string FormatTransientId(int ordinal) => $"X{ordinal:D2}";

    /// <summary>
    /// Mapped S IDs get Sample provenance with confidence 1, and X IDs get Transient with
    /// confidence 0. A segment whose slice or local label has no mapping becomes UnknownSpeaker
    /// with LowConfidence. A blank local label is one such case, because the allocation loop skips
    /// blanks.
    /// </summary>
    private static Sentence ToUnifiedSentence(
        MergedMeetingSegment seg,
        IReadOnlyDictionary<int, Dictionary<string, string>> sliceLabelMaps)
    {
        // A null label becomes empty for the lookup, and SpkLocal reports null for any blank
        // label.
        string localId = seg.LocalSpeaker ?? string.Empty;
        string unified;
        string provenance;
        double confidence;
        if (sliceLabelMaps.TryGetValue(seg.SourceSliceIndex, out var labelMap) &&
            labelMap.TryGetValue(localId, out var mapped))
        {
            unified = mapped;
            bool transient = SpeakerSource.IsTransientId(mapped);
            provenance = transient ? SpeakerSource.Transient : SpeakerSource.Sample;
            confidence = transient ? 0 : 1;
        }
        else
        {
            unified = SpeakerSource.UnknownSpeaker;
            provenance = SpeakerSource.LowConfidence;
            confidence = 0;
        }

        return new Sentence
        {
            Start = TextUtil.Ms(seg.StartSeconds),
            End = TextUtil.Ms(seg.EndSeconds),
            Text = seg.Text,
            Spk = unified,
            SpkSource = provenance,
            SpkConfidence = confidence,
            SpkLocal = string.IsNullOrWhiteSpace(localId) ? null : localId
        };
    }

    // ═══════════════════════════ WAV 读取 ═══════════════════════════

    /// <summary>静音感知的切片边界；只返回模型窗口终点，不参与最终拼接时间轴。</summary>
    public static IReadOnlyList<long> ComputeBoundaries(string wavPath, long totalSamples, MeetingSliceOptions? options = null)
    {
        options ??= MeetingSliceOptions.Default;
        using var fs = File.OpenRead(wavPath);
        _ = OpenMono16kPcm(fs, wavPath);
        // The tracker receives silence flags frame by frame and decides the slice ends from the
        // target, maximum and silence-break durations.
        var tracker = new MeetingSliceBoundaryTracker(options.TargetSeconds, options.MaxSeconds, options.SilenceBreakSeconds);
        // 16,000 × 2 / 50 = 640 bytes, which is 320 samples or 20 ms per frame.
        var buffer = new byte[MeetingSlicePolicy.SampleRate * 2 / 50];   // 20ms
        long remaining = totalSamples, fed = 0;
        while (remaining > 0)
        {
            // The last frame can be shorter than 20 ms, so take is capped by what remains.
            int take = (int)Math.Min(buffer.Length / 2, remaining);
            int bytes = take * 2;
            fs.ReadExactly(buffer, 0, bytes);
            double energy = 0;
            for (int i = 0; i < take; i++)
            {
                double v = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(i * 2, 2)) / 32768.0;
                energy += v * v;
            }
            // RMS of samples normalized to [-1, 1): a frame whose samples all have magnitude 0.01
            // gives 0.01.
            double rms = Math.Sqrt(energy / take);
            tracker.Feed(take, rms < MeetingSlicePolicy.SilenceRmsThreshold);   // 20ms 帧 < 0.018 RMS ≈ 静音
            fed += take; remaining -= take;
        }
        if (fed != totalSamples) throw new InvalidDataException($"WAV 数据不足：应有 {totalSamples} 采样，实际读到 {fed}");
        // Finish is called after the last Feed and before Boundaries is read.
        tracker.Finish();
        return tracker.Boundaries;
    }

    /// <summary>写出一个临时拼接 WAV（16bit 单声道），包含 parts 指定的各段。</summary>
    private static void WriteConcatenatedWav(string wavPath, IReadOnlyList<WavPart> parts, string tempPath)
    {
        // The header needs the total length before any data is written, so it is summed from the
        // parts up front.
        long totalSamples = parts.Sum(p => p.Count);
        using var srcFs = File.OpenRead(wavPath);
        var hdr = OpenMono16kPcm(srcFs, wavPath);
        using var dstFs = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(dstFs);
        WriteMono16kWavHeader(bw, totalSamples);
        // Zero PCM16 values are silence, so silence parts are written straight from this zero
        // buffer in 64 KiB chunks.
        var silence = new byte[64 * 1024];     // 全零静音块
        var buf = new byte[64 * 1024];
        foreach (var p in parts)
        {
            if (p.Count <= 0) continue;
            if (p.IsSilence)
            {
                long left = p.Count * 2L;
                while (left > 0) { int k = (int)Math.Min(silence.Length, left); bw.Write(silence, 0, k); left -= k; }
            }
            else
            {
                // A source part starts at the data offset plus two bytes per sample, e.g.
                // SourceStart 16,000 lies 32,000 bytes past DataOffset.
                srcFs.Seek(hdr.DataOffset + p.SourceStart * 2L, SeekOrigin.Begin);
                long rem = p.Count * 2L;
                while (rem > 0) { int n = (int)Math.Min(buf.Length, rem); srcFs.ReadExactly(buf, 0, n); bw.Write(buf, 0, n); rem -= n; }
            }
        }
    }

    /// <summary>写 16kHz 单声道 PCM16 WAV 头。</summary>
    private static void WriteMono16kWavHeader(BinaryWriter bw, long sampleCount)
    {
        // Writes the canonical 44-byte header. The RIFF size is the 36 header bytes after it plus
        // the data. In the fmt chunk, format 1 is PCM, with 1 channel, a byte rate of rate × 2 and
        // a block align of 2.
        long dataBytes = sampleCount * 2L;
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); bw.Write((int)(36 + dataBytes));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt ")); bw.Write(16);
        bw.Write((short)1); bw.Write((short)1); bw.Write(MeetingSlicePolicy.SampleRate); bw.Write(MeetingSlicePolicy.SampleRate * 2);
        bw.Write((short)2); bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data")); bw.Write((int)dataBytes);
    }

    /// <summary>读全部 PCM16 转 float32 [-1,1]。</summary>
    private static float[] ReadAllPcmAsFloat(string wavPath, long totalSamples)
    {
        using var fs = File.OpenRead(wavPath);
        _ = OpenMono16kPcm(fs, wavPath);
        var result = new float[totalSamples];
        var buf = new byte[64 * 1024];
        long written = 0;
        while (written < totalSamples)
        {
            int take = (int)Math.Min(buf.Length / 2, totalSamples - written);
            fs.ReadExactly(buf, 0, take * 2);
            for (int i = 0; i < take; i++)
            {
                short s = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(buf.AsSpan(i * 2, 2));
                result[written + i] = s / 32768f;
            }
            written += take;
        }
        return result;
    }

    /// <summary>解析 WAV 并验证为 16kHz 单声道 PCM16，返回头信息并定位到数据起点。</summary>
    private static WavHeader OpenMono16kPcm(FileStream fs, string wavPath)
    {
        // Seeking to 0 first lets callers pass a stream at any position. The returned stream sits
        // at the data start, which ComputeBoundaries relies on when it reads samples straight
        // away.
        fs.Seek(0, SeekOrigin.Begin);
        var header = WavReader.ReadHeader(fs);
        // Rejects anything but 16-bit integer mono at the policy rate, since every offset above
        // assumes two bytes per sample.
        if (header.Channels != 1 || header.Bits != 16 || header.IsFloat || header.SampleRate != MeetingSlicePolicy.SampleRate)
            throw new InvalidDataException($"会议管线要求 16 kHz 单声道 PCM16 WAV，实际 {header.SampleRate}Hz/{header.Channels}ch/{header.Bits}bit：{wavPath}");
        fs.Seek(header.DataOffset, SeekOrigin.Begin);
        return header;
    }
}
