/*
 * Builds a read-only window for one photo entirely in code. A header shows the name, camera,
 * folder and any warning. Below it are a grid of the photo's saved times and a grid of all
 * metadata values, which takes the remaining height. Both grids come from the Grid helper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>A read-only look at one photo: its camera, saved dates and times, and every saved detail.</summary>
public sealed class MetadataWindow : Window
{
    public MetadataWindow(Photo photo)
    {
        Title = photo.FileName + " · Photo Time Fixer";
        Width = 860; Height = 700; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(22) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = photo.FileName, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // The serial and the warning line appear only when their text is not empty.
        header.Children.Add(ToolUi.Note(photo.Camera + (photo.Serial.Length > 0 ? " · serial " + photo.Serial : "") + "\n" + photo.Folder));
        if (photo.Warning.Length > 0) header.Children.Add(ToolUi.Note("Note: " + photo.Warning));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Times are sorted by name using ordinal comparison, then projected into Name and Time
        // properties, the paths the two columns bind to.
        var times = Grid(photo.Times.OrderBy(t => t.Key, StringComparer.Ordinal).Select(t => new { Name = t.Key, Time = t.Value.ToString() }),
            ("SAVED DATE", "Name"), ("DATE AND TIME", "Time"));
        times.MaxHeight = 220;
        DockPanel.SetDock(times, Dock.Top);
        // Added before the values grid, so that grid, as the panel's last child, fills what is
        // left.
        root.Children.Add(times);
        var values = Grid(photo.Metadata, ("GROUP", nameof(MetadataValue.Group)), ("DETAIL", nameof(MetadataValue.Tag)), ("VALUE", nameof(MetadataValue.Value)));
        values.Margin = new Thickness(0, 14, 0, 0);
        root.Children.Add(values);
        Content = root;
    }

    /// <summary>
    /// Takes a non-generic sequence so both the projected times and photo.Metadata fit. Every
    /// column gets an equal star share of the width.
    /// </summary>
    private static DataGrid Grid(System.Collections.IEnumerable rows, params (string Header, string Path)[] columns)
    {
        var grid = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        foreach (var (header, path) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        return grid;
    }
}
