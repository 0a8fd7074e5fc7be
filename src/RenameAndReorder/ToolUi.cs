/*
 * Small helpers that build and style WPF elements in code. Label, Field and FolderChoice append to
 * the caller's panel in call order, while Note and MoreOptions only return a new element.
 * FolderChoice wires a place list, a folder box and a Choose folder button together through event
 * handlers.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>The small building blocks the tool windows share: notes, labels, labelled fields and folded options.</summary>
public static class ToolUi
{
    /// <summary>
    /// The Caption style is looked up on Application.Current, so a running WPF application that
    /// holds that resource is needed; FindResource throws when the key is missing.
    /// </summary>
    public static TextBlock Note(string text) => new()
    {
        Text = text, Style = (Style)Application.Current.FindResource("Caption"), Margin = new Thickness(0, 4, 0, 8)
    };

    public static void Label(Panel panel, string text) => panel.Children.Add(new TextBlock
    {
        Text = text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 6)
    });

    public static TextBox Field(Panel panel, string label, string text)
    {
        // The label goes in first so the caption sits above the box in a vertical panel.
        Label(panel, label);
        var box = new TextBox { Text = text, Padding = new Thickness(6, 4, 6, 4) };
        // The visible label is a separate element, so the box gets the label text as its
        // automation name for screen readers to announce.
        AutomationProperties.SetName(box, label);
        panel.Children.Add(box);
        return box;
    }

    /// <summary>A side panel showing the first selected photo and how many more are selected.</summary>
    public static StackPanel SelectedPhotos(IReadOnlyList<PhotoAsset> photos)
    {
        var side = new StackPanel { Margin = new Thickness(20, 0, 0, 0) };
        // Needs at least one photo, since photos[0] is read without a check. With 5 photos the
        // note shows the first file name and then "and 4 more photos"; N0 adds group separators
        // from 1,000 up.
        side.Children.Add(new ImagePreview { Photo = photos[0], Height = 170 });
        side.Children.Add(Note(photos[0].FileName + (photos.Count > 1 ? $"\nand {photos.Count - 1:N0} more photos" : "")));
        return side;
    }

    /// <summary>The folder row under a "Beside each photo / In a folder I choose" list: usable only for the second choice.</summary>
    public static void FolderChoice(Panel panel, ComboBox place, TextBox folder, string name, string dialogTitle)
    {
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var choose = new Button { Content = "Choose folder…", Margin = new Thickness(10, 0, 0, 0), IsEnabled = false };
        DockPanel.SetDock(choose, Dock.Right);
        row.Children.Add(choose);
        AutomationProperties.SetName(folder, name);
        row.Children.Add(folder);
        panel.Children.Add(row);
        // Only index 1, the second choice, enables both the button and the box; every other index
        // disables both.
        place.SelectionChanged += (_, _) => choose.IsEnabled = folder.IsEnabled = place.SelectedIndex == 1;
        choose.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = dialogTitle, Multiselect = false };
            // ShowDialog returns true only when a folder is picked; cancelling leaves the box text
            // unchanged.
            if (dialog.ShowDialog(Window.GetWindow(panel)) == true) folder.Text = dialog.FolderName;
        };
    }

    public static Expander MoreOptions(string header, UIElement content) => new()
    {
        Header = header, Content = content, Margin = new Thickness(0, 14, 0, 0), IsExpanded = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
}
