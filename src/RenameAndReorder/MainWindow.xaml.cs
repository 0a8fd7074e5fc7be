/*
 * Builds the main window around the single LibrarySession held by the App. Each tab page gets that
 * same session, and files from the add button, the folder dialog or a drop all go to its
 * AddPathsAsync. Through StateChanged, the window mirrors the session's status text and busy flag.
 * It refuses to close while the session or the rename page is busy.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>The main window: opens photos into the app's one workspace and hosts its pages.</summary>
public partial class MainWindow : Window
{
    private readonly LibrarySession session = ((App)Application.Current).Session;
    private readonly RenameView rename;

    public MainWindow()
    {
        InitializeComponent();
        // The rename page is kept in a field because closing needs its busy flag and its
        // SaveState.
        Page("Rename", rename = new RenameView(session));
        Page("Photo Details", new MetadataView(session));
        Page("Camera times", new SyncView(session));
        Page("Other photo tools", new MetadataToolsView(session));
        Page("History & restore", new HistoryView(session));
        session.StateChanged += (_, _) => ShowState();
        // Called once here so the status and buttons are right before the first StateChanged
        // arrives.
        ShowState();
    }

    public Task AddPathsAsync(IEnumerable<string> paths) => session.AddPathsAsync(paths);

    private void Page(string header, UIElement content) => Pages.Items.Add(new TabItem { Header = header, Content = content, Padding = new Thickness(14, 6, 14, 6) });

    private void ShowState()
    {
        StatusText.Text = session.Status;
        // Adding is blocked during work by disabling both buttons, so the click handlers need no
        // busy check of their own.
        AddButton.IsEnabled = FolderButton.IsEnabled = !session.IsBusy;
    }

    private async void AddClick(object sender, RoutedEventArgs e)
    {
        // Each known extension becomes a wildcard, so ".jpg" gives "*.jpg". These are joined with
        // ';' into one filter entry beside "All files".
        var dialog = new OpenFileDialog
        {
            Multiselect = true, Title = "Add images",
            Filter = "Images|" + string.Join(';', MetadataReader.Extensions.Select(ext => "*" + ext)) + "|All files|*.*"
        };
        if (dialog.ShowDialog(this) == true) await AddPathsAsync(dialog.FileNames);
    }

    private async void FolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Multiselect = true, Title = "Open a photo folder (including subfolders)" };
        if (dialog.ShowDialog(this) == true) await AddPathsAsync(dialog.FolderNames);
    }

    private async void FilesDropped(object sender, DragEventArgs e)
    {
        // Drops have no button to disable, so they are ignored here while busy. Data that is not a
        // file list is left unhandled.
        if (session.IsBusy || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        await AddPathsAsync(paths);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (rename.IsBusy || session.IsBusy)
        {
            e.Cancel = true;
            StatusText.Text = "Please wait for the current task to finish before closing.";
            return;
        }
        rename.SaveState();
        base.OnClosing(e);
    }
}
