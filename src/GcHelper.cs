/*
 * Forces a full blocking collection that also compacts the large object heap once, then waits for
 * pending finalizers.
 */
using System;
using System.Runtime;

internal static class GcHelper
{
	public static void ForceFullCollection()
	{
		// The mode has to be set before GC.Collect, and the runtime resets it after the compacting
		// collection.
		GcHelper.SetLohCompaction(GCLargeObjectHeapCompactionMode.CompactOnce);
		GcHelper.CollectGarbage();
		GcHelper.WaitForFinalizers();
	}

	internal static void SetLohCompaction(GCLargeObjectHeapCompactionMode mode)
	{
		GCSettings.LargeObjectHeapCompactionMode = mode;
	}

	internal static void CollectGarbage()
	{
		GC.Collect();
	}

	internal static void WaitForFinalizers()
	{
		GC.WaitForPendingFinalizers();
	}
}
