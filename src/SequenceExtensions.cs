/*
 * Helpers for sequences: FirstMatchOrDefault scans a keyed sequence in order and returns the first
 * element whose key equals the given item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalletia.ExtraTools;

internal static class SequenceExtensions
{
    public static T FirstMatchOrDefault<T, TKey>(this IEnumerable<T> source, TKey item) where T : KeyBase<TKey> {
        if (source is null)
            throw SequenceExtensions.NewArgumentNullException(Module.dq<string>(1417030456u));
        foreach (T current in source)
        {
            // object.Equals treats two null keys as equal, so a null item matches the first
            // element with a null key.
            if (SequenceExtensions.AreEqual(current.ahc, item))
                return current;
        }
        // Null when no element matches, including when the sequence is empty.
        return default;
    }
    internal static ArgumentNullException NewArgumentNullException(string paramName) {
        return new ArgumentNullException(paramName);
    }
    internal static bool AreEqual(object first, object second) {
        return object.Equals(first, second);
    }
    internal static bool AdvanceEnumerator(IEnumerator enumerator) {
        return enumerator.MoveNext();
    }
    internal static void DisposeResource(IDisposable resource) {
        resource.Dispose();
    }
}
