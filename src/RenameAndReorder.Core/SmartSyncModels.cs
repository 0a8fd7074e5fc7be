/*
 * Immutable records describe cameras, their photos with capture time and a visual embedding,
 * candidate photo pairs scored by visual similarity, and judgments giving probabilities, a
 * separation limit and an explanation. Photos refer to cameras by CameraId, and judgments refer to
 * candidates by CandidateId.
 */
namespace RenameAndReorder.Core;

public sealed record SmartSyncCamera(string Id, string Photographer, string Name)
{
    /// <summary>
    /// A blank photographer leaves just the camera name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Photographer) ? Name : Photographer + " · " + Name;
}

public sealed record SmartSyncPhoto(string Id, string Path, string CameraId, DateTime CaptureTime, float[] Embedding)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

public sealed record SmartSyncCandidate(string Id, SmartSyncPhoto First, SmartSyncPhoto Second, double VisualSimilarity);

public sealed record SmartSyncJudgment(
    string CandidateId,
    double SameEventProbability,
    double CloseMomentProbability,
    double AmbiguousProbability,
    double MaximumSeparationSeconds,
    string Explanation);
