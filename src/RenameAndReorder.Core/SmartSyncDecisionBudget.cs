/*
 * Picks at most limit comparison candidates for a multi-camera clock sync. It spends the budget in
 * stages, so the chosen set first links cameras to the reference and then adds confirmations.
 * Candidates are grouped into one Edge per camera pair, whose constructor ranks them and extracts
 * mutually independent moments. Select then runs five passes over those edges that share the
 * connected set, the selected ids and the selected edges, each pass only adding to them, and
 * returns candidates in the order they were taken.
 */
namespace RenameAndReorder.Core;

public static class SmartSyncDecisionBudget
{
    public static IReadOnlyList<SmartSyncCandidate> Select(
        IReadOnlyList<SmartSyncCandidate> candidates,
        IReadOnlyList<SmartSyncCamera> cameras,
        string referenceCameraId,
        int limit)
    {
        if (limit < 0) throw new ArgumentOutOfRangeException(nameof(limit));
        // Duplicate ids would make the ToDictionary below throw, so they are rejected first with a
        // clearer message.
        if (cameras.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != cameras.Count)
            throw new ArgumentException("Camera identities must be unique.");
        var cameraMap = cameras.ToDictionary(c => c.Id, StringComparer.Ordinal);
        if (!cameraMap.ContainsKey(referenceCameraId)) throw new ArgumentException("Choose a main reference camera.");
        if (candidates.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != candidates.Count)
            throw new ArgumentException("Candidate identities must be unique.");
        if (candidates.Any(c => !cameraMap.ContainsKey(c.First.CameraId) || !cameraMap.ContainsKey(c.Second.CameraId) ||
                                c.First.CameraId == c.Second.CameraId || !double.IsFinite(c.VisualSimilarity)))
            throw new ArgumentException("Every candidate must compare two known cameras with a finite similarity.");
        // Returning here keeps maximum above zero, so every later pass has something to spend.
        if (limit == 0 || candidates.Count == 0) return Array.Empty<SmartSyncCandidate>();

        // The key puts the ordinally smaller id first, so A-versus-B and B-versus-A candidates
        // land in one edge and Edge.First is always the smaller id.
        var edges = candidates.GroupBy(c => string.CompareOrdinal(c.First.CameraId, c.Second.CameraId) < 0 ? (c.First.CameraId, c.Second.CameraId) : (c.Second.CameraId, c.First.CameraId))
            .Select(g => new Edge(g.Key.Item1, g.Key.Item2, g.ToArray())).ToArray();

        // connected holds cameras already linked by chosen candidates and grows during the bridge
        // stage, while reachable is fixed after the loop below.
        var connected = new HashSet<string>(StringComparer.Ordinal) { referenceCameraId };
        var reachable = new HashSet<string>(connected, StringComparer.Ordinal);
        bool growGraph;
        // Passes repeat until one adds no camera, so reachable ends as every camera linked to the
        // reference through edges with at least two independent candidates, whatever the array
        // order.
        do
        {
            growGraph = false;
            foreach (var edge in edges.Where(e => e.Independent.Count >= 2))
                if (reachable.Contains(edge.First) || reachable.Contains(edge.Second))
                {
                    growGraph |= reachable.Add(edge.First);
                    growGraph |= reachable.Add(edge.Second);
                }
        } while (growGraph);
        var selected = new List<SmartSyncCandidate>();
        var selectedIds = new HashSet<string>(StringComparer.Ordinal);
        var selectedEdges = new HashSet<Edge>();
        // Capping at the candidate count lets the round-robin loops below end once every candidate
        // is taken.
        int maximum = Math.Min(limit, candidates.Count);
        int Remaining() => maximum - selected.Count;
        // Adds up to count candidates from pool in order, skipping ids already taken and stopping
        // at the overall budget; the edge is marked selected only when a candidate is actually
        // added.
        void Take(Edge edge, IEnumerable<SmartSyncCandidate> pool, int count)
        {
            foreach (var candidate in pool)
            {
                if (count <= 0) break;
                if (Remaining() == 0) return;
                if (!selectedIds.Add(candidate.Id)) continue;
                selected.Add(candidate);
                selectedEdges.Add(edge);
                count--;
            }
        }
        // Score reads the current connected set, so one edge can rank differently between stages.
        // Example: quality 0.9, four independent candidates and a far camera bringing a new
        // photographer give 0.9 + 0.012 + 0.04 = 0.952; the independent count adds at most 0.018.
        double Score(Edge edge, bool newPhotographerBonus = true)
        {
            var coveredPhotographers = connected.Select(id => cameraMap[id].Photographer).ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool addsPhotographer = (connected.Contains(edge.First) && !coveredPhotographers.Contains(cameraMap[edge.Second].Photographer)) ||
                                    (connected.Contains(edge.Second) && !coveredPhotographers.Contains(cameraMap[edge.First].Photographer));
            bool sameVisiblePhotographer = cameraMap[edge.First].Photographer
                .Equals(cameraMap[edge.Second].Photographer, StringComparison.OrdinalIgnoreCase);
            double photographerBonus = newPhotographerBonus && addsPhotographer ? .04 :
                sameVisiblePhotographer ? .015 : 0;

            return edge.Quality + Math.Min(6, edge.Independent.Count) * .003 + photographerBonus;
        }
        // Equal scores fall back to the ordinal camera ids, so the order is deterministic.
        IEnumerable<Edge> PoolEdges(IEnumerable<Edge> pool) => pool.OrderByDescending(e => Score(e)).ThenBy(e => e.First, StringComparer.Ordinal).ThenBy(e => e.Second, StringComparer.Ordinal);
        // The ^ binds tighter than &&, so a bridge must have exactly one connected end.
        bool BridgeEdge(Edge e) => e.Independent.Count >= 2 && !selectedEdges.Contains(e) && connected.Contains(e.First) ^ connected.Contains(e.Second);
        // Used to count reachable cameras that are not yet connected.
        bool RemainingCamera(string id) => !connected.Contains(id);
        bool FreshConfirmationEdge(Edge e) => e.Independent.Count >= 2 && !selectedEdges.Contains(e);
        bool ConfirmedConnection(Edge e) => connected.Contains(e.First) && connected.Contains(e.Second);
        bool UnselectedCandidate(SmartSyncCandidate c) => !selectedIds.Contains(c.Id);
        bool FreshRedundantEdge(Edge e) => !selectedEdges.Contains(e);
        bool FallbackCandidate(SmartSyncCandidate c) => !selectedIds.Contains(c.Id);

        // First add the depth needed to make the selected clocks connect. Once
        // all cameras are reachable, spend any remaining points on the most
        // independent fresh checks without letting one pair consume the budget.
        while (Remaining() >= 2)
        {
            var bridge = PoolEdges(edges.Where(BridgeEdge)).FirstOrDefault();
            if (bridge is null) break;
            int reachableCameras = reachable.Count(RemainingCamera);
            // Three checks are taken only if two points would still remain for each other
            // reachable camera waiting to connect. Example: with 8 points left and 3 such cameras,
            // 8 - 3 = 5 is at least 2 × 2, so three are taken; with 6 left, only two.
            int needed = bridge.Independent.Count >= 3 && Remaining() - 3 >= 2 * Math.Max(0, reachableCameras - 1) ? 3 : 2;
            Take(bridge, bridge.Independent, needed);
            // Both ends become connected even if Take added fewer than needed, so this edge stops
            // being a bridge and the loop moves on.
            connected.Add(bridge.First);
            connected.Add(bridge.Second);
        }

        // OrderByDescending is stable, so edges with both cameras connected come first, each group
        // still in score order; stopping below two points keeps each fresh edge to a pair or
        // triple.
        foreach (var edge in PoolEdges(edges.Where(FreshConfirmationEdge)).OrderByDescending(ConfirmedConnection))
        {
            if (Remaining() < 2) break;
            Take(edge, edge.Independent, Math.Min(3, Remaining()));
        }

        // Resample edges that are already chosen before spending points on
        // fresh edges.
        bool added;
        do
        {
            added = false;
            // Each pass gives every selected edge at most one more independent candidate,
            // spreading points rather than filling one pair; the sort fixes the pass order when it
            // starts.
            foreach (var edge in PoolEdges(edges.Where(selectedEdges.Contains)))
            {
                var fresh = edge.Independent.FirstOrDefault(UnselectedCandidate);
                if (fresh is null || Remaining() == 0) continue;
                Take(edge, new[] { fresh }, 1);
                added = true;
            }
        } while (added && Remaining() > 0);

        // Unchosen edges, including those with fewer than two independent candidates, now get up
        // to three of their best-ranked candidates, independent or not.
        foreach (var edge in PoolEdges(edges.Where(FreshRedundantEdge)))
        {
            if (Remaining() == 0) break;
            Take(edge, edge.Ordered, Math.Min(3, Remaining()));
        }

        // Last resort: one best remaining candidate per edge per pass over all edges, until the
        // budget is full or nothing is left.
        do
        {
            added = false;
            foreach (var edge in PoolEdges(edges))
            {
                var fresh = edge.Ordered.FirstOrDefault(FallbackCandidate);
                if (fresh is null || Remaining() == 0) continue;
                Take(edge, new[] { fresh }, 1);
                added = true;
            }
        } while (added && Remaining() > 0);

        // The list is in selection order, not ranked.
        return selected;
    }

    /// <summary>
    /// One unordered camera pair with its candidates ranked and reduced to mutually independent
    /// ones; instances compare by reference, which selectedEdges relies on since each pair gets a
    /// single Edge.
    /// </summary>
    private sealed class Edge
    {
        public string First { get; }
        public string Second { get; }
        public IReadOnlyList<SmartSyncCandidate> Ordered { get; }
        public IReadOnlyList<SmartSyncCandidate> Independent { get; }
        public double Quality { get; }
        public Edge(string first, string second, SmartSyncCandidate[] candidates)
        {
            First = first;
            Second = second;
            // Equal similarities go to the earlier photo on the First camera, then to the ordinal
            // id.
            Ordered = candidates.OrderByDescending(c => c.VisualSimilarity)
                .ThenBy(c => Stamp(c, first)).ThenBy(c => c.Id, StringComparer.Ordinal).ToArray();
            // Greedily keeps each candidate in rank order whose photos differ on both cameras from
            // all kept so far; the first candidate is always kept.
            var independent = new List<SmartSyncCandidate>();
            foreach (var candidate in Ordered)
                if (independent.All(previous => DifferentMoment(candidate, previous, first) &&
                                                DifferentMoment(candidate, previous, second)))
                    independent.Add(candidate);
            // The top candidate may clash with all others, leaving one; then the first independent
            // pair in rank order replaces it and is extended. Example: A clashes with B and C, but
            // B and C are far apart, so the set becomes B, C.
            if (independent.Count < 2)
            {
                for (int i = 0; i < Ordered.Count && independent.Count < 2; i++)
                    for (int j = i + 1; j < Ordered.Count; j++)
                        if (DifferentMoment(Ordered[i], Ordered[j], first) &&
                            DifferentMoment(Ordered[i], Ordered[j], second))
                        {
                            // The break leaves only the inner loop; the outer condition then ends
                            // the search.
                            independent.Clear();
                            independent.Add(Ordered[i]);
                            independent.Add(Ordered[j]);
                            break;
                        }
                // Candidates already in the set fail against themselves because their photo ids
                // match, so none is added twice.
                foreach (var candidate in Ordered)
                    if (independent.All(previous => DifferentMoment(candidate, previous, first) &&
                                                    DifferentMoment(candidate, previous, second)))
                        independent.Add(candidate);
            }
            Independent = independent;
            // Quality is the mean similarity of up to the first three independent candidates.
            Quality = (Independent.Count > 0 ? Independent : Ordered).Take(3).Average(c => c.VisualSimilarity);
        }
        private static SmartSyncPhoto Photo(SmartSyncCandidate candidate, string cameraId)
            => candidate.First.CameraId == cameraId ? candidate.First : candidate.Second;
        private static long Stamp(SmartSyncCandidate candidate, string cameraId)
            => Photo(candidate, cameraId).CaptureTime.Ticks;
        private static bool DifferentMoment(SmartSyncCandidate first, SmartSyncCandidate second, string cameraId)
        {
            var a = Photo(first, cameraId);
            var b = Photo(second, cameraId);
            // Two photos count as different moments only with different ids, different paths
            // ignoring case, and capture times at least 90 seconds apart.
            return a.Id != b.Id && !a.Path.Equals(b.Path, StringComparison.OrdinalIgnoreCase) &&
                   Math.Abs((a.CaptureTime - b.CaptureTime).TotalSeconds) >= 90;
        }
    }
}
