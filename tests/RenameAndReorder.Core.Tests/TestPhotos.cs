using System.Diagnostics;

namespace RenameAndReorder.Core.Tests;

/// <summary>A temporary folder with tiny JPEGs whose tags are written by the real ExifTool behind the stubs/ launcher.</summary>
public sealed class TestPhotos : IDisposable
{
    /// <summary>
    /// Every photo starts from the same bytes; its tags are added afterwards by ExifTool.
    /// </summary>
    static readonly byte[] TinyJpeg = Jpeg();

    /// <summary>An 8×8 grey baseline JPEG (quantisation, frame, two Huffman tables, one scan) as bytes; previews made
    /// with other <paramref name="quantisation"/> values differ in their bytes, the further apart the more.</summary>
    public static byte[] Jpeg(byte quantisation = 1) => Convert.FromHexString(
        "ffd8ffdb0043" + "00" + string.Concat(Enumerable.Repeat(quantisation.ToString("x2"), 64)) +
        "ffc0000b080008000801011100" +
        "ffc40014000100000000000000000000000000000000" +
        "ffc40014100100000000000000000000000000000000" +
        "ffda0008010100003f003fffd9");

    public static string Launcher { get; } = FindLauncher();
    public string Folder { get; } = Directory.CreateTempSubdirectory("photo-time-fixer-").FullName;
    public ExifToolClient Tool { get; } = new(Launcher);
    /// <summary>
    /// Transaction data sits inside Folder, so Dispose removes it too.
    /// </summary>
    public string DataRoot => Path.Combine(Folder, "data");

    public string Photo(string name, params string[] assignments)
    {
        var path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, TinyJpeg);
        // -overwrite_original stops ExifTool from leaving a backup copy beside the photo. Each
        // assignment becomes an ExifTool "-TAG=VALUE" argument.
        if (assignments.Length > 0) ExifTool(["-overwrite_original", .. assignments.Select(a => "-" + a), path]);
        return path;
    }

    public async Task<PhotoAsset> ReadAsync(string path) => (await Tool.ReadAsync([path])).Single();

    public async Task<List<PhotoAsset>> ReadAsync(params string[] paths) => await Tool.ReadAsync(paths);

    /// <summary>Prepares and applies the plans the way the review step does, then reads the photos again.</summary>
    public async Task<List<PhotoAsset>> ApplyAsync(IReadOnlyList<FileEditPlan> plans)
    {
        var transactions = new MetadataTransactions(DataRoot, Tool);
        await transactions.ApplyAsync(await transactions.PrepareAsync(plans, "Test edit"));
        // The photos are read again from disk, so tests see what was actually written.
        return await Tool.ReadAsync(plans.Select(p => p.Path));
    }

    public static string ExifTool(params string[] args)
    {
        var start = new ProcessStartInfo(Launcher) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit becomes an IOException carrying ExifTool's error text.
        if (process.ExitCode != 0) throw new IOException(errors);
        return output;
    }

    static string FindLauncher()
    {
        // Walks up from the test output folder to the first ancestor holding
        // stubs/exiftool/exiftool, whatever the build folder depth.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var launcher = Path.Combine(directory.FullName, "stubs", "exiftool", "exiftool");
            if (File.Exists(launcher)) return launcher;
        }
        throw new FileNotFoundException("The ExifTool launcher in stubs/exiftool was not found.");
    }

    public void Dispose()
    {
        // Cleanup failures are ignored, so a file still in use does not fail a passing test.
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
