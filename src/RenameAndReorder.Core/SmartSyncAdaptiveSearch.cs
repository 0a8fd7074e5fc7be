/*
 * Picks the next round of unjudged cross-camera candidate pairs to review, using earlier judgments
 * and an optional current clock analysis. SelectNext first builds per-camera clock offsets. The
 * reference camera sits at zero, the analysis supplies more, and further offsets are spread along
 * camera pairs whose judged candidates were accepted. Cameras still without a clock, and each
 * unjudged camera pair, get ranked offset hypotheses from Modes, which clusters time differences
 * and counts time-separated events. Candidates are scored against these and picked one at a time:
 * first by agreement with known clocks, then by exploring, with penalties for repeating an offset
 * or scene on a pair.
 */
namespace RenameAndReorder.Core;

public static class SmartSyncAdaptiveSearch
{
    /// <summary>
    /// Offset of a camera relative to the reference, with its uncertainty, both in seconds; the
    /// reference itself is (0, 0).
    /// </summary>
    private sealed record Clock(double Seconds, double Uncertainty);
    /// <summary>
    /// One candidate's evidence for an offset: Time is a capture time used to tell events apart,
    /// and Link is the camera the evidence came through.
    /// </summary>
    private sealed record Vote(SmartSyncCandidate Candidate, double Seconds, DateTime Time, string Link);
    /// <summary>
    /// A clustered offset hypothesis: median seconds, count of time-separated votes, distinct link
    /// cameras and mean visual similarity.
    /// </summary>
    private sealed record Mode(double Seconds, int IndependentEvents, int Links, double VisualQuality);
    /// <summary>
    /// Unjudged candidates sharing one unordered camera pair, with the ranked hypotheses for their
    /// canonical delta.
    /// </summary>
    private sealed record Edge(string Key, SmartSyncCandidate[] Candidates, IReadOnlyList<Mode> Modes);

    public static IReadOnlyList<SmartSyncCandidate> SelectNext(IReadOnlyList<SmartSyncCandidate> candidates,
        IReadOnlyList<SmartSyncCamera> cameras, string referenceCameraId,
        IReadOnlyList<SmartSyncJudgment> completedJudgments, SmartSyncAnalysis? currentAnalysis,
        int maxCount, SmartSyncAdaptiveSearchOptions? options = null)
    {
        options ??= new SmartSyncAdaptiveSearchOptions();
        // Throws on a negative maxCount, an exploration share outside 0 to 1, non-positive
        // neighborhoods, or fewer than 1 or more than 20 hypotheses. A refinement window of zero
        // is allowed and makes BothNear demand equal capture times.
        if (maxCount < 0 || !double.IsFinite(options.ExplorationFraction) || options.ExplorationFraction is < 0 or > 1 ||
            !double.IsFinite(options.OffsetNeighborhoodSeconds) || options.OffsetNeighborhoodSeconds <= 0 ||
            options.MaximumClockHypotheses is < 1 or > 20 || !double.IsFinite(options.IndependentEventSeconds) ||
            options.IndependentEventSeconds <= 0 || !double.IsFinite(options.RefinementWindowSeconds) ||
            options.RefinementWindowSeconds < 0)
            throw new ArgumentException("Choose a valid round size, exploration share and clock neighborhoods.");
        var cameraIds = cameras.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        if (cameraIds.Count != cameras.Count || !cameraIds.Contains(referenceCameraId))
            throw new ArgumentException("Choose unique cameras and a main reference camera.");
        if (candidates.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != candidates.Count ||
            candidates.Any(c => !cameraIds.Contains(c.First.CameraId) || !cameraIds.Contains(c.Second.CameraId) ||
                                c.First.CameraId == c.Second.CameraId || !double.IsFinite(c.VisualSimilarity)))
            throw new ArgumentException("Every candidate needs a unique identity and two known camera clocks.");
        if (maxCount == 0 || candidates.Count == 0) return [];

        // Identical repeats of a judgment collapse to one. Judgments for one candidate that are
        // not all equal under Distinct are replaced by one with zero same-event and close-moment
        // probability, which Accepted rejects, so the candidate counts as checked but gives no
        // clock evidence.
        var completed = completedJudgments.GroupBy(j => j.CandidateId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Distinct().Count() == 1 ? g.First()
                : new SmartSyncJudgment(g.Key, 0, 0, 1, 30, "Conflicting judgments cannot guide retrieval."), StringComparer.Ordinal);
        var uncheckedCandidates = candidates.Where(c => !completed.ContainsKey(c.Id)).ToArray();
        if (uncheckedCandidates.Length == 0) return [];

        // Estimates are feedback, not a hard segmentation.
        var supported = new HashSet<string>(StringComparer.Ordinal) { referenceCameraId };
        var clocks = new Dictionary<string, Clock>(StringComparer.Ordinal) { [referenceCameraId] = new(0, 0) };
        if (currentAnalysis is not null)
            foreach (var e in currentAnalysis.Estimates)
            {
                if (e.HasSupportedEstimate) supported.Add(e.CameraId);
                // A confirmed CorrectionSeconds wins over the suggested one, and analysis clocks
                // get at least 30 s of uncertainty.
                if ((e.CorrectionSeconds ?? e.SuggestedCorrectionSeconds) is { } correction && double.IsFinite(correction))
                    clocks[e.CameraId] = new(correction, Math.Max(30, e.UncertaintySeconds));
            }
        var acceptedGroups = candidates.Where(c => completed.TryGetValue(c.Id, out var j) && Accepted(j)).GroupBy(EdgeKey).ToArray();
        // Each pass can only fill a camera next to one already clocked, so cameras.Count passes
        // reach every camera tied to a known clock through a chain of accepted pairs; existing
        // clocks are never overwritten.
        for (var pass = 0; pass < cameras.Count; pass++)
            foreach (var group in acceptedGroups)
            {
                var c = group.First();
                // Deltas stored in the opposite orientation are negated to match the first pair's
                // direction before the median; deltas 4 and 6 plus a flipped -5 give a median of
                // 5.
                var relative = Median(group.Select(p => p.First.CameraId == c.First.CameraId ? Delta(p) : -Delta(p)));
                // Convention: second clock = first clock + delta, and each hop adds 60 s of
                // uncertainty, so an anchor of 100 ± 30 with relative 5 gives 105 ± 90.
                if (clocks.TryGetValue(c.First.CameraId, out var anchor) && !clocks.ContainsKey(c.Second.CameraId))
                    clocks[c.Second.CameraId] = new(anchor.Seconds + relative, anchor.Uncertainty + 60);
                else if (clocks.TryGetValue(c.Second.CameraId, out anchor) && !clocks.ContainsKey(c.First.CameraId))
                    clocks[c.First.CameraId] = new(anchor.Seconds - relative, anchor.Uncertainty + 60);
            }
        // Derives the clock that candidate c implies for the camera from the opposite camera's
        // known clock, with the same convention; null when c does not touch the camera or the
        // other side has no clock.
        Vote? Project(SmartSyncCandidate c, string camera)
        {
            if (c.First.CameraId == camera && clocks.TryGetValue(c.Second.CameraId, out var second))
                return new(c, second.Seconds - Delta(c), c.First.CaptureTime, c.Second.CameraId);
            if (c.Second.CameraId == camera && clocks.TryGetValue(c.First.CameraId, out var first))
                return new(c, first.Seconds + Delta(c), c.Second.CaptureTime, c.First.CameraId);
            return null;
        }
        var cameraModes = new Dictionary<string, IReadOnlyList<Mode>>(StringComparer.Ordinal);
        foreach (var camera in cameraIds.Where(id => !clocks.ContainsKey(id)))
        {
            // Only candidates with similarity of at least .8 that are unjudged or accepted vote on
            // a clockless camera's hypotheses.
            var votes = candidates.Where(c => c.VisualSimilarity >= .8 &&
                    (!completed.TryGetValue(c.Id, out var j) || Accepted(j)))
                .Select(c => Project(c, camera)).OfType<Vote>().ToArray();
            cameraModes[camera] = Modes(votes, options, true);
        }
        // The canonical delta puts both orientations of a camera pair on one axis, so their votes
        // cluster together.
        var edges = uncheckedCandidates.GroupBy(EdgeKey).Select(g => new Edge(g.Key, g.ToArray(),
            Modes(g.Select(c => new Vote(c, CanonicalDelta(c), c.First.CaptureTime, c.Second.CameraId)).ToArray(), options, false))).ToArray();
        var checkedByEdge = candidates.Where(c => completed.ContainsKey(c.Id)).GroupBy(EdgeKey).ToDictionary(g => g.Key, g => g.ToArray());

        var selected = new List<SmartSyncCandidate>();
        var selectedIds = new HashSet<string>(StringComparer.Ordinal);
        var edgeTaken = new Dictionary<string, int>(StringComparer.Ordinal);
        // Lower values are picked first: 0 when both cameras are supported by the analysis, 1 when
        // neither is supported or clocked, 2 when neither is supported but one is clocked, 3 when
        // exactly one is supported.
        double EdgePriority(Edge edge)
        {
            var c = edge.Candidates[0];
            var first = supported.Contains(c.First.CameraId);
            var second = supported.Contains(c.Second.CameraId);
            var anchored = clocks.ContainsKey(c.First.CameraId) || clocks.ContainsKey(c.Second.CameraId);
            return first && second ? 0 : first ^ second ? 3 : anchored ? 2 : 1;
        }
        double Score(SmartSyncCandidate c, Edge edge, bool explore)
        {
            var score = c.VisualSimilarity;
            var mode = edge.Modes.FirstOrDefault(m => Math.Abs(m.Seconds - CanonicalDelta(c)) <= options.OffsetNeighborhoodSeconds);
            if (mode is not null)
            {
                // A mode with 3 independent events and 2 links adds .105 + .02 = .125; events
                // count up to 8.
                score += .035 * Math.Min(8, mode.IndependentEvents) + .02 * (mode.Links - 1);
                var taken = selected.Count(p => EdgeKey(p) == edge.Key &&
                                                Math.Abs(CanonicalDelta(p) - mode.Seconds) <= options.OffsetNeighborhoodSeconds);
                // Each pick already made on this edge near the same mode costs .18, which spreads
                // exploratory picks across hypotheses.
                if (explore) score -= .18 * taken;
            }
            if (!explore)
            {
                // With both clocks known the expected delta is b minus a, and the tolerance is the
                // sum of both uncertainties.
                if (clocks.TryGetValue(c.First.CameraId, out var a) && clocks.TryGetValue(c.Second.CameraId, out var b))
                    score += Confidence(Delta(c), b.Seconds - a.Seconds, a.Uncertainty + b.Uncertainty);
                else
                    foreach (var camera in new[] { c.First.CameraId, c.Second.CameraId })
                    {
                        // Each clockless camera adds its best match over its ranked modes, scaled
                        // by rank (1, 1/1.35, 1/1.7 and so on) and scaled down below three
                        // independent events.
                        if (!cameraModes.TryGetValue(camera, out var modes) || Project(c, camera) is not { } projected) continue;
                        score += modes.Select((m, i) => Confidence(projected.Seconds, m.Seconds, 60) /
                                                        (1 + i * .35) * Math.Min(1, m.IndependentEvents / 3.0)).DefaultIfEmpty(0).Max();
                    }
            }
            if (checkedByEdge.TryGetValue(edge.Key, out var local))
            {
                var samePair = local.Where(p => BothNear(c, p, options.RefinementWindowSeconds)).ToArray();
                var j = samePair.Length == 1 ? completed[samePair[0].Id] : null;
                // A single judged pair within the refinement window that was likely the same event
                // but failed another threshold earns .45 for a nearby retry; otherwise each judged
                // pair in the same scene, at most two, costs .15.
                if (j is not null && j.SameEventProbability >= .75 && !Accepted(j)) score += .45;
                else score -= .15 * Math.Min(2, local.Count(p => SameNeighborhood(c, p, options.IndependentEventSeconds)));
            }
            return score;
        }
        // Result lies in (0, .3], with the scale never below the offset neighborhood; a gap of 60
        // s at scale 60 gives .3/e ≈ .11.
        double Confidence(double actual, double expected, double uncertainty) =>
            .3 * Math.Exp(-Math.Abs(actual - expected) / Math.Max(options.OffsetNeighborhoodSeconds,
                double.IsFinite(uncertainty) ? uncertainty : options.OffsetNeighborhoodSeconds));
        double EdgeScore(Edge edge, bool explore)
        {
            // Judged plus already-picked candidates on the edge, divided by one plus the priority;
            // the square root softens that division when exploring.
            var denominator = 1 + EdgePriority(edge);
            if (explore) denominator = Math.Sqrt(denominator);
            return ((checkedByEdge.GetValueOrDefault(edge.Key)?.Length ?? 0) + edgeTaken.GetValueOrDefault(edge.Key)) / denominator;
        }
        // Adds one candidate per call: the best per edge by score then id, then the best edge by
        // priority, edge score, candidate score and key, which keeps the result deterministic.
        // Unless repeated scenes are allowed, a candidate close in time on either camera to a pick
        // on the same edge is skipped. Returns false when nothing is left, which ends the loops
        // below.
        bool Fill(bool explore, bool allowRepeatedScene)
        {
            var choice = edges.Select(edge => new
            {
                Edge = edge,
                Candidate = edge.Candidates.Where(c => !selectedIds.Contains(c.Id) &&
                        (allowRepeatedScene || !selected.Any(p => EdgeKey(p) == edge.Key && SameNeighborhood(c, p, options.IndependentEventSeconds))))
                    .OrderByDescending(c => Score(c, edge, explore)).ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault()
            }).Where(p => p.Candidate is not null).OrderBy(p => EdgePriority(p.Edge)).ThenByDescending(p => EdgeScore(p.Edge, explore))
            .ThenByDescending(p => Score(p.Candidate!, p.Edge, explore)).ThenBy(p => p.Edge.Key, StringComparer.Ordinal).FirstOrDefault();
            if (choice is null) return false;
            selected.Add(choice.Candidate!);
            selectedIds.Add(choice.Candidate!.Id);
            edgeTaken[choice.Edge.Key] = edgeTaken.GetValueOrDefault(choice.Edge.Key) + 1;
            return true;
        }
        var limit = Math.Min(maxCount, uncheckedCandidates.Length);
        // With limit 10 and share .3 this is 10 − 3 = 7 picks scored by clock agreement, leaving 3
        // for exploration; share 0 gives all 10 to the first loop.
        var exploratoryLimit = limit - (int)Math.Ceiling(limit * options.ExplorationFraction);
        while (selected.Count < exploratoryLimit && Fill(false, false)) { }
        while (selected.Count < limit && Fill(true, false)) { }
        // Only this last loop lets a scene repeat on an edge, so the round can still reach its
        // limit.
        while (selected.Count < limit && Fill(true, true)) { }
        return selected;
    }

    private static IReadOnlyList<Mode> Modes(Vote[] votes, SmartSyncAdaptiveSearchOptions options, bool crossCamera)
    {
        if (votes.Length == 0) return [];
        var result = new List<Mode>();
        foreach (var seed in votes.OrderBy(v => v.Seconds))
        {
            // Each vote seeds a cluster of all votes within the offset neighborhood, ordered by
            // similarity then earlier time so the greedy pass below keeps the strongest votes.
            var neighborhood = votes.Where(v => Math.Abs(v.Seconds - seed.Seconds) <= options.OffsetNeighborhoodSeconds)
                .OrderByDescending(v => v.Candidate.VisualSimilarity).ThenBy(v => v.Time).ToArray();
            var independent = new List<Vote>();
            foreach (var vote in neighborhood)
                if (independent.All(v => Math.Abs((v.Time - vote.Time).TotalSeconds) >= options.IndependentEventSeconds &&
                                         (crossCamera || !SameNeighborhood(v.Candidate, vote.Candidate, options.IndependentEventSeconds))))
                    independent.Add(vote);
            result.Add(new(Median(neighborhood.Select(v => v.Seconds)), independent.Count, neighborhood.Select(v => v.Link).Distinct(StringComparer.Ordinal).Count(), neighborhood.Average(v => v.Candidate.VisualSimilarity)));
        }
        var final = new List<Mode>();
        // Ranked by independent events plus half per extra link (3 events and 2 links give 3.5),
        // then quality, then offset nearest zero. A mode is kept only when it is more than twice
        // the neighborhood from every kept mode, up to MaximumClockHypotheses.
        foreach (var mode in result.OrderByDescending(m => m.IndependentEvents + .5 * (m.Links - 1)).ThenByDescending(m => m.VisualQuality).ThenBy(m => Math.Abs(m.Seconds)))
            if (final.All(m => Math.Abs(m.Seconds - mode.Seconds) > options.OffsetNeighborhoodSeconds * 2))
            {
                final.Add(mode);
                if (final.Count == options.MaximumClockHypotheses) break;
            }
        return final;
    }
    /// <summary>
    /// Accepts only finite probabilities: same event at least .75, close moment at least .70,
    /// ambiguity at most .25, and a separation above 0 and up to 120 s.
    /// </summary>
    private static bool Accepted(SmartSyncJudgment j) => double.IsFinite(j.SameEventProbability) && j.SameEventProbability is >= .75 and <= 1 &&
        double.IsFinite(j.CloseMomentProbability) && j.CloseMomentProbability is >= .70 and <= 1 &&
        double.IsFinite(j.AmbiguousProbability) && j.AmbiguousProbability is >= 0 and <= .25 &&
        double.IsFinite(j.MaximumSeparationSeconds) && j.MaximumSeparationSeconds is > 0 and <= 120;
    /// <summary>
    /// Positive when the First capture is later than the Second.
    /// </summary>
    private static double Delta(SmartSyncCandidate c) => (c.First.CaptureTime - c.Second.CaptureTime).TotalSeconds;
    /// <summary>
    /// Orients the delta from the ordinal-smaller camera: First "B" at 10:00:05 and Second "A" at
    /// 10:00:00 give delta 5 and canonical −5.
    /// </summary>
    private static double CanonicalDelta(SmartSyncCandidate c) =>
        string.CompareOrdinal(c.First.CameraId, c.Second.CameraId) < 0 ? Delta(c) : -Delta(c);
    /// <summary>
    /// Gives the same key for both orientations of a camera pair.
    /// </summary>
    private static string EdgeKey(SmartSyncCandidate c)
    {
        var first = c.First.CameraId;
        var second = c.Second.CameraId;
        return string.CompareOrdinal(first, second) < 0
            ? first + "\0" + second
            : second + "\0" + first;
    }
    /// <summary>
    /// Matches b's captures to a's by camera id, so b is expected to span the same two cameras;
    /// true when either camera is strictly within the bound.
    /// </summary>
    private static bool SameNeighborhood(SmartSyncCandidate a, SmartSyncCandidate b, double seconds)
    {
        var firstCounterpart = b.First.CameraId == a.First.CameraId ? b.First : b.Second;
        var secondCounterpart = b.First.CameraId == a.Second.CameraId ? b.First : b.Second;
        return Math.Abs((a.First.CaptureTime - firstCounterpart.CaptureTime).TotalSeconds) < seconds ||
               Math.Abs((a.Second.CaptureTime - secondCounterpart.CaptureTime).TotalSeconds) < seconds;
    }
    /// <summary>
    /// Like SameNeighborhood, but both cameras must be within the bound, with the bound included.
    /// </summary>
    private static bool BothNear(SmartSyncCandidate a, SmartSyncCandidate b, double seconds)
    {
        var firstCounterpart = b.First.CameraId == a.First.CameraId ? b.First : b.Second;
        var secondCounterpart = b.First.CameraId == a.Second.CameraId ? b.First : b.Second;
        return Math.Abs((a.First.CaptureTime - firstCounterpart.CaptureTime).TotalSeconds) <= seconds &&
               Math.Abs((a.Second.CaptureTime - secondCounterpart.CaptureTime).TotalSeconds) <= seconds;
    }
    /// <summary>
    /// Needs at least one value, which every caller provides through a non-empty group or a seed
    /// vote; [1, 3, 4, 10] gives (3 + 4) / 2 = 3.5.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.OrderBy(v => v).ToArray();
        var n = ordered.Length / 2;
        return ordered.Length % 2 != 0 ? ordered[n] : (ordered[n - 1] + ordered[n]) / 2;
    }
}
