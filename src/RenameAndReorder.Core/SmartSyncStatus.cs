/*
 * Lists sync states for a photo or camera and the confidence levels attached to them.
 */
namespace RenameAndReorder.Core;

public enum SmartSyncStatus { Reference, Estimated, Suggestion, Disconnected, Ambiguous, NeedsMoreEvidence }
public enum SmartSyncConfidence { None, Low, Moderate, High }
