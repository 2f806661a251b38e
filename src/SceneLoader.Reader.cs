/*
 * Parses a scene from a file, byte array or stream into a SceneLoader document, and can pull
 * single sections back out of a file. SceneReader.Load walks the data in a fixed order: header, a
 * counted table of sections each followed at once by its bytes, a counted list of models, then the
 * node tree in pre-order. SceneBinaryReader supplies the field-level reads. An IExporter can take
 * over each section's bytes and an IImporter each model; without them the reader keeps the bytes
 * and parses models itself. FileSource reuses this path as an exporter that re-reads its file and
 * streams one named section into a target stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal partial class SceneLoader
{
	/// <summary>
	/// Report ignores progress and Export returns null on every path, so a load through FileSource
	/// keeps no section bytes.
	/// </summary>
	private class FileSource : IExporter, IStreamRegistry
	{
		private readonly string path;

		private string openerName;

		private Func<int, Stream> opener;

		public FileSource(string path)
		{
			this.path = path;
		}

		public void Report(string message)
		{
		}

		/// <summary>
		/// The name and opener are held only for one full parse of the file and cleared afterwards.
		/// The whole file is read each time, models and nodes included, even when the wanted
		/// section comes first.
		/// </summary>
		public void RegisterOpener(string name, Func<int, Stream> opener)
		{
			openerName = name;
			this.opener = opener;
			CreateReader().LoadFile(path, this, null, null);
			openerName = null;
			this.opener = null;
		}

		/// <summary>
		/// For the matching section, the opener gets the section length and its stream receives
		/// exactly that many bytes. A differing name, or a null stream, skips the bytes instead, so
		/// the reader stays at the next table entry either way.
		/// </summary>
		byte[] IExporter.Export(string name, BufferedBinaryReader reader, int size)
		{
			if (NamesEqual(name, openerName))
			{
				Stream target = opener?.Invoke(size);
				if (target != null)
				{
					reader.CopyTo(target, size);
					return null;
				}
			}
			reader.Skip(size);
			return null;
		}

		internal static bool NamesEqual(string first, string second)
		{
			return first == second;
		}
	}

	private partial class SceneReader : IModelLoader
	{
		private IExporter exporter;

		private IImporter importer;

		private IProgressSink progress;

		/// <summary>
		/// The byte array is wrapped and parsed with no importer or progress sink, and the wrapper
		/// is disposed even when parsing throws.
		/// </summary>
		public IModelDocument LoadBytes(byte[] data, IExporter exporter = null)
		{
			MemoryStream stream = CreateMemoryStream(data);
			try
			{
				return LoadStream(stream, exporter, null, null);
			}
			finally
			{
				if (stream != null)
				{
					DisposeObject(stream);
				}
			}
		}

		/// <summary>
		/// A missing file fails with FileNotFoundException carrying the file name before any reader
		/// opens. The document keeps the file name so Save can re-read sections from it.
		/// </summary>
		public IModelDocument LoadFile(string filename, IExporter exporter, IImporter importer, IProgressSink progress)
		{
			if (!FileExists(filename))
			{
				throw CreateNotFoundError(filename);
			}
			SceneBinaryReader reader = new SceneBinaryReader(filename);
			try
			{
				return Load(filename, reader, exporter, importer, progress);
			}
			finally
			{
				DisposeObject(reader);
			}
		}

		/// <summary>
		/// The caller's stream is read from its position and left open.
		/// </summary>
		public IModelDocument LoadStream(Stream stream, IExporter exporter, IImporter importer, IProgressSink progress)
		{
			// The document gets no source path, so Save has no file to re-read sections from.
			return Load(null, new SceneBinaryReader(stream), exporter, importer, progress);
		}

		/// <summary>
		/// No source path, a default header, empty tables, and a Base root with an empty name whose
		/// transform is the 4×4 identity matrix.
		/// </summary>
		public IModelDocument CreateEmpty()
		{
			SceneLoader document = new SceneLoader(null);
			document.SetHeader(new ModelHeader());
			document.SetSections(new Dictionary<string, Metadata>());
			document.SetBlobs(new Dictionary<string, byte[]>());
			document.SetMaterials(new Dictionary<string, Model>());
			document.SetRootNode(new Node
			{
				Kind = MeshType.Base,
				Name = "",
				Children = new List<Node>(),
				Transform = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }
			});
			return document;
		}

		private SceneLoader Load(string path, SceneBinaryReader reader, IExporter exporter, IImporter importer, IProgressSink progress)
		{
			// These stay set after the load returns, so the properties report the handlers of the
			// most recent load.
			Exporter = exporter;
			Importer = importer;
			Progress = progress;
			SceneLoader document = new SceneLoader(path);
			Progress?.Report("header");
			document.SetHeader(reader.ReadHeader());
			Progress?.Report("sections");
			Dictionary<string, Metadata> sections = new Dictionary<string, Metadata>();
			Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
			// Each branch below must consume exactly section.Length bytes, since the next table
			// entry follows directly.
			int sectionCount = reader.ReadInt32();
			for (int i = 0; i < sectionCount; i++)
			{
				Metadata section = reader.ReadSection();
				// A repeated key replaces the earlier table entry.
				sections[section.Key] = section;
				byte[] data;
				if (Exporter != null)
				{
					// An exporter that returns null keeps no bytes for the section.
					Exporter.Report(section.Key);
					data = Exporter.Export(section.Key, reader, section.Length);
				}
				else
				{
					data = MemoryGuard.CreateForBytes(section.Length).InvokeWithRetry(() => reader.ReadBytes(section.Length));
				}
				if (data != null)
				{
					blobs[section.Key] = data;
				}
			}
			document.SetSections(sections);
			document.SetBlobs(blobs);
			Progress?.Report("models");
			Dictionary<string, Model> models = new Dictionary<string, Model>();
			int modelCount = reader.ReadInt32();
			for (int i = 0; i < modelCount; i++)
			{
				Model model;
				if (Importer != null)
				{
					Importer.Report("model " + i);
					model = Importer.Import(reader);
				}
				else
				{
					model = reader.ReadModel();
				}
				// A repeated model name replaces the earlier model.
				models[model.Name] = model;
			}
			document.SetMaterials(models);
			Progress?.Report("nodes");
			document.SetRootNode(ReadTree(reader));
			return document;
		}

		/// <summary>
		/// A node is followed by its children; ReadNode gives their count as the capacity of the
		/// node's Children list.
		/// </summary>
		private static Node ReadTree(IModelView view)
		{
			Node node = view.ReadNode();
			// Each child subtree is read in full before its next sibling, the order nodes appear
			// in the data.
			for (int i = 0; i < node.Children.Capacity; i++)
			{
				node.Children.Add(ReadTree(view));
			}
			return node;
		}

		public IExporter Exporter
		{
			get
			{
				return exporter;
			}
			private set
			{
				exporter = value;
			}
		}

		public IImporter Importer
		{
			get
			{
				return importer;
			}
			private set
			{
				importer = value;
			}
		}

		public IProgressSink Progress
		{
			get
			{
				return progress;
			}
			private set
			{
				progress = value;
			}
		}

		public SceneReader()
		{
		}

		internal static bool FileExists(string path)
		{
			return File.Exists(path);
		}

		internal static FileNotFoundException CreateNotFoundError(string message)
		{
			return new FileNotFoundException(message);
		}

		internal static void DisposeObject(IDisposable disposable)
		{
			disposable.Dispose();
		}

		internal static MemoryStream CreateMemoryStream(byte[] data)
		{
			return new MemoryStream(data);
		}

		internal sealed class SceneBinaryReader : BufferedBinaryReader, IModelView
		{
			public SceneBinaryReader(string path, bool skipCheck = false)
				: base(path, 2048)
			{
				// Six characters are compared with the expected signature unless skipCheck is set;
				// a mismatch throws before any other field is read.
				if (!skipCheck && NotEqual(CharsToString(ReadChars(6)), Module.dp<string>(1359781415u)))
				{
					throw CreateError(Module.dn<string>(2588524660u));
				}
			}

			public SceneBinaryReader(Stream stream, bool skipCheck = false)
				: base(stream, 2048)
			{
				if (!skipCheck && NotEqual(CharsToString(ReadChars(6)), Module.dq<string>(1124257811u)))
				{
					throw CreateError(Module.dq<string>(1470486236u));
				}
			}

			public AlphaMode ReadBlendMode()
			{
				// Accepted values are cast directly; anything else falls back to Opaque instead of
				// throwing, as DepthOff and Base do below.
				byte value = ReadUInt8();
				if (SmallValueExtensions.IsAtMostTwo(value))
				{
					return (AlphaMode)value;
				}
				return AlphaMode.Opaque;
			}

			public DepthMode ReadDepthMode()
			{
				int value = ReadInt32();
				if (SmallValueExtensions.IsAtMostTwo(value))
				{
					return (DepthMode)value;
				}
				return DepthMode.DepthOff;
			}

			public MeshType ReadNodeKind()
			{
				int value = ReadInt32();
				if (RangeExtensions.IsOneToThree(value))
				{
					return (MeshType)value;
				}
				return MeshType.Base;
			}

			public ModelHeader ReadHeader()
			{
				ModelHeader header = new ModelHeader
				{
					Version = ReadInt32()
				};
				// Flags exist only above version 5. For example, version 5 reads four bytes in all
				// and sets Flags to 0, while version 6 reads eight.
				header.Flags = header.Version > 5 ? ReadInt32() : 0;
				return header;
			}

			public Metadata ReadSection()
			{
				return new Metadata
				{
					IsEnabled = ReadInt32() == 1,
					Key = ReadString(),
					Length = (int)ReadUInt32()
				};
			}

			public Model ReadModel()
			{
				Model model = new Model
				{
					Name = ReadString(),
					Description = ReadString(),
					BlendMode = ReadBlendMode(),
					IsTwoSided = ReadBoolean(),
					DepthMode = ReadDepthMode()
				};
				// Each count is read just before its items, and ReadItems calls the lambda once
				// per item; a count of zero or less gives an empty array.
				model.Channels = ReadItems(ReadInt32(), () => new Model.Channel
				{
					Name = ReadString(),
					Weight = ReadSingle(),
					Keys = ReadVector2(),
					Tangents = ReadVector3(),
					Values = ReadVector4()
				});
				model.Attributes = ReadItems(ReadInt32(), () => new Model.Attribute
				{
					Name = ReadString(),
					Size = ReadInt32(),
					Type = ReadString()
				});
				return model;
			}

			/// <summary>
			/// The byte counts mirror ReadModel at four bytes a float. 6 is the blend byte, the
			/// two-sided flag and the depth int. Each channel takes 40 bytes: a weight plus 2-, 3-
			/// and 4-float vectors (4 + 8 + 12 + 16). Each attribute is a string, a 4-byte size and
			/// a string.
			/// </summary>
			public void SkipModel()
			{
				SkipString();
				SkipString();
				Skip(6);
				int channelCount = ReadInt32();
				for (int i = 0; i < channelCount; i++)
				{
					SkipString();
					Skip(40);
				}
				int attributeCount = ReadInt32();
				for (int j = 0; j < attributeCount; j++)
				{
					SkipString();
					Skip(4);
					SkipString();
				}
			}

			public Node ReadNode()
			{
				Node node = new Node
				{
					Kind = ReadNodeKind(),
					Name = ReadString(),
					Children = new List<Node>(ReadInt32()),
					IsHidden = ReadBoolean()
				};
				switch (node.Kind)
				{
					case MeshType.Base:
						node.Transform = ReadMatrix();
						break;
					case MeshType.Mesh:
						node.HasNormals = ReadBoolean();
						node.HasTangents = ReadBoolean();
						node.HasUvs = ReadBoolean();
						node.VertexBuffers = ReadItems((int)ReadUInt32(), () => new Node.VertexBuffer
						{
							Positions = ReadVector3(),
							Normals = ReadVector3(),
							Uvs = ReadVector2(),
							Colors = ReadVector3()
						});
						node.Indices = ReadItems((int)ReadUInt32(), () => ReadUInt16());
						node.Flags = ReadUInt32();
						node.Hash = ReadUInt32();
						node.Signature = ReadBytes(8);
						break;
					case MeshType.SkinnedMesh:
						node.HasNormals = ReadBoolean();
						node.HasTangents = ReadBoolean();
						node.HasUvs = ReadBoolean();
						node.MaterialBindings = ReadItems((int)ReadUInt32(), () => new Node.MaterialBinding
						{
							Name = ReadString(),
							Data = ReadMatrix()
						});
						// Each skinned vertex is followed by its joints and weights, so both
						// arrays are filled in one loop and end up the same length.
						int vertexCount = (int)ReadUInt32();
						List<Node.VertexBuffer> vertexBuffers = new List<Node.VertexBuffer>();
						List<Node.WeightSet> weightSets = new List<Node.WeightSet>();
						for (int i = 0; i < vertexCount; i++)
						{
							vertexBuffers.Add(new Node.VertexBuffer
							{
								Positions = ReadVector3(),
								Normals = ReadVector3(),
								Uvs = ReadVector2(),
								Colors = ReadVector3()
							});
							weightSets.Add(new Node.WeightSet
							{
								Joints = ReadVector4(),
								Weights = ReadVector4()
							});
						}
						node.VertexBuffers = vertexBuffers.ToArray();
						node.WeightSets = weightSets.ToArray();
						node.Indices = ReadItems((int)ReadUInt32(), () => ReadUInt16());
						node.Flags = ReadUInt32();
						node.Hash = ReadUInt32();
						node.MinBound = ReadSingle();
						node.MaxBound = ReadSingle();
						node.Pivot = ReadVector3();
						node.Radius = ReadSingle();
						node.HasBones = ReadBoolean();
						break;
				}
				return node;
			}

			private static T[] ReadItems<T>(int count, Func<T> read)
			{
				List<T> items = new List<T>();
				for (int i = 0; i < count; i++)
				{
					items.Add(read());
				}
				return items.ToArray();
			}

			/// <summary>
			/// Reads the same bytes as ReadNode but leaves the geometry arrays empty, skipping
			/// vertex, index and binding data by size so the stream stays aligned. A mesh vertex is
			/// 44 bytes (three 3-float vectors and a 2-float one), a skinned vertex 76 (adding two
			/// 4-float vectors), an index 2, and a binding a string plus a 64-byte matrix.
			/// </summary>
			public Node ReadNodeWithoutGeometry()
			{
				Node node = new Node
				{
					Kind = ReadNodeKind(),
					Name = ReadString(),
					Children = new List<Node>(ReadInt32()),
					IsHidden = ReadBoolean()
				};
				switch (node.Kind)
				{
					case MeshType.Base:
						node.Transform = ReadMatrix();
						break;
					case MeshType.Mesh:
						node.HasNormals = ReadBoolean();
						node.HasTangents = ReadBoolean();
						node.HasUvs = ReadBoolean();
						node.VertexBuffers = new Node.VertexBuffer[0];
						node.Indices = new ushort[0];
						Skip(44 * (int)ReadUInt32());
						Skip(2 * (int)ReadUInt32());
						node.Flags = ReadUInt32();
						node.Hash = ReadUInt32();
						node.Signature = ReadBytes(8);
						break;
					case MeshType.SkinnedMesh:
						node.HasNormals = ReadBoolean();
						node.HasTangents = ReadBoolean();
						node.HasUvs = ReadBoolean();
						node.MaterialBindings = new Node.MaterialBinding[0];
						node.VertexBuffers = new Node.VertexBuffer[0];
						node.WeightSets = new Node.WeightSet[0];
						node.Indices = new ushort[0];
						uint bindingCount = ReadUInt32();
						for (int i = 0; i < bindingCount; i++)
						{
							SkipString();
							Skip(64);
						}
						Skip(76 * (int)ReadUInt32());
						Skip(2 * (int)ReadUInt32());
						node.Flags = ReadUInt32();
						node.Hash = ReadUInt32();
						node.MinBound = ReadSingle();
						node.MaxBound = ReadSingle();
						node.Pivot = ReadVector3();
						node.Radius = ReadSingle();
						node.HasBones = ReadBoolean();
						break;
				}
				return node;
			}

			/// <summary>
			/// Skips one node's own data and returns its child count without descending, so the
			/// caller must skip that many subtrees next. The tails mirror ReadNode: Base's 65 is
			/// the hidden flag plus a 64-byte matrix. Mesh's 4 is the hidden flag and three
			/// booleans, and its 16 is flags, hash and the 8-byte signature. SkinnedMesh's 33 is 4
			/// + 4 + 4 + 4 + 12 + 4 + 1 for flags, hash, both bounds, pivot, radius and the bone
			/// flag.
			/// </summary>
			public int SkipNode()
			{
				MeshType kind = ReadNodeKind();
				SkipString();
				int childCount = ReadInt32();
				switch (kind)
				{
					case MeshType.Base:
						Skip(65);
						break;
					case MeshType.Mesh:
						Skip(4);
						Skip(44 * (int)ReadUInt32());
						Skip(2 * (int)ReadUInt32() + 16);
						break;
					case MeshType.SkinnedMesh:
						Skip(4);
						uint bindingCount = ReadUInt32();
						for (int i = 0; i < bindingCount; i++)
						{
							SkipString();
							Skip(64);
						}
						Skip(76 * (int)ReadUInt32());
						Skip(2 * (int)ReadUInt32() + 33);
						break;
				}
				return childCount;
			}

			internal static string CharsToString(char[] chars)
			{
				return new string(chars);
			}

			internal static bool NotEqual(string first, string second)
			{
				return first != second;
			}

			internal static Exception CreateError(string message)
			{
				return new Exception(message);
			}
		}
	}
}
