/*
 * Tests the clock-alignment pieces. SmartSyncEstimator turns judged photo pairs into a correction
 * and status per camera, and SmartSyncDecisionBudget picks which candidates to spend comparisons
 * on. SmartSyncSequenceBuilder gathers neighbouring frames around each photo of a pair, and
 * SmartSyncCandidateGenerator pairs visually similar photos across cameras. Scene builds photos,
 * candidates and judgments together so each moment carries a known correction. Each piece is also
 * given invalid input that must throw ArgumentException or ArgumentOutOfRangeException.
 */
namespace RenameAndReorder.Core.Tests;

public class SmartSyncTests
{
    static readonly DateTime Start = new(2024, 6, 1, 10, 0, 0);

    static SmartSyncCamera[] Cameras(params string[] ids) => ids.Select(id => new SmartSyncCamera(id, "Person " + id, "Camera " + id)).ToArray();

    /// <summary>
    /// Without an explicit embedding every photo gets [1, 0], so such photos all look alike.
    /// </summary>
    static SmartSyncPhoto Photo(string id, string camera, DateTime time, params float[] embedding) =>
        new(id, "/photos/" + id + ".jpg", camera, time, embedding.Length > 0 ? embedding : [1, 0]);

    /// <summary>Matching moments between cameras: the second photo's camera records <c>correction</c> seconds earlier.</summary>
    sealed class Scene
    {
        /// <summary>
        /// The three lists grow together: each Moment adds two photos, one candidate and its
        /// judgment.
        /// </summary>
        public List<SmartSyncPhoto> Photos { get; } = [];
        public List<SmartSyncCandidate> Candidates { get; } = [];
        public List<SmartSyncJudgment> Judgments { get; } = [];

        public SmartSyncCandidate Moment(string from, string to, double minutes, double correction,
            double separation = 30, double probability = .95, double similarity = .9)
        {
            var time = Start.AddMinutes(minutes);
            // Ids append the running photo count to the camera name, so the first A→B moment gives
            // A0 and B1, and the next gives A2 and B3.
            var first = Photo(from + Photos.Count, from, time);
            // Adding correction seconds to the second photo's time brings it back to the first
            // photo's time.
            var second = Photo(to + (Photos.Count + 1), to, time.AddSeconds(-correction));
            Photos.AddRange([first, second]);
            var candidate = new SmartSyncCandidate("m" + Candidates.Count, first, second, similarity);
            Candidates.Add(candidate);
            // The judgment uses probability for its first two values, 1 - probability for the
            // third, and the separation as given.
            Judgments.Add(new(candidate.Id, probability, probability, 1 - probability, separation, "The same toast from two sides."));
            return candidate;
        }

        /// <summary>
        /// Camera A is the reference clock for every Scene estimate.
        /// </summary>
        public SmartSyncAnalysis Estimate(SmartSyncCamera[] cameras, SmartSyncAlignmentMode mode = SmartSyncAlignmentMode.Careful) =>
            SmartSyncEstimator.Estimate(cameras, Photos, Candidates, Judgments, "A", new SmartSyncOptions { AlignmentMode = mode });
    }

    [Fact]
    public void AgreeingMomentsEstimateDisagreeingOnesAreAmbiguousOneSuggestsAndNoneNeedsMoreEvidence()
    {
        var scene = new Scene();
        // B gets two agreeing moments (60 and 62 s), C two conflicting ones (60 and 600 s), D a
        // single one, and E only one at probability .3.
        scene.Moment("A", "B", 0, 60);
        scene.Moment("A", "B", 5, 62);
        scene.Moment("A", "C", 0, 60);
        scene.Moment("A", "C", 10, 600);
        scene.Moment("A", "D", 0, 60);
        scene.Moment("A", "E", 20, 60, probability: .3);

        var analysis = scene.Estimate(Cameras("A", "B", "C", "D", "E"));

        Assert.Equal(SmartSyncStatus.Reference, analysis.ForCamera("A")!.Status);
        var b = analysis.ForCamera("B")!;
        // B's correction is the mean of 60 and 62, 61 s, backed by both moments, with uncertainty
        // 31 s at the default separation of 30.
        Assert.Equal((SmartSyncStatus.Estimated, 61d, 31d, 2), (b.Status, b.CorrectionSeconds!.Value, b.UncertaintySeconds, b.Evidence.Count));
        Assert.Equal(SmartSyncStatus.Ambiguous, analysis.ForCamera("C")!.Status);
        var d = analysis.ForCamera("D")!;
        // A single moment gives only a suggested correction of 60 s; CorrectionSeconds stays null.
        Assert.Equal((SmartSyncStatus.Suggestion, null, 60d), (d.Status, d.CorrectionSeconds, d.SuggestedCorrectionSeconds));
        Assert.Equal(SmartSyncStatus.NeedsMoreEvidence, analysis.ForCamera("E")!.Status);
        // E's low-probability match is withheld with a warning, leaving E in need of more
        // evidence.
        Assert.Contains(analysis.Warnings, w => w.StartsWith("1 candidate was withheld"));
    }

    [Fact]
    public void RoughModeGivesEachCameraOneStartingPointThroughLinkedCamerasAndKeepsConflictsOut()
    {
        var scene = new Scene();
        // B links to A directly, C only through B, and D has two moments that disagree (60 and 900
        // s).
        scene.Moment("A", "B", 0, 60, separation: 120);
        scene.Moment("B", "C", 30, 30, separation: 120);
        scene.Moment("A", "D", 0, 60, separation: 120);
        scene.Moment("A", "D", 30, 900, separation: 120);

        var analysis = scene.Estimate(Cameras("A", "B", "C", "D"), SmartSyncAlignmentMode.Rough);

        var b = analysis.ForCamera("B")!;
        // Even B's direct link is only a Suggestion in rough mode, with uncertainty 122 s at
        // separation 120.
        Assert.Equal((SmartSyncStatus.Suggestion, 60d, 122d), (b.Status, b.SuggestedCorrectionSeconds!.Value, b.UncertaintySeconds));
        var c = analysis.ForCamera("C")!;
        // C's suggestion adds the corrections along A→B→C, 60 + 30 = 90 s, and the uncertainty
        // doubles to 244 over the two links.
        Assert.Equal((SmartSyncStatus.Suggestion, 90d, 244d), (c.Status, c.SuggestedCorrectionSeconds!.Value, c.UncertaintySeconds));
        Assert.Equal(["A", "B", "C"], c.CameraPath);
        Assert.Equal(SmartSyncStatus.Ambiguous, analysis.ForCamera("D")!.Status);
        Assert.All(analysis.Estimates, e => Assert.NotEqual(SmartSyncStatus.Estimated, e.Status));
    }

    [Fact]
    public void TheEstimatorRefusesInvalidCamerasPhotosCandidatesAndOptions()
    {
        var scene = new Scene();
        var moment = scene.Moment("A", "B", 0, 60);
        var cameras = Cameras("A", "B");
        // Each call must throw ArgumentException, using the scene's judgments and A as the default
        // reference.
        void Refused(IReadOnlyList<SmartSyncCamera> c, IReadOnlyList<SmartSyncPhoto> p, IReadOnlyList<SmartSyncCandidate> k,
            string reference = "A", SmartSyncOptions? options = null) =>
            Assert.Throws<ArgumentException>(() => SmartSyncEstimator.Estimate(c, p, k, scene.Judgments, reference, options));

        // Refused in turn: a duplicate camera id, an unknown reference, a photo listed twice, a
        // photo from an unlisted camera, a repeated candidate, a photo paired with itself, a
        // candidate photo that no longer matches the listed photo of that id, and a NaN
        // similarity.
        Refused(Cameras("A", "A", "B"), scene.Photos, scene.Candidates);
        Refused(cameras, scene.Photos, scene.Candidates, reference: "Z");
        Refused(cameras, [.. scene.Photos, scene.Photos[0]], scene.Candidates);
        Refused(cameras, [.. scene.Photos, Photo("x", "Z", Start)], scene.Candidates);
        Refused(cameras, scene.Photos, [moment, moment]);
        Refused(cameras, scene.Photos, [moment with { Second = moment.First }]);
        Refused(cameras, scene.Photos, [moment with { Second = moment.Second with { CaptureTime = Start } }]);
        Refused(cameras, scene.Photos, [moment with { VisualSimilarity = double.NaN }]);
        // Refused options: an undefined mode, one sample per camera, a probability above 1, a
        // single independent match, and an infinite clock tolerance.
        foreach (var options in new SmartSyncOptions[]
                 {
                     new() { AlignmentMode = (SmartSyncAlignmentMode)7 }, new() { SamplesPerCamera = 1 },
                     new() { MinimumSameEventProbability = 1.5 }, new() { MinimumIndependentMatches = 1 },
                     new() { ClockToleranceSeconds = double.PositiveInfinity }
                 })
            Refused(cameras, scene.Photos, scene.Candidates, options: options);
    }

    [Fact]
    public void TheBudgetFirstConnectsEveryCameraToTheMainClockWithIndependentMoments()
    {
        var scene = new Scene();
        // A–B gets four moments at similarity .95, A–C three at .8, and B–C two at .75.
        foreach (var minutes in new[] { 0, 5, 10, 15 }) scene.Moment("A", "B", minutes, 60, similarity: .95);
        foreach (var minutes in new[] { 0, 5, 10 }) scene.Moment("A", "C", minutes, 30, similarity: .8);
        foreach (var minutes in new[] { 20, 25 }) scene.Moment("B", "C", minutes, 30, similarity: .75);
        var cameras = Cameras("A", "B", "C");
        string Edge(SmartSyncCandidate c) => c.First.CameraId + c.Second.CameraId;

        var chosen = SmartSyncDecisionBudget.Select(scene.Candidates, cameras, "A", 4);

        // A budget of four picks two A–B and two A–C pairs, tying both cameras straight to A
        // instead of spending everything on the more similar A–B pairs.
        Assert.Equal(["AB", "AB", "AC", "AC"], chosen.Select(Edge).Order());
        // A budget above the candidate count returns each candidate once.
        Assert.Equal(scene.Candidates.Count, SmartSyncDecisionBudget.Select(scene.Candidates, cameras, "A", 50).DistinctBy(c => c.Id).Count());
        // A zero budget selects nothing; a negative budget or an unknown reference throws.
        Assert.Empty(SmartSyncDecisionBudget.Select(scene.Candidates, cameras, "A", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => SmartSyncDecisionBudget.Select(scene.Candidates, cameras, "A", -1));
        Assert.Throws<ArgumentException>(() => SmartSyncDecisionBudget.Select(scene.Candidates, cameras, "Z", 4));
        // Both photos of this candidate come from camera A, so it is refused.
        Assert.Throws<ArgumentException>(() => SmartSyncDecisionBudget.Select(
            [scene.Candidates[0] with { Second = scene.Candidates[1].First }], cameras, "A", 4));
    }

    [Fact]
    public void SequencesTakeSpacedNeighboursOfTheSameCameraAroundTheTargetAndOnlyTheTargetInRoughMode()
    {
        var target = Photo("a", "A", Start);
        var other = Photo("b", "B", Start);
        // A's neighbours sit at -30, -10, -1, +1.5, +5 and +60 s; b+3 belongs to camera C, and
        // "copy" repeats the target under another id.
        SmartSyncPhoto[] photos =
        [
            target, other, Photo("a-30", "A", Start.AddSeconds(-30)), Photo("a-10", "A", Start.AddSeconds(-10)),
            Photo("a-1", "A", Start.AddSeconds(-1)), Photo("a+1.5", "A", Start.AddSeconds(1.5)), Photo("a+5", "A", Start.AddSeconds(5)),
            Photo("a+60", "A", Start.AddSeconds(60)), Photo("b+3", "C", Start.AddSeconds(3)), target with { Id = "copy" }
        ];
        var candidate = new SmartSyncCandidate("k", target, other, .9);

        var context = SmartSyncSequenceBuilder.Build(candidate, photos);
        var rough = SmartSyncSequenceBuilder.Build(candidate, photos, new SmartSyncSequenceOptions { MaximumFramesPerCamera = 1 });

        // Of A's neighbours only a-10 and a+5 are kept: the nearer a-1 and a+1.5 and the farther
        // a-30 and a+60 are not, nor are other cameras' photos or the copy.
        Assert.Equal(["a-10", "a", "a+5"], context.First.Frames.Select(p => p.Id));
        Assert.Equal((1, "k"), (context.First.TargetIndex, context.CandidateId));
        // B has no other photos, so its sequence is the target alone.
        Assert.Equal(["b"], context.Second.Frames.Select(p => p.Id));
        // One frame per camera leaves only the target, at index 0.
        Assert.Equal(["a"], rough.First.Frames.Select(p => p.Id));
        Assert.Equal(0, rough.First.TargetIndex);
        // Four frames per camera and a NaN window are both refused.
        Assert.Throws<ArgumentException>(() => SmartSyncSequenceBuilder.Build(candidate, photos, new() { MaximumFramesPerCamera = 4 }));
        Assert.Throws<ArgumentException>(() => SmartSyncSequenceBuilder.Build(candidate, photos, new() { ContextWindowSeconds = double.NaN }));
    }

    [Fact]
    public void CandidatesPairSimilarPhotosAcrossCamerasOnlyAndSpreadOverTheDay()
    {
        SmartSyncPhoto[] photos =
        [
            Photo("a1", "A", Start, 1, 0, 0), Photo("a2", "A", Start.AddMinutes(1), 0, 1, 0), Photo("a3", "A", Start.AddMinutes(2), 1, 0, 0),
            Photo("b1", "B", Start, .9f, .1f, 0), Photo("b2", "B", Start, 0, 0, 1), Photo("b3", "B", Start, float.NaN, 0, 0)
        ];

        var candidates = SmartSyncCandidateGenerator.Generate(photos);

        // Only cross-camera pairs with b1 appear; a2, b2 and the NaN photo b3 find no partner.
        Assert.Equal(["a1:b1", "a3:b1"], candidates.Select(c => c.First.Id + ":" + c.Second.Id).Order());
        // Cosine of (1,0,0) and (.9,.1,0): .9 / (1 · √(.81 + .01)) = .9 / √.82, about .994.
        Assert.All(candidates, c => Assert.Equal(.9 / Math.Sqrt(.82), c.VisualSimilarity, 5));
        // Generation is repeatable: a second call returns the same ids in the same order.
        Assert.Equal(candidates.Select(c => c.Id), SmartSyncCandidateGenerator.Generate(photos).Select(c => c.Id));
        // A repeated photo is refused.
        Assert.Throws<ArgumentException>(() => SmartSyncCandidateGenerator.Generate([.. photos, photos[0]]));

        // Twelve hourly moments, one photo per camera each, with embeddings that drift slightly
        // each hour.
        var day = Enumerable.Range(0, 12).SelectMany(hour => new[]
        {
            Photo("a" + hour, "A", Start.AddHours(hour), 1, hour / 100f), Photo("b" + hour, "B", Start.AddHours(hour), 1, hour / 100f)
        }).ToArray();
        var spread = SmartSyncCandidateGenerator.Generate(day, new SmartSyncOptions { CandidatesPerCameraPair = 3 });
        // Hours are bucketed into four-hour blocks (hour 5 gives 5 / 4 * 4 = 4), so the three
        // candidates come one from each block.
        Assert.Equal([0, 4, 8], spread.Select(c => (c.First.CaptureTime - Start).Hours / 4 * 4).Order());
    }
}
