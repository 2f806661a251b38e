/*
 * Runs in one of two modes, chosen by whether a path argument is given. With no argument, it
 * builds a scene with one model and two children of the root, saves it to a temp file through
 * SceneWriter and loads it back with the same loader; with a path, it only loads that file. Both
 * modes print the header, each section, each model and the node tree. Only the no-argument mode
 * also looks up body/wheel and exports the loaded document beside the scene file with the .idib
 * extension, printing that file's size.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Builds a small scene, saves it with SceneWriter, opens it again, prints it and exports it as an
/// IDiB model file. Given a scene file's path, it opens and prints that file instead.
/// </summary>
internal static class Program
{
	private static void Main(string[] args)
	{
		// The same loader serves BuildScene's CreateEmpty and the LoadFile call below.
		IModelLoader loader = SceneLoader.CreateReader();
		string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example.scene");
		if (args.Length == 0)
		{
			// Extras are null and the id is 1. The scene is saved before it is loaded, so
			// everything printed below comes from the saved form rather than the built objects.
			SceneWriter.SaveScene(BuildScene(loader), path, null, 1);
			Console.WriteLine("saved " + path);
		}
		// The three nulls stand for the exporter, importer and progress hooks. With all three
		// null, LoadTests shows that sections and models come back as saved.
		IModelDocument document = loader.LoadFile(path, null, null, null);
		Console.WriteLine("header: version " + document.Header.Version + ", flags " + document.Header.Flags);
		foreach (Metadata section in document.Entries.Values)
		{
			Console.WriteLine("section " + section.Key + ": " + section.Length + " bytes" + (section.IsEnabled ? "" : " (disabled)"));
		}
		foreach (Model model in document.Models.Values)
		{
			Console.WriteLine("model " + model.Name + ": " + model.Description + ", " + model.Channels.Length + " channel(s), " + model.Attributes.Length + " attribute(s)");
		}
		PrintNode(document.Root, "", 0);
		if (args.Length == 0)
		{
			// FindNodeByPath takes names below the root joined by '/'. This lookup runs only for
			// the built scene, where BuildScene put wheel under body.
			Node wheel = document.FindNodeByPath("body/wheel");
			Console.WriteLine("found body/wheel: " + wheel.Kind + ", " + wheel.TriangleCount + " triangle(s)");
			// ChangeExtension replaces .scene with .idib. Save on the concrete SceneLoader writes
			// the IDiB layout that SaveTests checks.
			string modelPath = Path.ChangeExtension(path, ".idib");
			((SceneLoader)document).Save(modelPath);
			Console.WriteLine("exported " + modelPath + ": " + new FileInfo(modelPath).Length + " bytes");
		}
	}

	/// <summary>
	/// Walks the tree depth first, printing each node before its children and indenting two spaces
	/// per level. path is the slash-joined chain of names below the root, empty for the root
	/// itself, which matches what FindNodeByPath takes; for example, body's wheel prints at depth 2
	/// with path 'body/wheel'.
	/// </summary>
	private static void PrintNode(Node node, string path, int depth)
	{
		Console.WriteLine(new string(' ', 2 * depth) + "node '" + node.Name + "' " + node.Kind + " at '" + path + "'");
		foreach (Node child in node.Children)
		{
			PrintNode(child, path.Length == 0 ? child.Name : path + "/" + child.Name, depth + 1);
		}
	}

	/// <summary>
	/// Starts from an empty document and adds a version 6 header, a 'notes' section, the model
	/// 'paint', and the root children body and skin. body is given the root's own Transform array,
	/// the same reference, not a copy.
	/// </summary>
	private static IModelDocument BuildScene(IModelLoader loader)
	{
		IModelDocument document = loader.CreateEmpty();
		document.Header.Version = 6;
		document.SetValue("notes", "made by the example");
		document.Models["paint"] = new Model
		{
			Name = "paint",
			Description = "red paint",
			BlendMode = AlphaMode.AlphaBlend,
			Channels = new[] { new Model.Channel { Name = "fade", Weight = 1, Keys = new float[2], Tangents = new float[3], Values = new float[4] } },
			Attributes = new[] { new Model.Attribute { Name = "color", Type = "float4", Size = 16 } }
		};
		// Each vertex differs only in its first array: zero, (1,0,0) and (0,1,0). Indices {0,1,2}
		// make one triangle from them, and wheel and skin share this array.
		Node.VertexBuffer[] triangle =
		{
			new Node.VertexBuffer(new float[3], new float[3], new float[2], new float[3]),
			new Node.VertexBuffer(new float[] { 1, 0, 0 }, new float[3], new float[2], new float[3]),
			new Node.VertexBuffer(new float[] { 0, 1, 0 }, new float[3], new float[2], new float[3])
		};
		// One WeightSet instance fills all three of skin's weight slots, so a change to it shows
		// in every slot.
		Node.WeightSet weight = new Node.WeightSet { Joints = new float[4], Weights = new float[] { 1, 0, 0, 0 } };
		Node wheel = new Node { Name = "wheel", Kind = MeshType.Mesh, Children = new List<Node>(), VertexBuffers = triangle, Indices = new ushort[] { 0, 1, 2 } };
		document.Root.Children.Add(new Node { Name = "body", Kind = MeshType.Base, Children = new List<Node> { wheel }, Transform = document.Root.Transform });
		document.Root.Children.Add(new Node
		{
			Name = "skin",
			Kind = MeshType.SkinnedMesh,
			Children = new List<Node>(),
			MaterialBindings = new[] { new Node.MaterialBinding { Name = "bone", Data = document.Root.Transform } },
			VertexBuffers = triangle,
			WeightSets = new[] { weight, weight, weight },
			Indices = new ushort[] { 0, 1, 2 },
			Pivot = new float[3]
		});
		return document;
	}
}
