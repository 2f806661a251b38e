/*
 * Loads scenes written by Scenes.Save through both LoadFile and LoadBytes and compares them with
 * the built document. It also checks that the exporter, importer and progress hooks decide which
 * sections and models are kept, and that a changed first byte or an absent file is refused.
 * Recorder plays all three hook roles in one object.
 */
using System.Text;
using Xunit;

namespace SceneFiles.Tests;

public class LoadTests
{
	/// <summary>
	/// xUnit creates a new class instance for each test, so each test gets a fresh loader.
	/// </summary>
	private readonly IModelLoader loader = SceneLoader.CreateReader();

	[Fact]
	public void SavedSceneLoadsBackEqualFromFileAndBytes()
	{
		IModelDocument original = Scenes.Build();
		string path = Scenes.Save(original);

		IModelDocument fromFile = loader.LoadFile(path, null, null, null);
		IModelDocument fromBytes = loader.LoadBytes(File.ReadAllBytes(path), null);

		foreach (IModelDocument loaded in new[] { fromFile, fromBytes })
		{
			Assert.Equivalent(original.Header, loaded.Header, strict: true);
			Assert.Equivalent(original.Entries, loaded.Entries, strict: true);
			Assert.Equivalent(original.EntryData, loaded.EntryData, strict: true);
			Assert.Equivalent(original.Models, loaded.Models, strict: true);
			Assert.Equivalent(original.Root, loaded.Root, strict: true);
			// A document read straight from disk counts as unmodified.
			Assert.False(loaded.IsModified());
		}
	}

	[Fact]
	public void HooksDecideWhatIsKept()
	{
		IModelDocument original = Scenes.Build();
		original.SetValue("more", "data");
		string path = Scenes.Save(original);
		Recorder recorder = new Recorder();

		IModelDocument loaded = loader.LoadFile(path, recorder, recorder, recorder);

		// Entries still lists the metadata of 'notes', whose bytes the exporter skipped; only
		// EntryData drops it.
		Assert.Equal(new[] { "notes", "more" }, loaded.Entries.Keys);
		Assert.Equal(new[] { "more" }, loaded.EntryData.Keys);
		Assert.Equal("data", Encoding.UTF8.GetString(loaded.EntryData["more"]));
		// The model Import returns replaces the one in the file, so the single model is Recorder's
		// own instance.
		Assert.Same(recorder.Imported, Assert.Single(loaded.Models.Values));
		// The node tree is read whatever the hooks do, so the nested wheel under body/door is
		// present.
		Assert.Equal("wheel", loaded.FindNodeByPath("body/door/wheel").Name);
		// Reports include the section key 'notes' and the 'nodes' message.
		Assert.Contains("notes", recorder.Messages);
		Assert.Contains("nodes", recorder.Messages);
	}

	[Fact]
	public void WrongHeaderAndMissingFileAreRefused()
	{
		byte[] bytes = File.ReadAllBytes(Scenes.Save(Scenes.Build()));
		// Overwriting the first byte breaks the header, so loading these bytes must throw.
		bytes[0] = (byte)'X';

		Assert.ThrowsAny<Exception>(() => loader.LoadBytes(bytes, null));
		Assert.Throws<FileNotFoundException>(() => loader.LoadFile(Path.Combine(Path.GetTempPath(), "no-such.scene"), null, null, null));
	}

	/// <summary>
	/// Skips the section "notes" and keeps the others; skips each model and gives one of its own.
	/// </summary>
	private sealed class Recorder : IExporter, IImporter, IProgressSink
	{
		public readonly List<string> Messages = new List<string>();
		public Model Imported;

		public void Report(string message)
		{
			Messages.Add(message);
		}

		/// <summary>
		/// Both branches consume exactly size bytes, skipping or reading them, and only the 'notes'
		/// section returns null.
		/// </summary>
		public byte[] Export(string name, BufferedBinaryReader reader, int size)
		{
			if (name == "notes")
			{
				reader.Skip(size);
				return null;
			}
			return reader.ReadBytes(size);
		}

		public Model Import(BufferedBinaryReader reader)
		{
			((IModelView)reader).SkipModel();
			// Keeps the returned model so the test can check the document holds this same
			// instance.
			return Imported = new Model { Name = "imported" };
		}
	}
}
