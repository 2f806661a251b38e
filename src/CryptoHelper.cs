/*
 * Encrypts text with AES under a key unpacked from a Base64 token, optionally mixing in a salt
 * that must match a pattern carried in the same token. LoadKey splits the decoded token on ';'
 * bytes, reads a 32-bit seed and key text from the last segment and a salt pattern from the middle
 * segment, then caches the resulting StoredKey in Keys. Encrypt validates the salt, XORs it into
 * the key, and returns Base64 of the seed, the IV and the ciphertext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Zalletia.ExtraTools;

internal static class CryptoHelper
{
	public static byte[] RandomBytes(int lengthInBytes)
	{
		byte[] bytes = new byte[lengthInBytes];
		using (RandomNumberGenerator generator = CreateRandomGenerator())
		{
			FillRandomBytes(generator, bytes);
		}
		return bytes;
	}

	/// <summary>
	/// Sixteen bytes equals the AES block size, so Encrypt uses the result directly as the IV.
	/// </summary>
	public static byte[] RandomKey()
	{
		return RandomBytes(16);
	}

	private static StoredKey LoadKey(string token)
	{
		byte[] decoded = Base64Tools.DecodeBase64(TrimText(token));
		if (decoded == null)
		{
			throw NewInvalidDataError();
		}
		// Byte 59 is ';', and the token needs at least two of them, otherwise InvalidDataException
		// is thrown.
		int firstSeparator = Array.IndexOf<byte>(decoded, 59);
		if (firstSeparator == -1)
		{
			throw NewInvalidDataError();
		}
		int secondSeparator = Array.IndexOf<byte>(decoded, 59, firstSeparator + 1);
		if (secondSeparator == -1)
		{
			throw NewInvalidDataError();
		}
		// Everything after the second separator is read as ASCII and Base64-decoded again, and its
		// first four bytes become the seed. A failed decode raises an exception, and ReadUInt32
		// also throws if fewer than four bytes come back.
		uint seed = ReadUInt32(Base64Tools.DecodeBase64(DecodeText(AsciiEncoding(), decoded, secondSeparator + 1, decoded.Length - secondSeparator - 1)) ?? throw NewException(Module.dp<string>(3809459394u)), 0);
		// A cache hit on the seed returns the earlier StoredKey, so the pattern and key text of
		// this token are not read.
		StoredKey cached = SequenceExtensions.FirstMatchOrDefault<StoredKey, uint>(Keys, seed);
		if (cached != null)
		{
			return cached;
		}
		SecureString secureStringForAes = NewSecureString();
		// This is the same last segment that produced the seed, so the first four bytes
		// GetKeyBytes decodes from it equal the seed.
		int i = secondSeparator + 1;
		while (i < decoded.Length)
		{
			AppendChar(secureStringForAes, (char)decoded[i]);
			i++;
		}
		MakeReadOnly(secureStringForAes);
		StoredKey result = new StoredKey(seed, DecodeText(Utf8Encoding(), decoded, firstSeparator + 1, secondSeparator - firstSeparator - 1), secureStringForAes);
		Keys.Add(result);
		return result;
	}

	public static string Encrypt(string text, string token, string salt)
	{
		StoredKey key = LoadKey(token);
		key.Validate(salt);
		byte[] keyBytes = key.GetKeyBytes();
		byte[] iv = RandomKey();
		// The text is framed as a marker, its Length, a second marker and the text itself, and the
		// length is taken before framing.
		text = ConcatObjects(new object[]
		{
			Module.dm<string>(2982400038u),
			GetLength(text),
			Module.dm<string>(1787606247u),
			text
		});
		// The salt is XORed into the AES part of the key only, cycling over it and skipping the
		// first four bytes. With a 20-byte key, salt char 16 lands on byte 4 again. A null salt
		// mixes nothing in.
		for (int i = 0; salt != null && i < GetLength(salt); i++)
		{
			keyBytes[4 + i % (keyBytes.Length - 4)] ^= (byte)CharAt(salt, i);
		}
		// The salt loop leaves the first four bytes untouched, so this value is always the token's
		// seed XORed with the first four IV bytes.
		uint seed = ReadUInt32(keyBytes, 0) ^ ReadUInt32(iv, 0);
		byte[] plainBytes = GetBytes(Utf8Encoding(), text);
		using (AesManaged aesManaged = NewAesManaged())
		{
			// The AES key is everything after the first four bytes, so the decoded key must be 20,
			// 28 or 36 bytes long; otherwise CreateEncryptor throws.
			ICryptoTransform encryptor = CreateEncryptor(aesManaged, keyBytes.Skip(4).ToArray<byte>(), iv);
			using (MemoryStream buffer = NewMemoryStream())
			{
				using (CryptoStream stream = NewCryptoStream(buffer, encryptor, CryptoStreamMode.Write))
				{
					// Disposing the CryptoStream before reading the buffer flushes the final
					// padded block into it.
					WriteBytes(stream, plainBytes, 0, plainBytes.Length);
				}
				// The output is four seed bytes in BitConverter order, then sixteen IV bytes, then
				// the ciphertext, encoded as padded Base64.
				return ToBase64String(ToBytes(seed).Concat(iv).Concat(ToByteArray(buffer)).ToArray<byte>());
			}
		}
	}

	/// <summary>
	/// Entries are only added, by LoadKey, and are never removed.
	/// </summary>
	private static readonly List<StoredKey> Keys = new List<StoredKey>();

	internal static RandomNumberGenerator CreateRandomGenerator()
	{
		return RandomNumberGenerator.Create();
	}

	internal static void FillRandomBytes(RandomNumberGenerator generator, byte[] buffer)
	{
		generator.GetBytes(buffer);
	}

	internal static void DisposeQuietly(IDisposable disposable)
	{
		disposable.Dispose();
	}

	internal static string TrimText(string text)
	{
		return text.Trim();
	}

	internal static InvalidDataException NewInvalidDataError()
	{
		return new InvalidDataException();
	}

	internal static Encoding AsciiEncoding()
	{
		return Encoding.ASCII;
	}

	internal static string DecodeText(Encoding encoding, byte[] bytes, int index, int count)
	{
		return encoding.GetString(bytes, index, count);
	}

	internal static Exception NewException(string message)
	{
		return new Exception(message);
	}

	internal static uint ReadUInt32(byte[] bytes, int startIndex)
	{
		return BitConverter.ToUInt32(bytes, startIndex);
	}

	internal static SecureString NewSecureString()
	{
		return new SecureString();
	}

	internal static void AppendChar(SecureString secureString, char c)
	{
		secureString.AppendChar(c);
	}

	internal static void MakeReadOnly(SecureString secureString)
	{
		secureString.MakeReadOnly();
	}

	internal static Encoding Utf8Encoding()
	{
		return Encoding.UTF8;
	}

	internal static char CharAt(string text, int index)
	{
		return text[index];
	}

	internal static int GetLength(string text)
	{
		return text.Length;
	}

	internal static string ConcatObjects(object[] values)
	{
		return string.Concat(values);
	}

	internal static byte[] GetBytes(Encoding encoding, string text)
	{
		return encoding.GetBytes(text);
	}

	internal static AesManaged NewAesManaged()
	{
		return new AesManaged();
	}

	internal static ICryptoTransform CreateEncryptor(SymmetricAlgorithm algorithm, byte[] key, byte[] iv)
	{
		return algorithm.CreateEncryptor(key, iv);
	}

	internal static MemoryStream NewMemoryStream()
	{
		return new MemoryStream();
	}

	internal static CryptoStream NewCryptoStream(Stream stream, ICryptoTransform transform, CryptoStreamMode mode)
	{
		return new CryptoStream(stream, transform, mode);
	}

	internal static void WriteBytes(Stream stream, byte[] buffer, int offset, int count)
	{
		stream.Write(buffer, offset, count);
	}

	internal static byte[] ToBytes(uint value)
	{
		return BitConverter.GetBytes(value);
	}

	internal static byte[] ToByteArray(MemoryStream stream)
	{
		return stream.ToArray();
	}

	internal static string ToBase64String(byte[] bytes)
	{
		return Convert.ToBase64String(bytes);
	}

	private class StoredKey : KeyBase<uint>
	{
		public uint GetSeed()
		{
			return this.seed;
		}

		private string SaltPattern
		{
			get
			{
				return this.pattern;
			}
		}

		public StoredKey(uint seed, string pattern, SecureString secureStringForAes)
		{
			this.seed = seed;
			this.ahc = seed;
			this.pattern = pattern;
			this.password = secureStringForAes;
		}

		private Regex CreateSaltRegex()
		{
			// The pattern goes through two regex replacements and is then wrapped in a prefix and
			// a suffix, and a new Regex is built on every call.
			string text = ReplaceText(ReplaceText(this.SaltPattern, Module.dl<string>(2751143513u), Module.dq<string>(2007272520u)), Module.dp<string>(2178582220u), Module.dq<string>(1081091212u));
			return NewRegex(JoinThree(Module.dq<string>(2765484206u), text, Module.dl<string>(355190163u)));
		}

		public void Validate(string salt)
		{
			if (salt != null && !IsMatch(this.CreateSaltRegex(), salt))
			{
				throw NewException(Module.dn<string>(682497390u));
			}
		}

		public byte[] GetKeyBytes()
		{
			// The key is rebuilt from the SecureString through NetworkCredential.Password and
			// Base64-decoded into a new array on each call, so Encrypt can XOR the salt into it in
			// place.
			return Base64Tools.DecodeBase64(GetPassword(NewCredential("", this.password)));
		}

		internal static string ReplaceText(string input, string pattern, string replacement)
		{
			return Regex.Replace(input, pattern, replacement);
		}

		internal static string JoinThree(string first, string second, string third)
		{
			return first + second + third;
		}

		internal static Regex NewRegex(string pattern)
		{
			return new Regex(pattern);
		}

		internal static bool IsMatch(Regex regex, string input)
		{
			return regex.IsMatch(input);
		}

		internal static Exception NewException(string message)
		{
			return new Exception(message);
		}

		internal static NetworkCredential NewCredential(string userName, SecureString password)
		{
			return new NetworkCredential(userName, password);
		}

		internal static string GetPassword(NetworkCredential credential)
		{
			return credential.Password;
		}

		private readonly uint seed;

		private readonly string pattern;

		private readonly SecureString password;
	}
}
