using ValneRo.Transcript;

namespace ValneRo.Meeting;

/// <summary>Configuração mínima do fatiamento de uma reunião.</summary>
public sealed record MeetingSliceOptions(
    int TargetSeconds,
    int MaxSeconds,
    double SilenceBreakSeconds)
{
    /// <summary>
    /// Slices aim for 180 s and never pass 300 s; a silence of 0.8 s or more is where a cut may be
    /// made.
    /// </summary>
    public static MeetingSliceOptions Default => new(
        TargetSeconds: MeetingSlicePolicy.DefaultSliceTargetSeconds,
        MaxSeconds: MeetingSlicePolicy.DefaultSliceMaxSeconds,
        SilenceBreakSeconds: MeetingSlicePolicy.DefaultSilenceBreakSeconds);
}

/// <summary>
/// Métricas por slice emitidas pelo stage de decode.
/// </summary>
/// <param name="StartSeconds">Início do slice.</param>
/// <param name="PackSeconds">Tempo gasto empacotando o slice, distinto de <paramref name="DecodeSeconds"/>.</param>
/// <param name="DecodeSeconds">Tempo gasto decodificando o slice.</param>
public sealed record MeetingSliceStat(
    int Index,
    double StartSeconds,
    double EndSeconds,
    double DurationSeconds,
    int Segments,
    int MaxNewTokens,
    double DecodeSeconds,
    bool Oversized,
    double PackSeconds = 0);

/// <summary>
/// The transcription, per-slice statistics and slice boundaries from one run, plus speaker-matching
/// counts and the reason for any speaker fallback.
/// </summary>
public sealed class MeetingPipelineResult
{
    public required Transcription Transcription { get; init; }
    public required IReadOnlyList<MeetingSliceStat> Slices { get; init; }
    /// <summary>Fronteiras de todos os slices — exposto para alinhar um diarizador externo sem recalcular o mesmo slicing.</summary>
    public required IReadOnlyList<long> Boundaries { get; init; }
    /// <summary>
    /// Null when no unified speaker count was produced for this run.
    /// </summary>
    public int? UnifiedSpeakerCount { get; init; }

    public int SampleCount { get; init; }

    public int TransientSpeakerCount { get; init; }

    public IReadOnlyList<string> UnmappedSampleSpeakers { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> AmbiguousSampleSpeakers { get; init; } = Array.Empty<string>();

    public string? SpeakerFallbackReason { get; init; }

    /// <summary>
    /// Índices dos slices cujo decode bateu o teto de tokens gerados.
    /// </summary>
    public IReadOnlyList<int> TruncatedSliceIndexes { get; init; } = Array.Empty<int>();
}
