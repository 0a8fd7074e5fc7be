/*
 * Builds a dialog that turns the user's choice of date source into DateRepairOptions for the
 * selected photos. The mode list decides which input panels are shown and how the "only missing"
 * box is set. A summary line is rebuilt from the field checkboxes and the exact-entry box whenever
 * they change. Clicking review validates the inputs and builds the changes with
 * PhotoDateRepair.Build. It then opens MetadataWorkflowPreview and closes this window only if that
 * preview reports true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class DateRepairWindow : Window
{
    /// <summary>
    /// targets must hold at least one photo, because the first entry supplies the preview, caption
    /// and default date; an empty list fails on the first index.
    /// </summary>
    public DateRepairWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets)
    {
        Title = "Fix photo dates · Photo Time Fixer";
        Width = 850; Height = 730; MinHeight = 550; MinWidth = 700; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Fix the dates saved in your photos.", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(ToolUi.Note($"{targets.Count:N0} selected photos · fill in missing dates or correct a date that was set incorrectly."));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

        // Docked to the bottom before the body is added, so the button stays visible while the
        // body scrolls.
        review = new Button { Content = "Review date changes →", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0,18,0,0), HorizontalAlignment=System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(review, Dock.Bottom); root.Children.Add(review);

        var body = new StackPanel();
        var side = new StackPanel{Width=220,Margin=new Thickness(20,0,0,0)};
        var sideScroll=new ScrollViewer{Content=side,Width=255,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; DockPanel.SetDock(sideScroll, Dock.Right); root.Children.Add(sideScroll);
        var preview = new ImagePreview { Photo = targets[0], Height = 180 };
        side.Children.Add(preview);
        side.Children.Add(ToolUi.Note(targets[0].FileName + "\n" + targets[0].CaptureText));
        side.Children.Add(ToolUi.Note("The date a file was created or changed can be different from the date the photo was taken."));
        status = ToolUi.Note("Your original photos stay unchanged until you apply the reviewed changes.");
        side.Children.Add(status);

        ToolUi.Label(body, "Where should the correct date come from?");
        // The item order is part of the contract: the index is cast to DateRepairMode and checked
        // as 3, 4 and 5 below, so reordering these strings changes which repair runs.
        mode = new ComboBox
        {
            ItemsSource = new[]
            {
                "Use the date in each filename",
                "Use the date each file was last changed",
                "Use the date each file was created",
                "Choose a new date, keep the time of day",
                "Give photos dates in filename order",
                "Copy another date saved inside the photo"
            },
            SelectedIndex = 0
        };
        AutomationProperties.SetName(mode, "Date repair method");
        body.Children.Add(mode);
        hint = ToolUi.Note("For filenames containing a full date and time, such as IMG_20260718_143025.jpg. Photos without one clear date and time are skipped.");
        body.Children.Add(hint);
        // The mode-specific panels start collapsed to match index 0. The SelectionChanged handler
        // is attached later and does not run for the initial selection.
        startPanel = new StackPanel { Visibility = Visibility.Collapsed };
        body.Children.Add(startPanel);
        // The default for the date picker, the time box and the exact field: the first photo's
        // local capture time, or midnight today when it has none.
        var first = targets[0].Capture?.Local ?? DateTime.Today;
        ToolUi.Label(startPanel, "New date");
        date = new DatePicker
        {
            SelectedDate = first.Date,
            SelectedDateFormat = DatePickerFormat.Long,
            Padding = new Thickness(8),
            MinHeight = 36
        };
        AutomationProperties.SetName(date, "New photo date");
        startPanel.Children.Add(date);
        timePanel = new StackPanel { Visibility = Visibility.Collapsed };
        startPanel.Children.Add(timePanel);
        // Formatted with the invariant culture as HH:mm:ss so it round-trips through the invariant
        // TimeSpan.TryParse in the review handler.
        time = ToolUi.Field(timePanel, "Time of the first photo · 24-hour clock", first.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        intervalPanel = new StackPanel { Visibility = Visibility.Collapsed };
        body.Children.Add(intervalPanel);
        interval = ToolUi.Field(intervalPanel, "Seconds between photos", "1");
        sourcePanel = new StackPanel { Visibility = Visibility.Collapsed };
        body.Children.Add(sourcePanel);
        ToolUi.Label(sourcePanel, "Date to copy from");
        // Offers only time fields, sorted by label, with one composite original-time field
        // preselected; its Key is what gets passed on.
        source = new ComboBox{ItemsSource=FieldCatalog.All.Where(f=>f.IsTime).OrderBy(f=>f.Label).ToList(),DisplayMemberPath="Label",SelectedItem=FieldCatalog.Find("Composite:SubSecDateTimeOriginal")};
        AutomationProperties.SetName(source, "Date to copy from");
        sourcePanel.Children.Add(source);
        missing = new CheckBox { Content = "Only fill in dates that are missing", IsChecked = true };
        body.Children.Add(missing);
        activeOptions = ToolUi.Note("");
        body.Children.Add(activeOptions);

        var advanced = new StackPanel();
        ToolUi.Label(advanced, "Which dates should change?");
        var labels = new[] { "Date taken", "Date recorded digitally", "Date last edited" };
        fields = new List<CheckBox>();
        for (int i = 0; i < 3; i++)
        {
            // Each box's Tag carries the field key that is sent to the repair, and only the first
            // field starts checked. The loop reads three entries from
            // CameraSyncPlanner.TimeFields.
            var c = new CheckBox { Content = labels[i], Tag = CameraSyncPlanner.TimeFields[i], IsChecked = i == 0 };
            fields.Add(c); advanced.Children.Add(c);
        }
        precise = new CheckBox { Content = "Enter an exact date, time and time zone", IsChecked = false };
        advanced.Children.Add(precise);
        start = ToolUi.Field(advanced, "Exact date and time · advanced", first.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture));
        start.IsEnabled = false;
        advanced.Children.Add(ToolUi.Note("Used only when choosing a new date or starting an ordered set. Format: 2026:07:18 14:30:00, optionally with fractions of a second and a time zone such as −07:00."));
        // Exact entry and the picker inputs exclude each other: checking it disables date and time
        // and enables the free-text start field, and unchecking reverses this.
        precise.Checked += (_, _) => { date.IsEnabled = time.IsEnabled = false; start.IsEnabled = true; };
        precise.Unchecked += (_, _) => { date.IsEnabled = time.IsEnabled = true; start.IsEnabled = false; };
        body.Children.Add(ToolUi.MoreOptions("More date options", advanced));
        foreach (var c in fields) { c.Checked += (_,_)=>UpdateActiveOptions(); c.Unchecked += (_,_)=>UpdateActiveOptions(); }
        precise.Checked += (_,_)=>UpdateActiveOptions(); precise.Unchecked += (_,_)=>UpdateActiveOptions(); start.TextChanged += (_,_)=>UpdateActiveOptions();
        // Run once by hand because the handlers above do not fire for the initial checkbox states.
        UpdateActiveOptions();
        mode.SelectionChanged += (_, _) =>
        {
            // Mode 3 shows only the date, so each photo keeps its own time of day. Mode 4 also
            // shows the start time and interval. Mode 5 shows the source field list.
            startPanel.Visibility = mode.SelectedIndex is 3 or 4 ? Visibility.Visible : Visibility.Collapsed;
            timePanel.Visibility = intervalPanel.Visibility = mode.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
            sourcePanel.Visibility = mode.SelectedIndex == 5 ? Visibility.Visible : Visibility.Collapsed;
            missing.IsEnabled = mode.SelectedIndex != 3;
            // Modes 3 and 4 clear the box, and mode 3 also locks it. Every other mode re-checks it
            // on each change, overriding the user's earlier choice.
            missing.IsChecked = mode.SelectedIndex is not (3 or 4);
            hint.Text = mode.SelectedIndex switch
            {
                0 => "For filenames containing a full date and time, such as IMG_20260718_143025.jpg. Photos without one clear date and time are skipped.",
                3 => "Each photo keeps its time of day and saved time zone. Only the calendar date changes. Photos with no saved time are skipped.",
                4 => "Photos are arranged alphabetically by filename. Start at the date and time below, then add the same number of seconds for each photo.",
                _ => "Photos with no date to copy are skipped. A saved time zone is carried across when available."
            };
            UpdateActiveOptions();
        };
        review.Click += async (_, _) =>
        {
            try
            {
                // Stays null for modes 0, 1, 2 and 5, which take dates from the files themselves.
                PhotoTime? absolute = null;
                if (mode.SelectedIndex is 3 or 4)
                {
                    if (precise.IsChecked == true)
                    {
                        // Turns the typographic minus used in the displayed example into an ASCII
                        // hyphen so an offset typed that way can parse.
                        if (!MetadataReader.TryParse(start.Text.Replace('−', '-'), out absolute)) throw new ArgumentException("Enter a complete date and time in the displayed format.");
                    }
                    else
                    {
                        if (date.SelectedDate is not DateTime selectedDate) throw new ArgumentException("Choose the new date first.");
                        // Mode 3 keeps midnight here because the time box is hidden; only mode 4
                        // adds a parsed time. For example, 14:30:25 gives the chosen day at
                        // 14:30:25 with no time zone.
                        TimeSpan selectedTime = TimeSpan.Zero;
                        // Rejects values outside one day that TimeSpan still parses, such as
                        // "1.02:00:00", which is 26 hours.
                        if (mode.SelectedIndex == 4 && (!TimeSpan.TryParse(time.Text, CultureInfo.InvariantCulture, out selectedTime) || selectedTime < TimeSpan.Zero || selectedTime >= TimeSpan.FromDays(1)))
                            throw new ArgumentException("Enter a time between 00:00:00 and 23:59:59, using the 24-hour clock.");
                        absolute = new PhotoTime(selectedDate.Date + selectedTime, null);
                    }
                }
                decimal spacing = 1;
                // Parsed only for mode 4; other modes pass 1. Float style with the invariant
                // culture accepts "0.5" or "1e1" but not a comma decimal.
                if (mode.SelectedIndex == 4 && !decimal.TryParse(interval.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out spacing)) throw new ArgumentException("Enter a numeric interval in seconds.");
                // Passes an empty key when no source field is selected.
                var options = new DateRepairOptions((DateRepairMode)mode.SelectedIndex, fields.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToArray(), missing.IsChecked == true, absolute, spacing, (source.SelectedItem as MetadataField)?.Key ?? "");
                var result = PhotoDateRepair.Build(targets, options);
                // Lists at most the first six skipped entries so the side panel stays short.
                status.Text = $"{result.Files.Count} photos prepared, {result.Skipped.Count} skipped.\n" + string.Join("\n", result.Skipped.Take(6));
                // Disabled while the preview is open so a second click cannot start another build.
                // The finally block re-enables it after success, cancel or a validation error.
                review.IsEnabled = false;
                // Closes only when the preview returns true; otherwise the user can adjust the
                // options and review again.
                if (await MetadataWorkflowPreview.ShowAsync(this, session, result.Files, "Fix photo dates · " + targets.Count + " photos")) Close();
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { review.IsEnabled = true; }
        };

        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
    /// <summary>
    /// Declared null-forgiving because the constructor assigns every one of them before any handler
    /// can run.
    /// </summary>
    DatePicker date=null!; TextBox time=null!,start=null!; List<CheckBox> fields=null!; TextBlock activeOptions=null!; CheckBox precise=null!; ComboBox mode=null!; StackPanel startPanel=null!,timePanel=null!,intervalPanel=null!,sourcePanel=null!; CheckBox missing=null!; TextBlock hint=null!;
    TextBox interval=null!; ComboBox source=null!; TextBlock status=null!; Button review=null!;

    /// <summary>
    /// Refreshes the summary line from the checked field labels. It is called from several
    /// handlers, so it only reads controls that are already assigned.
    /// </summary>
    void UpdateActiveOptions()
    {
        string[] active = fields.Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToArray();
        activeOptions.Text = "Will update: " + (active.Length == 0 ? "no dates selected" : string.Join(", ", active)) + ".";
        // The exact text is appended only when it will be used, that is, with exact entry on in
        // mode 3 or 4.
        if (precise.IsChecked == true && mode.SelectedIndex is >= 3 and <= 4) activeOptions.Text += " Exact date entry: " + start.Text + ".";
    }
}
