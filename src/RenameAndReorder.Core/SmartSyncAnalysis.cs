/*
 * Immutable records that hold smart-sync results. Pair estimates relate two cameras, per-camera
 * estimates add a camera path, and an analysis groups both around a reference camera with
 * warnings.
 */
namespace RenameAndReorder.Core;

public sealed record SmartSyncPairEstimate(
    string FirstCameraId,
    string SecondCameraId,
    SmartSyncStatus Status,
    double? CorrectionSeconds,
    double? SuggestedCorrectionSeconds,
    double UncertaintySeconds,
    SmartSyncConfidence Confidence,
    IReadOnlyList<SmartSyncEvidence> Evidence,
    string Explanation);

public sealed record SmartSyncEstimate(
    string CameraId,
    SmartSyncStatus Status,
    double? CorrectionSeconds,
    double? SuggestedCorrectionSeconds,
    double UncertaintySeconds,
    SmartSyncConfidence Confidence,
    IReadOnlyList<string> CameraPath,
    IReadOnlyList<SmartSyncEvidence> Evidence,
    string Description)
{
    /// <summary>
    /// This checks only Status, so any status other than Estimated counts as unsupported, even when
    /// CorrectionSeconds has a value.
    /// </summary>
    public bool HasSupportedEstimate => Status is SmartSyncStatus.Estimated;
}

public sealed record SmartSyncAnalysis(
    string ReferenceCameraId,
    IReadOnlyList<SmartSyncEstimate> Estimates,
    IReadOnlyList<SmartSyncPairEstimate> Pairs,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Uses case-sensitive string equality and returns the first match, so later duplicates are
    /// ignored; returns null when nothing matches.
    /// </summary>
    public SmartSyncEstimate? ForCamera(string cameraId) => Estimates.FirstOrDefault(e => e.CameraId == cameraId);
}

public sealed record SmartSyncSequenceSide(IReadOnlyList<SmartSyncPhoto> Frames, int TargetIndex);
