/*
 * Checks that the bundled ExifTool folder beside an executable has both Brotli Perl modules
 * replaced by an embedded stub, byte for byte, and that the compiled Brotli library is gone. The
 * stub is read once from an assembly resource and compared with each module file. Removal
 * re-checks the stubs before deleting and verifies the whole engine again afterwards.
 * ConfigureEnvironment strips Perl search-path and option variables from a child process's
 * environment.
 */
namespace RenameAndReorder.Core;

/// <summary>Keeps in-process Brotli decoding out of the desktop photo-reader engine.</summary>
public static class ExifToolSecurity
{
    /// <summary>
    /// Loaded during type initialization, so a missing resource surfaces as a
    /// TypeInitializationException on first use of any member.
    /// </summary>
    private static readonly byte[] ExpectedStub = LoadStub();
    /// <summary>
    /// Decodes the stub bytes as UTF-8 on every access.
    /// </summary>
    public static string DisabledModuleText => System.Text.Encoding.UTF8.GetString(ExpectedStub);

    public static void VerifyBundledEngine(string executable)
    {
        VerifyStubs(executable);
        string legacy = LegacyBinary(executable);
        // A directory at that path also fails, because File.Exists alone returns false for
        // directories.
        if (File.Exists(legacy) || Directory.Exists(legacy)) throw IncompleteEngine();
    }

    /// <summary>Removes the retired in-process decoder after the disabled facade is verified.</summary>
    public static void RemoveLegacyBrotliBinary(string executable)
    {
        // Deletion happens only after both stubs match, and the final check throws if anything
        // still occupies that path.
        VerifyStubs(executable);
        if (File.Exists(LegacyBinary(executable))) File.Delete(LegacyBinary(executable));
        VerifyBundledEngine(executable);
    }

    public static void ConfigureEnvironment(System.Diagnostics.ProcessStartInfo start)
    {
        // These variables can add module search paths or options to Perl, so removing them keeps
        // the child on the bundled library.
        foreach (var name in new[] { "PERL5LIB", "PERLLIB", "PERL5OPT", "PERL_LOCAL_LIB_ROOT" })
            start.Environment.Remove(name);
    }

    private static string Library(string executable) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executable))!, "exiftool_files", "lib");

    private static string LegacyBinary(string executable) =>
        Path.Combine(Library(executable), "auto", "IO", "Compress", "Brotli", "Brotli.xs.dll");

    private static void VerifyStubs(string executable)
    {
        foreach (string codec in new[] { "Compress", "Uncompress" })
        {
            // Checks IO/Compress/Brotli.pm and IO/Uncompress/Brotli.pm in turn.
            string stub = Path.Combine(Library(executable), "IO", codec, "Brotli.pm");
            // The size test rejects a file before it is read, and only an exact byte match passes.
            if (!File.Exists(stub) || new FileInfo(stub).Length != ExpectedStub.Length ||
                !File.ReadAllBytes(stub).AsSpan().SequenceEqual(ExpectedStub))
                throw IncompleteEngine();
        }
    }

    private static IOException IncompleteEngine() => new(
        "The photo reader needs its complete security update. Extract the latest Photo Time Fixer download into a new folder, or run its installer again. Your original photos have not been changed.");

    private static byte[] LoadStub()
    {
        using Stream stream = typeof(ExifToolSecurity).Assembly
            .GetManifestResourceStream("RenameAndReorder.Core.ExifToolBrotliDisabled.pm")
            ?? throw new InvalidOperationException("The photo reader security policy is missing.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
