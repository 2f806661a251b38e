/*
 * Builds the shared test scene and saves it to a new temp file on each call, passing any extras
 * and id through to SceneWriter. Dummy and Mesh make base and mesh nodes. Floats fills arrays with
 * nonzero steps of 0.25, so a field that is lost or read into the wrong place shows up in the
 * equality checks.
 */
using Xunit;

// SceneWriter's switches are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SceneFiles.Tests;

/// <summary>
/// A small scene: a section, a model, and root / body (dummy) / wheel (mesh), body / door (dummy) /
/// wheel (mesh), root / skin (skinned mesh).
/// </summary>
internal static class Scenes
{
	public static IModelDocument Build()
	{
		IModelDocument document = SceneLoader.CreateReader().CreateEmpty();
		document.Header.Version = 6;
		document.Header.Flags = 3;
		document.SetValue("notes", "hello");
		document.Models["paint"] = new Model
		{
			Name = "paint", Description = "red", BlendMode = AlphaMode.AlphaBlend, IsTwoSided = true, DepthMode = DepthMode.DepthNoWrite,
			Channels = new[] { new Model.Channel { Name = "fade", Weight = 0.5f, Keys = Floats(2), Tangents = Floats(3), Values = Floats(4) } },
			Attributes = new[] { new Model.Attribute { Name = "color", Type = "float4", Size = 16 } }
		};
		// door is built first so body can take it as its second child, after body's own wheel. The
		// two nodes named wheel are what the FindNode and RemoveNode tests rely on.
		Node door = Dummy("door", Mesh("wheel"));
		document.Root.Children.Add(Dummy("body", Mesh("wheel"), door));
		// skin sets flags, hash, bounds, pivot, radius and bone data to nonzero values, so the
		// round-trip comparison covers those fields.
		document.Root.Children.Add(new Node
		{
			Name = "skin", Kind = MeshType.SkinnedMesh, Children = new List<Node>(), HasUvs = true,
			MaterialBindings = new[] { new Node.MaterialBinding { Name = "bone", Data = Floats(16) } },
			VertexBuffers = new[] { new Node.VertexBuffer(Floats(3), Floats(3), Floats(2), Floats(3)) },
			WeightSets = new[] { new Node.WeightSet { Joints = Floats(4), Weights = Floats(4) } },
			Indices = new ushort[] { 0, 0, 0 }, Flags = 5, Hash = 6, MinBound = 1, MaxBound = 2, Pivot = Floats(3), Radius = 3, HasBones = true
		});
		return document;
	}

	public static Node Dummy(string name, params Node[] children)
	{
		// ToList gives the node its own list of the given children. Transform gets 16 floats, the
		// size ReadMatrix reads.
		return new Node { Name = name, Kind = MeshType.Base, Children = children.ToList(), Transform = Floats(16) };
	}

	public static Node Mesh(string name)
	{
		// Each mesh has one vertex but indices {0,1,2}, and the root counts in UtilityTests depend
		// on these shapes.
		return new Node
		{
			Name = name, Kind = MeshType.Mesh, Children = new List<Node>(), HasNormals = true,
			VertexBuffers = new[] { new Node.VertexBuffer(Floats(3), Floats(3), Floats(2), Floats(3)) },
			Indices = new ushort[] { 0, 1, 2 }, Flags = 1, Hash = 2, Signature = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }
		};
	}

	/// <summary>
	/// Saves with SceneWriter and returns the path.
	/// </summary>
	public static string Save(IModelDocument document, Dictionary<string, byte[]> extras = null, uint id = 0)
	{
		string path = Path.GetTempFileName();
		SceneWriter.SaveScene(document, path, extras, id);
		return path;
	}

	private static float[] Floats(int count)
	{
		// Values start at 0.25 and rise by 0.25; for example, Floats(3) is 0.25, 0.5, 0.75.
		return Enumerable.Range(1, count).Select(i => i * 0.25f).ToArray();
	}
}
