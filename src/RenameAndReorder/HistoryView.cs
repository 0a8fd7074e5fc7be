/*
 * Lists past photo detail changes from the session's transaction history in a grid. It offers
 * Restore for completed entries and Recover for interrupted ones. Refresh reloads the list
 * whenever the session reports a change or stops being busy. UpdateActions sets both buttons and
 * the note from the selected entry's State text and the busy flag. Restore prepares on a
 * background task and then opens the review dialog, while Recover runs recovery in the background,
 * drops cached previews and reloads the session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>History &amp; restore: past photo detail changes, restoring a completed one, recovering an interrupted one.</summary>
public sealed class HistoryView : UserControl
{
    private readonly LibrarySession session;
    private readonly DataGrid batches;
    private readonly Button restore, recover;
    private readonly TextBlock note;

    public HistoryView(LibrarySession session)
    {
        this.session = session;
        var root = new DockPanel { Margin = new Thickness(8) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = "History & restore", FontSize = 23, FontWeight = FontWeights.SemiBold });
        header.Children.Add(ToolUi.Note("Every change to photo details keeps verified originals. Restore a completed change, or recover one that was interrupted."));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        recover = new Button { Content = "Recover", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0) };
        restore = new Button { Content = "Restore originals  →", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(8, 0, 0, 0) };
        // Restore is added first with Dock.Right, so it sits at the far right with Recover to its
        // left. The note, added last, fills the rest of the footer.
        DockPanel.SetDock(restore, Dock.Right);
        DockPanel.SetDock(recover, Dock.Right);
        footer.Children.Add(restore);
        footer.Children.Add(recover);
        note = ToolUi.Note("");
        footer.Children.Add(note);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        batches = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        batches.Columns.Add(new DataGridTextColumn { Header = "DATE", Binding = new Binding(nameof(MetadataBatch.DateText)), Width = 170 });
        batches.Columns.Add(new DataGridTextColumn { Header = "CHANGE", Binding = new Binding(nameof(MetadataBatch.Title)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        batches.Columns.Add(new DataGridTextColumn { Header = "STATE", Binding = new Binding(nameof(MetadataBatch.State)), Width = 140 });
        batches.Columns.Add(new DataGridTextColumn { Header = "PHOTOS", Binding = new Binding(nameof(MetadataBatch.Count)), Width = 80 });
        // Added last, so the grid fills the space left between header and footer.
        root.Children.Add(batches);
        Content = root;

        batches.SelectionChanged += (_, _) => UpdateActions();
        restore.Click += RestoreClick;
        recover.Click += RecoverClick;
        session.Changed += (_, _) => Refresh();
        // While busy, only the buttons are updated. Once the work ends, the whole list is
        // reloaded, since entries may have changed state.
        session.StateChanged += (_, _) => { if (session.IsBusy) UpdateActions(); else Refresh(); };
        Refresh();
    }

    /// <summary>
    /// These State strings decide which entries can be recovered, so they must match the text the
    /// history reports.
    /// </summary>
    private static bool NeedsRecovery(MetadataBatch batch) => batch.State is "Applying" or "Recovering" or "Needs recovery";

    private void Refresh()
    {
        // Taken before ItemsSource is replaced, because the new list drops the selection.
        var selected = (batches.SelectedItem as MetadataBatch)?.Id;
        try
        {
            var history = session.Transactions.History();
            batches.ItemsSource = history;
            // The previous entry is kept if its Id is still listed. Otherwise the first entry
            // needing recovery is selected, else the first entry of the list.
            batches.SelectedItem = history.FirstOrDefault(b => b.Id == selected) ?? history.FirstOrDefault(NeedsRecovery) ?? history.FirstOrDefault();
        }
        catch (Exception ex) { batches.ItemsSource = null; note.Text = "The history could not be read: " + ex.Message; return; }
        // Reached only when reading succeeded. On failure the early return keeps the error in the
        // note, which this call would overwrite; the click handlers still check the selection
        // themselves.
        UpdateActions();
    }

    private void UpdateActions()
    {
        var batch = batches.SelectedItem as MetadataBatch;
        restore.IsEnabled = !session.IsBusy && batch?.State == "Completed";
        recover.IsEnabled = !session.IsBusy && batch is not null && NeedsRecovery(batch);
        // Example: a Completed entry with Count 1 reads "of 1 photo", and one with 1234 reads
        // "1,234 photos" under an English culture.
        note.Text = batch is null ? "No photo detail changes yet."
            : NeedsRecovery(batch) ? "This change was interrupted. Recover puts back the original contents of the photos it changed."
            : batch.State == "Completed" ? $"Restore puts back the original details of {batch.Count:N0} {(batch.Count == 1 ? "photo" : "photos")}. You will review the changes first."
            : batch.State == "Restored" ? "The originals of this change have already been restored."
            : "Nothing to restore for this entry. Original photos were not changed by it.";
    }

    private async void RestoreClick(object sender, RoutedEventArgs e)
    {
        // The guards are checked again because the state may have changed since the button was
        // enabled.
        if (session.IsBusy || batches.SelectedItem is not MetadataBatch batch || batch.State != "Completed") return;
        MetadataBatch prepared;
        session.SetBusy(true, "Checking the original backups…");
        try
        {
            // Progress is created on the UI thread, so reports from the background task are
            // delivered back to it.
            var progress = new Progress<string>(session.Report);
            prepared = await Task.Run(() => session.Transactions.PrepareRestoreAsync(batch.Id, progress));
        }
        catch (Exception ex)
        {
            // prepared is assigned only on success, so failure must return here before the review
            // opens.
            session.SetBusy(false, "Restore stopped. Your photos were not changed.");
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Photo Time Fixer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        session.SetBusy(false, null);
        // Busy is cleared before the modal review, and Refresh afterwards shows whatever state the
        // review left.
        new ReviewWindow(session, prepared) { Owner = Window.GetWindow(this) }.ShowDialog();
        Refresh();
    }

    private async void RecoverClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy || batches.SelectedItem is not MetadataBatch batch || !NeedsRecovery(batch)) return;
        // The finally block clears busy on success and failure alike.
        session.SetBusy(true, "Recovering the interrupted photo edit…");
        try
        {
            var progress = new Progress<string>(session.Report);
            await Task.Run(() => session.Transactions.RecoverAsync(batch.Id, progress));
            // Recovery rewrote photo files, so cached previews would otherwise show the old
            // pictures.
            ImagePreview.ClearCache();
            await session.ReloadAsync();
            session.Report("Recovery complete. The original photo contents are back in place.");
        }
        catch (Exception ex)
        {
            session.Report("Recovery could not finish. Original backups are retained.");
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Photo Time Fixer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { session.SetBusy(false, null); }
    }
}
