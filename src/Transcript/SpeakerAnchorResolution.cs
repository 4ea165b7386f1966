namespace ValneRo.Transcript;

/// <param name="GlobalLabels">
/// Every observed <c>(SourceSliceIndex, LocalSpeaker)</c> → <c>"S01"…"SNN"</c>.
/// </param>
/// <param name="UnanchoredSlices">Slices with no confirmed link in either direction.</param>
public sealed record SpeakerAnchorResolution(
    IReadOnlyDictionary<(int Slice, string Speaker), string> GlobalLabels,
    int SpeakerCount,
    IReadOnlyList<int> UnanchoredSlices,
    int AnchorsAccepted,
    int AnchorsRejectedByVote,
    IReadOnlySet<(int Slice, string Speaker)> AnchoredUnits);
