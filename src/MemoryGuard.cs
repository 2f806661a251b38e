/*
 * Runs a function under an optional memory reservation, with one retry after a forced full garbage
 * collection. InvokeWithRetry calls InvokeGuarded, which holds a MemoryFailPoint only while the
 * function runs and disposes it afterwards.
 */
using System;
using System.Runtime;

internal class MemoryGuard
{
    private readonly int requiredMegabytes;
    private MemoryGuard(int requiredMegabytes) {
        this.requiredMegabytes = requiredMegabytes;
    }
    /// <summary>
    /// Integer division drops partial megabytes: 15 MB of bytes gives 10 + 15 = 25 MB.
    /// </summary>
    internal static MemoryGuard CreateForBytes(int bytes) => new MemoryGuard(10 + bytes / 1024 / 1024);
    private T InvokeGuarded<T>(Func<T> function) {
        // Below 20 MB the function runs with no fail point.
        if (this.requiredMegabytes < 20)
            return function();
        MemoryFailPoint failPoint = MemoryGuard.CreateFailPoint(this.requiredMegabytes);
        try
        {
            return function();
        }
        finally
        {
            if (failPoint != null)
                MemoryGuard.ReleaseFailPoint(failPoint);
        }
    }
    public T InvokeWithRetry<T>(Func<T> function) {
        try
        {
            return this.InvokeGuarded<T>(function);
        }
        catch (InsufficientMemoryException)
        {
            GcHelper.ForceFullCollection();
            return this.InvokeGuarded<T>(function);
        }
        catch (OutOfMemoryException)
        {
            GcHelper.ForceFullCollection();
            return this.InvokeGuarded<T>(function);
        }
    }
    internal static MemoryFailPoint CreateFailPoint(int megabytes) => new MemoryFailPoint(megabytes);
    internal static void ReleaseFailPoint(IDisposable failPoint) {
        failPoint.Dispose();
    }
}
