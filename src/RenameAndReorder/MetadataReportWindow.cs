/*
 * Opens in one of two modes chosen by the compare flag. In compare mode, two combo boxes over the
 * same selected photos drive Refresh, which fills a grid from MetadataReports.Compare and
 * highlights the rows that differ. In report mode, SaveClick builds the report off the UI thread
 * and writes it in the chosen format. Both modes share the status line, and the working flag
 * blocks closing while a save runs. A save also marks the shared session busy, so other tools
 * wait.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Compares two selected photos, or saves a report of the selection as HTML, CSV or JSON.</summary>
public sealed class MetadataReportWindow : Window
{
    private readonly LibrarySession session;
    private readonly IReadOnlyList<PhotoAsset> targets;
    /// <summary>
    /// Both boxes list the same targets, shown by file name.
    /// </summary>
    private readonly ComboBox leftBox = new() { DisplayMemberPath = nameof(PhotoAsset.FileName), MaxDropDownHeight = 250 };
    private readonly ComboBox rightBox = new() { DisplayMemberPath = nameof(PhotoAsset.FileName), MaxDropDownHeight = 250 };
    private readonly CheckBox onlyDifferences = new() { Content = "Show only details that differ", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
    private readonly DataGrid rows = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, EnableRowVirtualization = true };
    /// <summary>
    /// The order of these entries sets the indices that SaveClick maps to file types.
    /// </summary>
    private readonly ComboBox format = new() { ItemsSource = new[] { "Printable page (HTML)", "Spreadsheet (CSV)", "Data file (JSON)" }, SelectedIndex = 0 };
    private readonly CheckBox hashes = new() { Content = "Add a file fingerprint (SHA-256) for each photo", Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 18, 0) };
    private readonly Button save = new() { Content = "Save report…", Padding = new Thickness(22, 11, 22, 11) };
    /// <summary>
    /// True only while SaveClick writes a report; it stops a second save and cancels closing.
    /// </summary>
    private bool working;

    public MetadataReportWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets, bool compare)
    {
        // Compare mode needs at least two photos so the second box can start on index 1.
        if (targets.Count < (compare ? 2 : 1)) throw new ArgumentException(compare ? "Select at least two photos to compare." : "Select at least one photo.");
        this.session = session;
        this.targets = targets;
        Title = (compare ? "Compare photos" : "Photo details report") + " · Photo Time Fixer";
        Width = compare ? 1150 : 820; Height = compare ? 800 : 600; MinWidth = 700; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        header.Children.Add(new TextBlock { Text = compare ? "See what is different." : "Keep a record of your photo details.", FontSize = 27, FontWeight = FontWeights.SemiBold });
        header.Children.Add(ToolUi.Note(compare
            ? $"{targets.Count:N0} selected photos · choose two of them. Details that differ are highlighted."
            : $"{targets.Count:N0} selected photos · save a printable page, or a spreadsheet or data file that \"Apply details from a report\" can read back."));
        // Header and footer are docked before the main content is added, because the DockPanel
        // lets its last child fill the remaining space.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        if (compare)
        {
            var choose = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            choose.ColumnDefinitions.Add(new ColumnDefinition());
            choose.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            choose.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (var (box, column, name) in new[] { (leftBox, 0, "First photo to compare"), (rightBox, 2, "Second photo to compare") })
            {
                var side = new StackPanel();
                box.ItemsSource = targets;
                AutomationProperties.SetName(box, name);
                side.Children.Add(box);
                var image = new ImagePreview { Height = 150, Margin = new Thickness(0, 10, 0, 0) };
                side.Children.Add(image);
                // Each box keeps its own preview in step with its selection, and any change reruns
                // Refresh for both sides.
                box.SelectionChanged += (_, _) => { image.Photo = box.SelectedItem as PhotoAsset; Refresh(); };
                Grid.SetColumn(side, column);
                choose.Children.Add(side);
            }
            var top = new StackPanel();
            top.Children.Add(choose);
            top.Children.Add(onlyDifferences);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            onlyDifferences.Checked += (_, _) => Refresh();
            onlyDifferences.Unchecked += (_, _) => Refresh();
            // Rows whose Different flag is true get a pale yellow background and semibold text.
            var difference = new Style(typeof(DataGridRow));
            var trigger = new DataTrigger { Binding = new Binding(nameof(MetadataComparisonRow.Different)), Value = true };
            trigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xC7))));
            trigger.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            difference.Triggers.Add(trigger);
            rows.RowStyle = difference;
            rows.Columns.Add(new DataGridTextColumn { Header = "GROUP", Binding = new Binding(nameof(MetadataComparisonRow.Group)), Width = 110 });
            // The DETAIL column shows the plain-language label, while TECHNICAL NAME binds the
            // same key without conversion.
            rows.Columns.Add(new DataGridTextColumn { Header = "DETAIL", Binding = new Binding(nameof(MetadataComparisonRow.Key)) { Converter = new PhotoDetailLabelConverter() }, Width = 200 });
            rows.Columns.Add(new DataGridTextColumn { Header = "FIRST PHOTO", Binding = new Binding(nameof(MetadataComparisonRow.Left)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            rows.Columns.Add(new DataGridTextColumn { Header = "SECOND PHOTO", Binding = new Binding(nameof(MetadataComparisonRow.Right)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            rows.Columns.Add(new DataGridTextColumn { Header = "TECHNICAL NAME", Binding = new Binding(nameof(MetadataComparisonRow.Key)), Width = 200 });
            AutomationProperties.SetName(rows, "Photo details compared");
            footer.Children.Add(status);
            root.Children.Add(rows);
            // Selecting last means the grid and its columns exist before Refresh runs. The first
            // selection returns early because the right box is still empty; the second fills the
            // grid.
            leftBox.SelectedIndex = 0;
            rightBox.SelectedIndex = 1;
        }
        else
        {
            save.Style = (Style)FindResource("PrimaryButton");
            save.Click += SaveClick;
            // The save button docks right first, so the status text takes the rest of the footer.
            DockPanel.SetDock(save, Dock.Right);
            footer.Children.Add(save);
            footer.Children.Add(status);
            var form = new StackPanel();
            ToolUi.Label(form, "What kind of report?");
            AutomationProperties.SetName(format, "Report format");
            form.Children.Add(format);
            form.Children.Add(ToolUi.Note("The printable page opens in your browser; use its Print command to save a PDF. Spreadsheet and data files keep exact values, so you can edit them and load the details back."));
            form.Children.Add(hashes);
            form.Children.Add(ToolUi.Note("A fingerprint shows later whether a photo file has changed. Each photo is read in full, which takes longer for large folders."));
            form.Children.Add(ToolUi.Note("Reports may contain locations, names and other private details. Folder locations are not included."));
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            content.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var side = ToolUi.SelectedPhotos(targets);
            Grid.SetColumn(side, 1);
            content.Children.Add(side);
            root.Children.Add(content);
            status.Text = "Your photos are only read. Nothing in them is changed.";
        }
        Content = root;
        Closing += (_, e) => { if (working) e.Cancel = true; };
    }

    private void Refresh()
    {
        // There is nothing to compare until both boxes hold a photo.
        if (leftBox.SelectedItem is not PhotoAsset left || rightBox.SelectedItem is not PhotoAsset right) return;
        var compared = MetadataReports.Compare(left, right);
        // The filter applies only to the grid; the count below uses every compared row.
        rows.ItemsSource = onlyDifferences.IsChecked == true ? compared.Where(r => r.Different).ToArray() : compared;
        var different = compared.Count(r => r.Different);
        // With 80 compared details of which 12 differ, the text reads "12 of 80 details differ…".
        // Picking the same photo on both sides replaces it with a prompt.
        status.Text = ReferenceEquals(left, right)
            ? "Choose two different photos to compare."
            : $"{different:N0} of {compared.Count:N0} details differ between {left.FileName} and {right.FileName}.";
    }

    private async void SaveClick(object sender, RoutedEventArgs e)
    {
        // Ignored while this window or any other tool keeps the session busy.
        if (working || session.IsBusy) return;
        // Index 1 is CSV, 2 is JSON, and anything else, including the default 0, is HTML.
        var (extension, filter) = format.SelectedIndex switch
        {
            1 => (".csv", "Spreadsheet (*.csv)|*.csv"),
            2 => (".json", "Data file (*.json)|*.json"),
            _ => (".html", "Web page (*.html)|*.html")
        };
        var dialog = new SaveFileDialog { Title = "Save the photo details report", Filter = filter, DefaultExt = extension, AddExtension = true, FileName = "Photo details report" + extension };
        // Cancelling the dialog returns before any busy state is set, so there is nothing to undo.
        if (dialog.ShowDialog(this) != true) return;
        working = true; save.IsEnabled = false;
        session.SetBusy(true, "Creating the photo details report…");
        // Created on the UI thread, so messages from the background work are posted back here and
        // go to both the window and the session status.
        var progress = new Progress<string>(message => { status.Text = message; session.Report(message); });
        // Any failure, whether building the report or writing the file, ends in the catch, which
        // shows its message. The finally then re-enables saving and hands the final status text,
        // success or error, to the session.
        try
        {
            // Control values are read now, on the UI thread, because WPF controls cannot be
            // touched from the Task.Run worker.
            var withHashes = hashes.IsChecked == true;
            var path = dialog.FileName;
            var index = format.SelectedIndex;
            await Task.Run(async () =>
            {
                // Hashing takes the async path with progress; otherwise Create builds the report
                // synchronously inside the worker.
                var report = withHashes ? await MetadataReports.CreateWithHashesAsync(targets, false, progress) : MetadataReports.Create(targets);
                var text = index switch { 1 => MetadataReports.ToCsv(report), 2 => MetadataReports.ToJson(report), _ => MetadataReports.ToHtml(report) };
                // A byte-order mark lets spreadsheet apps read the CSV as UTF-8; the report reader skips it.
                await File.WriteAllTextAsync(path, text, new UTF8Encoding(index == 1));
            });
            status.Text = $"Saved a report of {targets.Count:N0} photos to {path}.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { working = false; save.IsEnabled = true; session.SetBusy(false, status.Text); }
    }
}
