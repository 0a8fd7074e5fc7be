/*
 * Lets the user build a list of metadata changes for a set of photos, keep those lists as named
 * presets or JSON files, and pass them to the session's transaction layer to prepare a batch that
 * a review window then shows. A field is picked from a filtered list, and that choice decides
 * which edit modes can be used. AddEditClick turns the mode and value into a MetadataEdit,
 * RefreshEdits shows the list, and PreviewClick prepares the batch on a background thread. The
 * working, cancellation and closeRequested fields make a close during preparation wait until the
 * cancelled preparation has finished.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public partial class MetadataEditWindow : Window
{
    private readonly LibrarySession session;
    private readonly IReadOnlyList<PhotoAsset> targets;
    private readonly bool timeAdjustment;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Pending changes in the order they were added. AddEditClick keeps at most one edit per field
    /// key.
    /// </summary>
    private readonly ObservableCollection<MetadataEdit> edits = [];
    private readonly MetadataPresetStore presetStore = new(Path.Combine(App.DataDirectory, "metadata-recipes"));
    private bool ready, working;
    private bool closeRequested;
    /// <summary>
    /// These fields are the whole short list in time-adjustment mode, and they are also added to
    /// the end of Popular.
    /// </summary>
    private static readonly string[] CommonTimes = ["Composite:SubSecDateTimeOriginal", "Composite:SubSecCreateDate", "Composite:SubSecModifyDate"];
    private static readonly string[] Popular =
    [
        "XMP-dc:Title", "XMP-dc:Description", "IFD0:Artist", "IFD0:Copyright", "XMP-dc:Subject",
        "XMP-xmp:Rating", "XMP-xmp:Label", .. CommonTimes
    ];
    private static string FriendlyName(MetadataField field) => PhotoDetailLabelConverter.Name(field.Key);

    /// <summary>
    /// Assumes targets holds at least one photo, because the first one fills the preview panel.
    /// </summary>
    public MetadataEditWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets, bool timeAdjustment = false)
    {
        this.session = session;
        this.targets = targets;
        this.timeAdjustment = timeAdjustment;
        InitializeComponent();
        TargetText.Text = $"{targets.Count:N0} selected {(targets.Count == 1 ? "photo" : "photos")} · review each change before saving";
        Preview.Photo = targets[0];
        PhotoName.Text = targets[0].FileName;
        PhotoInfo.Text = targets[0].Camera + "\n" + targets[0].Lens;
        RefreshPresets();
        // ready is set only here, so the handlers skip events raised while InitializeComponent
        // builds the controls. RefreshFields then selects a field, which runs FieldChanged and
        // UpdateMode.
        ready = true;
        RefreshFields();
        if (timeAdjustment)
        {
            Title = "Adjust photo times · Photo Time Fixer";
            EditorHeading.Text = "Move photo times earlier or later.";
            // ModeChanged now runs with ready already true, so the value box starts at "0".
            ModeBox.SelectedIndex = 1;
        }
    }
    private void SearchChanged(object sender, TextChangedEventArgs e) { if (ready) RefreshFields(); }
    private void CatalogChanged(object sender, RoutedEventArgs e) { if (ready) RefreshFields(); }
    private void RefreshFields()
    {
        var search = FieldSearch.Text.Trim();
        var selectedKey = (FieldBox.SelectedItem as MetadataField)?.Key;
        // Unless all fields are shown, only the short list of keys is used. Keys that FieldCatalog
        // cannot find are dropped by OfType.
        var source = ShowAllFields.IsChecked == true ? FieldCatalog.All
            : (timeAdjustment ? CommonTimes : Popular).Select(FieldCatalog.Find).OfType<MetadataField>();
        var fields = source
            .Where(f => $"{FriendlyName(f)} {f.Label} {f.Key} {f.Category}".Contains(search, StringComparison.OrdinalIgnoreCase))
            .Take(300).Select(f => f with { Label = FriendlyName(f) }).ToList();
        FieldBox.ItemsSource = fields;
        // Keeps the earlier selection if it still matches the search, and otherwise falls back to
        // the first field.
        FieldBox.SelectedItem = fields.FirstOrDefault(f => f.Key == selectedKey) ?? fields.FirstOrDefault();
        if (fields.Count == 0)
        {
            FieldInfo.Text = "No matching details. Try another name, or include every editable detail.";
            ValueHint.Text = "No matching details. Try another name, or open More details and advanced options.";
        }
    }
    private void FieldChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FieldBox.SelectedItem is not MetadataField field) return;
        FieldInfo.Text = $"{field.Category} · {field.Key}" + (field.IsList ? " · a list of items" : field.IsTime ? " · a date and time" : field.IsNumeric ? " · a number" : "");
        // One flag per ModeBox item, in order. Item 1 needs a time field, item 2 a numeric field,
        // and items 4 and 5 a list field.
        var allowed = new[] { true, field.IsTime, field.IsNumeric, true, field.IsList, field.IsList };
        for (var i = 0; i < allowed.Length; i++) ((ComboBoxItem)ModeBox.Items[i]).IsEnabled = allowed[i];
        // Math.Max turns an index of -1 (nothing selected) into 0. A mode the new field does not
        // allow resets to item 0.
        if (!allowed[Math.Max(0, ModeBox.SelectedIndex)]) ModeBox.SelectedIndex = 0;
        UpdateMode();
    }
    private void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        // Items 1 and 2 take a relative amount, so the value starts at zero.
        if (ModeBox.SelectedIndex is >= 1 and <= 2) ValueBox.Text = "0";
        UpdateMode();
    }
    private void UpdateMode()
    {
        if (FieldBox.SelectedItem is not MetadataField selected) return;
        // The direction and unit boxes appear only for item 1, the time shift.
        DirectionBox.Visibility = UnitBox.Visibility = ModeBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Item 3 removes the detail and needs no value.
        ValueBox.IsEnabled = ModeBox.SelectedIndex != 3;
        ValueHint.Text = ModeBox.SelectedIndex switch
        {
            1 => "For five minutes ahead, enter 5, choose minutes, then Later. Photos without this date and time are skipped.",
            2 => "Enter a number to add, or a minus number to subtract. Photos without this detail are skipped.",
            3 => "Remove this detail from the selected photos. Review exactly what will change before saving.",
            4 => "Separate new items with semicolons. Existing items are kept. Capital letters must match for items to count as duplicates.",
            5 => "Separate items with semicolons. Only exact matches are removed, including capital letters.",
            _ => selected.IsList ? "Separate items with semicolons, for example: wedding; portraits. This replaces the current list."
                : selected.IsTime ? "Example: 2026:10:17 14:30:00 means October 17, 2026 at 2:30 pm. You can also move the existing time earlier or later above."
                : selected.Type == "lang-alt" ? "Changes the main text. Existing translations are kept. Removing this detail removes every translation."
                : selected.Options.Count > 0 ? "Choose a number from this key: " + string.Join("; ", selected.Options.Take(20).Select(p => p.Key + " = " + p.Value))
                : "Enter the new value for the selected photos."
        };
    }
    private void AddEditClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Validation failures are thrown as ArgumentException and shown in Status by the catch
            // below.
            if (FieldBox.SelectedItem is not MetadataField field) throw new ArgumentException("Choose a photo detail to change.");
            // This cast relies on the ModeBox items being in the same order as the EditMode
            // values.
            var mode = (EditMode)ModeBox.SelectedIndex;
            var value = ValueBox.Text;
            if (mode == EditMode.ShiftTime)
            {
                // The amount must not be negative, because the direction box supplies the sign.
                // Invariant culture means "1.5" parses the same in every locale.
                if (!decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount < 0)
                    throw new ArgumentException("Enter a positive amount, then choose Earlier or Later.");
                // Unit items are seconds, minutes, hours and days. For example, 5 with minutes and
                // Earlier gives 5 × 60 × -1, so the stored value is "-300".
                var scale = new[] { 1m, 60m, 3600m, 86400m }[UnitBox.SelectedIndex];
                var direction = DirectionBox.SelectedIndex == 1 ? -1m : 1m;
                value = (amount * scale * direction).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            var edit = new MetadataEdit(field.Key, mode, value);
            edit.Validate();
            // A new edit for a key that already has one replaces it and moves to the end of the
            // list.
            var duplicate = edits.FirstOrDefault(x => x.Key == field.Key);
            if (duplicate is not null) edits.Remove(duplicate);
            edits.Add(edit);
            RefreshEdits();
            Status.Text = $"{edits.Count} {(edits.Count == 1 ? "change" : "changes")} ready to review for {targets.Count:N0} selected {(targets.Count == 1 ? "photo" : "photos")}.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    private void RemoveEditClick(object sender, RoutedEventArgs e)
    { if (((Button)sender).DataContext is EditSummary summary) edits.Remove(summary.Edit); RefreshEdits(); }
    private void RefreshEdits()
    {
        // Rebuilds a new summary list on every change instead of binding to edits directly.
        RecipeList.ItemsSource = edits.Select(edit =>
        {
            var fieldDefinition = FieldCatalog.Find(edit.Key);
            var fieldName = fieldDefinition is null ? edit.Key : FriendlyName(fieldDefinition);
            string description;
            if (edit.Mode == EditMode.ShiftTime && decimal.TryParse(edit.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            {
                var amount = Math.Abs(seconds); decimal count; string unit;
                // Uses the largest unit that divides the seconds exactly. 7200 shows as "2 hours",
                // 90 as "90 seconds", and 0 as "0 seconds later".
                if (amount != 0 && amount % 86400 == 0) { count = amount / 86400; unit = "days"; }
                else if (amount != 0 && amount % 3600 == 0) { count = amount / 3600; unit = "hours"; }
                else if (amount != 0 && amount % 60 == 0) { count = amount / 60; unit = "minutes"; }
                else { count = amount; unit = "seconds"; }
                description = $"{fieldName} · {count.ToString(System.Globalization.CultureInfo.CurrentCulture)} {unit} {(seconds < 0 ? "earlier" : "later")}";
            }
            else
            {
                var d = edit.Description;
                // Replaces the text before the first " · " in the edit's own description with the
                // friendly field name. With no separator, the description is kept whole.
                var separator = d.IndexOf(" · ", StringComparison.Ordinal);
                description = separator >= 0 ? fieldName + d[separator..] : d;
            }
            return new EditSummary(edit, description);
        }).ToList();
        // Preview is possible only when at least one change exists.
        PreviewButton.IsEnabled = edits.Count > 0;
    }
    private void RefreshPresets() => PresetBox.ItemsSource = presetStore.List();
    private MetadataPreset CurrentPreset()
    {
        // Snapshots the edits into an array. Validate may throw, and each caller reports that in
        // Status.
        var preset = new MetadataPreset(PresetName.Text.Trim(), edits.ToArray());
        MetadataPresetStore.Validate(preset);
        return preset;
    }
    private void LoadPreset(MetadataPreset preset)
    {
        // Validating before Clear leaves the current edits untouched if the preset is invalid.
        MetadataPresetStore.Validate(preset);
        edits.Clear();
        foreach (var edit in preset.Edits) edits.Add(edit);
        PresetName.Text = preset.Name;
        RefreshEdits();
        Status.Text = $"Loaded {edits.Count} saved changes. Review them before saving photos.";
    }
    private void LoadPresetClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PresetBox.SelectedItem is not MetadataPreset preset) throw new ArgumentException("Choose a saved set of changes first.");
            LoadPreset(preset);
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    private void SavePresetClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var preset = CurrentPreset(); presetStore.Save(preset); RefreshPresets();
            // Re-selects the saved preset by name in the refreshed list.
            PresetBox.SelectedItem = PresetBox.ItemsSource.OfType<MetadataPreset>().FirstOrDefault(p => p.Name == preset.Name);
            Status.Text = "Set of changes saved on this computer. No photos were changed.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    private void ImportPresetClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Open a saved set of changes", Filter = "Saved changes (*.json)|*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // Adds to the message that LoadPreset has just set.
        try { LoadPreset(MetadataPresetStore.Import(dialog.FileName)); Status.Text += " Save the set to keep it on this computer."; }
        catch (Exception ex) { Status.Text = "Could not open the saved changes: " + ex.Message; }
    }
    private void ExportPresetClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The preset is built and validated before the dialog opens, so an invalid set is
            // reported without asking for a file name.
            var preset = CurrentPreset();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save a set of changes to a file",
                Filter = "Saved changes (*.json)|*.json",
                DefaultExt = ".json",
                FileName = "saved-photo-changes.json",
                AddExtension = true,
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != true) return;
            MetadataPresetStore.Export(dialog.FileName, preset);
            Status.Text = "Saved to a file. It contains these changes, with no photos included.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    private async void PreviewClick(object sender, RoutedEventArgs e)
    {
        if (edits.Count == 0) return;
        // While working is true, WindowClosing defers closing, and the editor controls are
        // disabled so edits cannot change during preparation.
        working = true; Composer.IsEnabled = PreviewButton.IsEnabled = false; Progress.Visibility = Visibility.Visible;
        cancellation = new CancellationTokenSource(); session.SetBusy(true, "Preparing your changes for review…");
        MetadataBatch? batch = null;
        try
        {
            // Each photo gets its own plan with its own copy of the edits array.
            var plans = targets.Select(p => new FileEditPlan(p.Path, edits.ToArray())).ToArray();
            // Progress<T> is created on the UI thread, so its callback updates Status there even
            // though reports come from the background task.
            var progress = new Progress<string>(text => { Status.Text = text; session.Report(text); });
            // Task.Run keeps preparation off the UI thread. The token lets WindowClosing cancel
            // it.
            batch = await Task.Run(() => session.Transactions.PrepareAsync(plans, $"Photo details · {targets.Count} photos", progress, cancellation.Token));
        }
        catch (OperationCanceledException) { Status.Text = "Preview cancelled. Original photos were not changed."; }
        catch (Exception ex) { Status.Text = ex.Message; MessageBox.Show(this, ex.Message, "Could not prepare preview", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { working = false; session.SetBusy(false, null); Composer.IsEnabled = true; PreviewButton.IsEnabled = edits.Count > 0; Progress.Visibility = Visibility.Collapsed; cancellation.Dispose(); cancellation = null; }
        // A close requested during preparation is carried out now, and any batch that finished is
        // discarded instead of reviewed.
        if (closeRequested) { if (batch is not null) session.Transactions.Discard(batch); Close(); return; }
        // The dialog returns true only when the review window confirms. Otherwise the session's
        // status text is shown.
        if (batch is not null && new ReviewWindow(session, batch) { Owner = this }.ShowDialog() == true) DialogResult = true;
        else if (batch is not null) Status.Text = session.Status;
    }
    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        if (!working) return;
        // Cancels the close and the preparation. PreviewClick closes the window once preparation
        // has stopped.
        closeRequested = true; cancellation?.Cancel(); e.Cancel = true; Status.Text = "Cancelling preview…";
    }
    /// <summary>
    /// Row data for the change list, pairing the edit to remove with its display text.
    /// </summary>
    private sealed record EditSummary(MetadataEdit Edit, string Description);
}
