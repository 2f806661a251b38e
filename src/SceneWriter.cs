/*
 * Serializes a model document into a binary scene file, using public static flags that change the
 * layout for every writer at once. SaveScene drives the order: the header text written by the
 * constructor, the version header, a metadata table with each entry's bytes, the model
 * definitions, the node tree depth first, and an optional extras block. Because the flags are
 * static, they must be set before SaveScene is called. Counts are written before the items they
 * cover, so adding an item means adjusting the matching count too.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal sealed class SceneWriter : PrefixedBinaryWriter
{
	/// <summary>
	/// Sixteen zero bytes written after each synthetic table entry, whose Length is set to
	/// Padding.Length so the recorded size matches the bytes that follow.
	/// </summary>
	public static readonly byte[] Padding;
	public static string Header;
	public static string SceneName;
	public static bool WriteExtras;
	public static bool UseSkinning;
	public static bool HasChildren;
	public static bool WriteNames;
	public static bool UseCompression;
	public static bool IsLegacy;
	public static bool UseAlignment;
	/// <summary>
	/// The 4x4 identity matrix; with UseSkinning set, a Base node whose transform equals it exactly
	/// is written as type 0 with no transform.
	/// </summary>
	private static readonly float[] DefaultTransform;
	static SceneWriter()
	{
		Padding = new byte[16];
		DefaultTransform = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
	}
	public SceneWriter(string path) : base(path)
	{
		// The header text goes out as ASCII before anything else, and a null Header falls back to
		// the literal "Header".
		Write(Encoding.ASCII.GetBytes(Header ?? ("Header")));
	}
	public SceneWriter(Stream stream) : base(stream)
	{
		Write(Encoding.ASCII.GetBytes(Header ?? ("Header")));
	}
	public void WriteBlendMode(AlphaMode mode)
	{
		Write((byte)mode);
	}
	public void WriteDepthMode(DepthMode mode)
	{
		Write((int)mode);
	}
	public void WriteMeshType(MeshType type)
	{
		Write((int)type);
	}
	public void WriteHeader(ModelHeader header)
	{
		// With WriteNames set, four marker chars and a zero int replace the version and flags, and
		// the header argument is ignored.
		if (WriteNames)
		{
			Write("POOC".ToCharArray());
			Write(0);
			return;
		}
		Write(header.Version);
		// Flags are written only above version 5: version 5 writes just the version, while version
		// 6 writes both.
		if (header.Version > 5) Write(header.Flags);
	}
	public void WriteTableEntry(Metadata m)
	{
		Write(m.IsEnabled ? 1 : 0);
		Write(m.Key);
		Write(m.Length);
	}
	public void WriteModel(Model m)
	{
		Write(m.Name);
		Write(m.Description);
		WriteBlendMode(m.BlendMode);
		Write(m.IsTwoSided);
		WriteDepthMode(m.DepthMode);
		Write(m.Channels.Length);
		for (int j = 0; j < m.Channels.Length; j++)
		{
			Model.Channel channel = m.Channels[j];
			Write(channel.Name);
			Write(channel.Weight);
			WriteFloats(channel.Keys);
			WriteFloats(channel.Tangents);
			WriteFloats(channel.Values);
		}
		Write(m.Attributes.Length);
		for (int i = 0; i < m.Attributes.Length; i++)
		{
			Model.Attribute attribute = m.Attributes[i];
			Write(attribute.Name);
			Write(attribute.Size);
			Write(attribute.Type);
		}
	}
	private void WriteFooter()
	{
		Write(0);
		Write("\0\0\0\0\0\0\0");
		Write((byte)255);
		Write(false);
		Write(-1);
		Write(-1);
		Write(-1);
	}
	public void WriteTrailer()
	{
		Write(0);
		Write("#OS Identification");
		Write(0);
		Write(false);
	}
	public void WriteGeometry(Node node, bool extraChild)
	{
		// SequenceEqual compares element by element, so a transform that differs in any single
		// float is written in full.
		bool isDefaultRoot = node.Kind == MeshType.Base && UseSkinning && node.Transform.SequenceEqual(DefaultTransform);
		if (isDefaultRoot) Write(0);
		else WriteMeshType(node.Kind);
		Write(node.Name);
		// The extra child counts the trailer block that WriteNode writes right after the root, so
		// a root with 3 children records 4.
		Write(extraChild ? node.Children.Count + 1 : node.Children.Count);
		Write(node.IsHidden);
		switch (node.Kind)
		{
			case MeshType.Base:
				if (!isDefaultRoot) WriteFloats(node.Transform);
				return;
			case MeshType.Mesh:
				Write(node.HasNormals);
				Write(node.HasTangents);
				Write(node.HasUvs);
				Write(node.VertexBuffers.Length);
				for (int i = 0; i < node.VertexBuffers.Length; i++)
				{
					Node.VertexBuffer buffer = node.VertexBuffers[i];
					WriteFloats(buffer.Positions);
					WriteFloats(buffer.Normals);
					WriteFloats(buffer.Uvs);
					WriteFloats(buffer.Colors);
				}
				Write(node.Indices.Length);
				foreach (ushort index in node.Indices) Write(index);
				// Legacy files store the flags one higher, so flags 7 are written as 8.
				Write(IsLegacy ? node.Flags + 1u : node.Flags);
				Write(node.Hash);
				Write(node.Signature ?? new byte[8]);
				return;
			case MeshType.SkinnedMesh:
				Write(node.HasNormals);
				Write(node.HasTangents);
				Write(node.HasUvs);
				if (UseCompression)
				{
					// With compression, ten placeholder bindings, each a zero int and sixteen zero
					// floats, follow the real ones and are included in the count, so 2 bindings
					// record 12.
					Write(node.MaterialBindings.Length + 10);
					foreach (Node.MaterialBinding binding in node.MaterialBindings)
					{
						Write(binding.Name);
						WriteFloats(binding.Data);
					}
					for (int k = 0; k < 10; k++)
					{
						Write(0);
						WriteFloats(new float[16]);
					}
				}
				else
				{
					Write(node.MaterialBindings.Length);
					foreach (Node.MaterialBinding binding in node.MaterialBindings)
					{
						Write(binding.Name);
						WriteFloats(binding.Data);
					}
				}
				Write(node.VertexBuffers.Length);
				for (int i = 0; i < node.VertexBuffers.Length; i++)
				{
					Node.VertexBuffer buffer = node.VertexBuffers[i];
					WriteFloats(buffer.Positions);
					WriteFloats(buffer.Normals);
					WriteFloats(buffer.Uvs);
					WriteFloats(buffer.Colors);
					// WeightSets is indexed in step with VertexBuffers, so it needs at least as
					// many entries or this line throws.
					Node.WeightSet weights = node.WeightSets[i];
					WriteFloats(weights.Joints);
					WriteFloats(weights.Weights);
				}
				Write(node.Indices.Length);
				foreach (ushort index in node.Indices) Write(index);
				Write(IsLegacy ? node.Flags + 1u : node.Flags);
				Write(node.Hash);
				Write(node.MinBound);
				Write(node.MaxBound);
				WriteFloats(node.Pivot);
				Write(node.Radius);
				Write(node.HasBones);
				return;
			default:
				return;
		}
	}
	private void WriteNode(Node node, int depth = 0)
	{
		// With HasChildren set, only the root (depth 0) gets the trailer.
		bool isRoot = HasChildren && depth == 0 && node.Kind == MeshType.Base;
		WriteGeometry(node, isRoot);
		if (isRoot) WriteTrailer();
		foreach (Node child in node.Children) WriteNode(child, depth + 1);
	}
	public static void SaveScene(IModelDocument document, string path, Dictionary<string, byte[]> extras, uint id)
	{
		using (SceneWriter writer = new SceneWriter(File.Open(path, FileMode.Create, FileAccess.ReadWrite)))
		{
			writer.WriteHeader(document.Header);
			// The count must match what follows: each entry once, a second padded copy of each
			// with WriteExtras, one for SceneName, and one for the default mesh-type int written
			// with UseAlignment. For example, 3 entries with WriteExtras and SceneName give 7.
			int entryCount = WriteExtras ? document.Entries.Count * 2 : document.Entries.Count;
			if (SceneName != null) entryCount++;
			if (UseAlignment) entryCount++;
			writer.Write(entryCount);
			if (UseAlignment) writer.WriteMeshType(default(MeshType));
			if (SceneName != null)
			{
				writer.WriteTableEntry(new Metadata { Key = SceneName, IsEnabled = true, Length = Padding.Length });
				writer.Write(Padding);
			}
			foreach (Metadata entry in document.Entries.Values)
			{
				// Length is overwritten with the data's length, so the table entry records exactly
				// how many bytes follow it; a key missing from EntryData throws here.
				entry.Length = document.EntryData[entry.Key].Length;
				writer.WriteTableEntry(entry);
				writer.Write(document.EntryData[entry.Key]);
			}
			if (WriteExtras)
			{
				foreach (Metadata entry in document.Entries.Values)
				{
					writer.WriteTableEntry(new Metadata { Key = entry.Key, IsEnabled = true, Length = Padding.Length });
					writer.Write(Padding);
				}
			}
			int modelCount = document.Models.Count;
			// Legacy output counts the footer block, which is written before the real models, as
			// one extra model.
			if (IsLegacy) modelCount++;
			writer.Write(modelCount);
			if (IsLegacy) writer.WriteFooter();
			foreach (Model model in document.Models.Values) writer.WriteModel(model);
			writer.WriteNode(document.Root, 0);
			if (extras != null)
			{
				// Flushing first makes the base stream position include every byte written so far,
				// so the offset recorded after $END, followed by id, marks where the extras block
				// starts.
				writer.Flush();
				uint position = (uint)writer.BaseStream.Position;
				foreach (KeyValuePair<string, byte[]> extra in extras)
				{
					writer.Write(extra.Key);
					writer.Write(extra.Value.Length);
					writer.Write(extra.Value);
				}
				writer.Write("$END");
				writer.Write(position);
				writer.Write(id);
			}
		}
	}
}
