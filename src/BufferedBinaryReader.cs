using System;
using System.IO;
using System.Text;

/// <summary>
/// A binary reader over a buffered stream of the given size. Strings are read in
/// PrefixedBinaryWriter's layout: a 4-byte byte count, then the UTF-8 bytes.
/// </summary>
internal class BufferedBinaryReader : BinaryReader
{
	public BufferedBinaryReader(string path, int bufferSize)
		: base(new BufferedStream(File.OpenRead(path), bufferSize), Encoding.UTF8)
	{
	}

	/// <summary>
	/// The caller's stream stays open when this reader is disposed.
	/// </summary>
	public BufferedBinaryReader(Stream stream, int bufferSize)
		: base(new BufferedStream(stream, bufferSize), Encoding.UTF8, true)
	{
	}

	public byte ReadUInt8()
	{
		return ReadByte();
	}

	public override string ReadString()
	{
		return Encoding.UTF8.GetString(ReadBytes(ReadInt32()));
	}

	public void SkipString()
	{
		Skip(ReadInt32());
	}

	public void Skip(int count)
	{
		CopyTo(Stream.Null, count);
	}

	public float[] ReadVector2()
	{
		return ReadFloats(2);
	}

	public float[] ReadVector3()
	{
		return ReadFloats(3);
	}

	public float[] ReadVector4()
	{
		return ReadFloats(4);
	}

	public float[] ReadMatrix()
	{
		return ReadFloats(16);
	}

	private float[] ReadFloats(int count)
	{
		float[] values = new float[count];
		for (int i = 0; i < count; i++)
		{
			values[i] = ReadSingle();
		}
		return values;
	}

	/// <summary>
	/// Copies the next count bytes to the target; throws when the stream ends before that.
	/// </summary>
	public void CopyTo(Stream target, int count)
	{
		byte[] buffer = new byte[Math.Min(count, 81920)];
		while (count > 0)
		{
			int read = Read(buffer, 0, Math.Min(count, buffer.Length));
			if (read == 0)
			{
				throw new EndOfStreamException();
			}
			target.Write(buffer, 0, read);
			count -= read;
		}
	}
}
