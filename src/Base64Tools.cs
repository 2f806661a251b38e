/*
 * Byte-array and Base64 helpers: a membership test, a prefix check, and an encode/decode pair in
 * which encoding strips trailing '=' and decoding restores the padding. Both Base64 methods return
 * null instead of throwing on bad input, and the remaining internal methods each wrap one
 * framework call.
 */
using System;
using System.Runtime.CompilerServices;

internal static class Base64Tools
{
	public static bool ContainsItem<T>(this T[] array, T value)
	{
		return Array.IndexOf<T>(array, value) != -1;
	}

	/// <summary>
	/// Only the first prefix.Length bytes are compared, so an empty prefix matches any array and a
	/// shorter array never matches.
	/// </summary>
	public static bool StartsWith(this byte[] bytes, params byte[] prefix)
	{
		if (bytes.Length < prefix.Length)
		{
			return false;
		}
		for (int i = 0; i < prefix.Length; i++)
		{
			if (bytes[i] != prefix[i])
			{
				return false;
			}
		}
		return true;
	}

	public static byte[] DecodeBase64(this string str)
	{
		// Null, empty or whitespace-only text yields null, as does any text that FromBase64String
		// rejects.
		if (string.IsNullOrWhiteSpace(str))
		{
			return null;
		}
		try
		{
			// Missing padding is appended, so unpadded output from EncodeBase64 decodes again.
			// Length 6 gives padding 2, and padding is 4 when none is needed.
			int padding = 4 - str.Length % 4;
			if (padding < 4 && padding > 0)
			{
				str += TextHelper.Repeat(Module.dn<string>(3602291965u), padding);
			}
			return Convert.FromBase64String(str);
		}
		catch
		{
			return null;
		}
	}

	public static string EncodeBase64(this byte[] buffer)
	{
		if (buffer == null)
		{
			return null;
		}
		try
		{
			// Trailing '=' characters are removed, so two input bytes give three characters
			// instead of "xxx=".
			return Convert.ToBase64String(buffer).TrimEnd(new char[]
			{
				'='
			});
		}
		catch
		{
			return null;
		}
	}

	internal static bool IsBlank(string text)
	{
		return string.IsNullOrWhiteSpace(text);
	}

	internal static int GetStringLength(string text)
	{
		return text.Length;
	}

	internal static string Append(string text, string suffix)
	{
		return text + suffix;
	}

	internal static byte[] FromBase64(string text)
	{
		return Convert.FromBase64String(text);
	}

	internal static string ToBase64(byte[] bytes)
	{
		return Convert.ToBase64String(bytes);
	}

	internal static string TrimEnd(string text, char[] trimChars)
	{
		return text.TrimEnd(trimChars);
	}
}
