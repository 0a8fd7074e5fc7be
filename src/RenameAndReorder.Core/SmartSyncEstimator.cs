/*
 * Turns reviewed visual matches between photos from different cameras into clock corrections
 * measured against one reference camera, and holds back a figure when the evidence is thin or
 * contradictory. Estimate first checks the inputs and turns each accepted judgment into a signed
 * correction with a time allowance. EstimatePair then groups each camera pair's corrections into
 * agreeing clusters. Cameras are then linked to the reference along the chain of links with the
 * least summed uncertainty, and any cameras on a loop whose links disagree are flagged. In precise
 * mode, cameras with no firm chain may still get a provisional figure from Corroborate or from one
 * strong moment. Rough mode takes the separate EstimateRough route, which accepts single-moment
 * links.
 */
namespace RenameAndReorder.Core;

/// <summary>Turns reviewed image evidence into bounded clock estimates and refuses to guess.</summary>
public static class SmartSyncEstimator
{
    /// <summary>
    /// Returns one estimate per camera, in the input order of cameras, plus every pair result and a
    /// list of plain-language limitations. Invalid input throws ArgumentException before any
    /// estimate is built. A correction is the number of seconds to add to a camera's timestamps to
    /// match the reference clock, so a positive value means moving them later.
    /// </summary>
    public static SmartSyncAnalysis Estimate(
        IReadOnlyList<SmartSyncCamera> cameras,
        IReadOnlyList<SmartSyncPhoto> photos,
        IReadOnlyList<SmartSyncCandidate> candidates,
        IReadOnlyList<SmartSyncJudgment> judgments,
        string referenceCameraId,
        SmartSyncOptions? options = null)
    {
        // Validate runs before anything else, so an invalid options object stops the call before
        // any input is examined.
        options ??= new SmartSyncOptions();
        options.Validate();
        // Duplicates are checked before ToDictionary builds the map, so a repeated id gets this
        // message instead of the dictionary's own duplicate-key error. Ids are compared ordinally,
        // so ids that differ only in letter case count as different cameras.
        if (cameras.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != cameras.Count)
            throw new ArgumentException("Camera identities must be unique.");

        Dictionary<string, SmartSyncCamera> cameraMap = cameras.ToDictionary(c => c.Id, StringComparer.Ordinal);
        if (!cameraMap.ContainsKey(referenceCameraId))
            throw new ArgumentException("Choose a reference camera.");
        // Each photo needs a unique id and a camera that exists in the map. The photo map built
        // below depends on this check.
        if (photos.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != photos.Count ||
            photos.Any(p => !cameraMap.ContainsKey(p.CameraId)))
        {
            throw new ArgumentException("Every image must have a unique identity and an assigned camera.");
        }

        // Candidate ids key the judgment lookup and the evidence deduplication used later, so they
        // must be unique.
        if (candidates.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != candidates.Count)
            throw new ArgumentException("Candidate identities must be unique.");
        Dictionary<string, SmartSyncPhoto> photoMap = photos.ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (SmartSyncCandidate candidate in candidates)
        {
            // The candidate's two photos must each match the registered photo with the same id in
            // camera, path (ignoring case) and capture time. The two photos must come from
            // different cameras, and the similarity must be a finite number from -1 to 1. A
            // candidate whose photo was changed after it was registered is rejected here.
            bool invalid = !SamePhoto(candidate.First) || !SamePhoto(candidate.Second) ||
                           candidate.First.CameraId == candidate.Second.CameraId ||
                           !double.IsFinite(candidate.VisualSimilarity) ||
                           candidate.VisualSimilarity is < -1 or > 1;
            if (invalid)
            {
                throw new ArgumentException("A visual candidate must identify two known images from different cameras.");
            }

            bool SamePhoto(SmartSyncPhoto photo) =>
                photoMap.TryGetValue(photo.Id, out SmartSyncPhoto? known) &&
                known.CameraId == photo.CameraId &&
                known.Path.Equals(photo.Path, StringComparison.OrdinalIgnoreCase) &&
                known.CaptureTime == photo.CaptureTime;
        }

        // All judgments for one candidate must be equal for any of them to be used. If they
        // differ, the candidate drops out and is counted as unreviewed below. Judgments that name
        // an unknown candidate are never looked up.
        Dictionary<string, SmartSyncJudgment> eligibleJudgments = judgments
            .GroupBy(j => j.CandidateId, StringComparer.Ordinal)
            .Where(g => g.Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var evidence = new List<SmartSyncEvidence>();
        int rejected = 0;
        int unreviewed = 0;
        // Each candidate ends up in exactly one of three groups: unreviewed (no usable judgment),
        // rejected (fails Eligible or the correction limit), or evidence.
        foreach (SmartSyncCandidate candidate in candidates)
        {
            if (!eligibleJudgments.TryGetValue(candidate.Id, out SmartSyncJudgment? judgment))
            {
                unreviewed++;
                continue;
            }

            if (!Eligible(judgment, options))
            {
                rejected++;
                continue;
            }

            SmartSyncPhoto first = candidate.First;
            SmartSyncPhoto second = candidate.Second;
            // Putting the ordinally smaller camera id first makes every piece of evidence use the
            // same orientation as the camera pairs built below. Without this, evidence recorded in
            // the opposite direction would be filtered out of its pair.
            if (string.CompareOrdinal(first.CameraId, second.CameraId) > 0)
                (first, second) = (second, first);

            // The correction is first minus second, in seconds. For example, if the first camera
            // records 10:00:30 and the second records 10:00:00 for one moment, the result is +30,
            // meaning the second camera's timestamps must move 30 s later to match the first.
            double correction = (first.CaptureTime.Ticks - second.CaptureTime.Ticks) / (double)TimeSpan.TicksPerSecond;
            if (Math.Abs(correction) > options.MaximumAbsoluteCorrectionSeconds)
            {
                rejected++;
                continue;
            }

            // The reviewer's maximum separation becomes this evidence's uncertainty, with a floor
            // of 1 second.
            evidence.Add(new SmartSyncEvidence(
                candidate.Id,
                first.CameraId,
                second.CameraId,
                first.Path,
                second.Path,
                first.CaptureTime,
                second.CaptureTime,
                correction,
                Math.Max(1, judgment.MaximumSeparationSeconds),
                candidate.VisualSimilarity,
                judgment.SameEventProbability,
                judgment.CloseMomentProbability,
                judgment.AmbiguousProbability,
                judgment.Explanation));
        }

        // Every unordered camera pair gets a result, even with no evidence, so n cameras give
        // n(n-1)/2 entries. Each pair receives only the evidence whose ordered camera ids match it
        // exactly.
        var pairs = new List<SmartSyncPairEstimate>();
        SmartSyncCamera[] ordered = cameras.OrderBy(c => c.Id, StringComparer.Ordinal).ToArray();
        for (int firstIndex = 0; firstIndex < ordered.Length; firstIndex++)
        for (int secondIndex = firstIndex + 1; secondIndex < ordered.Length; secondIndex++)
            pairs.Add(EstimatePair(ordered[firstIndex].Id, ordered[secondIndex].Id,
                evidence.Where(e => e.FirstCameraId == ordered[firstIndex].Id &&
                                    e.SecondCameraId == ordered[secondIndex].Id).ToArray(), options));

        // Rough mode uses its own linking and wording. Everything below applies only to precise
        // alignment.
        if (options.AlignmentMode == SmartSyncAlignmentMode.Rough)
            return EstimateRough(cameras, pairs, referenceCameraId, options, rejected, unreviewed);

        // Only pairs with Status Estimated act as links here. Their CorrectionSeconds is therefore
        // set, which the null-forgiving reads below rely on.
        SmartSyncPairEstimate[] graphEdges = pairs.Where(p => p.Status == SmartSyncStatus.Estimated).ToArray();
        // The reference starts the search with zero correction, zero uncertainty and a chain
        // holding only itself.
        var paths = new Dictionary<string, PathEstimate>(StringComparer.Ordinal)
        {
            [referenceCameraId] = new(0, 0, SmartSyncConfidence.High,
                new[] { referenceCameraId }, Array.Empty<SmartSyncEvidence>())
        };
        var remaining = cameraMap.Keys.ToHashSet(StringComparer.Ordinal);
        remaining.Remove(referenceCameraId);
        // Each pass attaches one more camera: the extension with the smallest summed uncertainty
        // across all links from an attached camera to an unattached one. Attached chains are never
        // revised. The loop ends early when no link reaches any remaining camera, and those
        // cameras get no path.
        while (remaining.Count > 0)
        {
            (string CameraId, PathEstimate Path)? best = null;
            foreach (SmartSyncPairEstimate edge in graphEdges)
            {
                // Extends the known camera's chain over this link by adding the shift to its
                // correction and the link's uncertainty to its uncertainty. The result is kept
                // only if it beats the current best.
                void TryCamera(string knownId, string nextId, double shift)
                {
                    if (!remaining.Contains(nextId) || !paths.TryGetValue(knownId, out PathEstimate? knownPath))
                        return;
                    double correction = knownPath.Correction + shift;
                    // Confidence is the weakest along the chain, taken as the smaller enum value.
                    // Evidence from all links is merged by candidate id.
                    var candidate = new PathEstimate(
                        correction,
                        knownPath.Uncertainty + edge.UncertaintySeconds,
                        (SmartSyncConfidence)Math.Min((int)knownPath.Confidence, (int)edge.Confidence),
                        knownPath.Cameras.Append(nextId).ToArray(),
                        knownPath.Evidence.Concat(edge.Evidence).DistinctBy(e => e.CandidateId).ToArray());
                    // On equal uncertainty, the chain through fewer cameras wins. Full ties keep
                    // the first one found, which depends on the order of the pairs.
                    if (best is null ||
                        candidate.Uncertainty < best.Value.Path.Uncertainty ||
                        candidate.Uncertainty == best.Value.Path.Uncertainty &&
                        candidate.Cameras.Count < best.Value.Path.Cameras.Count)
                    {
                        best = (nextId, candidate);
                    }
                }

                // A link is tried in both directions. Going from second to first negates the
                // correction, because the stored value is oriented first to second.
                TryCamera(edge.FirstCameraId, edge.SecondCameraId, edge.CorrectionSeconds!.Value);
                TryCamera(edge.SecondCameraId, edge.FirstCameraId, -edge.CorrectionSeconds!.Value);
            }

            // No link reaches a remaining camera, so the search stops and leaves those cameras
            // unattached.
            if (best is null)
                break;
            paths[best.Value.CameraId] = best.Value.Path;
            remaining.Remove(best.Value.CameraId);
        }

        // Checks links that were not used to build the chains, which close loops. A link used to
        // attach a camera always matches exactly, because that camera's correction was computed
        // from it.
        var conflicting = new HashSet<string>(StringComparer.Ordinal);
        foreach (SmartSyncPairEstimate edge in graphEdges)
        {
            if (paths.TryGetValue(edge.FirstCameraId, out PathEstimate? first) &&
                paths.TryGetValue(edge.SecondCameraId, out PathEstimate? second))
            {
                double implied = second.Correction - first.Correction;
                // A loop fails when the implied and measured differences are further apart than
                // both chain uncertainties plus the link's and the tolerance. For example, chains
                // +30±5 and +100±5 imply 70; a link measuring 60±5 with tolerance 2 misses by 10,
                // within 17, so it passes. Every camera on both chains except the reference is
                // flagged.
                if (Math.Abs(implied - edge.CorrectionSeconds!.Value) >
                    first.Uncertainty + second.Uncertainty + edge.UncertaintySeconds + options.ClockToleranceSeconds)
                {
                    foreach (string camera in first.Cameras.Concat(second.Cameras))
                        if (camera != referenceCameraId) conflicting.Add(camera);
                }
            }
        }

        // A chain that runs through a flagged camera flags its end camera too, since its
        // correction was built on a doubtful link. One pass is enough because each chain lists
        // every camera from the reference onward.
        foreach (var path in paths)
            if (path.Value.Cameras.Any(conflicting.Contains) && path.Key != referenceCameraId)
                conflicting.Add(path.Key);

        var estimates = new List<SmartSyncEstimate>();
        string referenceName = cameraMap[referenceCameraId].DisplayName;
        // Cases are checked in order: reference, flagged conflict, firm chain, then corroboration,
        // then a single-moment suggestion, and finally ambiguous or needs-more-evidence.
        foreach (SmartSyncCamera camera in cameras)
        {
            if (camera.Id == referenceCameraId)
            {
                estimates.Add(new SmartSyncEstimate(
                    camera.Id, SmartSyncStatus.Reference, 0, null, 0, SmartSyncConfidence.High,
                    new[] { camera.Id }, Array.Empty<SmartSyncEvidence>(),
                    $"{camera.DisplayName} is the main clock. Its timestamps stay as recorded."));
                continue;
            }

            // Gathers every piece of evidence from any pair touching this camera, whatever its
            // status, so the user can see the images involved.
            SmartSyncEvidence[] cameraEvidence = pairs
                .Where(p => p.FirstCameraId == camera.Id || p.SecondCameraId == camera.Id)
                .SelectMany(p => p.Evidence)
                .DistinctBy(e => e.CandidateId)
                .ToArray();
            // Any ambiguous pair touching the camera later blocks the single-moment suggestion and
            // sets the final status to Ambiguous.
            bool ambiguous = pairs.Any(p => p.Status == SmartSyncStatus.Ambiguous &&
                                             (p.FirstCameraId == camera.Id || p.SecondCameraId == camera.Id));
            // The chain's evidence is added to the camera's own, so the flagged loop's images can
            // be reviewed together.
            if (conflicting.Contains(camera.Id))
            {
                estimates.Add(new SmartSyncEstimate(
                    camera.Id, SmartSyncStatus.Ambiguous, null, null, 0, SmartSyncConfidence.None,
                    Array.Empty<string>(),
                    cameraEvidence.Concat(paths.GetValueOrDefault(camera.Id)?.Evidence ?? Array.Empty<SmartSyncEvidence>())
                        .DistinctBy(e => e.CandidateId).ToArray(),
                    $"Matching moments give conflicting clock differences for {camera.DisplayName}. Review the image pairs before choosing an adjustment."));
            }
            else if (paths.TryGetValue(camera.Id, out PathEstimate? path))
            {
                // Estimated cameras carry a firm correction and leave the suggested slot null.
                // Suggestion results do the reverse.
                estimates.Add(new SmartSyncEstimate(
                    camera.Id, SmartSyncStatus.Estimated, path.Correction, null, path.Uncertainty,
                    path.Confidence, path.Cameras, path.Evidence,
                    SmartSyncLanguage.Describe(camera.DisplayName, referenceName, path.Correction, path.Uncertainty)));
            }
            else
            {
                // Reached only by cameras with no firm chain. Corroborate looks for independent
                // moments that agree through at least two different attached cameras.
                Corroboration? corroboration = Corroborate(camera.Id, pairs, paths, conflicting, options);
                if (corroboration is not null)
                {
                    SmartSyncEvidence[] corroborationEvidence = cameraEvidence.Concat(
                        corroboration.Observations.SelectMany(o => o.Anchor.Evidence)).DistinctBy(e => e.CandidateId).ToArray();
                    // A conflicting corroboration holds zeros instead of a figure, so it is
                    // reported as Ambiguous.
                    if (corroboration.Conflicting)
                    {
                        estimates.Add(new SmartSyncEstimate(
                            camera.Id, SmartSyncStatus.Ambiguous, null, null, 0, SmartSyncConfidence.None,
                            Array.Empty<string>(), corroborationEvidence,
                            $"Independent matching moments give incompatible starting adjustments for {camera.DisplayName}. Inspect these image pairs before choosing an adjustment."));
                    }
                    else
                    {
                        double correction = corroboration.Correction;
                        string[] supportingCameras = corroboration.Observations.SelectMany(o => o.Anchor.Cameras)
                            .Append(camera.Id).Distinct(StringComparer.Ordinal).ToArray();
                        // Below 10 s of uncertainty the correction is shown as it is. Otherwise it
                        // is rounded to the nearest 10 s, with halves rounding away from zero. For
                        // example, 137 becomes 140 and -135 becomes -140.
                        double roundedCorrection = corroboration.Uncertainty < 10 ? correction : Math.Round(correction / 10, MidpointRounding.AwayFromZero) * 10;
                        // When the correction is no larger than its own uncertainty, the text
                        // offers no direction and says the camera may already be aligned.
                        string actionText = Math.Abs(correction) > corroboration.Uncertainty
                            ? $"A rough starting point is to move its timestamps about {SmartSyncLanguage.FormatDuration(roundedCorrection)} {(correction < 0 ? "earlier" : "later")}."
                            : "It may already be approximately aligned with the main clock.";
                        estimates.Add(new SmartSyncEstimate(
                            camera.Id, SmartSyncStatus.Suggestion, null, correction,
                            corroboration.Uncertainty, SmartSyncConfidence.Low,
                            supportingCameras, corroborationEvidence,
                            $"Cross-camera evidence corroborates a provisional starting adjustment for {camera.DisplayName}. " +
                            $"{actionText} {corroboration.Observations.Count} independent moments agree through " +
                            $"{corroboration.Observations.Select(o => o.AnchorId).Distinct().Count()} cameras already linked to {referenceName}. " +
                            $"Allow about {SmartSyncLanguage.FormatDuration(corroboration.Uncertainty)} either way. The exposure moments may differ, and camera links share uncertainty. Confirm the image pairs before including this camera."));
                    }
                }
                else
                {
                    // Picks the lowest-uncertainty Suggestion pair that joins this camera to an
                    // attached camera that is not flagged. The !ambiguous test inside the filter
                    // makes the result empty for any camera touched by an ambiguous pair.
                    SmartSyncPairEstimate? possible = pairs.Where(p => !ambiguous &&
                        p.Status == SmartSyncStatus.Suggestion &&
                        ((p.FirstCameraId == camera.Id && paths.ContainsKey(p.SecondCameraId) && !conflicting.Contains(p.SecondCameraId)) ||
                         (p.SecondCameraId == camera.Id && paths.ContainsKey(p.FirstCameraId) && !conflicting.Contains(p.FirstCameraId))))
                        .OrderBy(p => p.UncertaintySeconds).FirstOrDefault();
                    if (possible is not null)
                    {
                        string anchorId = possible.SecondCameraId == camera.Id ? possible.FirstCameraId : possible.SecondCameraId;
                        PathEstimate anchor = paths[anchorId];
                        // The pair's suggested value runs first to second. When this camera is the
                        // first of the pair, the value is negated before it is added to the
                        // anchor's correction.
                        double direction = possible.SecondCameraId == camera.Id ? 1 : -1;
                        double correction = anchor.Correction + direction * possible.SuggestedCorrectionSeconds!.Value;
                        estimates.Add(new SmartSyncEstimate(
                            camera.Id, SmartSyncStatus.Suggestion, null, correction,
                            anchor.Uncertainty + possible.UncertaintySeconds, SmartSyncConfidence.Low,
                            anchor.Cameras.Append(camera.Id).ToArray(),
                            cameraEvidence.Concat(anchor.Evidence).DistinctBy(e => e.CandidateId).ToArray(),
                            $"Only one independent matching moment supports {camera.DisplayName}. A possible starting adjustment is to move its timestamps {SmartSyncLanguage.FormatDuration(correction)} {(correction < 0 ? "earlier" : "later")}. Confirm more moments or choose the adjustment manually."));
                        continue;
                    }

                    // No usable figure remains. Ambiguous takes priority, and otherwise the text
                    // depends on whether any images at all were paired with this camera.
                    estimates.Add(new SmartSyncEstimate(
                        camera.Id, ambiguous ? SmartSyncStatus.Ambiguous : SmartSyncStatus.NeedsMoreEvidence,
                        null, null, 0, SmartSyncConfidence.None, Array.Empty<string>(), cameraEvidence,
                        ambiguous
                            ? $"{camera.DisplayName} has more than one plausible clock difference. Review the image pairs or choose an adjustment manually."
                            : cameraEvidence.Length > 0
                                ? $"Some matching photos were found for {camera.DisplayName}, but there are not enough independent moments linked to {referenceName} to establish a correction. Inspect these pairs, add a different part of the day, or choose an adjustment manually."
                                : $"There are not enough independent matching moments to compare {camera.DisplayName} with {referenceName}. Add images from shared moments or choose an adjustment manually."));
                }
            }
        }

        // Each limitation appears only when its count or status actually occurs in this run.
        var limitations = new List<string>();
        if (unreviewed > 0)
            limitations.Add($"{unreviewed} visual candidate{(unreviewed == 1 ? " has" : "s have")} no valid decision and did not contribute to clock estimates.");
        if (rejected > 0)
            limitations.Add($"{rejected} candidate{(rejected == 1 ? " was" : "s were")} withheld because the visual match was uncertain, too far apart, or outside the configured clock range.");
        if (conflicting.Count > 0)
            limitations.Add("Some matching moments disagree around a camera loop. Those cameras need manual review.");
        if (estimates.Any(e => e.Status == SmartSyncStatus.Suggestion))
            limitations.Add("Suggested starting adjustments remain provisional. Confirm their matching moments; the uncertainty includes any other camera links used for corroboration.");
        if (estimates.Any(e => e.Status == SmartSyncStatus.Estimated))
            limitations.Add("Clock differences are approximate. Review the image evidence and fine-tune hours, minutes, and seconds before applying changes.");

        return new SmartSyncAnalysis(referenceCameraId, estimates, pairs, limitations);
    }

    /// <summary>
    /// A judgment is used only if all three probabilities pass SmartSyncOptions.Probability and
    /// meet the configured thresholds. Its separation must be finite, positive and within the
    /// configured maximum. Rough mode also caps the separation at 120 seconds.
    /// </summary>
    private static bool Eligible(SmartSyncJudgment judgment, SmartSyncOptions options)
    {
        return SmartSyncOptions.Probability(judgment.SameEventProbability) &&
               SmartSyncOptions.Probability(judgment.CloseMomentProbability) &&
               SmartSyncOptions.Probability(judgment.AmbiguousProbability) &&
               judgment.SameEventProbability >= options.MinimumSameEventProbability &&
               judgment.CloseMomentProbability >= options.MinimumCloseMomentProbability &&
               judgment.AmbiguousProbability <= options.MaximumAmbiguousProbability &&
               double.IsFinite(judgment.MaximumSeparationSeconds) &&
               judgment.MaximumSeparationSeconds > 0 &&
               judgment.MaximumSeparationSeconds <= options.MaximumMomentSeparationSeconds &&
               (options.AlignmentMode != SmartSyncAlignmentMode.Rough ||
                judgment.MaximumSeparationSeconds <= 120);
    }

    /// <summary>
    /// Clusters one camera pair's evidence into sets that agree on a correction and judges the best
    /// set. The status returned is Disconnected, Ambiguous, Suggestion or Estimated. Only Estimated
    /// fills the firm correction, and only Suggestion fills the suggested one.
    /// </summary>
    private static SmartSyncPairEstimate EstimatePair(
        string firstId, string secondId,
        SmartSyncEvidence[] evidence, SmartSyncOptions options)
    {
        // Builds a result with no correction, zero uncertainty and no confidence. Matches are
        // attached only where there are images worth showing.
        SmartSyncPairEstimate Box(SmartSyncStatus status, string explanation,
            IReadOnlyList<SmartSyncEvidence>? matches = null) =>
            new(firstId, secondId, status, null, null, 0, SmartSyncConfidence.None,
                matches ?? Array.Empty<SmartSyncEvidence>(), explanation);

        if (evidence.Length == 0)
            return Box(SmartSyncStatus.Disconnected, "No sufficiently close visual moments were confirmed.");

        // Each piece of evidence allows corrections in [correction - uncertainty - tolerance,
        // correction + uncertainty + tolerance]. Their sorted, distinct endpoints are where the
        // set of agreeing evidence can change.
        double[] boundaries = evidence.SelectMany(e => new[]
            {
                e.CorrectionSeconds - e.UncertaintySeconds - options.ClockToleranceSeconds,
                e.CorrectionSeconds + e.UncertaintySeconds + options.ClockToleranceSeconds
            })
            .Distinct()
            .Order()
            .ToArray();
        // Midpoints between neighbouring endpoints are added, so every region between endpoints is
        // also sampled as a possible center.
        double[] samples = boundaries
            .Concat(boundaries.Zip(boundaries.Skip(1), (a, b) => (a + b) / 2))
            .ToArray();
        var clusters = new Dictionary<string, Cluster>(StringComparer.Ordinal);
        foreach (double center in samples)
        {
            // Evidence agrees with a center when its interval contains it, with 1e-7 of slack for
            // rounding. Heavier evidence, then evidence closer to the center, then the smaller id
            // comes first, so the greedy pick below is repeatable.
            SmartSyncEvidence[] agreeing = evidence.Where(e =>
                Math.Abs(e.CorrectionSeconds - center) <=
                e.UncertaintySeconds + options.ClockToleranceSeconds + 1e-7)
                .OrderByDescending(e => e.Weight)
                .ThenBy(e => Math.Abs(e.CorrectionSeconds - center))
                .ThenBy(e => e.CandidateId, StringComparer.Ordinal)
                .ToArray();
            var selected = new List<SmartSyncEvidence>();
            // Greedily keeps evidence that is independent of everything already kept. An item is
            // never independent of itself, since its paths match, so nothing is added twice.
            foreach (SmartSyncEvidence item in agreeing)
                if (selected.All(previous => IndependentMoment(previous, item, options.MinimumIndependentMomentSeconds)))
                    selected.Add(item);

            // The greedy pass can stall on one heavy item that blocks the rest. This search seeds
            // the set with the first independent pair in ranked order instead, then refills it. If
            // no pair exists, the single greedy pick stays.
            if (selected.Count < 2)
            {
                for (int i = 0; i < agreeing.Length && selected.Count < 2; i++)
                {
                    for (int j = i + 1; j < agreeing.Length; j++)
                    {
                        if (IndependentMoment(agreeing[i], agreeing[j], options.MinimumIndependentMomentSeconds))
                        {
                            selected.Clear();
                            selected.Add(agreeing[i]);
                            selected.Add(agreeing[j]);
                            break;
                        }
                    }
                }
                foreach (SmartSyncEvidence item in agreeing)
                    if (selected.All(previous => IndependentMoment(previous, item, options.MinimumIndependentMomentSeconds)))
                        selected.Add(item);
            }
            // Empty only when a midpoint falls in a gap that no evidence interval covers.
            if (selected.Count == 0)
                continue;

            // The sorted candidate ids identify the set, so different centers that pick the same
            // evidence give one cluster.
            string key = string.Join("|", selected.Select(e => e.CandidateId).Order(StringComparer.Ordinal));
            // The cluster range is the overlap of its members' intervals. For example, 30±5 and
            // 34±5 with tolerance 2 give [23,37] and [27,41], overlapping at [27,37]. The
            // correction is 32, and the uncertainty is max(2, 5, 10/2) = 5.
            double lower = selected.Max(e => e.CorrectionSeconds - e.UncertaintySeconds - options.ClockToleranceSeconds);
            double upper = selected.Min(e => e.CorrectionSeconds + e.UncertaintySeconds + options.ClockToleranceSeconds);
            if (upper < lower - 1e-7)
                continue;
            // TryAdd keeps the first center's figures for a repeated set of evidence.
            clusters.TryAdd(key, new Cluster(
                selected, (lower + upper) / 2,
                Math.Max(Math.Max(options.ClockToleranceSeconds, selected.Max(e => e.UncertaintySeconds)), (upper - lower) / 2)));
        }

        // Clusters rank by total weight, then by size, smaller uncertainty, and smaller
        // correction, so the order is fixed even on ties.
        Cluster[] ranked = clusters.Values
            .OrderByDescending(c => c.Weight)
            .ThenByDescending(c => c.Evidence.Count)
            .ThenBy(c => c.Uncertainty)
            .ThenBy(c => c.Correction)
            .ToArray();
        if (ranked.Length == 0)
            return Box(SmartSyncStatus.Disconnected, "No independent matching moments were found.");

        Cluster best = ranked[0];
        // When the best cluster is itself below the required match count, a single-item rival is
        // enough to make the pair ambiguous.
        int competitorMinimum = best.Evidence.Count < options.MinimumIndependentMatches
            ? 1
            : options.MinimumIndependentMatches;
        // A rival counts only if its weight reaches the configured share of the best's, its
        // correction lies beyond both uncertainties plus the tolerance, and it has enough evidence
        // of its own outside the best cluster.
        Cluster? competitor = ranked.Skip(1).FirstOrDefault(c =>
            c.Evidence.Count >= competitorMinimum &&
            c.Weight >= best.Weight * options.CompetingClusterWeightRatio &&
            Math.Abs(c.Correction - best.Correction) > c.Uncertainty + best.Uncertainty + options.ClockToleranceSeconds &&
            c.Evidence.Count(e => best.Evidence.All(b => b.CandidateId != e.CandidateId)) >= competitorMinimum);
        if (competitor is not null)
        {
            return Box(SmartSyncStatus.Ambiguous,
                "Two different clock differences have comparable support. Repeated scenes can look like matching moments.",
                best.Evidence.Concat(competitor.Evidence).DistinctBy(e => e.CandidateId).ToArray());
        }

        // In rough mode the winning cluster always becomes a low-confidence suggestion, even when
        // it holds one moment.
        if (options.AlignmentMode == SmartSyncAlignmentMode.Rough)
        {
            return new SmartSyncPairEstimate(
                firstId, secondId, SmartSyncStatus.Suggestion, null, best.Correction,
                best.Uncertainty, SmartSyncConfidence.Low, best.Evidence,
                "A shared brief moment offers a starting alignment. Its timing allowance does not establish an exact clock difference.");
        }

        if (best.Evidence.Count < options.MinimumIndependentMatches)
        {
            // Below the required count, only one moment at 0.9 or more on both close and
            // same-event probability, within 60 s, may give a suggestion. Two or more independent
            // moments that still fall short are reported as Disconnected.
            if (best.Evidence.Count == 1 &&
                best.Evidence[0].CloseMomentProbability >= 0.9 &&
                best.Evidence[0].SameEventProbability >= 0.9 &&
                best.Evidence[0].UncertaintySeconds <= 60)
            {
                return new SmartSyncPairEstimate(
                    firstId, secondId, SmartSyncStatus.Suggestion, null, best.Correction,
                    best.Uncertainty, SmartSyncConfidence.Low, best.Evidence,
                    "One moment can suggest an adjustment, but cannot establish a camera clock difference.");
            }
            return Box(SmartSyncStatus.Disconnected,
                "More independent matching moments are needed.", best.Evidence);
        }

        // High confidence needs at least three moments, each at 0.9 or more close-moment
        // probability and 0.1 or less ambiguity. Any other estimate that passed the checks is
        // Moderate.
        SmartSyncConfidence confidence = best.Evidence.Count >= 3 &&
            best.Evidence.All(e => e.CloseMomentProbability >= .9 && e.AmbiguousProbability <= .1)
            ? SmartSyncConfidence.High
            : SmartSyncConfidence.Moderate;
        return new SmartSyncPairEstimate(
            firstId, secondId, SmartSyncStatus.Estimated, best.Correction, null,
            best.Uncertainty, confidence, best.Evidence,
            $"{best.Evidence.Count} independent matching moments support this clock difference.");
    }

    /// <summary>
    /// Rough alignment links cameras through Suggestion pairs, so one shared moment can attach a
    /// camera. Every result is low confidence.
    /// </summary>
    private static SmartSyncAnalysis EstimateRough(
        IReadOnlyList<SmartSyncCamera> cameras,
        IReadOnlyList<SmartSyncPairEstimate> pairs,
        string referenceCameraId,
        SmartSyncOptions options,
        int rejected,
        int unreviewed)
    {
        // Both cameras of an ambiguous pair, other than the reference, are flagged from the start
        // and left out of linking.
        var conflicting = pairs.Where(p => p.Status == SmartSyncStatus.Ambiguous)
            .SelectMany(p => new[] { p.FirstCameraId, p.SecondCameraId }).Where(id => id != referenceCameraId)
            .ToHashSet(StringComparer.Ordinal);
        // Heavier links come first. This order matters because ties in the search below keep the
        // first path found.
        SmartSyncPairEstimate[] edges = pairs
            .Where(p => p.Status == SmartSyncStatus.Suggestion && p.SuggestedCorrectionSeconds.HasValue &&
                        !conflicting.Contains(p.FirstCameraId) && !conflicting.Contains(p.SecondCameraId))
            .OrderByDescending(p => p.Evidence.Sum(e => e.Weight))
            .ThenBy(p => p.FirstCameraId, StringComparer.Ordinal)
            .ThenBy(p => p.SecondCameraId, StringComparer.Ordinal)
            .ToArray();
        var paths = new Dictionary<string, PathEstimate>(StringComparer.Ordinal)
        {
            [referenceCameraId] = new(0, 0, SmartSyncConfidence.High,
                new[] { referenceCameraId }, Array.Empty<SmartSyncEvidence>())
        };
        // Flagged cameras are never attached. They keep the Ambiguous report below.
        var remaining = cameras.Select(c => c.Id).Where(id => id != referenceCameraId && !conflicting.Contains(id))
            .ToHashSet(StringComparer.Ordinal);
        while (remaining.Count > 0)
        {
            (string CameraId, PathEstimate Path)? best = null;
            foreach (SmartSyncPairEstimate edge in edges)
            {
                void TryCamera(string knownId, string nextId, double shift)
                {
                    if (!remaining.Contains(nextId) || !paths.TryGetValue(knownId, out PathEstimate? knownPath))
                        return;
                    double correction = knownPath.Correction + shift;
                    // A chain whose summed correction exceeds the configured limit is not
                    // considered.
                    if (Math.Abs(correction) > options.MaximumAbsoluteCorrectionSeconds)
                        return;
                    var candidate = new PathEstimate(
                        correction,
                        knownPath.Uncertainty + edge.UncertaintySeconds,
                        SmartSyncConfidence.Low,
                        knownPath.Cameras.Append(nextId).ToArray(),
                        knownPath.Evidence.Concat(edge.Evidence).DistinctBy(e => e.CandidateId).ToArray());
                    if (best is null ||
                        candidate.Uncertainty < best.Value.Path.Uncertainty ||
                        candidate.Uncertainty == best.Value.Path.Uncertainty &&
                        candidate.Cameras.Count < best.Value.Path.Cameras.Count)
                    {
                        best = (nextId, candidate);
                    }
                }
                TryCamera(edge.FirstCameraId, edge.SecondCameraId, edge.SuggestedCorrectionSeconds!.Value);
                TryCamera(edge.SecondCameraId, edge.FirstCameraId, -edge.SuggestedCorrectionSeconds!.Value);
            }
            if (best is null) break;
            paths[best.Value.CameraId] = best.Value.Path;
            remaining.Remove(best.Value.CameraId);
        }

        // Checks links that close loops. The allowance removes the uncertainty the two chains
        // share, since that part cannot make them disagree with each other.
        foreach (SmartSyncPairEstimate edge in edges)
        {
            if (paths.TryGetValue(edge.FirstCameraId, out PathEstimate? first) &&
                paths.TryGetValue(edge.SecondCameraId, out PathEstimate? second))
            {
                double implied = second.Correction - first.Correction;
                // Counts the leading cameras both chains share. Every chain starts at the
                // reference, so the count is at least one.
                int sharedAnchors = 0;
                while (sharedAnchors < Math.Min(first.Cameras.Count, second.Cameras.Count) &&
                       first.Cameras[sharedAnchors] == second.Cameras[sharedAnchors])
                {
                    sharedAnchors++;
                }
                // For example, with chains R→A (10) →B (30) and R→A →C (25), the shared part ends
                // at A, so 10 is removed twice. The allowance is 30 + 25 - 20 plus the link's
                // uncertainty and the tolerance.
                double commonUncertainty = sharedAnchors == 0
                    ? 0
                    : paths[first.Cameras[sharedAnchors - 1]].Uncertainty;
                double allowance = first.Uncertainty + second.Uncertainty - 2 * commonUncertainty +
                                   edge.UncertaintySeconds + options.ClockToleranceSeconds;
                // Only cameras on one chain but not the other are flagged, because the shared part
                // does not explain the disagreement.
                if (Math.Abs(implied - edge.SuggestedCorrectionSeconds!.Value) > allowance)
                    foreach (string camera in first.Cameras.Except(second.Cameras)
                                .Concat(second.Cameras.Except(first.Cameras)))
                        if (camera != referenceCameraId) conflicting.Add(camera);
            }
        }
        // Repeats until no new camera is flagged, marking every chain that passes through a
        // flagged camera.
        bool added;
        do
        {
            added = false;
            foreach (var path in paths)
                if (path.Key != referenceCameraId && path.Value.Cameras.Any(conflicting.Contains))
                    added |= conflicting.Add(path.Key);
        } while (added);

        string referenceName = cameras.First(c => c.Id == referenceCameraId).DisplayName;
        var estimates = new List<SmartSyncEstimate>();
        foreach (SmartSyncCamera camera in cameras)
        {
            if (camera.Id == referenceCameraId)
            {
                estimates.Add(new SmartSyncEstimate(
                    camera.Id, SmartSyncStatus.Reference, 0, null, 0, SmartSyncConfidence.High,
                    new[] { camera.Id }, Array.Empty<SmartSyncEvidence>(),
                    $"{camera.DisplayName} is the main clock. Its timestamps stay as recorded."));
                continue;
            }
            // This camera's evidence includes both its own pairs and every link on its chain.
            SmartSyncEvidence[] cameraEvidence = pairs
                .Where(p => p.FirstCameraId == camera.Id || p.SecondCameraId == camera.Id)
                .SelectMany(p => p.Evidence)
                .Concat(paths.GetValueOrDefault(camera.Id)?.Evidence ?? Array.Empty<SmartSyncEvidence>())
                .DistinctBy(e => e.CandidateId).ToArray();
            if (conflicting.Contains(camera.Id))
            {
                estimates.Add(new SmartSyncEstimate(
                    camera.Id, SmartSyncStatus.Ambiguous, null, null, 0, SmartSyncConfidence.None,
                    Array.Empty<string>(), cameraEvidence,
                    $"Matching moments suggest incompatible starting alignments for {camera.DisplayName}. Review these photos before choosing an adjustment."));
            }
            else if (!paths.TryGetValue(camera.Id, out PathEstimate? path))
            {
                estimates.Add(new SmartSyncEstimate(
                    camera.Id, SmartSyncStatus.NeedsMoreEvidence, null, null, 0, SmartSyncConfidence.None,
                    Array.Empty<string>(), cameraEvidence,
                    cameraEvidence.Length > 0
                        ? $"A shared moment was found for {camera.DisplayName}, but it does not yet connect to {referenceName}. Find a moment linking these camera groups to get a starting alignment."
                        : $"No shared brief moment was found to connect {camera.DisplayName} to {referenceName}. A single recognizable moment can provide a starting alignment."));
            }
            else
            {
                // The shown correction is rounded to the nearest 10 s, with halves away from zero,
                // and the allowance is rounded up to a multiple of 10. For example, -125 with 33
                // of uncertainty shows as 130 s with a 40 s allowance, and the camera is said to
                // be later than the reference.
                double rough = Math.Round(path.Correction / 10, MidpointRounding.AwayFromZero) * 10;
                double uncertainty = Math.Ceiling(path.Uncertainty / 10) * 10;
                // A negative correction means this camera runs ahead of the reference, so its
                // timestamps should move earlier.
                string action = Math.Abs(path.Correction) <= path.Uncertainty
                    ? $"{camera.DisplayName} appears approximately aligned with {referenceName}."
                    : $"{camera.DisplayName} appears about {SmartSyncLanguage.FormatDuration(rough)} " +
                      $"{(path.Correction < 0 ? "later" : "earlier")} than {referenceName}. " +
                      $"Start by moving its timestamps about {SmartSyncLanguage.FormatDuration(rough)} " +
                      $"{(path.Correction < 0 ? "earlier" : "later")}.";
                // A chain of more than two cameras sums the allowances of its Cameras.Count - 1
                // links.
                string chain = path.Cameras.Count > 2
                    ? $"This starting alignment links {path.Cameras.Count - 1} camera comparisons; their timing allowances are added together."
                    : "A shared brief moment provides this starting alignment.";
                estimates.Add(new SmartSyncEstimate(
                    camera.Id, SmartSyncStatus.Suggestion, null, path.Correction,
                    path.Uncertainty, SmartSyncConfidence.Low, path.Cameras, path.Evidence,
                    $"{action} {chain} Allow about {SmartSyncLanguage.FormatDuration(uncertainty)} either way. " +
                    "The photos need not show the exact same instant. Review the images and fine-tune the adjustment before including this camera."));
            }
        }

        var limitations = new List<string>();
        if (unreviewed > 0)
            limitations.Add($"{unreviewed} visual candidate{(unreviewed == 1 ? " has" : "s have")} no valid decision and did not contribute to starting alignments.");
        if (rejected > 0)
            limitations.Add($"{rejected} candidate{(rejected == 1 ? " was" : "s were")} withheld because a shared brief moment was not clear enough or was outside the timing limits.");
        if (conflicting.Count > 0)
            limitations.Add("Some matching moments suggest incompatible starting alignments. Those cameras need review.");
        if (estimates.Any(e => e.Status == SmartSyncStatus.Suggestion))
            limitations.Add("Starting alignments are approximate suggestions. One shared moment can be enough; the timing allowance is not a measured accuracy guarantee, and linked cameras add uncertainty.");
        return new SmartSyncAnalysis(referenceCameraId, estimates, pairs, limitations);
    }

    /// <summary>
    /// Estimates a provisional correction for an unattached camera from pairs joining it to
    /// attached cameras. Returns null when there is too little evidence. It returns a Conflicting
    /// result when independent observations cannot agree, and otherwise the best agreeing cluster.
    /// Each cluster holds at least two observations from at least two different anchors.
    /// </summary>
    private static Corroboration? Corroborate(
        string target,
        IReadOnlyList<SmartSyncPairEstimate> pairs,
        IReadOnlyDictionary<string, PathEstimate> anchors,
        IReadOnlySet<string> conflicting,
        SmartSyncOptions options)
    {
        SmartSyncPairEstimate[] edges = pairs
            .Where(p => p.FirstCameraId == target || p.SecondCameraId == target)
            .ToArray();
        // Any ambiguous pair touching the target ends the attempt with no result.
        if (edges.Any(p => p.Status == SmartSyncStatus.Ambiguous))
            return null;

        var observations = new List<AnchoredObservation>();
        foreach (SmartSyncPairEstimate edge in edges)
        {
            bool targetIsSecond = edge.SecondCameraId == target;
            string anchorId = targetIsSecond ? edge.FirstCameraId : edge.SecondCameraId;
            // Skips anchors that are flagged, unattached, or whose chain already runs through the
            // target.
            if (conflicting.Contains(anchorId) || !anchors.TryGetValue(anchorId, out PathEstimate? anchor) ||
                anchor.Cameras.Contains(target))
            {
                continue;
            }
            foreach (SmartSyncEvidence evidence in edge.Evidence)
            {
                // Each moment becomes its own target correction: the anchor's correction plus the
                // evidence correction, negated when the target is the pair's first camera.
                double correction = anchor.Correction + (targetIsSecond ? 1 : -1) * evidence.CorrectionSeconds;
                if (Math.Abs(correction) > options.MaximumAbsoluteCorrectionSeconds)
                    continue;
                // Uncertainty adds the anchor chain, the moment and the tolerance. Clusters below
                // therefore use no extra tolerance, except in the competitor gap.
                double uncertainty = anchor.Uncertainty + evidence.UncertaintySeconds + options.ClockToleranceSeconds;
                long targetTicks = (targetIsSecond ? evidence.SecondRecordedTime : evidence.FirstRecordedTime).Ticks;
                // The anchor photo's time is moved onto the reference clock, so photos from
                // different anchor cameras can be compared for independence.
                long correctedAnchor = (targetIsSecond ? evidence.FirstRecordedTime : evidence.SecondRecordedTime).Ticks +
                                        (long)Math.Round(anchor.Correction * TimeSpan.TicksPerSecond);
                observations.Add(new AnchoredObservation(
                    anchorId, correction, uncertainty, targetTicks, correctedAnchor,
                    targetIsSecond ? evidence.SecondPath : evidence.FirstPath,
                    targetIsSecond ? evidence.FirstPath : evidence.SecondPath,
                    evidence, anchor));
            }
        }
        // Agreement through a single anchor would only repeat that anchor's link, so at least two
        // distinct anchors are required.
        if (observations.Select(o => o.AnchorId).Distinct(StringComparer.Ordinal).Count() < 2)
            return null;

        bool MultipleAnchors(IReadOnlyList<AnchoredObservation> items) =>
            items.Select(o => o.AnchorId).Distinct(StringComparer.Ordinal).Count() >= 2;

        // Two observations are independent only if they come from different candidates and share
        // no photo on either side. They must also lie far enough apart both in target time and in
        // reference-corrected anchor time.
        bool IndependentObservation(AnchoredObservation first, AnchoredObservation second) =>
            first.Evidence.CandidateId != second.Evidence.CandidateId &&
            !first.TargetPath.Equals(second.TargetPath, StringComparison.OrdinalIgnoreCase) &&
            !first.OtherPath.Equals(second.OtherPath, StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(first.TargetTicks - second.TargetTicks) / (double)TimeSpan.TicksPerSecond >= options.MinimumIndependentMomentSeconds &&
            Math.Abs(first.CorrectedAnchorTicks - second.CorrectedAnchorTicks) / (double)TimeSpan.TicksPerSecond >= options.MinimumIndependentMomentSeconds;

        // Sampling works as in EstimatePair, but each interval is just correction ± uncertainty,
        // because the tolerance is already included.
        double[] breakpoints = observations
            .SelectMany(o => new[] { o.Correction - o.Uncertainty, o.Correction + o.Uncertainty })
            .Distinct().Order().ToArray();
        IEnumerable<double> samples = breakpoints.Concat(breakpoints.Zip(breakpoints.Skip(1), (a, b) => (a + b) / 2));
        var clusters = new Dictionary<string, Corroboration>(StringComparer.Ordinal);
        foreach (double center in samples)
        {
            AnchoredObservation[] agreeing = observations
                .Where(o => Math.Abs(o.Correction - center) <= o.Uncertainty + 1e-7)
                .OrderByDescending(o => o.Evidence.Weight)
                .ThenBy(o => Math.Abs(o.Correction - center))
                .ThenBy(o => o.Evidence.CandidateId, StringComparer.Ordinal)
                .ToArray();
            var selected = new List<AnchoredObservation>();
            foreach (AnchoredObservation item in agreeing)
                if (selected.All(o => IndependentObservation(item, o)))
                    selected.Add(item);

            // The seeding fallback also runs when the greedy set uses only one anchor. The seed
            // must be an independent pair from different anchors, or the center is skipped.
            if (selected.Count < 2 || !MultipleAnchors(selected))
            {
                bool found = false;
                for (int i = 0; i < agreeing.Length && !found; i++)
                {
                    for (int j = i + 1; j < agreeing.Length; j++)
                    {
                        if (agreeing[i].AnchorId != agreeing[j].AnchorId &&
                            IndependentObservation(agreeing[i], agreeing[j]))
                        {
                            selected.Clear();
                            selected.Add(agreeing[i]);
                            selected.Add(agreeing[j]);
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                    continue;
                foreach (AnchoredObservation item in agreeing)
                    if (selected.All(o => IndependentObservation(item, o)))
                        selected.Add(item);
            }
            // The overlap of the selected intervals becomes the cluster range. The uncertainty is
            // at least the largest member's, with no floor from the tolerance.
            double lower = selected.Max(o => o.Correction - o.Uncertainty);
            double upper = selected.Min(o => o.Correction + o.Uncertainty);
            if (upper < lower - 1e-7)
                continue;
            // Sets are keyed by sorted candidate ids, and TryAdd keeps the first center's figures
            // for a repeated set.
            string key = string.Join("|", selected.Select(o => o.Evidence.CandidateId).Order(StringComparer.Ordinal));
            double uncertainty = Math.Max(
                selected.Max(o => o.Uncertainty),
                (upper - lower) / 2);
            clusters.TryAdd(
                key,
                new Corroboration(
                    false,
                    (lower + upper) / 2,
                    uncertainty,
                    selected,
                    lower,
                    upper));
        }

        // Clusters rank by number of observations before weight, unlike pair clustering, which
        // ranks by weight first.
        Corroboration[] ranked = clusters.Values
            .OrderByDescending(c => c.Observations.Count)
            .ThenByDescending(c => c.Weight)
            .ThenBy(c => c.Uncertainty)
            .ThenBy(c => c.Correction)
            .ToArray();
        // If no center produced an agreeing set but some independent pair across anchors exists,
        // the observations disagree, and a Conflicting result lists all of them. Otherwise there
        // is too little to say.
        if (ranked.Length == 0)
        {
            for (int i = 0; i < observations.Count; i++)
                for (int j = i + 1; j < observations.Count; j++)
                    if (observations[i].AnchorId != observations[j].AnchorId &&
                        IndependentObservation(observations[i], observations[j]))
                        return new Corroboration(true, 0, 0, observations, 0, 0);
            return null;
        }

        Corroboration best = ranked[0];
        // A rival forces Conflicting only if its weight reaches the configured share of the
        // best's, its range lies more than the tolerance away, and it has at least two
        // observations outside the best cluster.
        Corroboration? competitor = ranked.Skip(1).FirstOrDefault(c =>
            c.Weight >= best.Weight * options.CompetingClusterWeightRatio &&
            (c.Lower > best.Upper + options.ClockToleranceSeconds ||
             best.Lower > c.Upper + options.ClockToleranceSeconds) &&
            c.Observations.Count(o => best.Observations.All(b => b.Evidence.CandidateId != o.Evidence.CandidateId)) >= 2);
        return competitor is null
            ? best
            : new Corroboration(true, 0, 0, observations, 0, 0);
    }

    /// <summary>
    /// Two pieces of evidence are separate moments only if they share neither photo path (ignoring
    /// case) and both cameras' recorded times differ by at least the given separation. An item is
    /// never independent of itself.
    /// </summary>
    private static bool IndependentMoment(SmartSyncEvidence first, SmartSyncEvidence second, double separation) =>
        !first.FirstPath.Equals(second.FirstPath, StringComparison.OrdinalIgnoreCase) &&
        !first.SecondPath.Equals(second.SecondPath, StringComparison.OrdinalIgnoreCase) &&
        Math.Abs((first.FirstRecordedTime - second.FirstRecordedTime).TotalSeconds) >= separation &&
        Math.Abs((first.SecondRecordedTime - second.SecondRecordedTime).TotalSeconds) >= separation;

    /// <summary>
    /// A set of agreeing evidence for one camera pair, with its midpoint correction and half-width
    /// uncertainty. Weight sums the members' weights.
    /// </summary>
    private sealed record Cluster(
        IReadOnlyList<SmartSyncEvidence> Evidence,
        double Correction,
        double Uncertainty)
    {
        public double Weight => Evidence.Sum(e => e.Weight);
    }

    /// <summary>
    /// A chain from the reference to a camera: the summed correction and uncertainty, the weakest
    /// confidence, the camera ids in order starting with the reference, and the merged evidence.
    /// </summary>
    private sealed record PathEstimate(
        double Correction,
        double Uncertainty,
        SmartSyncConfidence Confidence,
        IReadOnlyList<string> Cameras,
        IReadOnlyList<SmartSyncEvidence> Evidence);

    /// <summary>
    /// One moment seen from an attached anchor camera, expressed as a target correction. It keeps
    /// the target time and the reference-corrected anchor time for the independence test.
    /// </summary>
    private sealed record AnchoredObservation(
        string AnchorId,
        double Correction,
        double Uncertainty,
        long TargetTicks,
        long CorrectedAnchorTicks,
        string TargetPath,
        string OtherPath,
        SmartSyncEvidence Evidence,
        PathEstimate Anchor);

    /// <summary>
    /// The outcome of corroboration. When Conflicting is true, Correction, Uncertainty, Lower and
    /// Upper are zero, and Observations holds every observation collected.
    /// </summary>
    private sealed record Corroboration(
        bool Conflicting,
        double Correction,
        double Uncertainty,
        IReadOnlyList<AnchoredObservation> Observations,
        double Lower,
        double Upper)
    {
        public double Weight => Observations.Sum(o => o.Evidence.Weight);
    }
}
