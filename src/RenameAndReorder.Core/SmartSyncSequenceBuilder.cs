/*
 * Builds same-camera context frames around both photos of a candidate match, then turns that
 * context into extra candidate pairs. Build picks up to three frames per camera near each target
 * and records where the target sits in the time-ordered list. ExpandCandidates checks that a
 * context really belongs to its seed. It pairs every first-camera frame with every second-camera
 * frame except the seed pair, which gives at most eight variants. It keeps only pairs whose
 * embedding cosine similarity reaches the threshold, with the strongest first.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenameAndReorder.Core;

/// <summary>
/// Same-camera temporal context around a candidate target. Context frames are
/// evidence for the selected candidate; they are not independent matches.
/// </summary>
public sealed record SmartSyncSequenceContext(string CandidateId,
    SmartSyncSequenceSide First, SmartSyncSequenceSide Second);

public sealed record SmartSyncSequenceOptions
{
    public int MaximumFramesPerCamera { get; init; } = 3;
    public double ContextWindowSeconds { get; init; } = 45;
    public double MinimumFrameSeparationSeconds { get; init; } = 2;
}

public static class SmartSyncSequenceBuilder
{
    public static IReadOnlyList<SmartSyncCandidate> ExpandCandidates(SmartSyncCandidate seed,
        SmartSyncSequenceContext context, IReadOnlySet<string>? existingCandidateIds = null,
        double minimumVisualSimilarity = .70)
    {
        // A side is valid when it has one to three frames, its target index points at the seed's
        // own photo, and every frame comes from the target's camera.
        bool ValidSide(SmartSyncSequenceSide side, SmartSyncPhoto target) =>
            side.Frames.Count is >= 1 and <= 3 && side.TargetIndex >= 0 &&
            side.TargetIndex < side.Frames.Count && side.Frames[side.TargetIndex].Id == target.Id &&
            side.Frames.All(p => p.CameraId == target.CameraId);
        if (!double.IsFinite(minimumVisualSimilarity) ||
            minimumVisualSimilarity is < -1 or > 1)
            throw new ArgumentException("Choose a valid visual similarity threshold.");
        if (context.CandidateId != seed.Id || seed.First.CameraId == seed.Second.CameraId ||
            !ValidSide(context.First, seed.First) || !ValidSide(context.Second, seed.Second))
            throw new ArgumentException("Sequence targets must identify the supplied camera pair.");
        var variants = new List<SmartSyncCandidate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var firstFrame in context.First.Frames)
            foreach (var secondFrame in context.Second.Frames)
            {
                if (firstFrame.Id == seed.First.Id && secondFrame.Id == seed.Second.Id) continue;
                // The id is the first 24 hex characters of a SHA-256 over both photo ids joined by
                // a NUL. Because of this, the same pair always gets the same id.
                var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(firstFrame.Id + "\0" + secondFrame.Id))).Substring(0, 24);
                // Pairs are skipped if they already exist, repeat within this call, have unusable
                // embeddings, or fall below the threshold.
                if (existingCandidateIds?.Contains(id) == true || !seen.Add(id) ||
                    !TryCosine(firstFrame.Embedding, secondFrame.Embedding, out var similarity) ||
                    similarity < minimumVisualSimilarity) continue;
                variants.Add(new SmartSyncCandidate(id, firstFrame, secondFrame, similarity));
            }
        // Sorting by id breaks ties in similarity, which keeps the output order repeatable.
        return variants.OrderByDescending(c => c.VisualSimilarity)
            .ThenBy(c => c.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Returns false instead of a score for empty or unequal-length vectors, non-finite values, or
    /// a near-zero magnitude. Sums run in double. For example, [1,0] and [1,1] give 1/sqrt(2),
    /// about 0.707, which just passes the default 0.70.
    /// </summary>
    private static bool TryCosine(float[] first, float[] second, out double similarity)
    {
        similarity = 0;
        if (first.Length == 0 || first.Length != second.Length) return false;
        double dot = 0, firstMagnitude = 0, secondMagnitude = 0;
        for (var i = 0; i < first.Length; i++)
        {
            if (!float.IsFinite(first[i]) || !float.IsFinite(second[i])) return false;
            dot += (double)first[i] * second[i];
            firstMagnitude += (double)first[i] * first[i];
            secondMagnitude += (double)second[i] * second[i];
        }
        if (firstMagnitude <= 1e-24 || secondMagnitude <= 1e-24) return false;
        // The clamp keeps rounding error from pushing the result past ±1.
        similarity = Math.Clamp(dot / Math.Sqrt(firstMagnitude * secondMagnitude), -1, 1);
        return true;
    }

    public static SmartSyncSequenceContext Build(SmartSyncCandidate candidate,
        IReadOnlyList<SmartSyncPhoto> photos, SmartSyncSequenceOptions? options = null)
    {
        options ??= new();
        // Separation must be above zero, because a zero distance then fails the spacing test, so
        // no frame, including the target, is added twice.
        if (options.MaximumFramesPerCamera is < 1 or > 3 ||
            !double.IsFinite(options.ContextWindowSeconds) || options.ContextWindowSeconds < 0 ||
            !double.IsFinite(options.MinimumFrameSeparationSeconds) || options.MinimumFrameSeparationSeconds <= 0)
            throw new ArgumentException("Choose one to three context frames and a valid context window.");
        return new(candidate.Id, Side(candidate.First), Side(candidate.Second));

        SmartSyncSequenceSide Side(SmartSyncPhoto target)
        {
            // Neighbors share the target's camera, differ from it by id and by case-insensitive
            // path, and lie within the context window.
            var neighborhood = photos.Where(p => p.CameraId == target.CameraId && p.Id != target.Id &&
                !p.Path.Equals(target.Path, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs((p.CaptureTime - target.CaptureTime).TotalSeconds) <= options.ContextWindowSeconds)
                .OrderBy(p => p.CaptureTime).ThenBy(p => p.Id, StringComparer.Ordinal).ToArray();
            var frames = new List<SmartSyncPhoto> { target };
            bool Spaced(SmartSyncPhoto photo) => frames.All(p =>
                Math.Abs((p.CaptureTime - photo.CaptureTime).TotalSeconds) >= options.MinimumFrameSeparationSeconds);
            // The last earlier photo and the first later one in time order are the nearest spaced
            // photos on each side. Example: with the target at 100 s, photos at 97, 99 and 103 s,
            // and 2 s separation, 99 is too close, so 97 and 103 are chosen.
            var before = neighborhood.LastOrDefault(p => p.CaptureTime < target.CaptureTime && Spaced(p));
            var after = neighborhood.FirstOrDefault(p => p.CaptureTime > target.CaptureTime && Spaced(p));
            foreach (var neighbor in new[] { before, after }.OfType<SmartSyncPhoto>())
                if (frames.Count < options.MaximumFramesPerCamera && Spaced(neighbor)) frames.Add(neighbor);
            // Any remaining slots are filled by closeness to the target, and each new frame is
            // still spaced from every frame already chosen.
            foreach (var neighbor in neighborhood.OrderBy(p =>
                Math.Abs((p.CaptureTime - target.CaptureTime).TotalSeconds)))
                if (frames.Count < options.MaximumFramesPerCamera && Spaced(neighbor)) frames.Add(neighbor);
            var ordered = frames.OrderBy(p => p.CaptureTime).ThenBy(p => p.Id, StringComparer.Ordinal).ToArray();
            // After sorting by time, the target's position becomes TargetIndex. The example gives
            // 97, 100, 103 with index 1.
            return new(ordered, Array.FindIndex(ordered, p => p.Id == target.Id));
        }
    }
}
