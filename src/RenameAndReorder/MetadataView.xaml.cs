/*
 * Lists the session's photo assets, narrows them by camera make, model, lens, filename text and
 * user-added metadata filters, and shows details of the selected photo. A session Changed event
 * rebuilds the dropdown choices and reapplies every filter, while StateChanged only refreshes the
 * selection panel. The ready flag suppresses filtering and selection updates while several
 * controls are changed at once, so one filter pass runs at the end. Selected photos go to separate
 * windows for inspection or editing, and editing is refused while the session is busy.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public partial class MetadataView : UserControl
{
    private readonly LibrarySession session;
    /// <summary>
    /// Stays false until the constructor has wired everything, and is set false by methods that
    /// change several controls so their change handlers return early.
    /// </summary>
    private bool ready;
    private readonly ObservableCollection<MetadataFilter> filters = [];

    public MetadataView(LibrarySession session)
    {
        this.session = session;
        InitializeComponent();
        FilterChips.ItemsSource = filters;
        FilterOperation.ItemsSource = Enum.GetValues<FilterOperator>();
        FilterOperation.SelectedIndex = 0;
        session.Changed += (_, _) => RefreshLibrary();
        session.StateChanged += (_, _) => UpdateSelection();
        // Set before RefreshLibrary, which clears it while rebuilding and restores it before
        // filtering.
        ready = true;
        RefreshLibrary();
    }

    private void RefreshLibrary()
    {
        ready = false;
        Fill(MakeFilter, session.Assets.Select(p => p.Make));
        Fill(ModelFilter, session.Assets.Select(p => p.Model));
        Fill(LensFilter, session.Assets.Select(p => p.Lens));
        // The three $-prefixed pseudo-fields come first, then every distinct metadata key found on
        // any asset, sorted.
        FilterField.ItemsSource = new[] { "$filename", "$camera", "$lens" }
            .Concat(session.Assets.SelectMany(p => p.Values.Keys).Distinct().OrderBy(k => k)).ToList();
        if (FilterField.SelectedIndex < 0) FilterField.SelectedIndex = 0;
        ready = true;
        ApplyFilters();
    }

    /// <summary>
    /// Builds "All" plus the distinct, sorted, non-empty values, and keeps the previous choice only
    /// if it is still offered. For example, if "Canon" was selected but no asset still has that
    /// make, the box falls back to "All".
    /// </summary>
    private static void Fill(ComboBox box, IEnumerable<string> values)
    {
        var selected = box.SelectedItem as string;
        var choices = new[] { "All" }.Concat(values.Where(s => s.Length > 0).Distinct().OrderBy(s => s)).ToList();
        box.ItemsSource = choices;
        box.SelectedItem = selected is not null && choices.Contains(selected) ? selected : "All";
    }

    private void ApplyFilters()
    {
        if (!ready) return;
        // Index 0 is "All" and -1 is no selection, so either leaves that property unconstrained.
        // An empty name box matches every filename, because Contains with an empty string is true.
        var matches = session.Assets.Where(p =>
            (MakeFilter.SelectedIndex <= 0 || p.Make == (string)MakeFilter.SelectedItem!) &&
            (ModelFilter.SelectedIndex <= 0 || p.Model == (string)ModelFilter.SelectedItem!) &&
            (LensFilter.SelectedIndex <= 0 || p.Lens == (string)LensFilter.SelectedItem!) &&
            p.FileName.Contains(NameFilter.Text, StringComparison.OrdinalIgnoreCase) &&
            filters.All(f => f.Matches(p))).ToList();

        PhotoGrid.SelectedItems.Clear();
        PhotoGrid.ItemsSource = matches;
        MatchCount.Text = $"{matches.Count:N0} matching photos";
        EmptyPanel.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = session.Assets.Count == 0
            ? "Open a folder to see your photos and their saved details."
            : "No photos match these filters. Try clearing a filter.";
        int quickCount = (MakeFilter.SelectedIndex > 0 ? 1 : 0) + (ModelFilter.SelectedIndex > 0 ? 1 : 0)
            + (LensFilter.SelectedIndex > 0 ? 1 : 0);
        // For example, a chosen make, two added filters and some name text count as 4 active
        // filters.
        int activeFilters = quickCount + filters.Count + (NameFilter.Text.Length > 0 ? 1 : 0);
        ActiveFiltersText.Text = activeFilters == 0 ? "Find photos by filename"
            : $"{activeFilters} active {(activeFilters == 1 ? "filter" : "filters")} · {matches.Count:N0} of {session.Assets.Count:N0} photos shown";
        CameraFilters.Header = quickCount == 0 ? "Filter by camera or lens" : $"Filter by camera or lens · {quickCount} active";
        ExtraFilters.Header = filters.Count == 0 ? "More ways to filter" : $"More ways to filter · {filters.Count} active";

        // Selecting the first row raises PhotoSelectionChanged, which updates the panel. An empty
        // list raises no such event, so the panel is updated directly.
        if (matches.Count > 0) PhotoGrid.SelectedIndex = 0;
        else UpdateSelection();
    }

    /// <summary>
    /// Cascades the dropdowns: a new make rebuilds the models from that make's assets, and the
    /// lenses from those assets that also match the model. A new model rebuilds only the lenses,
    /// and a new lens only refilters.
    /// </summary>
    private void QuickChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        ready = false;
        string? maker = MakeFilter.SelectedItem as string;
        var makerScope = session.Assets.Where(p => maker is null || maker == "All" || p.Make == maker).ToList();
        if (sender == MakeFilter) Fill(ModelFilter, makerScope.Select(p => p.Model));
        // Read after the model list may have been rebuilt, so it is the surviving choice or "All".
        string? model = ModelFilter.SelectedItem as string;
        if (sender == MakeFilter || sender == ModelFilter)
            Fill(LensFilter, makerScope.Where(p => model is null || model == "All" || p.Model == model).Select(p => p.Lens));
        ready = true;
        ApplyFilters();
    }

    private void NameChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void AddFilterClick(object sender, RoutedEventArgs e)
    {
        string field = FilterField.Text.Trim();
        if (field.Length == 0) return;
        // The index is cast straight to FilterOperator, which matches the Enum.GetValues list only
        // while the enum values run 0, 1, 2… in order.
        filters.Add(new MetadataFilter(field, (FilterOperator)FilterOperation.SelectedIndex, FilterValue.Text));
        ApplyFilters();
    }

    private void RemoveFilterClick(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).DataContext is MetadataFilter filter) { filters.Remove(filter); ApplyFilters(); }
    }

    private void ResetFiltersClick(object sender, RoutedEventArgs e)
    {
        // Turns off handling so that resetting each box does not trigger its own cascade and
        // filter pass.
        ready = false;
        MakeFilter.SelectedIndex = 0;
        // Rebuilt from all assets, because the model and lens lists may still be narrowed to the
        // previous make.
        Fill(ModelFilter, session.Assets.Select(p => p.Model));
        Fill(LensFilter, session.Assets.Select(p => p.Lens));
        ModelFilter.SelectedIndex = LensFilter.SelectedIndex = 0;
        NameFilter.Clear();
        filters.Clear();
        ready = true;
        ApplyFilters();
    }

    private void SelectAllClick(object sender, RoutedEventArgs e) => PhotoGrid.SelectAll();

    private void PhotoSelectionChanged(object sender, SelectionChangedEventArgs e) { if (ready) UpdateSelection(); }

    private void UpdateSelection()
    {
        var photo = PhotoGrid.SelectedItem as PhotoAsset;
        int count = PhotoGrid.SelectedItems.Count;
        Preview.Photo = photo;
        SelectedName.Text = photo?.FileName ?? "Select a photo";
        // With several photos selected, the preview shows only the current item. With one or none,
        // the asset's warning is shown if it has one.
        SelectionNote.Text = count > 1 ? $"Showing one of {count:N0} selected photos. Changes apply to all selected photos."
            : (photo?.Warning is { Length: > 0 } w ? w : "Select more photos to change them together.");
        CameraDetail.Text = photo?.Camera ?? "—";
        LensDetail.Text = photo?.Lens ?? "—";
        TimeDetail.Text = photo?.Capture?.Local.ToString("MMM d, yyyy 'at' h:mm:ss tt") ?? "Not recorded";
        ExposureDetail.Text = photo is null ? "" : $"ISO {photo.Get("ExifIFD:ISO")}  ·  f/{photo.Get("ExifIFD:FNumber")}  ·  {photo.Get("ExifIFD:FocalLength")} mm";
        SelectedCount.Text = count == 1 ? "1 photo selected" : $"{count:N0} photos selected";
        // All three edit buttons share one rule: something is selected and the session is idle.
        EditButton.IsEnabled = TimeButton.IsEnabled = AdvancedEditButton.IsEnabled = count > 0 && !session.IsBusy;
        InspectButton.IsEnabled = photo is not null;
    }

    private void InspectClick(object sender, RoutedEventArgs e)
    {
        // Opens without blocking, unlike the edit windows, which use ShowDialog.
        if (PhotoGrid.SelectedItem is PhotoAsset asset)
            new MetadataWindow(asset.ToPhoto()) { Owner = Window.GetWindow(this) }.Show();
    }

    private void EditClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy) return;
        var assets = PhotoGrid.SelectedItems.Cast<PhotoAsset>().ToList();
        if (assets.Count == 0) return;
        new CommonMetadataWindow(session, assets) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void TimeClick(object sender, RoutedEventArgs e) => OpenIndividualEditor(true);
    private void AdvancedEditClick(object sender, RoutedEventArgs e) => OpenIndividualEditor(false);

    /// <summary>
    /// true opens the editor for time adjustment; false opens it for advanced editing.
    /// </summary>
    private void OpenIndividualEditor(bool timeAdjustment)
    {
        if (session.IsBusy) return;
        var assets = PhotoGrid.SelectedItems.Cast<PhotoAsset>().ToList();
        if (assets.Count == 0) return;
        new MetadataEditWindow(session, assets, timeAdjustment) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
