/*
 * Marks the session busy only while the plans are prepared on a worker thread. It then shows
 * either the review window or the copy export window modally and returns whether that window
 * reported success.
 */
using System.Windows;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>The shared review step: prepares edited copies off the UI thread, then opens the review, or the copy export.</summary>
public static class MetadataWorkflowPreview
{
    public static async Task<bool> ShowAsync(Window owner, LibrarySession session, IReadOnlyList<FileEditPlan> plans, string title,
        bool exportCopies = false, IReadOnlyList<PhotoAsset>? exportTargets = null)
    {
        // Empty plans and a busy session are turned away before anything starts, so callers must
        // release their own busy state first.
        if (plans.Count == 0) return false;
        if (session.IsBusy) throw new InvalidOperationException("Another task is still running. Wait for it to finish, then review again.");
        MetadataBatch batch;
        session.SetBusy(true, "Preparing your changes for review…");
        try
        {
            var progress = new Progress<string>(session.Report);
            batch = await Task.Run(() => session.Transactions.PrepareAsync(plans, title, progress));
        }
        finally { session.SetBusy(false, null); }
        if (!exportCopies) return new ReviewWindow(session, batch) { Owner = owner }.ShowDialog() == true;
        // The prepared batch is discarded once the export window closes, even if it throws.
        try { return new MetadataCopyExportWindow(session, batch, exportTargets) { Owner = owner }.ShowDialog() == true; }
        finally { session.Transactions.Discard(batch); }
    }
}
