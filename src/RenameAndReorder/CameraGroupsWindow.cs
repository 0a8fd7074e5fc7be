/*
 * Builds, entirely in code, a dialog for sorting a LibrarySession's photos into named camera
 * groups. Each asset is wrapped in a Row whose Group starts as the photo's CameraId. A text filter
 * swaps which rows the grid shows, and the assign button writes the combo box text onto the
 * selected rows, then refreshes the group choices. The photos themselves are untouched until the
 * confirm button copies each Row's group into ManualCameraId, notifies the session and closes the
 * dialog with a true result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class CameraGroupsWindow : Window
{
    public CameraGroupsWindow(LibrarySession session)
    {
        Title = "Manage camera groups · Photo Time Fixer";
        Width = 1080;
        Height = 730;
        MinWidth = 850;
        MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // This is the master list; filtering only shows subsets of these same Row objects, so
        // assignments made while filtered persist and the confirm step still visits every photo.
        var rows = session.Assets.Select(p => new Row(p)).ToList();
        var root = new DockPanel { Margin = new Thickness(25) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = "Give each camera body its own group.", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Select any set of photos, enter a group name, and assign them together. Grouping changes only this workspace; no metadata is written.", Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 9, 0, 12) });

        var controls = new Grid();
        foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(14), new GridLength(260), new GridLength(14), new GridLength(150) })
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        var search = new TextBox { ToolTip = "Filter filename, camera, serial number, or lens" };
        AutomationProperties.SetName(search, "Find photos to group");
        controls.Children.Add(search);
        // Editable so a new group name can be typed; the initial choices are the distinct starting
        // CameraIds.
        var groupBox = new ComboBox { IsEditable = true, ItemsSource = rows.Select(r => r.Group).Distinct().ToList() };
        AutomationProperties.SetName(groupBox, "Camera group name");
        Grid.SetColumn(groupBox, 2);
        controls.Children.Add(groupBox);
        var assign = new Button { Content = "Assign selected" };
        Grid.SetColumn(assign, 4);
        controls.Children.Add(assign);
        header.Children.Add(controls);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        var done = new Button { Content = "Use these camera groups", Style = (Style)FindResource("PrimaryButton") };
        DockPanel.SetDock(done, Dock.Right);
        footer.Children.Add(done);
        var status = new TextBlock { Text = "Use Ctrl or Shift to select multiple images." };
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        // Extended selection enables the Ctrl/Shift multi-select that the assign button acts on.
        var list = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow };
        foreach (var (title, name, width) in new[] { ("PHOTO", "Name", 145d), ("CAMERA", "Camera", 155d), ("SERIAL", "Serial", 120d), ("ASSIGNED GROUP", "Group", 240d) })
            list.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(name), Width = width });
        body.Children.Add(list);
        var preview = new ImagePreview { Height = 200, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(preview, 1);
        body.Children.Add(preview);
        root.Children.Add(body);

        // SelectedItem is a single row, so with several rows selected the preview shows just one
        // photo, and with none it is cleared to null.
        list.SelectionChanged += (_, _) => preview.Photo = (list.SelectedItem as Row)?.Photo;
        search.TextChanged += (_, _) =>
        {
            list.SelectedItems.Clear();
            // Group is part of the searched text, so typing a group name lists its members; an
            // empty filter matches every row, because Contains with an empty string is true.
            list.ItemsSource = rows.Where(r => $"{r.Name} {r.Camera} {r.Serial} {r.Lens} {r.Group}".Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToList();
        };
        assign.Click += (_, _) =>
        {
            // A blank or whitespace-only name does nothing; otherwise the name is trimmed, so "
            // Body A " is stored as "Body A".
            if (string.IsNullOrWhiteSpace(groupBox.Text)) return;
            var selected = list.SelectedItems.Cast<Row>().ToList();
            foreach (var row in selected) row.Group = groupBox.Text.Trim();
            // The group count covers all rows, including those hidden by the filter.
            status.Text = $"{selected.Count} photos assigned · {rows.Select(r => r.Group).Distinct().Count()} camera groups";
            // Replacing ItemsSource on an editable ComboBox can reset its Text, so the typed value
            // is saved here and restored afterwards.
            var appliedGroup = groupBox.Text;
            groupBox.ItemsSource = rows.Select(r => r.Group).Distinct().ToList();
            groupBox.Text = appliedGroup;
        };
        done.Click += (_, _) =>
        {
            foreach (var row in rows)
                row.Photo.ManualCameraId = row.Group == row.Photo.DetectedCameraId ? null : row.Group;
            session.NotifyGroupingChanged();
            // Setting DialogResult closes the window; this is valid only when it was opened with
            // ShowDialog.
            DialogResult = true;
        };
        Content = root;
    }

    /// <summary>
    /// Wraps a PhotoAsset for the grid. Only Group raises PropertyChanged, so the ASSIGNED GROUP
    /// column refreshes after an assignment while the other columns read straight from the photo.
    /// </summary>
    private sealed class Row(PhotoAsset photo) : INotifyPropertyChanged
    {
        private string group = photo.CameraId;
        public PhotoAsset Photo { get; } = photo;
        public string Name => Photo.FileName;
        public string Camera => Photo.Camera;
        public string Lens => Photo.Lens;
        public string Serial => Photo.Serial;
        public string Group
        {
            get => group;
            set { group = value; PropertyChanged?.Invoke(this, new(nameof(Group))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
