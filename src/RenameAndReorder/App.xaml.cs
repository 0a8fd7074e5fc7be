/*
 * Runs the app as one instance per Windows user: the first process owns a named mutex, listens on
 * a current-user pipe and shows a single main window. Later launches find the mutex taken, send
 * their absolute image paths as a JSON string array over the pipe, and exit. Paths from the
 * command line, the pipe and the ExplorerServer callback all reach the window through Receive on
 * the UI thread. With --install or --uninstall the process only runs shell registration and exits.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenameAndReorder;

public partial class App : Application
{
    public LibrarySession Session { get; } = new();

    private Mutex? instance;
    private ExplorerServer? server;
    private readonly CancellationTokenSource stop = new();
    private bool ownsMutex;

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExifExpert");

    private string PipeName
    {
        // The user's SID is part of the pipe and mutex name, so each Windows user gets a separate
        // instance.
        get => "ExifExpert-" + WindowsIdentity.GetCurrent().User!.Value;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        // Applies the resource style keyed by Window to any window without its own style, because
        // WPF does not apply implicit styles keyed by a base type to subclasses.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window w && w.Style is null)
                    w.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
            }));
        base.OnStartup(e);
        Directory.CreateDirectory(DataDirectory);
        if (e.Args.Contains("--install") || e.Args.Contains("--uninstall"))
        {
            try
            {
                if (e.Args.Contains("--install")) ShellIntegration.Install();
                else ShellIntegration.Uninstall();
                if (!e.Args.Contains("--quiet"))
                {
                    MessageBox.Show(e.Args.Contains("--install")
                        ? "Photo Time Fixer is installed. Select images in Explorer, right-click, and choose Show more options → Photo Time Fixer. You can also find it in Start."
                        : "The Explorer command, Start shortcut, and app registration were removed. Your undo history is preserved. You can delete the app folder after closing it:\n" + ShellIntegration.InstallDirectory, "Photo Time Fixer");
                }
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // The error is written to a file so that a --quiet run still leaves a record, and
                // exit code 1 reports the failure.
                File.WriteAllText(Path.Combine(DataDirectory, "install-error.txt"), ex.ToString());
                if (!e.Args.Contains("--quiet")) MessageBox.Show(ex.Message);
                Shutdown(1);
            }
            return;
        }
        // ownsMutex comes back false when another process of the same user already holds this
        // mutex.
        instance = new Mutex(true, @"Local\" + PipeName, out ownsMutex);
        // Arguments starting with '-' are treated as flags, and /Embedding is dropped as well.
        string[] paths = [.. e.Args.Where(a => !a.StartsWith('-') && !a.Equals("/Embedding", StringComparison.OrdinalIgnoreCase))];
        if (!ownsMutex)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                await pipe.ConnectAsync(5000);
                // Paths are made absolute because the running instance resolves them against its
                // own working directory.
                await JsonSerializer.SerializeAsync(pipe, paths.Select(Path.GetFullPath).ToArray());
                await pipe.FlushAsync();
            }
            catch (Exception ex) { MessageBox.Show("Could not send images to the running app: " + ex.Message, "Photo Time Fixer"); }
            Shutdown();
            return;
        }
        // If the shell server fails, the error is logged and startup continues, so paths can still
        // arrive through the pipe and the command line.
        try { server = new ExplorerServer(Receive); }
        catch (Exception ex) { File.WriteAllText(Path.Combine(DataDirectory, "shell-error.txt"), ex.ToString()); }
        _ = Task.Run(Listen);
        // With an embedding flag no window opens yet, and the app shuts down if no main window
        // exists after 45 seconds.
        if (!e.Args.Any(a => a.Equals("--embedding", StringComparison.OrdinalIgnoreCase) || a.Equals("-Embedding", StringComparison.OrdinalIgnoreCase) || a.Equals("/Embedding", StringComparison.OrdinalIgnoreCase))) Receive(paths);
        else { var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) }; timeout.Tick += (_, _) => { timeout.Stop(); if (MainWindow is null) Shutdown(); }; timeout.Start(); }
    }

    private async Task Listen()
    {
        while (!stop.IsCancellationRequested)
        {
            // Each pass accepts one client and reads one array, then recreates the pipe. IO and
            // JSON errors from a bad client are ignored, so only cancellation ends the loop.
            try
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync(stop.Token);
                    string[]? paths = await JsonSerializer.DeserializeAsync<string[]>(pipe, cancellationToken: stop.Token);
                    if (paths != null) Receive(paths);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { }
            catch (JsonException) { }
        }
    }

    private void Receive(string[] paths)
    {
        _ = Dispatcher.BeginInvoke(async () =>
        {
            // Reuses the existing main window, and closing the first window created shuts the app
            // down.
            var window = MainWindow as MainWindow ?? new MainWindow();
            if (MainWindow is null) { MainWindow = window; window.Closed += (_, _) => Shutdown(); }
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            // An empty array only brings the window forward.
            if (paths.Length > 0) await window.AddPathsAsync(paths);
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        stop.Cancel();
        server?.Dispose();
        // The mutex is released only when it is owned, because releasing an unowned mutex throws.
        if (ownsMutex) instance?.ReleaseMutex();
        instance?.Dispose();
        base.OnExit(e);
    }
}
