using Vortice.DXGI;

namespace RenameAndReorder;

/// <summary>A graphics adapter DirectML can run on: <see cref="Index"/> is its DXGI enumeration index.</summary>
public sealed record LocalVisionAdapter(int Index, string Name, ulong DedicatedVideoMemory);

/// <summary>Finds the graphics card for local photo matching through DXGI.</summary>
public static class LocalVisionHardware
{
    /// <summary>
    /// The hardware adapter with the most dedicated video memory. Throws when there is none, so that callers fall
    /// back to the CPU.
    /// </summary>
    public static LocalVisionAdapter BestAdapter()
    {
        if (DXGI.CreateDXGIFactory1(out IDXGIFactory1? factory).Failure || factory is null)
        {
            throw new InvalidOperationException("DXGI is not available on this computer.");
        }
        using (factory)
        {
            LocalVisionAdapter? best = null;
            // Enumeration runs until EnumAdapters1 fails, which happens past the last adapter.
            for (uint index = 0; factory.EnumAdapters1(index, out IDXGIAdapter1 adapter).Success; index++)
            {
                // Each adapter is released at once. Only copied values are kept.
                using (adapter)
                {
                    var description = adapter.Description1;
                    // Software and remote adapters are skipped, so only local hardware can win.
                    if ((description.Flags & (AdapterFlags.Software | AdapterFlags.Remote)) != 0)
                    {
                        continue;
                    }
                    ulong memory = description.DedicatedVideoMemory;
                    // The comparison is strict, so on equal memory the lower index wins.
                    if (best is null || memory > best.DedicatedVideoMemory)
                    {
                        // The DXGI index is kept because it is passed on as the DirectML device
                        // index.
                        best = new LocalVisionAdapter((int)index, description.Description, memory);
                    }
                }
            }
            return best ?? throw new InvalidOperationException("No hardware graphics adapter was found.");
        }
    }
}
