/*
 * Checks SceneWriter's output: the layout of the extras block and trailer, the effect of its
 * static switches, and the IDiB file that SceneLoader.Save exports. The switches are reset in a
 * finally block so that later tests start from the defaults.
 */
using System.Text;
using Xunit;

namespace SceneFiles.Tests;

public class SaveTests
{
	[Fact]
	public void ExtrasEndWithTheirOffsetAndId()
	{
		// Saves one extra, 'x', holding two bytes, with id 77.
		byte[] bytes = File.ReadAllBytes(Scenes.Save(Scenes.Build(), new Dictionary<string, byte[]> { ["x"] = new byte[] { 9, 8 } }, 77));

		Assert.Equal(77u, BitConverter.ToUInt32(bytes, bytes.Length - 4));
		int offset = (int)BitConverter.ToUInt32(bytes, bytes.Length - 8);
		// Traced: 1,0,0,0 is the length 1 of 'x', then the length 2, then bytes 9 and 8, then
		// 4,0,0,0 as the length of the four-byte marker that follows.
		Assert.Equal(new byte[] { 1, 0, 0, 0, (byte)'x', 2, 0, 0, 0, 9, 8, 4, 0, 0, 0 }, bytes[offset..(offset + 15)]);
		Assert.Equal("$END", Encoding.ASCII.GetString(bytes, offset + 15, 4));
		// After the marker come 8 bytes, the offset and then the id, so the file ends 15 + 4 + 8 =
		// 27 bytes past the offset.
		Assert.Equal(offset + 27, bytes.Length);
	}

	[Fact]
	public void SwitchesUsePaddingTrailerAndDefaultTransform()
	{
		IModelDocument document = Scenes.Build();
		try
		{
			SceneWriter.SceneName = "scene";
			SceneWriter.WriteExtras = true;
			IModelDocument loaded = SceneLoader.CreateReader().LoadFile(Scenes.Save(document), null, null, null);
			// With these switches on, sections read back as 16 zero bytes: 'scene' is added, and
			// 'notes' no longer holds 'hello'.
			Assert.Equal(new byte[16], loaded.EntryData["scene"]);
			Assert.Equal(new byte[16], loaded.EntryData["notes"]);
			SceneWriter.SceneName = null;
			SceneWriter.WriteExtras = false;

			SceneWriter.HasChildren = true;
			string text = Encoding.UTF8.GetString(File.ReadAllBytes(Scenes.Save(document)));
			// Exactly one '#OS Identification' marker appears in the file when HasChildren is set.
			Assert.Single(text.Split("#OS Identification").Skip(1));
			SceneWriter.HasChildren = false;

			IModelDocument empty = SceneLoader.CreateReader().CreateEmpty();
			long plain = new FileInfo(Scenes.Save(empty)).Length;
			SceneWriter.UseSkinning = true;
			// UseSkinning makes an empty scene exactly 64 bytes shorter.
			Assert.Equal(plain - 64, new FileInfo(Scenes.Save(empty)).Length);
		}
		finally
		{
			SceneWriter.SceneName = null;
			SceneWriter.WriteExtras = SceneWriter.HasChildren = SceneWriter.UseSkinning = false;
		}
	}

	[Fact]
	public void ExportCopiesSectionsThatWereNotKeptFromTheSourceFile()
	{
		IModelDocument original = Scenes.Build();
		original.SetValue("more", "data");
		string source = Scenes.Save(original);
		IModelLoader loader = SceneLoader.CreateReader();
		SceneLoader kept = (SceneLoader)loader.LoadFile(source, null, null, null);
		SceneLoader skipped = (SceneLoader)loader.LoadFile(source, new SkipAll(), null, null);
		string keptPath = Path.GetTempFileName(), skippedPath = Path.GetTempFileName();

		kept.Save(keptPath);
		skipped.Save(skippedPath);

		byte[] bytes = File.ReadAllBytes(skippedPath);
		Assert.Empty(skipped.EntryData);
		Assert.Equal("IDiB", Encoding.ASCII.GetString(bytes, 0, 4));
		// After 'IDiB' come four ints; 6 and 3 match the Version and Flags set by Scenes.Build.
		Assert.Equal(new[] { 6, 3, 2, 1 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(bytes, 4 + 4 * i)));
		Assert.Contains("hello", Encoding.UTF8.GetString(bytes));
		// Byte-for-byte equality shows that sections skipped on load are copied from the source
		// file, which is how 'hello' still appears.
		Assert.Equal(File.ReadAllBytes(keptPath), bytes);
	}

	private sealed class SkipAll : IExporter
	{
		public void Report(string message)
		{
		}

		public byte[] Export(string name, BufferedBinaryReader reader, int size)
		{
			reader.Skip(size);
			return null;
		}
	}
}
