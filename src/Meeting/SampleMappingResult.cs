/*
 * Holds the label-to-global-id mapping, plus unmapped and ambiguous global ids.
 */
namespace ValneRo.Meeting;

public sealed record SampleMappingResult(
    IReadOnlyDictionary<string, string> LabelToGlobal,
    IReadOnlyList<string> UnmappedGlobalIds,
    IReadOnlyList<string> AmbiguousGlobalIds);
