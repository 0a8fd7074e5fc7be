/*
 * Turns photos into 512-value vectors with a local ONNX vision model, one IndexAsync call at a
 * time behind a semaphore. For each photo, a hash of model, path, size, write time and orientation
 * names a cache file. On a miss the image is decoded upright, centre-cropped to 224 pixels,
 * normalized and run through the session, and the checked vector is cached. The session is built
 * lazily, on DirectML when preferred and proven by profiling, else on the CPU. A GPU failure
 * during a run switches to the CPU, and per-photo errors are collected instead of thrown.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>
/// Describes each photo with the local CLIP vision model as 512 visual features, so that similar moments can be
/// found across cameras without sending anything away. Vectors are cached per photo file and model.
/// </summary>
public sealed class LocalVisualIndexer : IDisposable
{
    /// <summary>
    /// The model's output width; each cache file holds exactly 512 × 4 = 2048 bytes.
    /// </summary>
    private const int Dimensions = 512;
    private const int Side = 224;
    /// <summary>
    /// Per-channel values in R, G, B order, used by Pixels.
    /// </summary>
    private static readonly float[] Mean = { 0.48145466f, 0.4578275f, 0.40821073f };
    private static readonly float[] Deviation = { 0.26862954f, 0.26130258f, 0.27577711f };
    private readonly ExifToolClient tool;
    private readonly string modelPath;
    private readonly string cacheDirectory;
    private readonly bool preferGpu;
    /// <summary>
    /// Serialises IndexAsync and Dispose, the only paths that touch the session and the device
    /// fields.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private InferenceSession? session;
    private string inputName = "";
    private string outputName = "";
    private string deviceLabel = "Not initialized";
    /// <summary>
    /// True only while the session uses DirectML and its profile showed a DirectML kernel.
    /// RunWithFallback retries on the CPU only in that case.
    /// </summary>
    private bool gpuVerified;
    private bool disposed;

    public LocalVisualIndexer(ExifToolClient tool, string modelPath, string cacheDirectory, bool preferGpu)
    {
        this.tool = tool ?? throw new ArgumentNullException(nameof(tool));
        this.modelPath = Path.GetFullPath(modelPath);
        this.cacheDirectory = Path.GetFullPath(cacheDirectory);
        this.preferGpu = preferGpu;
    }

    public async Task<LocalVisualIndexResult> IndexAsync(
        IReadOnlyList<PhotoAsset> photos,
        IProgress<LocalVisualProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Checked again after waiting, since Dispose may have finished in the meantime.
            ObjectDisposedException.ThrowIf(disposed, this);
            var model = new FileInfo(modelPath);
            if (!model.Exists)
            {
                throw new FileNotFoundException("The local photo-matching model is missing.", modelPath);
            }
            // Replacing the model file changes its size or write time, and with it every cache
            // key.
            string modelKey = model.Length + "|" + model.LastWriteTimeUtc.Ticks;
            var embeddings = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
            var failures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int cacheHits = 0;
            int processed = 0;
            int completed = 0;
            foreach (var photo in photos)
            {
                cancellation.ThrowIfCancellationRequested();
                // completed counts every photo reached, duplicates and cache hits included. Each
                // report comes before the work, so the first reads 0 of N and the one after the
                // loop reads N of N.
                progress?.Report(new LocalVisualProgress(completed++, photos.Count,
                    session is null ? "Describing photos on this computer" : "Describing photos on this computer · " + deviceLabel));
                // A path already seen, in any letter case, is neither recomputed nor counted
                // twice.
                if (embeddings.ContainsKey(photo.Path) || failures.ContainsKey(photo.Path))
                {
                    continue;
                }
                try
                {
                    var file = new FileInfo(photo.Path);
                    // Any change in model, path, size, write time or orientation gives a new file
                    // name; older files stay on disk unused.
                    string cacheFile = Path.Combine(cacheDirectory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                        modelKey + "|" + file.FullName + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks + "|" + photo.Orientation))) + ".vector");
                    if (ReadCache(cacheFile) is { } cached)
                    {
                        embeddings[photo.Path] = cached;
                        cacheHits++;
                        continue;
                    }
                    var bytes = await ReadImageAsync(photo, cancellation).ConfigureAwait(false);
                    // Decoding with the shorter side at 224 ensures the centre crop fits.
                    var pixels = Pixels(Decode(bytes, photo.Orientation, Side, true));
                    // Reached only on a cache miss, so a fully cached run never loads the model.
                    Initialize(cancellation);
                    var vector = RunWithFallback(pixels, cancellation);
                    // A wrong length, NaN or infinity counts as a failure for this photo and is
                    // not cached.
                    if (vector.Length != Dimensions || vector.Any(v => !float.IsFinite(v)))
                    {
                        throw new InvalidDataException("The vision model returned an unusable image vector.");
                    }
                    embeddings[photo.Path] = vector;
                    processed++;
                    WriteCache(cacheFile, vector);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
                    or ArgumentException or FormatException or COMException or InvalidDataException)
                {
                    // Only the listed error types stay with the photo; anything else, cancellation
                    // included, ends the whole call.
                    failures[photo.Path] = LocalVisualPairSearch.ShortError(error);
                }
            }
            progress?.Report(new LocalVisualProgress(completed, photos.Count,
                $"Described {embeddings.Count:N0} photos · {cacheHits:N0} from the cache · {deviceLabel}"));
            // With no session and nothing computed, every vector came from the cache, so no device
            // label applies.
            return new LocalVisualIndexResult(embeddings,
                session is null && processed == 0 ? "Photo vectors from the local cache" : deviceLabel,
                failures, cacheHits, processed, gpuVerified);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A new JPEG of the photo, upright, at most <paramref name="maxEdge"/> pixels on its longer side, carrying none
    /// of the photo's saved details (dates, places, camera serial numbers, names).
    /// </summary>
    public async Task<byte[]> CreateJpegPreviewAsync(PhotoAsset photo, int maxEdge, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var bytes = await ReadImageAsync(photo, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // Only decoded pixels are re-encoded, with null metadata, so none of the photo's saved
        // details carry over.
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        // shorterSide false bounds the longer side. Smaller images are not enlarged, since only
        // the shorter-side path scales up.
        encoder.Frames.Add(BitmapFrame.Create(Decode(bytes, photo.Orientation, maxEdge, false), null, null, null));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Tries JpgFromRaw before PreviewImage, unlike the on-screen preview. A missing image becomes
    /// an InvalidDataException, which IndexAsync records for that photo.
    /// </summary>
    private async Task<byte[]> ReadImageAsync(PhotoAsset photo, CancellationToken cancellation) =>
        await ImagePreview.ReadImageAsync(tool, photo.Path, ["JpgFromRaw", "PreviewImage", "ThumbnailImage"], cancellation).ConfigureAwait(false)
        ?? throw new InvalidDataException(photo.FileName + " has no embedded JPEG preview to compare.");

    /// <summary>Decodes upright in 24-bit colour (BGR), scaled so that its shorter (or longer) side is <paramref name="edge"/>.</summary>
    private static BitmapSource Decode(byte[] bytes, int orientation, int edge, bool shorterSide)
    {
        // DelayCreation reads only what is needed for the frame size before the real decode.
        var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None).Frames[0];
        bool wide = frame.PixelWidth >= frame.PixelHeight;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Picks the side to constrain, and the other side keeps the aspect ratio. For 4000 × 3000
        // with shorterSide true, wide is true and the XOR is false, giving height 224 and width
        // about 299. With shorterSide false and edge 1024, the width is 1024 and the height 768.
        if (wide ^ shorterSide)
        {
            image.DecodePixelWidth = Math.Min(edge, frame.PixelWidth);
        }
        else
        {
            image.DecodePixelHeight = Math.Min(edge, frame.PixelHeight);
        }
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        var transform = new TransformGroup();
        double shortSide = Math.Min(image.PixelWidth, image.PixelHeight);
        // Small images are scaled up: 160 × 120 gets a factor of 224/120 ≈ 1.87, ending near 299 ×
        // 224.
        if (shorterSide && shortSide < edge)
        {
            transform.Children.Add(new ScaleTransform(edge / shortSide, edge / shortSide));
        }
        // EXIF orientation: 2, 4, 5 and 7 are mirrored; 3, 6, 8 (and 5, 7) are turned.
        if (orientation is 2 or 4 or 5 or 7)
        {
            transform.Children.Add(new ScaleTransform(-1, 1));
        }
        int angle = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
        if (angle != 0)
        {
            transform.Children.Add(new RotateTransform(angle));
        }
        BitmapSource source = transform.Children.Count > 0 ? new TransformedBitmap(image, transform) : image;
        // Bgr24 gives the three bytes per pixel that Pixels reads, and Freeze lets the bitmap be
        // used from other threads.
        source = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
        source.Freeze();
        return source;
    }

    /// <summary>CLIP preprocessing: the centre 224 × 224 square, RGB channels first, scaled by the CLIP mean and deviation.</summary>
    private static float[] Pixels(BitmapSource image)
    {
        // The offsets centre the square, so both sides must be at least 224, which Decode with
        // shorterSide true ensures.
        var square = new CroppedBitmap(image, new Int32Rect((image.PixelWidth - Side) / 2, (image.PixelHeight - Side) / 2, Side, Side));
        var bgr = new byte[Side * Side * 3];
        // The stride is 224 × 3 = 672 bytes per row.
        square.CopyPixels(bgr, Side * 3, 0);
        var pixels = new float[3 * Side * Side];
        for (int i = 0; i < Side * Side; i++)
        {
            for (int channel = 0; channel < 3; channel++)
            {
                // Byte 2 − channel turns BGR into R, G, B, and each channel fills its own 224 ×
                // 224 plane. For example, a red byte of 255 gives (1 − 0.4815) / 0.2686 ≈ 1.93.
                pixels[channel * Side * Side + i] = (bgr[i * 3 + 2 - channel] / 255f - Mean[channel]) / Deviation[channel];
            }
        }
        return pixels;
    }

    private void Initialize(CancellationToken cancellation)
    {
        if (session is not null)
        {
            return;
        }
        cancellation.ThrowIfCancellationRequested();
        if (preferGpu)
        {
            // A unique prefix lets the finally block delete only this attempt's profile files from
            // the temp folder.
            string profilePrefix = Path.Combine(Path.GetTempPath(), "ExifExpert-vision-" + Guid.NewGuid().ToString("N"));
            try
            {
                var adapter = LocalVisionHardware.BestAdapter();
                using var options = LocalVisualPairSearch.Options();
                options.AppendExecutionProvider_DML(adapter.Index);
                options.ProfileOutputPathPrefix = profilePrefix;
                options.EnableProfiling = true;
                session = new InferenceSession(modelPath, options);
                ReadNames();
                // One run on a blank image makes the profile record which provider executed the
                // kernels.
                _ = Run(new float[3 * Side * Side], cancellation);
                string profilePath = session.EndProfiling();
                using var profile = JsonDocument.Parse(File.ReadAllText(profilePath));
                // The profile is a JSON array of events, and any event whose args.provider names
                // Dml or DirectML counts as proof.
                gpuVerified = profile.RootElement.EnumerateArray().Any(e =>
                    e.TryGetProperty("args", out var args)
                    && args.TryGetProperty("provider", out var provider)
                    && (provider.GetString()?.Contains("Dml", StringComparison.OrdinalIgnoreCase) == true
                        || provider.GetString()?.Contains("DirectML", StringComparison.OrdinalIgnoreCase) == true));
                if (!gpuVerified)
                {
                    // A DirectML session that ran no DirectML kernel is treated as an error, like
                    // one that could not be created.
                    throw new InvalidOperationException("The vision model did not execute a DirectML GPU kernel.");
                }
                deviceLabel = "DirectML photo vectors · " + adapter.Name;
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancelled start leaves no half-made session, so the next call starts over.
                session?.Dispose();
                session = null;
                throw;
            }
            catch (Exception error) when (LocalVisualPairSearch.CanFallBack(error))
            {
                session?.Dispose();
                session = null;
                gpuVerified = false;
                deviceLabel = "CPU photo vectors fallback (DirectML unavailable: " + LocalVisualPairSearch.ShortError(error) + ")";
            }
            finally
            {
                // The session writes its trace from creation on, and again when disposed before profiling ended.
                foreach (var profilePath in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(profilePrefix) + "*"))
                {
                    try { File.Delete(profilePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
        if (!preferGpu)
        {
            deviceLabel = "CPU photo vectors (selected)";
        }
        // Reached when the CPU was chosen or when the GPU attempt fell back; in the fallback case
        // the label set there is kept.
        CreateCpuSession();
    }

    private void CreateCpuSession()
    {
        using var options = LocalVisualPairSearch.Options();
        // Half the logical processors, kept within 1 to 8: 24 gives 8, 6 gives 3 and 1 gives 1.
        options.IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        session = new InferenceSession(modelPath, options);
        ReadNames();
    }

    /// <summary>The model's image input (batch, 3, 224, 224) and its 512-value image output, as the session names them.</summary>
    private void ReadNames()
    {
        // Takes the first four-dimensional input and the first output shaped [batch, 512]; a model
        // lacking either is refused.
        var input = session!.InputMetadata.FirstOrDefault(i => i.Value.Dimensions.Length == 4);
        var output = session.OutputMetadata.FirstOrDefault(o => o.Value.Dimensions.Length == 2 && o.Value.Dimensions[1] == Dimensions);
        if (input.Key is null || output.Key is null)
        {
            throw new InvalidOperationException("The local photo-matching model does not take images or return 512 visual features.");
        }
        inputName = input.Key;
        outputName = output.Key;
    }

    private float[] RunWithFallback(float[] pixels, CancellationToken cancellation)
    {
        try
        {
            return Run(pixels, cancellation);
        }
        catch (OnnxRuntimeException error) when (gpuVerified && !cancellation.IsCancellationRequested)
        {
            // Only a verified GPU session is swapped for a CPU one, and the photo is retried once.
            // Later photos then use the CPU.
            session?.Dispose();
            session = null;
            gpuVerified = false;
            deviceLabel = "CPU photo vectors fallback (GPU execution failed: " + LocalVisualPairSearch.ShortError(error) + ")";
            CreateCpuSession();
            return Run(pixels, cancellation);
        }
    }

    private float[] Run(float[] pixels, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var runOptions = new RunOptions();
        // Cancelling sets Terminate to stop a running inference, and the error this raises is
        // turned into an OperationCanceledException below.
        using var registration = cancellation.Register(() => runOptions.Terminate = true);
        using var tensor = OrtValue.CreateTensorValueFromMemory(pixels, new long[] { 1, 3, Side, Side });
        try
        {
            using var results = session!.Run(runOptions, new[] { inputName }, new[] { tensor }, new[] { outputName });
            // Copied out because the results are disposed on return.
            return results[0].GetTensorDataAsSpan<float>().ToArray();
        }
        catch (OnnxRuntimeException) when (cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellation);
        }
    }

    private static float[]? ReadCache(string file)
    {
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }
            var bytes = File.ReadAllBytes(file);
            // A file of any other size, such as a truncated one, is a cache miss and gets
            // recomputed.
            if (bytes.Length != Dimensions * sizeof(float))
            {
                return null;
            }
            var vector = new float[Dimensions];
            for (int i = 0; i < Dimensions; i++)
            {
                vector[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * sizeof(float)));
            }
            // A stored NaN or infinity also counts as a miss.
            return vector.All(float.IsFinite) ? vector : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteCache(string file, float[] vector)
    {
        string? temporary = null;
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            var bytes = new byte[Dimensions * sizeof(float)];
            for (int i = 0; i < Dimensions; i++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * sizeof(float)), vector[i]);
            }
            // Written under a temporary name first, so no partial file is read under the final
            // name. Write errors are ignored because the vector is already in the result.
            temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, file, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        finally
        {
            if (temporary is not null)
            {
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    public void Dispose()
    {
        // Returns early without waiting. Otherwise it waits for a running IndexAsync to release
        // the gate, then checks again for a concurrent Dispose.
        if (disposed)
        {
            return;
        }
        gate.Wait();
        try
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            session?.Dispose();
            session = null;
        }
        finally
        {
            gate.Release();
        }
    }
}
