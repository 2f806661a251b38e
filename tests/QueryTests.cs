/*
 * Checks the node and model queries on Scenes.Build's tree and on a reloaded copy. It covers
 * enumeration order, lookup by name, by path and by predicate, index by name, model access by
 * position, removal by name together with the modified flag, and the section SetValue adds.
 */
using System.Text;
using Xunit;

namespace SceneFiles.Tests;

public class QueryTests
{
	private readonly IModelDocument document = Scenes.Build();

	[Fact]
	public void QueriesAnswerFromTheTree()
	{
		Node body = document.Root.Children[0];
		Node innerWheel = body.Children[1].Children[0];

		// The order is level by level: the root, then its children body and skin, then body's
		// wheel and door, then door's wheel.
		Assert.Equal(new[] { "", "body", "skin", "wheel", "door", "wheel" }, ((SceneLoader)document).EnumerateNodes().Select(n => n.Name));
		// FindNode returns the first match in that order, which is the shallower wheel.
		Assert.Same(body.Children[0], document.FindNode("wheel"));
		Assert.Null(document.FindNode("none"));
		Assert.Same(innerWheel, document.FindNodeByPath("body/door/wheel"));
		Assert.Null(document.FindNodeByPath("body/none/wheel"));
		Assert.Same(document.Root.Children[1], document.FindFirstNode(n => n.Kind == MeshType.SkinnedMesh));
		// IndexOfNode counts in the same order from 0 at the root, so door is 4.
		Assert.Equal(4, document.IndexOfNode("door"));
		Assert.Equal(-1, document.IndexOfNode("none"));
		Assert.Equal("paint", document.GetModel(0).Name);
		// An index past the last model yields null rather than an exception.
		Assert.Null(document.GetModel(1));
	}

	[Fact]
	public void RemoveNodeRemovesEveryNodeOfThatName()
	{
		IModelDocument loaded = SceneLoader.CreateReader().LoadFile(Scenes.Save(document), null, null, null);
		// Removing a name that is not there leaves the document unmodified.
		loaded.RemoveNode("none");
		Assert.False(loaded.IsModified());

		loaded.RemoveNode("wheel");

		Assert.True(loaded.IsModified());
		Assert.Null(loaded.FindNode("wheel"));
		// Both wheels are gone, leaving the root, body, skin and door.
		Assert.Equal(4, ((SceneLoader)loaded).EnumerateNodes().Count());
	}

	[Fact]
	public void SetValueAddsAnEnabledSectionWithTheBytes()
	{
		IModelDocument empty = SceneLoader.CreateReader().CreateEmpty();

		empty.SetValue("title", "ünï");

		Assert.True(empty.IsModified());
		Assert.True(empty.Entries["title"].IsEnabled);
		// The section stores the text as UTF-8 bytes, so non-ASCII text is kept exactly.
		Assert.Equal(Encoding.UTF8.GetBytes("ünï"), empty.EntryData["title"]);
	}
}
