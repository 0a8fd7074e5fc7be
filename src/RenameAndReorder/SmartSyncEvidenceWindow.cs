/*
 * Builds, entirely in code, a scrolling window with one card per piece of evidence, in the order
 * given, so a person can check each matched pair by eye before applying a camera adjustment. Each
 * card shows the two cameras' photos side by side. Below them it states the shift the pair implies
 * and its allowance, then the match scores and any explanation. It ends with one folded section
 * for each run check whose candidate id matches the evidence. Two local lookups turn camera ids
 * into display names and photo paths into session photos; the session, evidence and cameras are
 * only read.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>
/// The matching photo pairs behind a camera's adjustment, large: who took each, when each camera recorded it, the
/// adjustment it points to and its allowance, how sure the check was, and the frames each check compared.
/// </summary>
public sealed class SmartSyncEvidenceWindow : Window
{
    public SmartSyncEvidenceWindow(LibrarySession session, IReadOnlyList<SmartSyncEvidence> evidence, SmartSyncCamera[] cameras,
        IReadOnlyList<SmartSyncRunCheck>? checks)
    {
        Title = "Matching photos · Photo Time Fixer";
        Width = 1120; Height = 820; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Falls back to the raw id when no camera in the array has that id, so an unknown camera
        // still gets a heading.
        string CameraName(string id) => cameras.FirstOrDefault(c => c.Id == id)?.DisplayName ?? id;
        // Paths match case-insensitively; a path that is not in the session gives null, and the
        // preview is then given no photo.
        PhotoAsset? Asset(string path) => session.Assets.FirstOrDefault(p => p.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

        var list = new StackPanel { Margin = new Thickness(25) };
        list.Children.Add(new TextBlock { Text = "Compare the matching photos.", FontSize = 25, FontWeight = FontWeights.SemiBold });
        list.Children.Add(ToolUi.Note("Each pair was judged to show the same brief moment from two cameras. Check that they really do before you use an adjustment."));
        foreach (var item in evidence)
        {
            var card = new StackPanel();
            var pair = new Grid();
            pair.ColumnDefinitions.Add(new ColumnDefinition());
            pair.ColumnDefinitions.Add(new ColumnDefinition());
            // The tuple array lets one loop build both sides: column 0 is the first camera and
            // column 1 the second.
            foreach (var (column, cameraId, path, recorded) in new[]
                { (0, item.FirstCameraId, item.FirstPath, item.FirstRecordedTime), (1, item.SecondCameraId, item.SecondPath, item.SecondRecordedTime) })
            {
                // Column 0 gets 8 on the right and column 1 gets 8 on the left, leaving a 16-unit
                // gap between the photos and none at the outer edges.
                var side = new StackPanel { Margin = new Thickness(column * 8, 0, (1 - column) * 8, 0) };
                side.Children.Add(new TextBlock { Text = CameraName(cameraId), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                side.Children.Add(new ImagePreview { Photo = Asset(path), Height = 340, Margin = new Thickness(0, 6, 0, 0) });
                // Month names and the AM/PM designator come from the current culture, so under
                // en-US this reads like "Jun 1, 2024 1:02:03 PM".
                side.Children.Add(ToolUi.Note(Path.GetFileName(path) + " · recorded " + recorded.ToString("MMM d, yyyy h:mm:ss tt")));
                Grid.SetColumn(side, column);
                pair.Children.Add(side);
            }
            card.Children.Add(pair);

            // FormatDuration reports only the size of a duration (the tests expect -3723 to read
            // as "1 hour, 2 minutes and 3 seconds"), so the sign survives only as the word earlier
            // or later; -3723 gives "move B's times 1 hour, 2 minutes and 3 seconds earlier".
            string shift = item.CorrectionSeconds == 0
                ? $"{CameraName(item.SecondCameraId)} already matches {CameraName(item.FirstCameraId)} at this moment."
                : $"To match {CameraName(item.FirstCameraId)}, move {CameraName(item.SecondCameraId)}'s times {SmartSyncLanguage.FormatDuration(item.CorrectionSeconds)} {(item.CorrectionSeconds < 0 ? "earlier" : "later")}.";
            card.Children.Add(new TextBlock
            {
                Text = shift + $" Allow about {SmartSyncLanguage.FormatDuration(item.UncertaintySeconds)} either way.",
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4)
            });
            // P0 shows each score as a whole percent, so 0.873 reads as 87% under en-US.
            card.Children.Add(ToolUi.Note($"Same event {item.SameEventProbability:P0} · Close moment {item.CloseMomentProbability:P0} · Unclear {item.AmbiguousProbability:P0} · Visual similarity {item.VisualSimilarity:P0}"));
            // An empty explanation adds no line rather than a blank note.
            if (item.Explanation.Length > 0) card.Children.Add(ToolUi.Note(item.Explanation));

            // A null checks list counts as empty; several checks for one candidate each get their
            // own folded section.
            foreach (var check in checks?.Where(c => c.CandidateId == item.CandidateId) ?? [])
            {
                var frames = new StackPanel();
                foreach (var (cameraId, sequence, target) in new[]
                    { (item.FirstCameraId, check.FirstSequence, check.FirstTargetIndex), (item.SecondCameraId, check.SecondSequence, check.SecondTargetIndex) })
                {
                    frames.Children.Add(ToolUi.Note(CameraName(cameraId)));
                    var row = new WrapPanel();
                    // Frames appear in sequence order, and only the frame whose index equals the
                    // check's target index is labelled as the matched photo; a target outside the
                    // range labels none.
                    for (int i = 0; i < sequence.Count; i++)
                    {
                        var frame = new StackPanel { Width = 190, Margin = new Thickness(0, 0, 10, 8) };
                        frame.Children.Add(new ImagePreview { Photo = Asset(sequence[i]), Height = 125 });
                        frame.Children.Add(ToolUi.Note(Path.GetFileName(sequence[i]) + (i == target ? " · matched photo" : "")));
                        row.Children.Add(frame);
                    }
                    frames.Children.Add(row);
                }
                card.Children.Add(ToolUi.MoreOptions(check.Cached ? "Photos this check compared (an earlier check was reused)" : "Photos this check compared", frames));
            }
            // FindResource searches this window and then the application resources for the Card
            // style, and throws if no such key exists.
            list.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = card, Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(20) });
        }
        Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
