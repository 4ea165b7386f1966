/*
 * Assigns global speaker labels across slices by chaining slice-local (slice, speaker) pairs
 * through voted anchors. Segments supply the observed pairs and the earliest start of each.
 * Anchors are tallied per earlier pair, and each earlier pair is merged with its winning later
 * pair in a union-find keyed by pair. The resulting classes are numbered S01, S02… by earliest
 * observed start. The result also reports which slices no accepted anchor reached, plus the
 * accepted and tie-rejected counts.
 */
namespace ValneRo.Transcript;

public static class SpeakerAnchorResolver
{
    public static SpeakerAnchorResolution Resolve(
        IReadOnlyList<SpeakerAnchor> anchors,
        IReadOnlyList<MergedMeetingSegment> segments)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        ArgumentNullException.ThrowIfNull(segments);

        // Every observed (slice, speaker) pair, with its earliest start time (orders the global
        // numbering). Pairs are the identity the rule chains — a speaker label is
        // slice-local and never literally reoccurs across slices.
        var firstSeen = new Dictionary<(int Slice, string Speaker), double>();
        foreach (MergedMeetingSegment s in segments)
        {
            if (string.IsNullOrWhiteSpace(s.LocalSpeaker))
            {
                continue;
            }

            var key = (s.SourceSliceIndex, s.LocalSpeaker);
            // Keeps the minimum start per pair, so the order of segments in the list does not
            // matter; segments with blank speakers contribute no pair.
            if (!firstSeen.TryGetValue(key, out double t) || s.StartSeconds < t)
            {
                firstSeen[key] = s.StartSeconds;
            }
        }

        // Union-find over the observed pairs; an accepted anchor attaches the later
        // representative under the earlier one.
        var parent = new Dictionary<(int Slice, string Speaker), (int Slice, string Speaker)>();
        // Seeding every observed pair as its own root means a speaker that no anchor mentions
        // still forms a one-member class and still gets a label.
        foreach (var node in firstSeen.Keys)
        {
            Find(parent, node);
        }

        var votes = new Dictionary<(int Slice, string Speaker),
            Dictionary<(int Slice, string Speaker), int>>();
        foreach (SpeakerAnchor a in anchors)
        {
            if (string.IsNullOrWhiteSpace(a.EarlierSpeaker) || string.IsNullOrWhiteSpace(a.LaterSpeaker))
            {
                continue; // malformed pair is ignored, never a hard error
            }

            // Votes are keyed by the earlier pair, so one earlier pair pointing at two different
            // later pairs competes for a single edge rather than creating two.
            AddVote(votes,
                from: (a.EarlierSlice, a.EarlierSpeaker),
                to: (a.LaterSlice, a.LaterSpeaker));
        }

        int accepted = 0, rejected = 0;
        var touched = new HashSet<int>();
        var anchored = new HashSet<(int Slice, string Speaker)>();
        foreach (var (from, targetVotes) in votes)
        {
            if (targetVotes.Count == 0)
            {
                continue;
            }

            (int Slice, string Speaker) best;
            if (targetVotes.Count == 1)
            {
                best = targetVotes.Keys.First();
            }
            else
            {
                var ranked = targetVotes
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key.Slice)
                    .ThenBy(kv => kv.Key.Speaker, StringComparer.Ordinal)
                    .ToList();
                // Only the top two counts decide: votes {B:2, C:2} reject the source outright,
                // while {B:3, C:1, D:1} picks B. The slice and speaker orderings only fix list
                // order and never settle a top tie.
                if (ranked[0].Value == ranked[1].Value)
                {
                    rejected++; // genuine conflict in the negotiation data: no edge
                    continue;
                }
                best = ranked[0].Key;
            }

            (int Slice, string Speaker) ra = Find(parent, from);
            (int Slice, string Speaker) rb = Find(parent, best);
            // Merging roots in either direction yields the same partition, so which root survives
            // does not change the labels, which are ordered by earliest start below.
            if (!ra.Equals(rb))
            {
                parent[rb] = ra; // attach the later representative under the earlier one
            }

            // This counts every winning source, even when both pairs were already in one class.
            accepted++;
            touched.Add(from.Slice);
            touched.Add(best.Slice);
            anchored.Add(from);
            anchored.Add(best);
        }

        var classes = new Dictionary<(int Slice, string Speaker), List<(int Slice, string Speaker)>>();
        foreach (var node in parent.Keys)
        {
            (int Slice, string Speaker) root = Find(parent, node);
            if (!classes.TryGetValue(root, out List<(int Slice, string Speaker)>? list))
            {
                classes[root] = list = [];
            }

            list.Add(node);
        }

        // A class made only of unobserved anchor pairs has Earliest equal to MaxValue and is
        // filtered out. Lead breaks ties between classes that start at the same second, so the
        // numbering is deterministic.
        var ordered = classes.Values
            .Select(members => new
            {
                Members = members,
                Earliest = members.Min(m => firstSeen.TryGetValue(m, out double t) ? t : double.MaxValue),
                Lead = members.OrderBy(m => m.Slice).ThenBy(m => m.Speaker, StringComparer.Ordinal).First(),
            })
            .Where(c => c.Earliest < double.MaxValue) // ignore nodes outside observed pairs
            .OrderBy(c => c.Earliest)
            .ThenBy(c => c.Lead.Slice)
            .ThenBy(c => c.Lead.Speaker, StringComparer.Ordinal)
            .ToList();

        var globalLabels = new Dictionary<(int Slice, string Speaker), string>(ordered.Count * 2);
        for (int i = 0; i < ordered.Count; i++)
        {
            // D2 pads to at least two digits: index 0 gives S01, index 11 gives S12, and a
            // hundredth class gives S100.
            string label = $"S{i + 1:D2}";
            foreach (var m in ordered[i].Members)
            {
                // Unobserved anchor pairs can share a class with observed ones but get no label,
                // so the keys of globalLabels are exactly the keys of firstSeen.
                if (firstSeen.ContainsKey(m))
                {
                    globalLabels[m] = label;
                }
            }
        }

        // Slices come from all segments, including those with blank speakers, so a slice with no
        // speaker labels can still be listed as unanchored.
        var unanchored = segments.Select(s => s.SourceSliceIndex)
            .Distinct()
            .Where(s => !touched.Contains(s))
            .OrderBy(s => s)
            .ToList();

        return new SpeakerAnchorResolution(
            globalLabels,
            ordered.Count,
            unanchored,
            accepted,
            rejected,
            anchored);
    }

    /// <summary>
    /// Returns the root of x with path compression: each node on the path is repointed directly at
    /// the root. An unknown node becomes its own root, which is how anchor-only pairs enter the
    /// forest.
    /// </summary>
    private static (int Slice, string Speaker) Find(
        Dictionary<(int Slice, string Speaker), (int Slice, string Speaker)> parent,
        (int Slice, string Speaker) x)
    {
        if (!parent.TryGetValue(x, out (int Slice, string Speaker) p))
        {
            parent[x] = x;
            return x;
        }

        if (p.Equals(x))
        {
            return x;
        }

        (int Slice, string Speaker) root = Find(parent, p);
        parent[x] = root;
        return root;
    }

    private static void AddVote(
        Dictionary<(int Slice, string Speaker), Dictionary<(int Slice, string Speaker), int>> votes,
        (int Slice, string Speaker) from,
        (int Slice, string Speaker) to)
    {
        if (!votes.TryGetValue(from, out Dictionary<(int Slice, string Speaker), int>? targetVotes))
        {
            votes[from] = targetVotes = [];
        }

        targetVotes[to] = targetVotes.TryGetValue(to, out int n) ? n + 1 : 1;
    }
}
