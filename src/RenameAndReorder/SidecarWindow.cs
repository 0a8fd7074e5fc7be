/*
 * Offers two actions over the selected photos. ExportClick writes XMP sidecar files through the
 * session tool. ImportClick asks the tool to plan edits from existing sidecars, then passes that
 * plan to MetadataWorkflowPreview for review. Start and Finish bracket each worker run, disabling
 * both buttons and toggling the session's busy flag, while the working flag blocks closing. A
 * successful import review closes this window with a true DialogResult.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Saves XMP sidecars for the selected photos, or reads them back through the shared review step.</summary>
public sealed class SidecarWindow : Window
{
    private readonly LibrarySession session;
    private readonly IReadOnlyList<PhotoAsset> targets;
    /// <summary>
    /// Index 0 puts the files beside each photo; index 1 uses the folder box.
    /// </summary>
    private readonly ComboBox place = new() { ItemsSource = new[] { "Beside each photo", "In a folder I choose" }, SelectedIndex = 0 };
    private readonly TextBox folder = new() { IsReadOnly = true, IsEnabled = false };
    private readonly CheckBox keepExtension = new() { Content = "Include the photo's extension in the file name (IMG_1.CR2.xmp)", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Passed to the import plan as its missing-only flag; export does not read it.
    /// </summary>
    private readonly CheckBox onlyMissing = new() { Content = "Only fill in details that are missing from my photos", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 18, 0) };
    private readonly TextBox results = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 90, Margin = new Thickness(0, 14, 0, 0) };
    private readonly Button export = new() { Content = "Save photo-info files", Padding = new Thickness(18, 9, 18, 9), Margin = new Thickness(0, 0, 10, 0) };
    private readonly Button import = new() { Content = "Review details from files →", Padding = new Thickness(22, 11, 22, 11) };
    /// <summary>
    /// True while a worker run or the review is open; it blocks a second click and cancels closing.
    /// </summary>
    private bool working;

    public SidecarWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets)
    {
        if (targets.Count == 0) throw new ArgumentException("Select at least one photo.");
        this.session = session;
        this.targets = targets;
        Title = "Photo-info files · Photo Time Fixer";
        Width = 900; Height = 720; MinWidth = 720; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = "Share details with other photo apps.", FontSize = 27, FontWeight = FontWeights.SemiBold });
        header.Children.Add(ToolUi.Note($"{targets.Count:N0} selected photos · save an XMP file of details beside each photo, or read details back from XMP files made by another app."));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        import.Style = (Style)FindResource("PrimaryButton");
        import.Click += ImportClick;
        // The import button docks right first and export second, so export sits to its left and
        // the status fills the rest.
        DockPanel.SetDock(import, Dock.Right);
        footer.Children.Add(import);
        export.Click += ExportClick;
        DockPanel.SetDock(export, Dock.Right);
        footer.Children.Add(export);
        status.Text = "Saving never changes your photos. Details read from files are shown for review before anything is saved.";
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        var form = new StackPanel();
        ToolUi.Label(form, "Where are the photo-info files?");
        AutomationProperties.SetName(place, "Where the photo-info files are");
        form.Children.Add(place);
        ToolUi.FolderChoice(form, place, folder, "Folder for photo-info files", "Choose a folder for photo-info files");
        form.Children.Add(keepExtension);
        form.Children.Add(ToolUi.Note("Existing files are never replaced. When reading, files named either way (IMG_1.CR2.xmp or IMG_1.xmp) are found."));
        form.Children.Add(onlyMissing);
        form.Children.Add(ToolUi.Note("Turn this off to let the files replace details already saved in your photos. Only the details below are read."));
        form.Children.Add(ToolUi.MoreOptions("Which details are included", ToolUi.Note(MetadataSidecars.Scope)));
        AutomationProperties.SetName(results, "Files saved and notes");
        form.Children.Add(results);
        content.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var side = ToolUi.SelectedPhotos(targets);
        Grid.SetColumn(side, 1);
        content.Children.Add(side);
        root.Children.Add(content);
        Content = root;
        Closing += (_, e) => { if (working) e.Cancel = true; };
    }

    /// <summary>The chosen folder, or null for beside each photo.</summary>
    private string? Folder()
    {
        if (place.SelectedIndex == 0) return null;
        // Throwing here lets each click handler's catch show the message before any busy state is
        // set.
        if (folder.Text.Length == 0) throw new ArgumentException("Choose a folder first.");
        return folder.Text;
    }

    /// <summary>
    /// Must be paired with Finish, which each handler runs in a finally.
    /// </summary>
    private void Start(string message)
    {
        working = true; export.IsEnabled = import.IsEnabled = false;
        session.SetBusy(true, message);
    }

    private void Finish()
    {
        working = false; export.IsEnabled = import.IsEnabled = true;
        // Hands whatever the status line shows at that moment to the session.
        session.SetBusy(false, status.Text);
    }

    /// <summary>
    /// Outputs appear one per line, then a Notes section. Leading blank lines are trimmed when
    /// there are no outputs.
    /// </summary>
    private void ShowResults(IReadOnlyList<string> outputs, IReadOnlyList<string> notes)
        => results.Text = (string.Join("\n", outputs) + (notes.Count > 0 ? "\n\nNotes:\n" + string.Join("\n", notes) : "")).TrimStart();

    private async void ExportClick(object sender, RoutedEventArgs e)
    {
        if (working || session.IsBusy) return;
        try
        {
            // Folder() runs before Start, so a missing folder never marks the session busy.
            var plans = MetadataSidecars.PlanExports(targets, Folder(), keepExtension.IsChecked == true, ".xmp");
            Start("Saving photo-info files…");
            try
            {
                var progress = new Progress<string>(session.Report);
                var result = await Task.Run(() => session.Tool.ExportSidecarsAsync(plans, progress));
                ShowResults(result.Outputs, result.Notes);
                status.Text = $"Saved {result.Outputs.Count:N0} photo-info files. Your photos were not changed.";
            }
            finally { Finish(); }
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Reads the sidecars in one busy run, then reviews them in a second step outside the session's
    /// busy state.
    /// </summary>
    private async void ImportClick(object sender, RoutedEventArgs e)
    {
        if (working || session.IsBusy) return;
        try
        {
            // The folder and the checkbox are read here because the worker thread cannot touch WPF
            // controls.
            var directory = Folder();
            var missingOnly = onlyMissing.IsChecked == true;
            SidecarImportPlan plan;
            Start("Reading photo-info files…");
            try
            {
                var progress = new Progress<string>(session.Report);
                // A null folder looks for the files beside each photo.
                plan = await Task.Run(() => session.Tool.PlanSidecarImportAsync(targets, directory!, missingOnly, progress));
                // Only notes are shown on import, since no files are written at this stage.
                ShowResults([], plan.Notes);
                status.Text = plan.Files.Count == 0
                    ? "No details to bring in. See the notes for each photo."
                    : $"Found details for {plan.Files.Count:N0} photos. Review them before saving.";
            }
            finally { Finish(); }
            // Finish has already cleared the session's busy flag, which ShowAsync requires. With
            // no planned files there is nothing to review.
            if (plan.Files.Count == 0) return;
            // During the review, the window stays locked by its own working flag and disabled
            // buttons, without holding the session busy.
            working = true; import.IsEnabled = export.IsEnabled = false; var applied = false;
            // The title carries the photo count, for example "Details from photo-info files · 3
            // photos".
            try { applied = await MetadataWorkflowPreview.ShowAsync(this, session, plan.Files, $"Details from photo-info files · {plan.Files.Count} photos"); }
            finally { working = false; import.IsEnabled = export.IsEnabled = true; }
            // Setting DialogResult closes a window shown with ShowDialog and tells its opener that
            // details were applied.
            if (applied) DialogResult = true;
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
}
