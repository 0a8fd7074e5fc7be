/*
 * Finds visually similar photo pairs across cameras by cosine similarity. SearchAsync checks the
 * options and lets only one call run at a time through a semaphore. Search then groups photos by
 * camera, normalizes each 512-value embedding and, for every pair of cameras, multiplies 128-row
 * by 512-column blocks through a one-node MatMul ONNX graph built in memory. Each score updates
 * sorted, bounded nearest-neighbor lists on both sides, and SelectCandidates spreads the admitted
 * pairs over capture-time bins and picks them round-robin. The inference session is created on the
 * first search, tried on DirectML first, replaced by a CPU session on failure, and reused until
 * Dispose.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>
/// Compares every image of each camera with every image of each other camera and keeps
/// each photo's nearest visual neighbors. The graph performs every requested
/// multiplication; no image is skipped.
/// </summary>
public sealed class LocalVisualPairSearch : IDisposable
{
    /// <summary>
    /// Embedding length every photo must have; Normalize rejects any other length.
    /// </summary>
    private const int Dimensions = 512;
    /// <summary>
    /// Fixed graph shape: each run scores up to 128 photos of the first camera against up to 512 of
    /// the second, so partial blocks are zero-padded.
    /// </summary>
    private const int Rows = 128;
    private const int Columns = 512;
    /// <summary>
    /// Built once and shared by every instance and session, so the tensor shapes can never differ
    /// from Rows, Dimensions and Columns.
    /// </summary>
    private static readonly byte[] Model = CreateMatMulModel();
    private readonly bool preferGpu;
    /// <summary>
    /// Lets one search or Dispose at a time touch session, deviceLabel and gpuVerified.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Created by Initialize on the first search and kept for later searches; replaced by a CPU
    /// session when DirectML fails.
    /// </summary>
    private InferenceSession? session;
    private string deviceLabel = "Not initialized";
    private bool gpuVerified;
    private bool disposed;

    public string DeviceLabel => deviceLabel;

    public bool GpuVerified => gpuVerified;

    public LocalVisualPairSearch(bool preferGpu = true)
    {
        this.preferGpu = preferGpu;
    }

    public async Task<LocalVisualPairSearchResult> SearchAsync(
        IReadOnlyList<SmartSyncPhoto> photos,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default,
        LocalVisualPairSearchOptions? options = null)
    {
        // An argument error throws here before any waiting on the gate.
        ObjectDisposedException.ThrowIf(disposed, this);
        options ??= new LocalVisualPairSearchOptions();
        if (options.NeighborsPerPhoto is < 1 or > 20
            || options.CandidatesPerCameraPair is < 1 or > 2_000
            || !double.IsFinite(options.MinimumVisualSimilarity)
            || options.MinimumVisualSimilarity is < -1 or > 1)
        {
            throw new ArgumentException("Choose valid nearest-neighbor and candidate limits.");
        }
        // The disposed check is repeated after the wait, because Dispose may have run while this
        // call was queued.
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The matrix work runs on the thread pool so the caller's thread is not held during
            // the search.
            return await Task.Run(() => Search(photos, progress, cancellation, options), cancellation)
                .ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private LocalVisualPairSearchResult Search(
        IReadOnlyList<SmartSyncPhoto> photos,
        IProgress<string>? progress,
        CancellationToken cancellation,
        LocalVisualPairSearchOptions options)
    {
        cancellation.ThrowIfCancellationRequested();
        // Photo ids must be unique because SelectCandidates derives each candidate id from the two
        // photo ids.
        if (photos.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != photos.Count)
        {
            throw new ArgumentException("Every indexed photo needs a unique identity.");
        }
        progress?.Report($"Preparing all {photos.Count:N0} image vectors for comparison…");
        // Cameras are ordered by id and photos by capture time, then id, so block positions and
        // the later time binning are stable from run to run.
        var groups = photos
            .GroupBy(p => p.CameraId, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.OrderBy(p => p.CaptureTime).ThenBy(p => p.Id, StringComparer.Ordinal)
                .Select(p => (Photo: p, Unit: Normalize(p.Embedding))).ToArray())
            .ToArray();
        // Fewer than two cameras means there is nothing to compare, and no session is created.
        if (groups.Length < 2)
        {
            return new LocalVisualPairSearchResult(Array.Empty<SmartSyncCandidate>(),
                "No camera pairs to compare", false, 0, 0);
        }
        Initialize(cancellation);
        var output = new List<SmartSyncCandidate>();
        long comparisons = 0;
        long assignedWork = 0;
        // Totals the work for the progress text, e.g. cameras with 3, 4 and 5 photos give 3·4 +
        // 3·5 + 4·5 = 47 comparisons.
        for (int a = 0; a < groups.Length; a++)
        {
            for (int b = a + 1; b < groups.Length; b++)
            {
                assignedWork += (long)groups[a].Length * groups[b].Length;
            }
        }
        // This kernel scores every requested dot product for the whole pair, while
        // retaining only each photo's bounded nearest neighbors.
        var leftBlock = new float[Rows * Dimensions];
        // Right-hand photos are stored one per column (element d of photo c at d·Columns + c), so
        // the MatMul yields left·right dot products.
        var rightBlock = new float[Dimensions * Columns];
        for (int first = 0; first < groups.Length; first++)
        {
            for (int second = first + 1; second < groups.Length; second++)
            {
                cancellation.ThrowIfCancellationRequested();
                var left = groups[first];
                var right = groups[second];
                // Neighbor lists last only for the current camera pair and are rebuilt for the
                // next one.
                var firstNeighbors = NewNeighbors(left.Length, options.NeighborsPerPhoto);
                var secondNeighbors = NewNeighbors(right.Length, options.NeighborsPerPhoto);
                for (int rightStart = 0; rightStart < right.Length; rightStart += Columns)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int columns = Math.Min(Columns, right.Length - rightStart);
                    // Clearing zero-fills unused columns of a partial block; their scores are 0
                    // and are never read, because the loops stop at columns.
                    Array.Clear(rightBlock);
                    for (int column = 0; column < columns; column++)
                    {
                        for (int d = 0; d < Dimensions; d++)
                        {
                            rightBlock[d * Columns + column] = right[rightStart + column].Unit[d];
                        }
                    }
                    for (int leftStart = 0; leftStart < left.Length; leftStart += Rows)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        int rows = Math.Min(Rows, left.Length - leftStart);
                        // Unused rows are zero-filled for the same reason.
                        Array.Clear(leftBlock);
                        for (int row = 0; row < rows; row++)
                        {
                            left[leftStart + row].Unit.CopyTo(leftBlock, row * Dimensions);
                        }
                        progress?.Report($"Comparing every image across camera clocks · {comparisons:N0} of {assignedWork:N0} comparisons · {deviceLabel}");
                        // The output is always Rows×Columns, which is why scores are read at
                        // row·Columns + column.
                        var scores = RunWithFallback(leftBlock, rightBlock, cancellation);
                        for (int row = 0; row < rows; row++)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            for (int column = 0; column < columns; column++)
                            {
                                // Unit vectors give dot products in [-1, 1] except for rounding.
                                // NaN is not changed by the clamp and is rejected on the next
                                // line.
                                float score = Math.Clamp(scores[row * Columns + column], -1f, 1f);
                                if (!float.IsFinite(score))
                                {
                                    throw new InvalidDataException("The image comparison returned a non-finite similarity.");
                                }
                                if (score < options.MinimumVisualSimilarity)
                                {
                                    continue;
                                }
                                // Each score is offered to both photos' lists, so a pair can be
                                // kept by either side's nearest neighbors.
                                Add(firstNeighbors, (leftStart + row) * options.NeighborsPerPhoto,
                                    options.NeighborsPerPhoto, rightStart + column, score);
                                Add(secondNeighbors, (rightStart + column) * options.NeighborsPerPhoto,
                                    options.NeighborsPerPhoto, leftStart + row, score);
                            }
                        }
                        comparisons += (long)rows * columns;
                    }
                }
                output.AddRange(SelectCandidates(left.Select(p => p.Photo).ToArray(),
                    right.Select(p => p.Photo).ToArray(), firstNeighbors, secondNeighbors, options));
            }
        }
        progress?.Report($"Compared all {photos.Count:N0} image vectors · {comparisons:N0} comparisons · {deviceLabel}");
        return new LocalVisualPairSearchResult(output, deviceLabel, gpuVerified, photos.Count, comparisons);
    }

    /// <summary>
    /// The session is built once; later calls return at once and keep the existing device label.
    /// </summary>
    private void Initialize(CancellationToken cancellation)
    {
        if (session is not null)
        {
            return;
        }
        cancellation.ThrowIfCancellationRequested();
        if (preferGpu)
        {
            // A unique temp-file prefix keeps this session's profiling traces apart from others so
            // the finally block deletes only its own.
            string profilePrefix = Path.Combine(Path.GetTempPath(), "ExifExpert-pair-search-" + Guid.NewGuid().ToString("N"));
            try
            {
                var adapter = LocalVisionHardware.BestAdapter();
                using var options = Options();
                options.AppendExecutionProvider_DML(adapter.Index);
                options.ProfileOutputPathPrefix = profilePrefix;
                options.EnableProfiling = true;
                session = new InferenceSession(Model, options);
                // A zero-filled warm-up run makes the profiler record which execution provider ran
                // the kernels.
                _ = Run(new float[Rows * Dimensions], new float[Dimensions * Columns], cancellation);
                string profilePath = session.EndProfiling();
                using var profile = JsonDocument.Parse(File.ReadAllText(profilePath));
                // The trace is a JSON array of events; GPU execution counts as proven only if some
                // event's args.provider names Dml or DirectML.
                gpuVerified = profile.RootElement.EnumerateArray().Any(e =>
                    e.TryGetProperty("args", out var args)
                    && args.TryGetProperty("provider", out var provider)
                    && (provider.GetString()?.Contains("Dml", StringComparison.OrdinalIgnoreCase) == true
                        || provider.GetString()?.Contains("DirectML", StringComparison.OrdinalIgnoreCase) == true));
                if (!gpuVerified)
                {
                    // This exception is one that CanFallBack accepts, so an unproven GPU leads to
                    // the CPU fallback below.
                    throw new InvalidOperationException("The comparison graph did not execute a DirectML GPU kernel.");
                }
                deviceLabel = "DirectML comparison · " + adapter.Name;
                return;
            }
            catch (OperationCanceledException)
            {
                session?.Dispose();
                session = null;
                throw;
            }
            catch (Exception error) when (CanFallBack(error))
            {
                // The fallback label set here is kept, because the CPU label below applies only
                // when the GPU was not requested.
                session?.Dispose();
                session = null;
                gpuVerified = false;
                deviceLabel = "CPU comparison fallback (DirectML unavailable: " + ShortError(error) + ")";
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
            deviceLabel = "CPU comparison (selected)";
        }
        CreateCpuSession();
    }

    private void CreateCpuSession()
    {
        using var options = Options();
        // Half the logical processors, kept between 1 and 8: 12 processors give 6 threads, 2 give
        // 1, 32 give 8.
        options.IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        session = new InferenceSession(Model, options);
    }

    private float[] RunWithFallback(float[] left, float[] right, CancellationToken cancellation)
    {
        try
        {
            return Run(left, right, cancellation);
        }
        catch (OnnxRuntimeException error) when (gpuVerified && !cancellation.IsCancellationRequested)
        {
            session?.Dispose();
            session = null;
            gpuVerified = false;
            deviceLabel = "CPU comparison fallback (GPU execution failed: " + ShortError(error) + ")";
            CreateCpuSession();
            return Run(left, right, cancellation);
        }
    }

    private float[] Run(float[] left, float[] right, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var runOptions = new RunOptions();
        // Setting Terminate makes a running inference stop when the token is cancelled; the
        // resulting ORT error is turned into an OperationCanceledException below.
        using var registration = cancellation.Register(() => runOptions.Terminate = true);
        // The tensors wrap the caller's arrays with fixed shapes, so both arrays must be full
        // block size.
        using var leftTensor = OrtValue.CreateTensorValueFromMemory(left,
            new long[] { Rows, Dimensions });
        using var rightTensor = OrtValue.CreateTensorValueFromMemory(right,
            new long[] { Dimensions, Columns });
        try
        {
            using var results = session!.Run(runOptions,
                new[] { "left", "right" }, new[] { leftTensor, rightTensor }, new[] { "similarity" });
            // The data is copied out because results is disposed when this block ends.
            return results[0].GetTensorDataAsSpan<float>().ToArray();
        }
        catch (OnnxRuntimeException) when (cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellation);
        }
    }

    private static IEnumerable<SmartSyncCandidate> SelectCandidates(
        SmartSyncPhoto[] first, SmartSyncPhoto[] second,
        Neighbor[] firstNeighbors, Neighbor[] secondNeighbors,
        LocalVisualPairSearchOptions options)
    {
        // Any pair admitted by the bounded neighbor lists enters the common capture-
        // clock bins. Ranking is visual similarity only, with deterministic tie-breaking.
        var potential = new Dictionary<long, Potential>();
        // Empty slots carry index -1 and are skipped. The key packs both indices into one long, so
        // each pair is stored once even when both lists hold it.
        void Consider(int a, int b, float score)
        {
            if (a >= 0 && b >= 0)
            {
                potential.TryAdd(((long)a << 32) | (uint)b, new Potential(a, b, score));
            }
        }
        // Taken together, the two loops admit a pair when it is among the nearest neighbors of
        // either photo.
        for (int i = 0; i < first.Length; i++)
        {
            for (int rank = 0; rank < options.NeighborsPerPhoto; rank++)
            {
                var n = firstNeighbors[i * options.NeighborsPerPhoto + rank];
                Consider(i, n.Index, n.Score);
            }
        }
        for (int j = 0; j < second.Length; j++)
        {
            for (int rank = 0; rank < options.NeighborsPerPhoto; rank++)
            {
                var n = secondNeighbors[j * options.NeighborsPerPhoto + rank];
                Consider(n.Index, j, n.Score);
            }
        }

        // Bins split the first camera's capture-time range evenly. With times 0 to 100 ticks and
        // 10 bins, a photo at 55 goes to bin 5 and one at 100 is capped at bin 9. When all photos
        // share one time, bins follow list position instead: index 3 of 4 with 10 bins gives 30/4
        // = 7.
        long firstTicks = first[0].CaptureTime.Ticks;
        long span = first[^1].CaptureTime.Ticks - firstTicks;
        int binCount = options.CandidatesPerCameraPair;
        // There are as many bins as the candidate limit, so a full round-robin pass can already
        // fill the quota.
        var bins = Enumerable.Range(0, binCount).Select(_ => new List<Potential>()).ToArray();
        foreach (var item in potential.Values)
        {
            int bin = span > 0
                ? Math.Min(binCount - 1,
                    (int)(((double)(first[item.First].CaptureTime.Ticks - firstTicks) / span) * binCount))
                : (int)((long)item.First * binCount / first.Length);
            bins[bin].Add(item);
        }
        var queues = bins
            .Select(bin => new Queue<Potential>(bin
                .OrderByDescending(p => p.Score)
                .ThenBy(p => p.First)
                .ThenBy(p => p.Second)))
            .ToArray();
        var selected = new List<SmartSyncCandidate>();
        // Each pass takes the best remaining pair from every non-empty bin in turn. This spreads
        // candidates across capture time instead of letting one busy period take all of them.
        while (selected.Count < options.CandidatesPerCameraPair && queues.Any(q => q.Count > 0))
        {
            foreach (var queue in queues)
            {
                if (selected.Count >= options.CandidatesPerCameraPair || queue.Count == 0)
                {
                    continue;
                }
                var item = queue.Dequeue();
                var a = first[item.First];
                var b = second[item.Second];
                // The id is the first 24 hex characters of a SHA-256 over both photo ids joined by
                // a NUL, so the same pair always gets the same id.
                string id = Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(a.Id + "\0" + b.Id)))[..24];
                selected.Add(new SmartSyncCandidate(id, a, b, item.Score));
            }
        }
        return selected;
    }

    private static Neighbor[] NewNeighbors(int count, int neighbors)
    {
        // Each photo owns a run of neighbors slots in one flat array. Checked multiplication
        // throws OverflowException instead of wrapping.
        var result = new Neighbor[checked(count * neighbors)];
        // Empty slots use negative infinity, so any finite score beats them.
        Array.Fill(result, new Neighbor(-1, float.NegativeInfinity));
        return result;
    }

    /// <summary>
    /// Keeps a photo's slots sorted by descending score, with the lower index first on equal
    /// scores. The test on the last slot rejects quickly any score that could not enter a full
    /// list.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Add(Neighbor[] neighbors, int start, int count, int index, float score)
    {
        int last = start + count - 1;
        if (neighbors[last].Score > score
            || (neighbors[last].Score == score && neighbors[last].Index >= 0 && neighbors[last].Index < index))
        {
            return;
        }
        int position = start;
        // Example with three slots [0.9, 0.5, empty] and score 0.7: the scan stops at position 1,
        // the 0.5 moves down one slot, and the result is [0.9, 0.7, 0.5].
        while (position <= last && (neighbors[position].Score > score
            || (neighbors[position].Score == score && neighbors[position].Index >= 0
                && neighbors[position].Index < index)))
        {
            position++;
        }
        if (position > last)
        {
            return;
        }
        for (int i = last; i > position; i--)
        {
            neighbors[i] = neighbors[i - 1];
        }
        neighbors[position] = new Neighbor(index, score);
    }

    private static float[] Normalize(float[] values)
    {
        if (values.Length != Dimensions || values.Any(v => !float.IsFinite(v)))
        {
            throw new ArgumentException("Every image must have 512 finite visual features.");
        }
        // The norm is summed in double. [3, 4, 0, …] has norm 5 and becomes [0.6, 0.8, 0, …], so
        // later dot products are cosine similarities.
        double norm = Math.Sqrt(values.Sum(v => (double)v * v));
        if (norm <= 1e-12)
        {
            throw new ArgumentException("An image has an empty visual feature vector.");
        }
        return values.Select(v => (float)(v / norm)).ToArray();
    }

    /// <summary>
    /// Shared settings for the GPU and CPU sessions; the CPU session adds only a thread limit.
    /// </summary>
    internal static SessionOptions Options() => new()
    {
        EnableMemoryPattern = false,
        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
    };

    /// <summary>
    /// Exceptions of these types during GPU setup lead to the CPU fallback; any other type
    /// propagates out of Initialize.
    /// </summary>
    internal static bool CanFallBack(Exception error) => error is OnnxRuntimeException
        or DllNotFoundException or EntryPointNotFoundException or InvalidOperationException
        or TypeInitializationException or IOException or JsonException or NotSupportedException
        or COMException;

    internal static string ShortError(Exception error)
    {
        // Line breaks become spaces and messages longer than 150 characters are cut with an
        // ellipsis, so the text fits the one-line device label.
        string message = error.Message.Replace('\r', ' ').Replace('\n', ' ');
        return message.Length <= 150 ? message : message[..150] + "…";
    }

    // A single ONNX MatMul node: left (Rows x Dimensions) times right (Dimensions x Columns).
    private static byte[] CreateMatMulModel()
    {
        // Protobuf varint: 7 bits per byte, low bits first, with the high bit set while more
        // follow. For example, 300 encodes as 0xAC 0x02.
        byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Add((byte)((value & 0x7f) | (value > 0x7f ? 0x80UL : 0UL)));
                value >>= 7;
            }
            while (value > 0);
            return bytes.ToArray();
        }
        // Number writes a field key with wire type 0 followed by a varint; Message writes wire
        // type 2, a length and then the bytes.
        byte[] Number(int field, int value) => Concat(Varint((ulong)(field << 3)), Varint((ulong)value));
        byte[] Message(int field, byte[] value) => Concat(Varint((ulong)(field << 3 | 2)), Varint((ulong)value.Length), value);
        byte[] Text(int field, string value) => Message(field, Encoding.UTF8.GetBytes(value));
        byte[] Tensor(string name, int rows, int columns)
        {
            byte[] type = Concat(Message(1, Number(1, rows)), Message(1, Number(1, columns)));
            byte[] value = Concat(Number(1, 1), Message(2, type));
            return Concat(Text(1, name), Message(2, Message(1, value)));
        }
        // The node reads inputs left and right and writes similarity, matching the names that Run
        // passes to the session.
        byte[] node = Concat(Text(1, "left"), Text(1, "right"), Text(2, "similarity"), Text(3, "image_cosines"), Text(4, "MatMul"));
        byte[] graph = Concat(Message(1, node), Text(2, "ExifExpertFullFrameCosines"),
            Message(11, Tensor("left", Rows, Dimensions)),
            Message(11, Tensor("right", Dimensions, Columns)),
            Message(12, Tensor("similarity", Rows, Columns)));
        byte[] opSet = Number(2, 13);
        return Concat(Number(1, 8), Text(2, "ExifExpert"), Text(3, "1"), Message(7, graph), Message(8, opSet));
    }

    /// <summary>
    /// Joins the arrays in argument order into one new array.
    /// </summary>
    internal static byte[] Concat(params byte[][] values) => values.SelectMany(v => v).ToArray();
    /// <summary>
    /// Produces the same encoding as the Varint helper inside CreateMatMulModel.
    /// </summary>
    internal static byte[] EncodeVarint(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Add((byte)((value & 0x7f) | (value > 0x7f ? 0x80UL : 0UL)));
            value >>= 7;
        }
        while (value > 0);
        return bytes.ToArray();
    }

    /// <summary>
    /// Index -1 marks an empty slot.
    /// </summary>
    private readonly record struct Neighbor(int Index, float Score);
    private readonly record struct Potential(int First, int Second, float Score);

    /// <summary>
    /// Taking the gate makes Dispose wait for a running search to finish before the session is
    /// freed. The second disposed check covers a concurrent Dispose that got the gate first.
    /// </summary>
    public void Dispose()
    {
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
