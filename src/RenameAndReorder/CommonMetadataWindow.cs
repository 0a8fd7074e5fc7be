using System.Windows;
using System.Windows.Controls;
using RenameAndReorder.Core;
namespace RenameAndReorder;

public sealed class CommonMetadataWindow : Window
{
    /// <summary>
    /// Item in the rating combo: Label is what the user sees, and Value is the text that Read
    /// returns.
    /// </summary>
    private sealed record RatingChoice(string Label, string Value);

    private readonly IReadOnlyList<PhotoAsset> targets;
    /// <summary>
    /// Keyed by field id. Read returns the current text, or the chosen rating Value, whether or not
    /// the box is ticked.
    /// </summary>
    private Dictionary<string, (CheckBox Check, Control Input, Func<string> Read)> controls;
    private Dictionary<string, string> labels;
    /// <summary>
    /// For each field id, the value every target shared when the window opened, or "" when they
    /// differed; ReviewAsync compares current input against it.
    /// </summary>
    private Dictionary<string, string> originalText;
    private Button review;
    private TextBlock selectedNote;
    private StackPanel keywordOptions;
    private CheckBox iptc;
    private ComboBox keywordMode;
    private TextBlock status;

    public CommonMetadataWindow(LibrarySession session,
        IReadOnlyList<PhotoAsset> targets)
    {
        this.targets = targets;
        Title = "Captions & credits · Photo Time Fixer";
        Width = 880;
        Height = 780;
        MinWidth = 740;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock {
            Text = "Captions & credits",
            FontSize = 25,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(ToolUi.Note(
            $"{targets.Count:N0} selected {(targets.Count == 1 ? "photo" : "photos")} · tick only the details you want to change."));
        // Docked children go in before the scroll viewer because a DockPanel's last child fills
        // the remaining space, so the form must be added last.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var actions = new DockPanel { Margin = new Thickness(0, 20, 0, 0) };
        review = new Button {
            Content = "Review changes →",
            Style = (Style)FindResource("PrimaryButton"),
            IsEnabled = false,
            Margin = new Thickness(18, 0, 0, 0)
        };
        DockPanel.SetDock(review, Dock.Right);
        actions.Children.Add(review);
        selectedNote = ToolUi.Note("Choose at least one detail to change.");
        actions.Children.Add(selectedNote);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        var side = new StackPanel { Width = 210, Margin = new Thickness(22, 0, 0, 0) };
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);
        // Only the first target is previewed, so the list must hold at least one photo or this
        // index throws.
        side.Children.Add(new ImagePreview {
            Photo = targets[0],
            Height = 180
        });
        side.Children.Add(ToolUi.Note(targets[0].FileName));
        side.Children.Add(ToolUi.Note("Unticked details stay as they are. Tick a detail and leave it empty to remove it."));
        side.Children.Add(ToolUi.Note("You will see a preview before anything is saved."));
        status = ToolUi.Note("");
        side.Children.Add(status);

        var form = new StackPanel();
        controls = new();
        originalText = new();
        // Must be filled before any AddField call, which reads labels[id] for the checkbox text
        // and the accessible name.
        labels = new() {
            ["description"] = "Caption",
            ["creator"] = "Photographer",
            ["copyright"] = "Copyright",
            ["title"] = "Title",
            ["keywords"] = "Keywords",
            ["rating"] = "Star rating",
            ["label"] = "Color label"
        };
        AddField("description", form);
        AddField("creator", form);
        AddField("copyright", form);

        var extraForm = new StackPanel();
        AddField("title", extraForm);
        AddField("keywords", extraForm);
        extraForm.Children.Add(ToolUi.Note(
            "Separate keywords with semicolons, for example: wedding; reception; family."));
        // Stays hidden until the keywords box is ticked; the handlers below toggle it.
        keywordOptions = new StackPanel { Visibility = Visibility.Collapsed };
        ToolUi.Label(keywordOptions, "What should happen to the keywords?");
        // Item order must match the EditMode array in ReviewAsync, which maps by SelectedIndex.
        keywordMode = new ComboBox {
            ItemsSource = new[] {
                "Replace with these keywords",
                "Add these and keep existing keywords",
                "Remove only these keywords"
            },
            SelectedIndex = 0
        };
        System.Windows.Automation.AutomationProperties.SetName(keywordMode, "Keyword changes");
        keywordOptions.Children.Add(keywordMode);
        extraForm.Children.Add(keywordOptions);
        // Can only be attached after AddField("keywords") has put its entry into controls.
        controls["keywords"].Check.Checked += (_, _) => keywordOptions.Visibility = Visibility.Visible;
        controls["keywords"].Check.Unchecked += (_, _) => keywordOptions.Visibility = Visibility.Collapsed;
        AddField("rating", extraForm);
        AddField("label", extraForm);
        extraForm.Children.Add(ToolUi.Note("Color labels are names such as Red or Select. Other photo apps may use different names."));
        form.Children.Add(ToolUi.MoreOptions("Title, keywords & ratings", extraForm));

        var compatibility = new StackPanel();
        compatibility.Children.Add(ToolUi.Note(
            "Common details are saved in XMP and EXIF where supported. Older IPTC details can also be updated when they already exist."));
        // Ticked by default; ReviewAsync passes its state to CommonMetadata.Build.
        iptc = new CheckBox {
            Content = "Also update existing IPTC details",
            IsChecked = true
        };
        compatibility.Children.Add(iptc);
        form.Children.Add(ToolUi.MoreOptions(
            "Compatibility with other photo apps", compatibility));

        root.Children.Add(new ScrollViewer {
            Content = form,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = root;
        review.Click += (_, _) => ReviewAsync(session, targets);
    }

    private void AddField(string id, Panel parent)
    {
        // Single throws unless exactly one entry in CommonMetadata.Fields has this id.
        var field = CommonMetadata.Fields.Single(f => f.Id == id);
        var check = new CheckBox {
            Content = labels[id],
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 7)
        };
        parent.Children.Add(check);
        // Each photo gives one value, looked up by the field's XMP, EXIF and IPTC names with null
        // names dropped by OfType. Distinct then shows whether all photos agree.
        var values = targets
            .Select(p => p.First(new[] { field.Xmp, field.Exif, field.Iptc }.OfType<string>().ToArray()))
            .Distinct()
            .ToArray();
        // Example: captions "A", "A", "B" give two distinct values, so the box starts empty and
        // the mixed-values note is added below it.
        string original = values.Length == 1 ? values[0] : "";
        Control input;
        Func<string> read;
        if (id == "rating") {
            RatingChoice[] choices = [
                new("Remove rating", ""),
                new("Rejected", "-1"),
                new("Unrated", "0"),
                new("1 star", "1"),
                new("2 stars", "2"),
                new("3 stars", "3"),
                new("4 stars", "4"),
                new("5 stars", "5")
            ];
            var combo = new ComboBox {
                ItemsSource = choices,
                DisplayMemberPath = nameof(RatingChoice.Label),
                SelectedItem = choices.FirstOrDefault(c => c.Value == original) ??
                    choices[0]
            };
            input = combo;
            read = () => ((RatingChoice)combo.SelectedItem).Value;
        } else {
            var box = new TextBox {
                Text = original,
                AcceptsReturn = id is "description" or "copyright",
                MinHeight = id == "description" ? 85 : 35,
                TextWrapping = TextWrapping.Wrap
            };
            input = box;
            read = () => box.Text;
        }
        // Inputs stay disabled until their box is ticked, so an unticked detail can't be edited.
        input.IsEnabled = false;
        System.Windows.Automation.AutomationProperties.SetName(input, labels[id]);
        parent.Children.Add(input);
        // Add throws if the same id is registered twice.
        controls.Add(id, (check, input, read));
        originalText[id] = original;
        check.Checked += (_, _) => { input.IsEnabled = true; UpdateState(); };
        check.Unchecked += (_, _) => { input.IsEnabled = false; UpdateState(); };
        if (values.Length > 1)
            parent.Children.Add(ToolUi.Note("These photos have different values. They will stay different unless you tick this detail."));
    }

    private void UpdateState()
    {
        string[] selectedFields = controls.Where(c => c.Value.Check.IsChecked == true)
            .Select(c => labels[c.Key]).ToArray();
        // Review is enabled only while at least one box is ticked, so ReviewAsync always has at
        // least one value to send.
        review.IsEnabled = selectedFields.Length > 0;
        selectedNote.Text = selectedFields.Length == 0
            ? "Choose at least one detail to change."
            : "Changing: " + string.Join(", ", selectedFields);
    }

    /// <summary>
    /// Because this is async void, the try/catch is where failures are handled; they appear in the
    /// side status note and don't propagate.
    /// </summary>
    private async void ReviewAsync(LibrarySession session, IReadOnlyList<PhotoAsset> targets)
    {
        try {
            // Only ticked fields are sent, each with its current text, including empty text.
            var values = controls.Where(c => c.Value.Check.IsChecked == true)
                .ToDictionary(c => c.Key, c => c.Value.Read());
            // Checks every field, ticked or not, so Build learns which ticked fields still hold
            // their prefilled value.
            var unchanged = controls.Where(c => c.Value.Read() == originalText[c.Key])
                .Select(c => c.Key).ToHashSet();
            var changes = CommonMetadata.Build(targets, values,
                iptc.IsChecked == true,
                new[] { EditMode.Set, EditMode.AppendList, EditMode.RemoveListItems }[keywordMode.SelectedIndex],
                unchanged);
            // Disabled while the preview is open so a second click can't start another one; the
            // finally block runs UpdateState to restore it from the tick state.
            review.IsEnabled = false;
            // A true result closes this window; otherwise the form stays open with the entries
            // unchanged.
            if (await MetadataWorkflowPreview.ShowAsync(this, session, changes,
                "Captions & credits · " + targets.Count + " photos")) Close();
        } catch (Exception ex) { status.Text = ex.Message; }
        finally { UpdateState(); }
    }
}
