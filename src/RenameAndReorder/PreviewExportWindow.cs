/*
 * Collects which embedded preview to extract, where to put it and how to name it. SaveClick then
 * plans one output per photo with MetadataSidecars.PlanExports and runs the session tool's export
 * on a worker thread. The session is marked busy during the run, and the working flag blocks
 * closing. The results box lists saved files, followed by notes for photos that had no preview.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Saves the JPEG previews that cameras embed in their photos, without developing RAW files.</summary>
public sealed class PreviewExportWindow : Window
{
    /// <summary>
    /// The type box lists the Name values in this same order, so its SelectedIndex picks the Tag
    /// passed to the export. "Automatic" is the default first entry.
    /// </summary>
    private static readonly (string Tag, string Name)[] Types =
    [
        ("Automatic", "The largest preview available"),
        ("JpgFromRaw", "Full-size JPEG from the RAW photo"),
        ("PreviewImage", "Preview image"),
        ("ThumbnailImage", "Small thumbnail")
    ];
    private readonly LibrarySession session;
    private readonly IReadOnlyList<PhotoAsset> targets;
    private readonly ComboBox type = new() { ItemsSource = Types.Select(t => t.Name).ToArray(), SelectedIndex = 0 };
    /// <summary>
    /// Index 1 means a chosen folder; index 0 saves beside each photo.
    /// </summary>
    private readonly ComboBox place = new() { ItemsSource = new[] { "Beside each photo", "In a folder I choose" }, SelectedIndex = 0 };
    private readonly TextBox folder = new() { IsReadOnly = true, IsEnabled = false };
    private readonly CheckBox keepExtension = new() { Content = "Include the photo's extension in the file name (IMG_1.CR2.preview.jpg)", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 18, 0) };
    private readonly TextBox results = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 90, Margin = new Thickness(0, 14, 0, 0) };
    private readonly Button save = new() { Content = "Save JPEG previews", Padding = new Thickness(22, 11, 22, 11) };
    /// <summary>
    /// True during an export; it blocks a second click and cancels closing.
    /// </summary>
    private bool working;

    public PreviewExportWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets)
    {
        if (targets.Count == 0) throw new ArgumentException("Select at least one photo.");
        this.session = session;
        this.targets = targets;
        Title = "Save built-in JPEG previews · Photo Time Fixer";
        Width = 880; Height = 660; MinWidth = 700; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = "Get the camera's own JPEGs.", FontSize = 27, FontWeight = FontWeights.SemiBold });
        header.Children.Add(ToolUi.Note($"{targets.Count:N0} selected photos · save the ready-made JPEG preview stored inside each photo. Your photos are only read."));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        save.Style = (Style)FindResource("PrimaryButton");
        save.Click += SaveClick;
        // Docked right before the status text is added, so the status fills the rest of the
        // footer.
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(save);
        status.Text = "Existing files are never replaced. Photos without a saved JPEG preview are skipped.";
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        var form = new StackPanel();
        ToolUi.Label(form, "Which preview?");
        AutomationProperties.SetName(type, "Preview to save");
        form.Children.Add(type);
        form.Children.Add(ToolUi.Note("Previews are the camera's own rendering, usually smaller than the RAW photo and without your edits."));
        ToolUi.Label(form, "Where should they be saved?");
        AutomationProperties.SetName(place, "Where to save the previews");
        form.Children.Add(place);
        ToolUi.FolderChoice(form, place, folder, "Folder for the previews", "Choose a folder for the JPEG previews");
        form.Children.Add(keepExtension);
        AutomationProperties.SetName(results, "Previews saved and notes");
        form.Children.Add(results);
        content.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var side = ToolUi.SelectedPhotos(targets);
        Grid.SetColumn(side, 1);
        content.Children.Add(side);
        root.Children.Add(content);
        Content = root;
        Closing += (_, e) => { if (working) e.Cancel = true; };
    }

    private async void SaveClick(object sender, RoutedEventArgs e)
    {
        // Returns quietly while this or another tool has the session busy.
        if (working || session.IsBusy) return;
        try
        {
            // Validation and planning happen before the busy state is set, so a missing folder or
            // a planning error just lands in the outer catch and the status line.
            if (place.SelectedIndex == 1 && folder.Text.Length == 0) throw new ArgumentException("Choose a folder first.");
            // A null folder asks for outputs beside each photo. Each name gains the ".preview.jpg"
            // suffix, with or without the photo's own extension.
            var plans = MetadataSidecars.PlanExports(targets, place.SelectedIndex == 1 ? folder.Text : null, keepExtension.IsChecked == true, ".preview.jpg");
            // Read before the worker starts, since controls belong to the UI thread.
            var tag = Types[type.SelectedIndex].Tag;
            working = true; save.IsEnabled = false;
            session.SetBusy(true, "Saving JPEG previews…");
            try
            {
                // Progress is created on the UI thread, so reports from the worker reach the
                // session status there.
                var progress = new Progress<string>(session.Report);
                var result = await Task.Run(() => session.Tool.ExportEmbeddedPreviewsAsync(plans, tag, progress));
                // Saved files come first, one per line, then a Notes section. TrimStart drops the
                // leading blank lines when nothing was saved, so two notes alone start at
                // "Notes:".
                results.Text = (string.Join("\n", result.Outputs) + (result.Notes.Count > 0 ? "\n\nNotes:\n" + string.Join("\n", result.Notes) : "")).TrimStart();
                // Each note is counted as a photo without a preview in this message.
                status.Text = $"Saved {result.Outputs.Count:N0} JPEG previews; {result.Notes.Count:N0} photos had none to save.";
            }
            finally { working = false; save.IsEnabled = true; session.SetBusy(false, status.Text); }
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
}
