using System;
using System.Runtime;

internal class MemoryGuard
{
    private readonly int requiredMegabytes;
    private MemoryGuard(int memory_usage_in_mb) {
        this.requiredMegabytes = memory_usage_in_mb;
    }
    /// <summary>
    /// Adds a 10 MB margin; 50 MB of bytes gives 60 MB required.
    /// </summary>
    internal static MemoryGuard CreateForBytes(int memory) => new MemoryGuard(10 + memory / 1024 / 1024);
    private T0 InvokeGuarded<T0>(Func<T0> fp) {
        // Requests under 20 MB skip the fail point and run directly.
        if (this.requiredMegabytes < 20)
            return fp();
        // MemoryFailPoint throws InsufficientMemoryException when the requested megabytes cannot
        // be reserved.
        MemoryFailPoint failPoint = MemoryGuard.CreateFailPoint(this.requiredMegabytes);
        try
        {
            return fp();
        }
        finally
        {
            if (failPoint != null)
                MemoryGuard.ReleaseFailPoint(failPoint);
        }
    }
    public T0 InvokeWithRetry<T0>(Func<T0> fp) {
        T0 obj = default;
        try
        {
            obj = this.InvokeGuarded<T0>(fp);
        }
        catch (InsufficientMemoryException)
        {
            // The retry happens only once; a second failure propagates to the caller.
            GcHelper.ForceFullCollection();
            obj = this.InvokeGuarded<T0>(fp);
        }
        catch (OutOfMemoryException)
        {
            GcHelper.ForceFullCollection();
            obj = this.InvokeGuarded<T0>(fp);
        }
        return obj;
    }
    internal static MemoryFailPoint CreateFailPoint(int f0) => new MemoryFailPoint(f0);
    internal static void ReleaseFailPoint(IDisposable failPoint) {
        failPoint.Dispose();
    }
}
