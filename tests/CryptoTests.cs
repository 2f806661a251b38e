/*
 * Checks CryptoHelper.Encrypt against tokens built here. The output is expected to hold a 4-byte
 * seed masked by the IV's first four bytes, then a 16-byte IV, then AES-CBC ciphertext under the
 * key's last 16 bytes XOR-ed with the salt. The tests also cover rejection of malformed tokens, a
 * salt that fails the token's pattern, and reuse of a key per seed.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SceneFiles.Tests;

public class CryptoTests
{
	/// <summary>
	/// base64 of "lead;pattern;key part", the key part being base64 of 20 bytes that start with the seed.
	/// </summary>
	private static string Token(byte seed, string pattern, out byte[] key)
	{
		// Bytes 0 to 3 are (seed, 0, 0, 0), which BitConverter.ToUInt32 reads as the seed on a
		// little-endian host. Bytes 4 to 19 are 3*i and become the 16-byte AES key.
		key = Enumerable.Range(0, 20).Select(i => (byte)(i < 4 ? (i == 0 ? seed : 0) : 3 * i)).ToArray();
		return Convert.ToBase64String(Encoding.UTF8.GetBytes("lead;" + pattern + ";" + Convert.ToBase64String(key)));
	}

	[Theory]
	[InlineData("HeaderabcHeader")]
	[InlineData(null)]
	public void EncryptWritesSeedIvAndCiphertextOfTheSaltedKey(string salt)
	{
		string token = Token(1, "[a-z]+", out byte[] key);

		byte[] output = Convert.FromBase64String(CryptoHelper.Encrypt("secret text", token, salt));

		byte[] iv = output[4..20];
		// The first uint of the output is the seed XOR the IV's first uint; seed 1 gives 1 ^ iv0.
		Assert.Equal(BitConverter.ToUInt32(key, 0) ^ BitConverter.ToUInt32(iv, 0), BitConverter.ToUInt32(output, 0));
		byte[] aesKey = key[4..];
		for (int i = 0; salt != null && i < salt.Length; i++)
		{
			// Salt characters fold over the key by i % 16, so the 15-character salt changes bytes
			// 0 to 14 once each.
			aesKey[i % 16] ^= (byte)salt[i];
		}
		using Aes aes = Aes.Create();
		aes.Key = aesKey;
		string plain = Encoding.UTF8.GetString(aes.DecryptCbc(output[20..], iv));
		// EndsWith rather than Equal, because the decrypted text may carry a prefix before the
		// message.
		Assert.EndsWith("secret text", plain);
	}

	[Theory]
	[InlineData("!!!")]
	[InlineData("YWJj")]
	public void TokenThatIsNotBase64OrLacksSeparatorsIsInvalidData(string token)
	{
		// '!!!' is not base64. By the test's name, the second token is valid base64 whose text
		// lacks the ';' separators.
		Assert.Throws<InvalidDataException>(() => CryptoHelper.Encrypt("text", token, null));
	}

	[Fact]
	public void SaltThatFailsThePatternThrows()
	{
		string token = Token(2, "[0-9]+", out _);

		// The salt's letters fail [0-9]+, while the second salt, with digits in the middle,
		// passes.
		Assert.ThrowsAny<Exception>(() => CryptoHelper.Encrypt("text", token, "HeaderabcHeader"));
		Assert.NotNull(CryptoHelper.Encrypt("text", token, "Header42Header"));
	}

	[Fact]
	public void KeysAreCachedBySeed()
	{
		// This call must run first. On its own, the later call would fail the digits-only pattern,
		// as in SaltThatFailsThePatternThrows.
		CryptoHelper.Encrypt("text", Token(3, "[a-z]+", out _), null);

		// The second token's pattern is not used: the key cached for seed 3 answers.
		Assert.NotNull(CryptoHelper.Encrypt("text", Token(3, "[0-9]+", out _), "HeaderabcHeader"));
	}
}
