/*
 * Builds a WPF window entirely in code that prepares GPS metadata edits for the photos passed in,
 * either by applying one typed position or by matching photo times against a loaded GPX route. The
 * right-hand column previews one chosen photo, shows its saved coordinates and can open them on
 * OpenStreetMap. The left form switches between the manual panel and the route panel by the mode
 * combo box index. Text fields are parsed only when Review is pressed, through Number and
 * ParseOffset, whose ArgumentExceptions are caught and shown in the status line. The route loads
 * on a background task into the track field, and the loadingTrack flag keeps Review from using a
 * route that is still being read. Resulting FileEditPlan lists go to MetadataWorkflowPreview, and
 * the window closes only when that preview returns true.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Plain-language GPS tools for selected files.</summary>
public sealed class LocationWindow : Window
{
    private readonly ImagePreview image;
    private readonly ComboBox photoBox;
    private readonly TextBlock coordinates;
    private readonly Button map;
    /// <summary>
    /// Null until a GPX file parses; it is reset to null at the start of each load and on failure,
    /// so Review never matches against an earlier route after a later load fails.
    /// </summary>
    private GpxTrack? track;
    /// <summary>
    /// True only while a GPX parse is running; Review checks it before anything else.
    /// </summary>
    private bool loadingTrack;
    private readonly Button loadTrack;
    private readonly Button review;
    private readonly TextBlock trackNote;
    private readonly TextBlock activeOptions;
    private readonly ComboBox mode;
    private readonly TextBox altitude;
    private readonly TextBox adjustment;
    private readonly TextBox gap;
    private readonly StackPanel manual;
    private readonly StackPanel trackForm;
    private readonly TextBlock status;
    private readonly TextBox latitude;
    private readonly TextBox longitude;
    private readonly CheckBox keep;
    private readonly TextBox zone;

    /// <summary>
    /// The targets list must have at least one item, since targets[0] seeds both the preview and
    /// the prefilled coordinates; an empty list throws here.
    /// </summary>
    public LocationWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets)
    {
        Title = "Photo locations · Photo Time Fixer";
        Width = 910;
        Height = 760;
        MinWidth = 750;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "Put your photos on the map.",
            FontSize = 27,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(ToolUi.Note($"{targets.Count:N0} selected photos · add a location or follow a route recorded during your shoot."));
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        status = ToolUi.Note("You will review the changes before saving. Original files can be restored from the app's backups.");
        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The preview column is fixed at 250 pixels and the form column takes the remaining width.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });

        var preview = new StackPanel { Margin = new Thickness(22, 0, 0, 0) };
        var previewScroll = new ScrollViewer { Content = preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(previewScroll, 1);
        content.Children.Add(previewScroll);
        photoBox = new ComboBox { ItemsSource = targets, DisplayMemberPath = nameof(PhotoAsset.FileName), SelectedIndex = 0 };
        photoBox.SetValue(AutomationProperties.NameProperty, "Location preview photo");
        preview.Children.Add(photoBox);
        image = new ImagePreview { Height = 200, Photo = targets[0], Margin = new Thickness(0, 15, 0, 10) };
        preview.Children.Add(image);
        coordinates = ToolUi.Note("");
        preview.Children.Add(coordinates);
        map = new Button { Content = "View saved location on map" };
        preview.Children.Add(map);
        preview.Children.Add(ToolUi.Note("Opens OpenStreetMap in your browser and shares these coordinates with that website. No photo is uploaded."));
        photoBox.SelectionChanged += (_, _) => ShowSelectedPhoto();
        // SelectedIndex is set before the handler is attached, so no SelectionChanged reaches it
        // for the first photo; this call fills the coordinates text and the map button state.
        ShowSelectedPhoto();
        map.Click += (_, _) =>
        {
            // The button is enabled only for photos with a position, but the null check still
            // guards the click.
            var position = GeoPosition.FromPhoto((PhotoAsset)photoBox.SelectedItem);
            if (position is not null)
                // Invariant coordinates are valid in the URL.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://www.openstreetmap.org/?mlat={position.Latitude.ToString(CultureInfo.InvariantCulture)}&mlon={position.Longitude.ToString(CultureInfo.InvariantCulture)}#map=15/{position.Latitude.ToString(CultureInfo.InvariantCulture)}/{position.Longitude.ToString(CultureInfo.InvariantCulture)}") { UseShellExecute = true });
        };

        var form = new StackPanel();
        content.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        ToolUi.Label(form, "How would you like to add a location?");
        mode = new ComboBox
        {
            ItemsSource = new[] { "Use the same location for these photos", "Match photos to a recorded route (GPX)" },
            SelectedIndex = 0
        };
        mode.SetValue(AutomationProperties.NameProperty, "Location method");
        form.Children.Add(mode);
        manual = new StackPanel();
        form.Children.Add(manual);
        // Prefills the manual fields from the first photo only; they stay blank when it has no
        // valid coordinates.
        var existing = GeoPosition.FromPhoto(targets[0]);
        latitude = ToolUi.Field(manual, "Latitude · north + / south −", existing?.Latitude.ToString(CultureInfo.InvariantCulture) ?? "");
        longitude = ToolUi.Field(manual, "Longitude · east + / west −", existing?.Longitude.ToString(CultureInfo.InvariantCulture) ?? "");
        manual.Children.Add(ToolUi.Note("Paste latitude and longitude from your map. Use a minus sign for south or west. The same location is added to each photo that needs one."));
        var manualExtra = new StackPanel();
        altitude = ToolUi.Field(manualExtra, "Height above sea level · metres", "");
        manualExtra.Children.Add(ToolUi.Note("Optional. Leave blank to keep each photo's saved height. Coordinates use the standard WGS 84 map system."));
        manual.Children.Add(ToolUi.MoreOptions("More location options", manualExtra));
        trackForm = new StackPanel { Visibility = Visibility.Collapsed };
        form.Children.Add(trackForm);
        track = null;
        loadingTrack = false;
        // Created before the route button because the load handler enables and disables it; it is
        // placed in the footer further down.
        review = new Button { Content = "Review location changes →", Style = (Style)FindResource("PrimaryButton") };
        trackForm.Children.Add(ToolUi.Note("A GPX file is a route saved by a phone, camera or GPS recorder. Photo times are matched to points along that route."));
        loadTrack = new Button { Content = "Choose recorded route…", Margin = new Thickness(0, 15, 0, 0) };
        trackForm.Children.Add(loadTrack);
        trackNote = ToolUi.Note("No route selected.");
        trackForm.Children.Add(trackNote);
        loadTrack.Click += async (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "GPX tracks|*.gpx", Title = "Choose a GPS track" };
            // Cancelling the dialog returns before track is touched, so a previously loaded route
            // stays in use.
            if (dialog.ShowDialog(this) != true) return;
            var trackPath = dialog.FileName;
            track = null;
            loadingTrack = true;
            // The chained assignment disables both buttons until the parse finishes.
            loadTrack.IsEnabled = review.IsEnabled = false;
            trackNote.Text = "Reading " + Path.GetFileName(trackPath) + "…";
            try
            {
                // GPX files can be large; parse them off the UI thread.
                track = await Task.Run(() => GpxTrack.Load(trackPath));
                trackNote.Text = $"{track.Points.Count:N0} recorded locations · {Path.GetFileName(trackPath)}";
            }
            catch (Exception ex)
            {
                track = null;
                trackNote.Text = ex.Message;
            }
            finally
            {
                loadingTrack = false;
                // Runs after success and failure alike, so neither button stays disabled after a
                // bad file.
                loadTrack.IsEnabled = review.IsEnabled = true;
            }
        };
        zone = ToolUi.Field(trackForm, "Camera time zone if not saved · e.g. −07:00", "");
        trackForm.Children.Add(ToolUi.Note("Use the time zone from the shoot. Leave blank to skip photos whose time zone is unknown. A time zone already saved in a photo is kept."));
        var trackExtra = new StackPanel();
        adjustment = ToolUi.Field(trackExtra, "Camera clock correction · seconds", "0");
        gap = ToolUi.Field(trackExtra, "Skip route gaps longer than · minutes", "5");
        trackExtra.Children.Add(ToolUi.Note("Use + seconds if the camera clock was behind, or − if it was ahead. This helps match locations and does not change the date taken. Photos outside the recorded route or within long gaps are skipped."));
        trackForm.Children.Add(ToolUi.MoreOptions("More route options", trackExtra));
        keep = new CheckBox { Content = "Keep locations already saved in my photos", IsChecked = true, Margin = new Thickness(0, 15, 0, 18) };
        form.Children.Add(keep);
        activeOptions = ToolUi.Note("");
        form.Children.Add(activeOptions);

        // Keep the short summary current while fields change.
        altitude.TextChanged += (_, _) => ShowActiveSummary();
        adjustment.TextChanged += (_, _) => ShowActiveSummary();
        gap.TextChanged += (_, _) => ShowActiveSummary();
        // Two handlers share this event: this one refreshes the summary and the next one swaps
        // panels; each reads only SelectedIndex, so their order does not matter.
        mode.SelectionChanged += (_, _) => ShowActiveSummary();
        ShowActiveSummary();
        mode.SelectionChanged += (_, _) =>
        {
            // Index 0 shows the manual panel and index 1 the route panel, matching the two items
            // in the mode list.
            manual.Visibility = mode.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            trackForm.Visibility = mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        };

        review.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(review);
        review.Click += async (_, _) =>
        {
            // A click during a load would otherwise see track as null and report that no route was
            // chosen.
            if (loadingTrack)
            {
                status.Text = "Wait for the selected GPX track to finish loading.";
                return;
            }
            try
            {
                IReadOnlyList<FileEditPlan> plans;
                if (mode.SelectedIndex == 0)
                {
                    // A blank height becomes null rather than being parsed, so an empty altitude
                    // field never raises the number error.
                    var position = new GeoPosition(Number(latitude.Text), Number(longitude.Text), string.IsNullOrWhiteSpace(altitude.Text) ? null : Number(altitude.Text));
                    position.Validate();
                    // Leave existing coordinates alone when requested, while still filling photos missing them.
                    plans = targets
                        .Where(p => keep.IsChecked != true || GeoPosition.FromPhoto(p) is null)
                        .Select(p => new FileEditPlan(p.Path, position.Edits(p)))
                        .ToArray();
                    status.Text = $"{plans.Count} photos prepared; {targets.Count - plans.Count} existing locations kept.";
                }
                else
                {
                    if (track is null) throw new ArgumentException("Choose a GPX track first.");
                    // The zone may be null when blank; the correction is read as seconds and the
                    // gap as minutes, so the default "5" becomes five minutes. An indeterminate
                    // checkbox counts as not keeping.
                    var result = track.Plan(targets, ParseOffset(zone.Text), TimeSpan.FromSeconds(Number(adjustment.Text)), TimeSpan.FromMinutes(Number(gap.Text)), keep.IsChecked == true);
                    plans = result.Files;
                    // Lists at most eight unmatched files with their notes so the status line
                    // stays short.
                    status.Text = $"{plans.Count} matched; {targets.Count - plans.Count} skipped. " + string.Join(" · ", result.Matches.Where(m => m.Position is null).Select(m => Path.GetFileName(m.Path) + ": " + m.Note).Take(8));
                }
                // Disabled while the preview is open so a second click cannot open another one;
                // finally re-enables it whether the preview saves, is cancelled or throws.
                review.IsEnabled = false;
                if (await MetadataWorkflowPreview.ShowAsync(this, session, plans, "GPS location · " + targets.Count + " photos"))
                    Close();
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
            finally
            {
                review.IsEnabled = true;
            }
        };
        panel.Children.Add(content);
        Content = panel;
    }

    private void ShowSelectedPhoto()
    {
        image.Photo = (PhotoAsset)photoBox.SelectedItem;
        var position = GeoPosition.FromPhoto(image.Photo);
        // The "0.######" format shows up to six decimals and drops trailing zeros, so 47.5 appears
        // as "47.5".
        coordinates.Text = position is null
            ? "This photo has no valid saved coordinates."
            : "Saved latitude: " + position.Latitude.ToString("0.######", CultureInfo.InvariantCulture) + "\nSaved longitude: " + position.Longitude.ToString("0.######", CultureInfo.InvariantCulture);
        map.IsEnabled = position is not null;
    }

    /// <summary>Keep the visible option descriptions aligned with their parameters.</summary>
    private void ShowActiveSummary()
    {
        // Echoes the raw field text without parsing, so a value that Review will reject still
        // appears here as typed.
        activeOptions.Text = mode.SelectedIndex == 0
            ? (string.IsNullOrWhiteSpace(altitude.Text) ? "Saved heights will be kept." : "Height will be set to " + altitude.Text + " metres.")
            : $"Clock correction for matching: {adjustment.Text} seconds. Route gaps over {gap.Text} minutes will be skipped.";
    }

    /// <summary>Accepts only ordinary invariant-culture decimal input.</summary>
    private static double Number(string value)
    {
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
        // separators, so "47,5" fails; IsFinite also rejects "NaN" and "Infinity", which TryParse
        // accepts.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || !double.IsFinite(result))
            throw new ArgumentException("Enter a valid number using a decimal point.");
        return result;
    }

    /// <summary>Parses a ±HH:MM zone; blank means the zone is unknown.</summary>
    private static TimeSpan? ParseOffset(string value)
    {
        // Swaps the Unicode minus used in the field label for an ASCII hyphen so a value copied
        // from the example parses.
        value = value.Trim().Replace('−', '-');
        if (value.Length == 0) return null;
        // The sign is taken from the first character and then removed. For "−07:00" the sign is
        // −1, "07:00" parses to seven hours, and the result is −7 hours; 14:00 is accepted but
        // 14:01 throws.
        var sign = value.StartsWith('-') ? -1 : 1;
        if (!TimeSpan.TryParseExact(value.TrimStart('+', '-'), @"hh\:mm", CultureInfo.InvariantCulture, out var parsed) || parsed > TimeSpan.FromHours(14))
            throw new ArgumentException("Enter a UTC offset such as −07:00 or +05:30, within ±14:00.");
        return sign * parsed;
    }
}
