/*
 * A BinaryWriter that writes each string as a four-byte length followed by its UTF-8 bytes, rather
 * than BinaryWriter's variable-length prefix, and can also write a float array.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

internal class PrefixedBinaryWriter : BinaryWriter
{
	/// <summary>
	/// FileMode.Create truncates an existing file, so every instance starts writing to an empty
	/// file.
	/// </summary>
	public PrefixedBinaryWriter(string filePath) : base(PrefixedBinaryWriter.OpenFileStream(filePath, FileMode.Create, FileAccess.ReadWrite))
	{
	}

	protected PrefixedBinaryWriter(Stream output) : base(output)
	{
	}

	protected void WriteFloats(float[] floats)
	{
		int i = 0;
		// The floats are written back to back with no count, so a reader must already know the
		// array length.
		while (i < floats.Length)
		{
			PrefixedBinaryWriter.WriteFloat(this, floats[i]);
			i++;
		}
	}

	public override void Write(string value)
	{
		byte[] bytes = PrefixedBinaryWriter.GetUtf8Bytes(PrefixedBinaryWriter.GetUtf8(), value);
		// The prefix counts bytes, not characters, so "é" is written as length 2 followed by two
		// bytes.
		PrefixedBinaryWriter.WriteInt32(this, bytes.Length);
		PrefixedBinaryWriter.WriteByteArray(this, bytes);
	}

	internal static FileStream OpenFileStream(string path, FileMode mode, FileAccess access)
	{
		return File.Open(path, mode, access);
	}

	internal static void WriteFloat(BinaryWriter writer, float value)
	{
		writer.Write(value);
	}

	internal static Encoding GetUtf8()
	{
		return Encoding.UTF8;
	}

	internal static byte[] GetUtf8Bytes(Encoding encoding, string text)
	{
		return encoding.GetBytes(text);
	}

	internal static void WriteInt32(BinaryWriter writer, int value)
	{
		writer.Write(value);
	}

	internal static void WriteByteArray(BinaryWriter writer, byte[] buffer)
	{
		writer.Write(buffer);
	}
}
