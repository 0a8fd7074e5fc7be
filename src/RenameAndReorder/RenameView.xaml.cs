/*
 * Builds a rename preview for the photos held by a shared LibrarySession and applies, undoes or
 * recovers rename batches through a RenameService. When the session raises Changed, the view
 * rebuilds its photo list and preview. Edits to the options are debounced by a timer before
 * RefreshPreview turns the controls into a RenameOptions and a RenamePlan. The stored plan is what
 * the Rename button applies. RunOperation marks both the view and the session busy, runs the work
 * on a worker thread, reloads the session with the resulting paths and restores the controls.
 * Options are saved as JSON in the app data directory and read back when the view is built.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfDispatcher = System.Windows.Threading.Dispatcher;

namespace RenameAndReorder;

public partial class RenameView
{
    /// <summary>
    /// BeginInvoke queues each report on the UI dispatcher without waiting, so a worker started
    /// with Task.Run can report status without blocking and without touching controls from its own
    /// thread.
    /// </summary>
    private sealed class DispatcherProgress : IProgress<string>
    {
        private readonly WpfDispatcher dispatcher;
        private readonly Action<string> action;

        public DispatcherProgress(WpfDispatcher dispatcher, Action<string> action)
        {
            this.dispatcher = dispatcher;
            this.action = action;
        }

        public void Report(string value) => dispatcher.BeginInvoke(() => action(value));
    }

    /// <summary>
    /// Only the labels change; keys are copied unchanged, so options and saved preferences still
    /// match fields by Key. Any key not listed keeps its standard label.
    /// </summary>
    private static readonly Core.SortField[] FriendlySortFields = Core.SortField.Standard.Select(field =>
    {
        string label = field.Key switch
        {
            "capture" => "Date taken",
            "digitized" => "Date stored by the camera",
            "modified" => "Photo's saved change date",
            "gps" => "GPS date and time",
            "fileCreated" => "File creation date",
            "fileModified" => "File last changed",
            "filename" => "Original file name",
            "camera" => "Camera, then date taken",
            _ => field.Label
        };
        return new Core.SortField(field.Key, label);
    }).ToArray();

    /// <summary>
    /// StyleBox.SelectedIndex is used as an index into this array, so the order of its items lines
    /// up with this order. Math.Max(0, …) turns no selection (-1) into Suffix.
    /// </summary>
    private static readonly Core.NumberStyle[] Styles = [Core.NumberStyle.Suffix, Core.NumberStyle.SequenceOnly, Core.NumberStyle.Custom];

    /// <summary>
    /// Input to the planner, rebuilt from session.Assets whenever the session changes or an
    /// operation finishes.
    /// </summary>
    private readonly List<Core.Photo> photos = [];
    private readonly Core.RenameService renamer = new(App.DataDirectory);
    private readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
    private readonly SemaphoreSlim importGate = new(1, 1);
    /// <summary>
    /// The last plan built by RefreshPreview, read by UpdateActions and RenameClick. When options
    /// are invalid it holds no rows and only the error message.
    /// </summary>
    private Core.RenamePlan? plan;
    /// <summary>
    /// Stays false while InitializeComponent and LoadPreferences set control values, so the change
    /// handlers they trigger neither schedule previews nor update actions.
    /// </summary>
    private bool ready;
    private bool busy;
    private int skippedImports;
    private readonly LibrarySession session;

    private string PreferencePath => Path.Combine(App.DataDirectory, "preferences.json");

    public bool IsBusy => busy;

    /// <summary>
    /// Preferences are loaded before ready is set, so restoring the controls does not start the
    /// preview timer. LoadSession then builds the first real preview.
    /// </summary>
    public RenameView(LibrarySession session)
    {
        this.session = session;
        InitializeComponent();
        SortBox.ItemsSource = FriendlySortFields;
        SortBox.SelectedIndex = 0;
        LoadPreferences();
        previewTimer.Tick += (_, _) =>
        {
            previewTimer.Stop();
            RefreshPreview();
        };
        session.Changed += (_, _) => LoadSession();
        session.StateChanged += (_, _) => { if (ready) UpdateActions(); };
        ready = true;
        LoadSession();
        RefreshPreview();
        // A pending journal from an earlier interrupted run keeps Rename disabled in UpdateActions
        // until Recover completes.
        if (renamer.HasPending)
        {
            StatusText.Text = "An interrupted rename needs recovery.";
            StatusSubtext.Text = "Use Recover to safely finish recovery before starting another batch.";
        }
    }

    private void LoadSession()
    {
        photos.Clear();
        photos.AddRange(session.Assets.Select(p => p.ToPhoto()));
        UpdateSortFields();
        RefreshPreview();
    }

    public Task AddPathsAsync(IEnumerable<string> paths) => session.AddPathsAsync(paths);

    /// <summary>
    /// Adds one field for each distinct "tag:" time key found on any photo, labelled without the
    /// prefix, so "tag:Event" appears as "Event". The current selection is kept by key, with the
    /// first field as the fallback.
    /// </summary>
    private void UpdateSortFields()
    {
        var selectedKey = (SortBox.SelectedItem as Core.SortField)?.Key ?? "capture";
        var generated = photos.SelectMany(p => p.Times.Keys).Where(k => k.StartsWith("tag:", StringComparison.Ordinal))
            .Distinct().OrderBy(k => k).Select(k => new Core.SortField(k, k[4..]));
        var all = FriendlySortFields.Concat(generated).ToList();
        SortBox.ItemsSource = all;
        SortBox.SelectedItem = all.FirstOrDefault(f => f.Key == selectedKey) ?? all[0];
    }

    /// <summary>
    /// Throws ArgumentException for invalid input. RefreshPreview shows the message, and
    /// SavePreferences swallows it so invalid options are not written.
    /// </summary>
    private Core.RenameOptions ReadOptions()
    {
        if (!long.TryParse(StartBox.Text, out var start) || !long.TryParse(StepBox.Text, out var step) ||
            !int.TryParse(DigitsBox.Text, out var digits))
            throw new ArgumentException("Start at, count by, and digits must be whole numbers. Open Numbering options to change them.");

        var timezone = TimeSpan.Zero;
        if (NormalizeBox.IsChecked == true)
        {
            var text = OffsetBox.Text.Trim();
            // Requires a sign plus two-digit hours and minutes. For "-07:00", the text after the
            // sign parses to 7 hours and is then negated to -7 hours. "+14:30" fails the 14-hour
            // check, and minutes such as 75 fail TryParseExact.
            if (!Regex.IsMatch(text, @"^[+-]\d{2}:\d{2}$") ||
                !TimeSpan.TryParseExact(text[1..], "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out timezone) ||
                timezone > TimeSpan.FromHours(14))
                throw new ArgumentException("Enter a time zone between -14:00 and +14:00, for example -07:00. Open More sorting options to change it.");
            if (text[0] == '-') timezone = -timezone;
        }

        return new Core.RenameOptions
        {
            BaseName = BaseNameBox.Text.Trim(),
            Style = Styles[Math.Max(0, StyleBox.SelectedIndex)],
            Start = start,
            Step = step,
            Digits = digits,
            Separator = new[] { "_", "-", " ", "" }[Math.Max(0, SeparatorBox.SelectedIndex)],
            Template = TemplateBox.Text,
            SortKey = (SortBox.SelectedItem as Core.SortField)?.Key ?? "capture",
            Descending = DirectionBox.SelectedIndex == 1,
            GroupByCamera = GroupCameraBox.IsChecked == true,
            MissingTime = (Core.MissingTimePolicy)Math.Max(0, MissingBox.SelectedIndex),
            NormalizeOffsets = NormalizeBox.IsChecked == true,
            AssumedOffset = timezone
        };
    }

    /// <summary>
    /// Any ArgumentException from reading options or building the plan becomes an error-only plan,
    /// so the grid and summaries below always have a plan to show.
    /// </summary>
    private void RefreshPreview()
    {
        Core.RenameOptions? options = null;
        try
        {
            options = ReadOptions();
            plan = Core.RenamePlanner.Build(photos, options);
        }
        catch (ArgumentException exception) { plan = new Core.RenamePlan([], [exception.Message]); }

        PreviewGrid.ItemsSource = plan.Rows;
        // The template editor appears only when the Custom style is chosen.
        TemplatePanel.Visibility = Styles[Math.Max(0, StyleBox.SelectedIndex)] == Core.NumberStyle.Custom ? Visibility.Visible : Visibility.Collapsed;
        var changes = plan.Rows.Count(r => r.Changes);
        var missing = plan.Rows.Count(r => r.Missing);
        var excluded = plan.Rows.Count(r => r.Excluded);
        CountText.Text = photos.Count == 0 ? "" : $"{FormatCount(photos.Count, "image")} · {changes:N0} to rename";
        EmptyPanel.Visibility = photos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NumberingSummary.Text = options == null ? "" :
            $"Numbers start at {options.Start:N0}, count by {options.Step:N0}, and use at least {FormatCount(options.Digits, "digit")}.";
        // The example uses the first row that is not excluded, because excluded rows keep their
        // original names.
        var example = plan.Rows.FirstOrDefault(r => !r.Excluded);
        ExampleText.Text = example == null ? "" : $"Example: {example.OriginalName} → {example.NewName}";
        // File-name sorting is described as A to Z or Z to A and leaves out the missing-date
        // sentence. Other keys read as oldest or newest first.
        SortingSummary.Text = options == null ? "" :
            $"Order: {(SortBox.SelectedItem as Core.SortField)?.Label ?? "Date taken"}, " +
            (options.SortKey == "filename" ? (options.Descending ? "Z to A" : "A to Z") : options.Descending ? "newest first" : "oldest first") +
            (options.GroupByCamera ? ", grouped by camera." : ".") +
            (options.SortKey == "filename" ? "" : options.MissingTime switch
            {
                Core.MissingTimePolicy.FileModified => " Images without this date use the file's last change date.",
                Core.MissingTimePolicy.Exclude => " Images without this date keep their names.",
                _ => " Images without this date go at the end."
            });
        // Shows one note, in order of priority: first error (with three errors it adds "(2 more
        // problems to fix.)"), then excluded images, then images placed at the end, then the case
        // where nothing changes.
        PreviewNote.Text = plan.Errors.Count > 0
            ? plan.Errors[0] + (plan.Errors.Count > 1 ? $" ({plan.Errors.Count - 1:N0} more problems to fix.)" : "")
            : excluded > 0 ? $"{FormatCount(excluded, "image")} without this date will keep {(excluded == 1 ? "its name" : "their names")}."
            : missing > 0 ? $"{FormatCount(missing, "image")} without this date {(missing == 1 ? "is" : "are")} placed at the end."
            : photos.Count > 0 && changes == 0 ? "Every image already has its new name." : "";
        UpdateActions();
    }

    /// <summary>
    /// Rename is disabled at once so a stale plan cannot be applied while the timer runs.
    /// Restarting the timer means a burst of edits rebuilds the preview only once, after 160 ms of
    /// quiet.
    /// </summary>
    private void OptionsChanged(object sender, RoutedEventArgs e)
    {
        if (!ready || busy) return;
        RenameButton.IsEnabled = false;
        previewTimer.Stop();
        previewTimer.Start();
    }
    private void UpdateActions()
    {
        // Rename needs all of these: the view and the session idle, no pending journal, and a plan
        // that can apply.
        RenameButton.IsEnabled = !busy && !session.IsBusy && !renamer.HasPending && plan?.CanApply == true;
        RenameButton.Content = plan?.CanApply != true ? "Rename images  →" :
            $"Rename {plan.Rows.Count(r => r.Changes):N0} images  →";
        // Any exception from CanUndo just disables Undo.
        try { UndoButton.IsEnabled = !busy && !session.IsBusy && renamer.CanUndo; }
        catch { UndoButton.IsEnabled = false; }
        RecoverButton.Visibility = renamer.HasPending ? Visibility.Visible : Visibility.Collapsed;
        RecoverButton.IsEnabled = !busy && !session.IsBusy;
        RemoveButton.IsEnabled = !busy && !session.IsBusy && PreviewGrid.SelectedItems.Count > 0;
        ClearButton.IsEnabled = !busy && !session.IsBusy && photos.Count > 0;
    }

    /// <summary>
    /// The flag is mirrored into the session so its other users see the operation. StatusText
    /// changes only when a message is given.
    /// </summary>
    private void SetBusy(bool value, string? message = null)
    {
        busy = value;
        session.SetBusy(value);
        OptionsPanel.IsEnabled = AddButton.IsEnabled = FolderButton.IsEnabled = !value;
        BusyBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (message != null) StatusText.Text = message;
        UpdateActions();
    }

    private async void AddClick(object sender, RoutedEventArgs e)
    {
        // Each known extension becomes a wildcard, so ".jpg" becomes "*.jpg" in the Images filter.
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Choose images to rename",
            Filter = "Images|" + string.Join(';', Core.MetadataReader.Extensions.Select(ext => "*" + ext)) + "|All files|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) await AddPathsAsync(dialog.FileNames);
    }

    private async void FolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Multiselect = true, Title = "Add images from a folder (including subfolders)" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) await AddPathsAsync(dialog.FolderNames);
    }

    private async void FilesDropped(object sender, DragEventArgs e)
    {
        // Drops are ignored while busy. The event is marked handled only when it carries a file
        // list.
        if (busy || session.IsBusy) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        await AddPathsAsync(paths);
    }

    private void RemoveClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy) return;
        // Paths are compared without regard to case when removing the selected rows.
        var selected = PreviewGrid.SelectedItems.Cast<Core.RenameRow>().Select(r => r.Photo.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        session.Remove(selected);
    }

    private void ClearClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy) return;
        session.Clear();
        skippedImports = 0;
    }

    private async void RenameClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy) return;
        // The preview is rebuilt right away, so the plan matches the controls even if a debounced
        // refresh was still pending.
        previewTimer.Stop(); RefreshPreview();
        if (plan?.CanApply != true || renamer.HasPending) return;
        SavePreferences();
        // Copied to a local because later refreshes replace the plan field while the worker is
        // still running.
        var currentPlan = plan;
        // Excluded rows keep their original path and the rest move to TargetPath. These are the
        // paths the session reloads afterwards.
        var allTargets = currentPlan!.Rows.Select(r => r.Excluded ? r.Photo.Path : r.TargetPath).ToArray();
        // Manual camera assignments are keyed by each photo's path after the rename, so the reload
        // can attach them to the new names.
        var renamedGroups = currentPlan.Rows.Where(r => r.Photo.ManualCameraId != null)
            .ToDictionary(r => r.Excluded ? r.Photo.Path : r.TargetPath, r => r.Photo.ManualCameraId!, StringComparer.OrdinalIgnoreCase);
        await RunOperation(() => { renamer.Apply(currentPlan!, Progress()); return allTargets; }, "Renaming images…",
            "Rename complete. You can undo this batch.", renamedGroups);
    }

    private async void UndoClick(object sender, RoutedEventArgs e)
    {
        await RunOperation(() => renamer.Undo(Progress()), "Restoring original names…", "Original names restored.", null);
    }

    private async void RecoverClick(object sender, RoutedEventArgs e)
    {
        await RunOperation(() => renamer.Recover(Progress()), "Recovering the interrupted rename…",
            "Recovery complete. Review the files before continuing.", null);
    }

    /// <summary>
    /// Each operation gets a new reporter that writes progress into StatusText on the UI thread.
    /// </summary>
    private IProgress<string> Progress() => new DispatcherProgress(Dispatcher, message => StatusText.Text = message);

    private async Task RunOperation(Func<IReadOnlyList<string>> operation, string working, string success,
        IReadOnlyDictionary<string, string>? renamedGroups = null)
    {
        // A photo edit that still needs recovery blocks every filename operation until it is
        // resolved elsewhere.
        if (session.IsBusy) return;
        if (session.Transactions.NeedsRecovery)
        {
            MessageBox.Show(Window.GetWindow(this), "Recover the interrupted photo edit in History & restore before changing filenames.", "Recovery needed");
            return;
        }
        SetBusy(true, working);
        try
        {
            var changed = await Task.Run(operation);
            // The returned paths are joined with the current asset paths before reloading.
            await session.ReloadAsync(changed.Concat(session.Assets.Select(p => p.Path)), renamedGroups);
            photos.Clear();
            photos.AddRange(session.Assets.Select(p => p.ToPhoto()));
            // Busy is cleared before RefreshPreview so UpdateActions sees the idle state when
            // enabling buttons.
            SetBusy(false);
            UpdateSortFields();
            RefreshPreview();
            StatusText.Text = success;
        }
        catch (Exception exception)
        {
            SetBusy(false);
            RefreshPreview();
            // The status depends on whether the failure left a journal pending, which is when
            // Recover is shown.
            StatusText.Text = renamer.HasPending
                ? "Recovery is needed. Your journal has been saved."
                : "No rename completed. Review the error.";
            MessageBox.Show(Window.GetWindow(this), exception.Message, "Photo Time Fixer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs after success as well. With no message, it only resets the controls and button
            // states again.
            SetBusy(false);
        }
    }

    private void PreviewSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        var row = PreviewGrid.SelectedItem as Core.RenameRow;
        // The preview asset is matched by exact path.
        RenamePhotoPreview.Photo = session.Assets.FirstOrDefault(p => p.Path == row?.Photo.Path);
        MetadataButton.IsEnabled = row != null;
        DetailTitle.Text = row?.Camera ?? "The details make the difference.";
        // Two time entries are left out of the count, with zero as the floor, so 5 entries read "3
        // saved dates and times". TrimEnd removes the trailing " · " when there is no warning.
        DetailText.Text = row == null ? "Select a photo to see its camera and saved dates." :
            $"{Math.Max(0, row.Photo.Times.Count - 2)} saved dates and times · {row.Photo.Warning}".TrimEnd(' ', '·');
        UpdateActions();
    }

    private void MetadataClick(object? sender, RoutedEventArgs e)
    {
        if (PreviewGrid.SelectedItem is Core.RenameRow row)
            new MetadataWindow(row.Photo) { Owner = Window.GetWindow(this) }.Show();
    }

    public void SaveState() => SavePreferences();

    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        // Closing is cancelled while an operation runs, so it cannot stop in the middle of a
        // rename.
        if (busy) { e.Cancel = true; StatusSubtext.Text = "Please wait for this operation to finish before closing."; return; }
        SavePreferences();
    }

        /// <summary>
        /// Any failure is ignored, including invalid options from ReadOptions, so the file written
        /// last is kept.
        /// </summary>
        private void SavePreferences()
    {
        try
        {
            Directory.CreateDirectory(App.DataDirectory);
            File.WriteAllText(PreferencePath, JsonSerializer.Serialize(ReadOptions()));
        }
        catch { }
    }

    /// <summary>
    /// Any failure leaves the controls at their designer defaults. The sort key is searched only
    /// among the standard fields, so a saved tag key falls back to the first field.
    /// </summary>
    private void LoadPreferences()
    {
        try
        {
            if (!File.Exists(PreferencePath)) return;
            var saved = JsonSerializer.Deserialize<Core.RenameOptions>(File.ReadAllText(PreferencePath));
            if (saved == null) return;
            BaseNameBox.Text = saved.BaseName;
            TemplateBox.Text = saved.Template;
            StartBox.Text = saved.Start.ToString();
            StepBox.Text = saved.Step.ToString();
            DigitsBox.Text = saved.Digits.ToString();
            StyleBox.SelectedIndex = Math.Max(0, Array.IndexOf(Styles, saved.Style));
            SeparatorBox.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "_", "-", " ", "" }, saved.Separator));
            SortBox.SelectedItem = FriendlySortFields.FirstOrDefault(s => s.Key == saved.SortKey) ?? FriendlySortFields[0];
            DirectionBox.SelectedIndex = saved.Descending ? 1 : 0;
            MissingBox.SelectedIndex = (int)saved.MissingTime;
            GroupCameraBox.IsChecked = saved.GroupByCamera;
            NormalizeBox.IsChecked = saved.NormalizeOffsets;
            // Duration gives the absolute value and the sign is added back, so -7 hours is written
            // as "-07:00", the format ReadOptions accepts.
            OffsetBox.Text = $"{(saved.AssumedOffset < TimeSpan.Zero ? "-" : "+")}{saved.AssumedOffset.Duration():hh\\:mm}";
        }
        catch { }
    }

    /// <summary>
    /// N0 adds the current culture's group separator and no decimals, and the word is plural except
    /// for exactly 1, for example "1 image" and "1,200 images".
    /// </summary>
    internal static string FormatCount(int n, string word) => $"{n:N0} {word}{(n == 1 ? "" : "s")}";
}
