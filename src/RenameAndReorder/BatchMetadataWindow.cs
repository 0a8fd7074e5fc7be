/*
 * Builds, entirely in code, a dialog that turns a set of selected photos into batch metadata edit
 * plans in one of two modes: copying chosen details from one of the photos onto the rest, or
 * removing one privacy category of details. In copy mode, choosing a source photo rebuilds the
 * shared choices list, and the search box and the missing-details option filter that list into the
 * grid. In privacy mode the removal plans are recomputed whenever the category or the copies
 * option changes, and the grid summarises their edits per detail. The Preview button turns the
 * current choices into plans and hands them to the review workflow. The working flag blocks a
 * second review and closing the window while one is open.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class BatchMetadataWindow : Window
{
    private readonly LibrarySession session;
    private readonly IReadOnlyList<PhotoAsset> targets;
    /// <summary>
    /// Set once from the mode string: true for "copy", false for "privacy". It decides which
    /// controls are built and which plan builder PreviewClick calls.
    /// </summary>
    private readonly bool copy;
    /// <summary>
    /// Lists every target, including the photo picked as source, which is why the status text
    /// counts the other photos as Count − 1.
    /// </summary>
    private readonly ComboBox sourceBox = new() { DisplayMemberPath = nameof(PhotoAsset.FileName), MaxDropDownHeight = 250 };
    /// <summary>
    /// SelectedValuePath makes SelectedValue the MetadataPrivacyProfile itself, which both
    /// RefreshPrivacyFields and PreviewClick cast to.
    /// </summary>
    private readonly ComboBox profileBox = new() { DisplayMemberPath = nameof(PrivacyChoice.Name), SelectedValuePath = nameof(PrivacyChoice.Profile) };
    private readonly CheckBox skipMissing = new() { Content = "Keep existing details when the source photo has none", IsChecked = true };
    private readonly CheckBox showMissing = new() { Content = "Also show details missing from the source photo" };
    private readonly CheckBox exportCopies = new() { Content = "Save new copies and keep my originals unchanged", IsChecked = true };
    private readonly TextBox search = new();
    /// <summary>
    /// One grid serves both modes: editable checkboxes in copy mode, and a read-only per-detail
    /// summary in privacy mode.
    /// </summary>
    private readonly DataGrid fields = new() { AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly ImagePreview image = new() { Height = 205 };
    /// <summary>
    /// The full, unfiltered rows for the current source. The grid only shows filtered arrays of
    /// these same objects, so a check made on a visible row survives later filtering.
    /// </summary>
    private readonly ObservableCollection<CopyField> choices = [];
    private readonly Button preview;
    /// <summary>
    /// True while the review workflow is open. It stops PreviewClick from running twice and cancels
    /// window closing.
    /// </summary>
    private bool working;

    /// <summary>
    /// Throws for any mode other than "copy" or "privacy" and for an empty selection. A single
    /// photo is accepted in copy mode, but the Preview button is then disabled.
    /// </summary>
    public BatchMetadataWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets, string mode)
    {
        if (mode is not "copy" and not "privacy") throw new ArgumentException("Choose copy or privacy mode.");
        if (targets.Count == 0) throw new ArgumentException("Select at least one photo.");
        this.session = session;
        this.targets = targets;
        copy = mode == "copy";
        Title = (copy ? "Copy photo details" : "Prepare photos for sharing") + " · Photo Time Fixer";
        Width = 1080; Height = 780; MinWidth = 850; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        header.Children.Add(new TextBlock { Text = copy ? "Carry the useful details across." : "Choose what your photos share.", FontSize = 27, FontWeight = FontWeights.SemiBold });
        // For example, with 5 selected photos the copy caption reads "the other 4 photos" and the
        // privacy caption reads "5 selected photos".
        header.Children.Add(Caption(copy ? $"Choose which photo to copy from, then choose the details to add to the other {targets.Count - 1:N0} photos." : $"Choose which personal details to remove from {targets.Count:N0} selected photos. You will review all changes first.", new(0, 9, 0, 0)));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 20, 0, 0) };
        preview = new Button { Content = copy ? "Review copied details →" : "Review cleaned copies →", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(22, 11, 22, 11) };
        preview.Click += PreviewClick;
        DockPanel.SetDock(preview, Dock.Right);
        footer.Children.Add(preview);
        status.Margin = new Thickness(0, 0, 18, 0);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Three columns: a fixed 245-wide preview column, a 20-wide gap, and a star column for the
        // controls and grid.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(245) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        left.Children.Add(image);
        left.Children.Add(detail);
        left.Children.Add(Caption(copy ? "Only the details you choose are copied. The photo you copy from stays unchanged." : "Removing saved details cannot hide faces, signs or other information visible in the picture. Some unsupported details may also remain.", new(0, 22, 0, 0)));
        content.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var right = new DockPanel();
        Grid.SetColumn(right, 2);
        content.Children.Add(right);
        var rightControls = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(rightControls, Dock.Top);
        right.Children.Add(rightControls);

        if (copy)
        {
            rightControls.Children.Add(Label("COPY FROM THIS PHOTO"));
            sourceBox.ItemsSource = targets;
            AutomationProperties.SetName(sourceBox, "Photo to copy details from");
            rightControls.Children.Add(sourceBox);
            var copyOptions = new StackPanel();
            copyOptions.Children.Add(skipMissing);
            copyOptions.Children.Add(showMissing);
            copyOptions.Children.Add(Caption("Turning off the first option allows a blank detail in the source photo to remove that detail from other photos. Only checked details are affected. Camera settings and the look of your pictures are kept.", new(0, 8, 0, 0)));
            var showTechnical = new CheckBox { Content = "Show technical field names" };
            copyOptions.Children.Add(showTechnical);
            rightControls.Children.Add(ToolUi.MoreOptions("More copy options", copyOptions));
            rightControls.Children.Add(Label("CHOOSE DETAILS TO COPY"));
            AutomationProperties.SetName(search, "Find a detail to copy");
            search.ToolTip = "Find a detail by name or saved value";
            rightControls.Children.Add(search);
            var quickActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Builds the two quick-action buttons. Each handler captures its own true or false
            // value.
            foreach (var (name, selected) in new (string Name, bool Value)[] { ("Check all shown", true), ("Uncheck all shown", false) })
            {
                var button = new Button { Content = name, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0) };
                button.Click += (_, _) =>
                {
                    // Touches only the rows currently in ItemsSource, the filtered array, so rows
                    // hidden by search or by the missing filter keep their state. Refresh is
                    // needed because CopyField raises no change notifications.
                    foreach (var field in fields.ItemsSource.Cast<CopyField>()) field.Selected = selected;
                    fields.Items.Refresh();
                };
                quickActions.Children.Add(button);
            }
            rightControls.Children.Add(quickActions);
            // Created before the checkbox handlers so they can toggle its visibility. It is added
            // as the last column.
            var keyColumn = new DataGridTextColumn { Header = "TECHNICAL NAME", Binding = new Binding(nameof(CopyField.Key)), IsReadOnly = true, Width = 220, Visibility = Visibility.Collapsed };
            // TwoWay binding with PropertyChanged writes each check into Selected straight away,
            // not only when the row commits.
            fields.Columns.Add(new DataGridCheckBoxColumn { Header = "COPY", Binding = new Binding(nameof(CopyField.Selected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 65 });
            fields.Columns.Add(new DataGridTextColumn { Header = "DETAIL", Binding = new Binding(nameof(CopyField.Key)) { Converter = new PhotoDetailLabelConverter() }, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            fields.Columns.Add(new DataGridTextColumn { Header = "COPY THIS VALUE", Binding = new Binding(nameof(CopyField.Value)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            fields.Columns.Add(keyColumn);
            showTechnical.Checked += (_, _) => keyColumn.Visibility = Visibility.Visible;
            showTechnical.Unchecked += (_, _) => keyColumn.Visibility = Visibility.Collapsed;
            sourceBox.SelectionChanged += (_, _) => RefreshCopyFields();
            search.TextChanged += (_, _) => FilterFields();
            showMissing.Checked += (_, _) => FilterFields();
            showMissing.Unchecked += (_, _) => FilterFields();
            skipMissing.Checked += (_, _) => UpdateCopyStatus();
            skipMissing.Unchecked += (_, _) => UpdateCopyStatus();
            right.Children.Add(fields);
            // Set after the SelectionChanged handler is attached, so it runs RefreshCopyFields for
            // the first photo and fills the grid on open.
            sourceBox.SelectedIndex = 0;
            status.Text = targets.Count < 2 ? "Select at least two photos to copy details between them." : $"Choose the details to add to {targets.Count - 1:N0} other photos, then review.";
            // Copying needs a source and at least one other photo.
            preview.IsEnabled = targets.Count > 1;
        }
        else
        {
            // Gives each known profile Id a plain description. Any other Id falls through to "All
            // of the above".
            profileBox.ItemsSource = MetadataBatchRecipes.PrivacyProfiles.Select(p => new PrivacyChoice(p,
                p.Id switch { "location" => "Where the photos were taken", "identity" => "Names, contact details and camera serial numbers", "descriptive" => "Titles, captions, keywords and people names", _ => "All of the above" })).ToArray();
            // Set before the handler below is attached, so no refresh fires here. The explicit
            // call at the end of this branch fills the grid instead.
            profileBox.SelectedIndex = 0;
            rightControls.Children.Add(Label("WHAT WOULD YOU LIKE TO REMOVE?"));
            AutomationProperties.SetName(profileBox, "Details to remove before sharing");
            rightControls.Children.Add(profileBox);
            rightControls.Children.Add(Caption("When saving new copies, all selected photos are included, even when there is nothing to remove. You will choose their folder after reviewing.", new(0, 12, 0, 0)));
            var preparationOptions = new StackPanel();
            preparationOptions.Children.Add(exportCopies);
            exportCopies.Checked += (_, _) => RefreshPrivacyFields();
            exportCopies.Unchecked += (_, _) => RefreshPrivacyFields();
            preparationOptions.Children.Add(Caption("Turn this off only if you want to change the selected original photos. The app keeps recovery backups, and you will still review changes before saving.", new(0, 8, 0, 0)));
            preparationOptions.Children.Add(Caption("This removes supported information in the selected category. Hidden camera details and information inside saved preview images may remain. Camera model, picture orientation and colour profiles are kept.", new(0, 8, 0, 0)));
            rightControls.Children.Add(ToolUi.MoreOptions("More sharing options", preparationOptions));
            fields.IsReadOnly = true;
            fields.Columns.Add(new DataGridTextColumn { Header = "DETAIL TO REMOVE", Binding = new Binding(nameof(PrivacyField.Key)) { Converter = new PhotoDetailLabelConverter() }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            fields.Columns.Add(new DataGridTextColumn { Header = "PHOTOS", Binding = new Binding(nameof(PrivacyField.Count)), Width = 80 });
            fields.MaxHeight = 300;
            right.Children.Add(ToolUi.MoreOptions("See the details that will be removed", fields));
            profileBox.SelectionChanged += (_, _) => RefreshPrivacyFields();
            RefreshPrivacyFields();
        }
        root.Children.Add(content);
        Content = root;
        // Cancels closing while a review is open, so the window cannot disappear under the awaited
        // workflow.
        Closing += (_, e) => { if (working) e.Cancel = true; };

        // Only the skipMissing handlers call this, so the first status text is set in the
        // copy-mode branch instead.
        void UpdateCopyStatus() => status.Text = targets.Count < 2
            ? "Select at least two photos to copy details between them."
            : $"Copy to {targets.Count - 1:N0} other photos." + (skipMissing.IsChecked == true
                ? " Details missing from the source photo are kept as they are."
                : " Blank details in the source photo will remove the checked details from other photos.");
    }

    /// <summary>
    /// Remembers the checked keys case-insensitively, then rebuilds the rows from the union of keys
    /// across all targets, not only the source. A key missing from the source still gets a row. For
    /// example, if only another photo has a key, its row shows "(not saved in this photo)" with
    /// Missing = true. Keys that FieldCatalog cannot find, or that are not copyable, are skipped.
    /// Rows are sorted case-insensitively.
    /// </summary>
    private void RefreshCopyFields()
    {
        if (sourceBox.SelectedItem is not PhotoAsset source) return;
        // Carries checks across a change of source photo, matched by key regardless of case.
        var selected = choices.Where(f => f.Selected).Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        choices.Clear();
        foreach (var key in targets.SelectMany(p => p.Values.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            var field = FieldCatalog.Find(key);
            if (field is null || !MetadataBatchRecipes.IsCopyable(field)) continue;
            var sourceValue = source.Get(key);
            choices.Add(new() { Key = key, Value = string.IsNullOrEmpty(sourceValue) ? "(not saved in this photo)" : sourceValue, Missing = string.IsNullOrEmpty(sourceValue), Selected = selected.Contains(key) });
        }
        image.Photo = source;
        detail.Text = source.FileName + "\n" + source.CameraId + "\n\n" + source.Folder;
        FilterFields();
    }

    /// <summary>
    /// A row is shown when missing details are shown, when it has a source value, or when it is
    /// checked, so checked rows never vanish. The search text is matched against the friendly
    /// label, the raw key and the value together, and an empty search matches every row. Each call
    /// assigns a new array.
    /// </summary>
    private void FilterFields()
        => fields.ItemsSource = choices.Where(f =>
            (showMissing.IsChecked == true || !f.Missing || f.Selected)
            && $"{PhotoDetailLabelConverter.Name(f.Key)} {f.Key} {f.Value}"
                .Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// Does nothing until a profile is selected. The plans are built with the copies flag off, and
    /// each plan's Edits are grouped by key. Count is the number of edits with that key across all
    /// plans, shown under PHOTOS.
    /// </summary>
    private void RefreshPrivacyFields()
    {
        if (profileBox.SelectedValue is not MetadataPrivacyProfile profile) return;
        var changed = MetadataBatchRecipes.PrivacyPlans(targets, profile.Id, false);
        fields.ItemsSource = changed.SelectMany(p => p.Edits).GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PrivacyField(g.Key, g.Count())).OrderBy(f => f.Key).ToArray();
        // The preview always shows the first selected photo in this mode.
        image.Photo = targets[0];
        detail.Text = targets[0].FileName + $"\nShowing one of {targets.Count:N0} selected photos.";
        // With copies on, every selected photo is saved, so the two counts can differ: for
        // example, 5 selected photos and "2 photos have details to remove".
        status.Text = $"{changed.Count:N0} photos have details to remove." + (exportCopies.IsChecked == true
            ? $" Save {targets.Count:N0} new copies; originals stay unchanged."
            : $" Changes will be made to {changed.Count:N0} original photos, with recovery backups.");
        preview.Content = exportCopies.IsChecked == true ? "Review cleaned copies →" : "Review changes to originals →";
        // Copies mode stays enabled even with nothing to remove, because every selected photo is
        // still saved as a copy.
        preview.IsEnabled = changed.Count > 0 || exportCopies.IsChecked == true;
    }

    /// <summary>
    /// Commits pending grid edits, builds plans for the current mode and awaits the review
    /// workflow. Re-entry is ignored while the session or this window is busy.
    /// </summary>
    private async void PreviewClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy || working) return;
        try
        {
            // Commits the cell first and then the row, so a checkbox still being edited reaches
            // Selected before choices is read.
            fields.CommitEdit(DataGridEditingUnit.Cell, true);
            fields.CommitEdit(DataGridEditingUnit.Row, true);
            // Copy mode passes every checked key from choices, including rows currently hidden by
            // the search text.
            var plans = copy
                ? MetadataBatchRecipes.CopyFrom((PhotoAsset)sourceBox.SelectedItem, targets,
                    choices.Where(f => f.Selected).Select(f => f.Key), skipMissing.IsChecked == true)
                : MetadataBatchRecipes.PrivacyPlans(targets, ((MetadataPrivacyProfile)profileBox.SelectedValue).Id, exportCopies.IsChecked == true);
            // When no plans result, the message is shown and no review opens.
            if (plans.Count == 0) { status.Text = "No selected fields would be changed. Choose another field or category."; return; }
            working = true; preview.IsEnabled = false;
            // The last two arguments are set only for privacy mode with copies on: the export flag
            // is true and the full target list is passed. Otherwise the flag is false and null is
            // passed.
            var done = await MetadataWorkflowPreview.ShowAsync(this, session, plans, copy ? "Copy photo details" : "Prepare for sharing · " + ((MetadataPrivacyProfile)profileBox.SelectedValue).Name,
                !copy && exportCopies.IsChecked == true, copy || exportCopies.IsChecked != true ? null : targets);
            working = false; preview.IsEnabled = true;
            status.Text = session.Status;
            // Closes the dialog with a positive result only when the review reports that it
            // finished.
            if (done) DialogResult = true;
        }
        catch (Exception error) { status.Text = error.Message; }
        finally { working = false; preview.IsEnabled = copy ? targets.Count > 1 : true; }
    }

    /// <summary>
    /// An instance method because FindResource looks up the "Caption" style through this window's
    /// resources.
    /// </summary>
    private TextBlock Caption(string text, Thickness margin) => new()
    { Text = text, Style = (Style)FindResource("Caption"), Margin = margin };

    private static TextBlock Label(string text) => new()
    { Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 8) };

    /// <summary>
    /// A plain row for the copy grid with no change notifications, which is why the quick actions
    /// call Items.Refresh. Missing means the source photo had no value for Key.
    /// </summary>
    private sealed class CopyField
    {
        public string Key { get; init; } = "";
        public string Value { get; init; } = "";
        public bool Missing { get; init; }
        public bool Selected { get; set; }
    }
    /// <summary>
    /// One summary row in privacy mode: a detail key and its edit count.
    /// </summary>
    private sealed record PrivacyField(string Key, int Count);
    /// <summary>
    /// Pairs a profile with the description shown in the combo box. SelectedValuePath exposes
    /// Profile.
    /// </summary>
    private sealed record PrivacyChoice(MetadataPrivacyProfile Profile, string Name);
}
