using System;
using System.Runtime.CompilerServices;

internal static class Base64Tools
{
	public static bool ContainsItem<T0>(this T0[] ältere, T0 wert)
	{
		return Array.IndexOf<T0>(ältere, wert) != -1;
	}

	/// <summary>
	/// An empty prefix always matches.
	/// </summary>
	public static bool StartsWith(this byte[] ältere, params byte[] byte_1)
	{
		if (ältere.Length < byte_1.Length)
		{
			return false;
		}
		for (int i = 0; i < byte_1.Length; i++)
		{
			if (ältere[i] != byte_1[i])
			{
				return false;
			}
		}
		return true;
	}

	public static byte[] DecodeBase64(this string str)
	{
		byte[] result;
		if (string.IsNullOrWhiteSpace(str))
		{
			result = null;
		}
		else
		{
			try
			{
				// Missing padding is appended, so unpadded output from EncodeBase64 decodes again.
				// Length 6 gives num 2, and num is 4 when no padding is needed.
				int num = 4 - str.Length % 4;
				if (num < 4 && num > 0)
				{
					str += TextHelper.yb(Module.dn<string>(3602291965u), num);
				}
				result = Convert.FromBase64String(str);
			}
			catch
			{
				result = null;
			}
		}
		return result;
	}

	public static string EncodeBase64(this byte[] buffer)
	{
		string result = null;
		if (buffer != null)
		{
			try
			{
				// Padding is stripped here, so the output is not standard padded base64.
				result = Convert.ToBase64String(buffer).TrimEnd(new char[]
				{
					'='
				});
			}
			catch
			{
				result = null;
			}
		}
		return result;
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
