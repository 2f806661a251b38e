/*
 * Looks a key up in a read-only dictionary and returns default(TValue) when it is absent, for
 * example 0 for int values or null for reference types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

internal static class DictionaryExtensions
{
	public static TValue TryGetOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dict, [Localizable(false)] TKey key)
	{
		TValue result;
		// A null dictionary or a null key throws ArgumentNullException before any lookup is made.
		if (dict == null)
		{
			throw DictionaryExtensions.NewArgumentNullError(Module.dp<string>(586552813u));
		}
		if (key == null)
		{
			throw DictionaryExtensions.NewArgumentNullError(Module.dl<string>(3535004018u));
		}
		if (!dict.TryGetValue(key, out result))
		{
			result = default(TValue);
		}
		return result;
	}

	internal static ArgumentNullException NewArgumentNullError(string paramName)
	{
		return new ArgumentNullException(paramName);
	}
}
