/*
 * Stand-in for the native OpenCL owner: no accelerator exists on these machines, so the
 * interpreter runs every GPU region on the CPU. This owner tries to load the system's OpenCL
 * library, counts the devices its platforms report (0 unless the library loads and reports some),
 * records why no accelerator is used, and frees the library handle on Dispose unless `disposed` is
 * already set (the browser host sets it to keep native disposal out of its runs).
 */
using System.Runtime.InteropServices;

namespace SS.Execution;

internal sealed unsafe class OpenClRuntime : IDisposable
{
    private const ulong AllDeviceTypes = 0xFFFFFFFF;
    private nint library;
    private bool disposed;

    public OpenClRuntime()
    {
        foreach (var name in new[] { "libOpenCL.so.1", "libOpenCL.so" })
        {
            try
            {
                if (NativeLibrary.TryLoad(name, out library)) break;
            }
            catch (Exception)
            {
                // Hosts without native library loading (the browser) have no OpenCL either.
            }
        }
        if (library == 0)
        {
            UnavailableReason = "No OpenCL library (libOpenCL.so.1 or libOpenCL.so) is installed on this machine.";
            return;
        }
        DeviceCount = CountDevices();
        UnavailableReason = DeviceCount == 0
            ? "The OpenCL library reported no devices."
            : "The interpreter has no OpenCL kernel compiler, so GPU regions run on the CPU.";
    }

    /// <summary>
    /// Devices the OpenCL platforms report; 0 without a library.
    /// </summary>
    public int DeviceCount { get; }

    /// <summary>
    /// Why regions do not run on an accelerator (a sentence).
    /// </summary>
    public string UnavailableReason { get; }

    private int CountDevices()
    {
        if (!NativeLibrary.TryGetExport(library, "clGetPlatformIDs", out var platformsExport) ||
            !NativeLibrary.TryGetExport(library, "clGetDeviceIDs", out var devicesExport))
            return 0;
        var getPlatformIds = (delegate* unmanaged<uint, nint*, uint*, int>)platformsExport;
        var getDeviceIds = (delegate* unmanaged<nint, ulong, uint, nint*, uint*, int>)devicesExport;
        uint platformCount = 0;
        if (getPlatformIds(0, null, &platformCount) != 0 || platformCount == 0) return 0;
        var platforms = new nint[platformCount];
        fixed (nint* pointer = platforms)
            if (getPlatformIds(platformCount, pointer, null) != 0) return 0;
        var total = 0;
        foreach (var platform in platforms)
        {
            uint count = 0;
            if (getDeviceIds(platform, AllDeviceTypes, 0, null, &count) == 0) total += (int)count;
        }
        return total;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (library != 0) NativeLibrary.Free(library);
        library = 0;
    }
}
