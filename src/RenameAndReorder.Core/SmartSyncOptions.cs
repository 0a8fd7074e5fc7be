/*
 * Holds the tunable limits for matching images across cameras and a record for one proposed image
 * pairing. Validate checks the limits in groups and throws ArgumentException at the first group
 * that fails, using the shared Probability range check. Each SmartSyncEvidence carries two
 * recorded times, a proposed clock correction and several probabilities, which its Weight combines
 * into one score.
 */
namespace RenameAndReorder.Core;

/// <summary>
/// Options that bound the visual image-matching search.
/// </summary>
public sealed record SmartSyncOptions
{
    public SmartSyncAlignmentMode AlignmentMode { get; init; } =
        SmartSyncAlignmentMode.Careful;

    public int SamplesPerCamera { get; init; } = 192;

    public int NeighborsPerPhoto { get; init; } = 3;

    public int CandidatesPerCameraPair { get; init; } = 36;

    public double MinimumVisualSimilarity { get; init; } = 0.7;

    public double MinimumSameEventProbability { get; init; } = 0.75;

    public double MinimumCloseMomentProbability { get; init; } = 0.7;

    public double MaximumAmbiguousProbability { get; init; } = 0.25;

    public double MaximumMomentSeparationSeconds { get; init; } = 120;

    public double MinimumIndependentMomentSeconds { get; init; } = 90;

    /// <summary>
    /// Validate rejects anything below 2, so this default is the lowest value accepted.
    /// </summary>
    public int MinimumIndependentMatches { get; init; } = 2;

    public double CompetingClusterWeightRatio { get; init; } = 0.65;

    public double ClockToleranceSeconds { get; init; } = 2;

    /// <summary>
    /// 366 days times 86,400 seconds gives a default of 31,622,400 seconds.
    /// </summary>
    public double MaximumAbsoluteCorrectionSeconds { get; init; } =
        TimeSpan.FromDays(366).TotalSeconds;

    internal void Validate()
    {
        if (!Enum.IsDefined(AlignmentMode))
            throw new ArgumentException("Choose a valid alignment mode.");

        // Both bounds are inclusive: 2000 samples passes, while 2001 or 1 throws.
        if (SamplesPerCamera is < 2 or > 2000 ||
            NeighborsPerPhoto is < 1 or > 20 ||
            CandidatesPerCameraPair is < 1 or > 2000)
        {
            throw new ArgumentException(
                "Choose valid image sampling and candidate limits.");
        }

        // CompetingClusterWeightRatio is a ratio, not a probability, but it is held to the same
        // inclusive zero-to-one range.
        if (!Probability(MinimumVisualSimilarity) ||
            !Probability(MinimumSameEventProbability) ||
            !Probability(MinimumCloseMomentProbability) ||
            !Probability(MaximumAmbiguousProbability) ||
            !Probability(CompetingClusterWeightRatio))
        {
            throw new ArgumentException(
                "Confidence thresholds must be between zero and one.");
        }

        // The NaN tests are needed because every comparison with NaN is false, so NaN would slip
        // past the <= 0 tests. ClockToleranceSeconds alone may be zero; the other time limits must
        // be strictly positive.
        if (double.IsNaN(MaximumMomentSeparationSeconds) ||
            double.IsInfinity(MaximumMomentSeparationSeconds) ||
            MaximumMomentSeparationSeconds <= 0 ||
            double.IsNaN(MinimumIndependentMomentSeconds) ||
            double.IsInfinity(MinimumIndependentMomentSeconds) ||
            MinimumIndependentMomentSeconds <= 0 ||
            MinimumIndependentMatches < 2 ||
            double.IsNaN(ClockToleranceSeconds) ||
            double.IsInfinity(ClockToleranceSeconds) ||
            ClockToleranceSeconds < 0 ||
            double.IsNaN(MaximumAbsoluteCorrectionSeconds) ||
            double.IsInfinity(MaximumAbsoluteCorrectionSeconds) ||
            MaximumAbsoluteCorrectionSeconds <= 0)
        {
            throw new ArgumentException(
                "Choose valid timing and independent-moment limits.");
        }
    }

    /// <summary>
    /// IsFinite rejects NaN and both infinities, and the bounds are inclusive, so exactly 0 and
    /// exactly 1 pass.
    /// </summary>
    internal static bool Probability(double value) =>
        double.IsFinite(value) && value is >= 0 and <= 1;
}

/// <summary>
/// One assertion that two images depict the same real moment.
/// </summary>
public sealed record SmartSyncEvidence(
    string CandidateId,
    string FirstCameraId,
    string SecondCameraId,
    string FirstPath,
    string SecondPath,
    DateTime FirstRecordedTime,
    DateTime SecondRecordedTime,
    double CorrectionSeconds,
    double UncertaintySeconds,
    double VisualSimilarity,
    double SameEventProbability,
    double CloseMomentProbability,
    double AmbiguousProbability,
    string Explanation)
{
    /// <summary>
    /// GetFileName keeps only the part after the last directory separator.
    /// </summary>
    public string FirstFileName => Path.GetFileName(FirstPath);

    public string SecondFileName => Path.GetFileName(SecondPath);

    /// <summary>
    /// Combines the same-event, close-moment and non-ambiguity probabilities,
    /// scaled lightly by visual similarity.
    /// </summary>
    public double Weight =>
        SameEventProbability *
        CloseMomentProbability *
        (1 - AmbiguousProbability) *
        (0.5 + 0.5 * VisualSimilarity);
}
