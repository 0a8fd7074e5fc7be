/*
 * Lets the user load a saved CSV or JSON photo details report, choose which catalogued details to
 * bring back, and review the proposed per-photo changes before handing them to the shared preview
 * workflow. Open reads the file with a size cap and strict UTF-8 decoding, then picks a parser by
 * file extension and fills the checkable field list. Each change to the checked fields calls
 * UpdateReview, which rebuilds the rows, plans and errors through MetadataReports.PrepareImport.
 * Preview passes those plans to MetadataWorkflowPreview and closes the window with a true result
 * once they are applied.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;
using RenameAndReorder.Core;

namespace RenameAndReorder;
public sealed class MetadataImportWindow : Window
{
	/// <summary>
	/// The cap is checked twice: against the file length before reading, and again while streaming
	/// in case the file grows in between.
	/// </summary>
	private const long MaxReportBytes = MetadataReports.MaximumImportBytes;
	private readonly LibrarySession session;
	private readonly IReadOnlyList<PhotoAsset> targets;
	/// <summary>
	/// Multiple selection lets each click toggle one item independently, and the item template's
	/// checkboxes mirror that selection.
	/// </summary>
	private readonly ListBox fields = new()
	{
		SelectionMode = SelectionMode.Multiple,
		MinHeight = 90,
		MaxHeight = 145
	};
	private readonly TextBlock summary = new()
	{
		TextWrapping = TextWrapping.Wrap,
		Margin = new Thickness(0, 8, 0, 8)
	};
	private readonly TextBlock status = new()
	{
		TextWrapping = TextWrapping.Wrap,
		Margin = new Thickness(0, 10, 0, 6)
	};
	private readonly Button preview = new()
	{
		Content = "Review changes →",
		Padding = new Thickness(18, 9, 18, 9),
		IsEnabled = false
	};
	private readonly DataGrid mapping = new()
	{
		AutoGenerateColumns = false,
		IsReadOnly = true,
		CanUserAddRows = false,
		HeadersVisibility = DataGridHeadersVisibility.Column,
		RowHeight = 38,
		EnableRowVirtualization = true
	};
	private readonly DockPanel root = new() { Margin = new Thickness(24) };
	/// <summary>
	/// Null until a report parses, and cleared at the start of every Open, so UpdateReview and
	/// Preview never act on a stale report.
	/// </summary>
	private MetadataReport? report;
	private MetadataImportReview? review;
	private readonly Grid choices = new() { Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
	/// <summary>
	/// True while the preview workflow is running; the Closing handler and Preview both check it to
	/// block closing the window and starting a second preview.
	/// </summary>
	private bool working;

	public MetadataImportWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets)
	{
		this.session = session;
		this.targets = targets;
		Title = "Load photo details · Photo Time Fixer";
		Width = 1100;
		Height = 800;
		MinWidth = 760;
		MinHeight = 600;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		var stack = new StackPanel();
		stack.Children.Add(new TextBlock { Text = "Load details from a saved report", FontSize = 27, FontWeight = FontWeights.SemiBold });
		stack.Children.Add(Caption($"{targets.Count:N0} selected photos · choose a report made by this app, then check the details you want to bring back."));
		var open = new Button { Content = "1  Choose a saved report…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
		open.Click += Open;
		stack.Children.Add(open);
		stack.Children.Add(summary);
		choices.ColumnDefinitions.Add(new ColumnDefinition());
		choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
		choices.Children.Add(fields);
		AutomationProperties.SetName(fields, "Check the photo details to load");
		var template = new FrameworkElementFactory(typeof(CheckBox));
		template.SetBinding(
			ContentControl.ContentProperty,
			new Binding(nameof(MetadataField.Key)) { Converter = new PhotoDetailLabelConverter() });
		template.SetBinding(ToolTipProperty, new Binding(nameof(MetadataField.Key)));
		template.SetValue(MarginProperty, new Thickness(5, 3, 5, 3));
		// Binds each checkbox two-way to its ListBoxItem.IsSelected, so ticking a box changes
		// SelectedItems and raises SelectionChanged; without this binding, the checkbox state
		// would have no effect on the review.
		template.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ListBoxItem.IsSelected)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1), Mode = BindingMode.TwoWay });
		fields.ItemTemplate = new DataTemplate { VisualTree = template };
		// Only the first target gets a thumbnail, and the check avoids indexing into an empty
		// selection.
		if (targets.Count > 0)
		{
			var image = new ImagePreview { Photo = targets[0], Height = 110, Margin = new Thickness(12, 0, 0, 0) };
			Grid.SetColumn(image, 1);
			choices.Children.Add(image);
		}
		stack.Children.Add(choices);
		fields.SelectionChanged += (_, _) => UpdateReview();
		DockPanel.SetDock(stack, Dock.Top);
		root.Children.Add(stack);
		var bottom = new StackPanel();
		var details = new StackPanel();
		details.Children.Add(Caption("Photos are matched by filename within your selection. A folder named inside a report is never used to choose another photo. Blank values are skipped and do not erase saved details."));
		details.Children.Add(Caption("Use an editable CSV or JSON report exported by Photo Time Fixer, no larger than 16 MB. Read-only or complex structured values cannot be loaded. Location coordinates are kept together so incomplete locations are never applied."));
		var technical = new CheckBox { Content = "Show technical field names" };
		details.Children.Add(technical);
		bottom.Children.Add(ToolUi.MoreOptions("Report format and matching details", details));
		var actions = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
		preview.Style = (Style)FindResource("PrimaryButton");
		DockPanel.SetDock(preview, Dock.Right);
		actions.Children.Add(preview);
		actions.Children.Add(new ScrollViewer { Content = status, MaxHeight = 85, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		bottom.Children.Add(actions);
		DockPanel.SetDock(bottom, Dock.Bottom);
		root.Children.Add(bottom);
		mapping.Columns.Add(Column("PHOTO", nameof(MetadataImportRow.FileName), 180));
		// DETAIL shows a friendly label from the converter, while the hidden TECHNICAL NAME column
		// shows the raw key.
		mapping.Columns.Add(new DataGridTextColumn { Header = "DETAIL", Binding = new Binding(nameof(MetadataImportRow.Key)) { Converter = new PhotoDetailLabelConverter() }, Width = 190 });
		mapping.Columns.Add(Column("CURRENT", nameof(MetadataImportRow.Before), 1, true));
		mapping.Columns.Add(Column("FROM REPORT", nameof(MetadataImportRow.After), 1, true));
		mapping.Columns.Add(Column("REVIEW", nameof(MetadataImportRow.Status), 205));
		var technicalColumn = Column("TECHNICAL NAME", nameof(MetadataImportRow.Key), 220);
		technicalColumn.Visibility = Visibility.Collapsed;
		mapping.Columns.Add(technicalColumn);
		technical.Checked += (_, _) => technicalColumn.Visibility = Visibility.Visible;
		technical.Unchecked += (_, _) => technicalColumn.Visibility = Visibility.Collapsed;
		root.Children.Add(mapping);
		Content = root;
		preview.Click += Preview;
		// Cancels closing while a preview is in progress, so the window is not torn down under the
		// awaited workflow.
		Closing += (_, e) => { if (working) e.Cancel = true; };
		summary.Text = "No report selected yet. Your photos will stay unchanged until you review and save the changes.";
	}

	private async void Open(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog
		{
			Title = "Choose a photo details report",
			Filter = "Photo details report (*.json;*.csv)|*.json;*.csv",
			CheckFileExists = true
		};
		if (dialog.ShowDialog(this) != true) return;
		// The reset happens only after a file is chosen, so cancelling the dialog keeps the
		// previous report. Because report is cleared before ItemsSource, the SelectionChanged this
		// may raise reaches UpdateReview and returns early.
		report = null;
		review = null;
		fields.ItemsSource = null;
		mapping.ItemsSource = null;
		preview.IsEnabled = false; choices.Visibility = Visibility.Collapsed;
		try
		{
			// Rejects an oversized file from its length alone, before any bytes are read.
			if (new FileInfo(dialog.FileName).Length > MaxReportBytes)
				throw new FormatException("Reports must be 16 MB or smaller.");
			var text = await ReadBoundedAsync(dialog.FileName);
			// ".csv" in any letter case selects the CSV parser; every other extension, including
			// ".json", goes to the JSON parser.
			report = Path.GetExtension(dialog.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
				? MetadataReports.ParseCsv(text)
				: MetadataReports.ParseJson(text);
			// Gathers every metadata key across all photos, collapses case-only duplicates, and
			// keeps only keys FieldCatalog.Find resolves, since OfType drops nulls. For example,
			// keys "Title", "title" and an unknown "Foo" give a single Title entry, and the list
			// is sorted by key.
			var importable = report.Photos
				.SelectMany(p => p.Metadata.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
				.Select(FieldCatalog.Find).OfType<MetadataField>().OrderBy(f => f.Key).ToArray();
			fields.ItemsSource = importable;
			choices.Visibility = Visibility.Visible;
			summary.Text = $"2  Check the details to load · {importable.Length:N0} available from {report.Photos.Count:N0} photos in this report.";
			status.Text = "Check a detail above to see the matching photos and proposed changes.";
		}
		catch (Exception ex) { summary.Text = "Report could not be loaded."; status.Text = ex.Message; }
	}

	private void UpdateReview()
	{
		// Selection can change before any report has loaded; there is nothing to review then.
		if (report == null) return;
		try
		{
			// The review is rebuilt from scratch on every selection change, using only the keys of
			// the currently checked fields.
			review = MetadataReports.PrepareImport(report, targets, fields.SelectedItems.Cast<MetadataField>().Select(f => f.Key));
			mapping.ItemsSource = review.Rows;
			preview.IsEnabled = review.CanPreview;
			// Errors take priority over plans, and at most twelve are listed: with 15 errors,
			// twelve lines follow and then "…and 3 more."
			status.Text = review.Errors.Count > 0
				? "Resolve these errors before importing:\n" + string.Join("\n", review.Errors.Take(12)) + (review.Errors.Count > 12 ? $"\n…and {review.Errors.Count - 12:N0} more." : "")
				: review.Plans.Count == 0
					? "No changes ready. Check the details to load. Empty or already-matching values are skipped."
					: $"Ready to review {review.Plans.Sum(p => p.Edits.Count):N0} changes across {review.Plans.Count:N0} selected photos. Nothing has been saved yet.";
		}
		catch (Exception ex) { review = null; preview.IsEnabled = false; status.Text = ex.Message; }
	}

	private async void Preview(object sender, RoutedEventArgs e)
	{
		// Guards against a stale or unpreviewable review and against a second click while a
		// preview is already running.
		if (review?.CanPreview != true || working) return;
		if (session.IsBusy) { status.Text = "Wait for the current workspace operation to finish."; return; }
		// Disabling the root stops field selection from rebuilding the review while its plans are
		// in use.
		working = true; root.IsEnabled = false; var applied = false;
		try
		{
			applied = await MetadataWorkflowPreview.ShowAsync(
				this, session, review.Plans,
				$"Load photo details · {review.Plans.Count} photos");
		}
		catch (Exception ex) { status.Text = ex.Message; }
		finally { working = false; root.IsEnabled = true; }
		// This runs after the finally block has cleared working; otherwise the Closing handler
		// would cancel the close that setting DialogResult triggers.
		if (applied) DialogResult = true;
	}

	/// <summary>
	/// Reads in 81920-byte chunks and throws as soon as the accumulated size plus the next chunk
	/// would exceed the cap, so an oversized file is never fully buffered.
	/// </summary>
	private static async Task<string> ReadBoundedAsync(string path)
	{
		using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
		using var output = new MemoryStream();
		var buffer = new byte[81920];
		int read;
		while ((read = await input.ReadAsync(buffer)) > 0)
		{
			if (output.Length + read > MaxReportBytes)
				throw new FormatException("Reports must be 16 MB or smaller.");
			await output.WriteAsync(buffer.AsMemory(0, read));
		}
		// The decoder throws on invalid UTF-8 instead of substituting characters, and Open shows
		// that error to the user. A leading byte-order mark survives GetString, so it is trimmed
		// here.
		return new UTF8Encoding(false, true).GetString(output.ToArray()).TrimStart('\uFEFF');
	}

	private static TextBlock Caption(string text) => new()
	{
		Text = text, TextWrapping = TextWrapping.Wrap, Opacity = .74, FontSize = 12,
		Margin = new Thickness(0, 8, 0, 0)
	};

	/// <summary>
	/// With star set, width is a proportional share, so CURRENT and FROM REPORT, at 1 each, split
	/// the leftover space equally; other columns use fixed pixels.
	/// </summary>
	private static DataGridTextColumn Column(string title, string property, double width, bool star = false) => new()
	{
		Header = title,
		Binding = new Binding(property),
		Width = new DataGridLength(width, star ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel)
	};
}
