using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

internal partial class SceneLoader : IModelDocument
{
	private readonly string sourcePath;

	private ModelHeader root;

	private Dictionary<string, Metadata> sections;

	private Dictionary<string, byte[]> blobs;

	private Dictionary<string, Model> materials;

	private Node rootNode;

	private IExporter exporter;

	public string GetSourcePath()
	{
		return sourcePath;
	}

	private bool isValid = true;

	private SceneLoader(string path)
	{
		sourcePath = path;
	}

	public ModelHeader GetRoot()
	{
		return root;
	}

	public void SetRoot(ModelHeader header)
	{
		root = header;
	}

	public Dictionary<string, Metadata> GetSections()
	{
		return sections;
	}

	public void SetSections(Dictionary<string, Metadata> value)
	{
		sections = value;
	}

	public Dictionary<string, byte[]> GetBlobs()
	{
		return blobs;
	}

	public void SetBlobs(Dictionary<string, byte[]> value)
	{
		blobs = value;
	}

	public Dictionary<string, Model> GetMaterials()
	{
		return materials;
	}

	public void SetMaterials(Dictionary<string, Model> value)
	{
		materials = value;
	}

	public Node GetRootNode()
	{
		return rootNode;
	}

	public void SetRootNode(Node node)
	{
		rootNode = node;
	}

	public bool GetIsValid()
	{
		return isValid;
	}

	private void SetIsValid(bool value)
	{
		isValid = value;
	}

	private string FindPath(Node parent, Node target)
	{
		if (parent.Children.IndexOf(target) != -1)
		{
			return target.Name;
		}
		for (int i = 0; i < parent.Children.Count; i++)
		{
			Node child = parent.Children[i];
			string path = FindPath(child, target);
			if (path != null)
			{
				return JoinStrings(child.Name, Module.dq<string>(1839302898u), path);
			}
		}
		return null;
	}

	public IEnumerable<Node> EnumerateNodes()
	{
		NodeEnumerator enumerator = new NodeEnumerator(-2);
		enumerator.owner = this;
		return enumerator;
	}

	public int IndexOfChild(Node parent, string name)
	{
		int count = 0;
		for (int i = 0; i < parent.Children.Count; i++)
		{
			Node child = parent.Children[i];
			if (AreEqual(child.Name, name))
			{
				parent.Children.Remove(child);
				count++;
				i--;
			}
			else if (child.Kind == MeshType.Base)
			{
				count += IndexOfChild(child, name);
			}
		}
		return count;
	}

	private static void WriteTree(ModelWriter writer, Node node)
	{
		writer.Write4(node);
		foreach (Node child in node.Children)
		{
			WriteTree(writer, child);
		}
	}

	internal static IModelLoader CreateReader()
	{
		return new SceneReader();
	}

	internal static string[] SplitText(string input, char[] separator, StringSplitOptions options)
	{
		return input.Split(separator, options);
	}

	internal static string JoinStrings(string arg0, string arg1, string arg2)
	{
		return arg0 + arg1 + arg2;
	}

	internal static bool AreEqual(string str1, string str2)
	{
		return str1 == str2;
	}

	internal static byte[] ReadFileBytes(string path)
	{
		return File.ReadAllBytes(path);
	}

	internal static FileStream OpenFile(string path, FileMode mode, FileAccess access)
	{
		return File.Open(path, mode, access);
	}

	internal static void WriteInt(BinaryWriter writer, int v)
	{
		writer.Write(v);
	}

	internal static void WriteBytes(BinaryWriter writer, byte[] v)
	{
		writer.Write(v);
	}

	internal static void DisposeSafely(IDisposable writer)
	{
		writer.Dispose();
	}

	private sealed partial class NodeEnumerator : IEnumerable<Node>, IEnumerator<Node>, IDisposable, IEnumerable, IEnumerator
	{
		private int state;

		private Node current;

		private int initialThreadId;

		public SceneLoader owner;

		private Queue<Node> queue;

		[DebuggerHidden]
		public NodeEnumerator(int state)
		{
			this.state = state;
			initialThreadId = GetThreadId();
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
		}

		Node IEnumerator<Node>.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw CreateNotSupported();
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		[DebuggerHidden]
		IEnumerator<Node> IEnumerable<Node>.GetEnumerator()
		{
			NodeEnumerator result;
			if (state == -2 && initialThreadId == GetThreadId())
			{
				state = 0;
				result = this;
			}
			else
			{
				result = new NodeEnumerator(0);
			}
			result.owner = owner;
			return result;
		}

		[DebuggerHidden]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<Node>)this).GetEnumerator();
		}

		internal static int GetThreadId()
		{
			return Environment.CurrentManagedThreadId;
		}

		internal static NotSupportedException CreateNotSupported()
		{
			return new NotSupportedException();
		}
	}

	private sealed class NameFilter
	{
		public string Name;

		internal bool Matches(Node node)
		{
			return NamesMatch(node.Name, Name);
		}

		internal static bool NamesMatch(string str1, string str2)
		{
			return str1 == str2;
		}
	}

	private sealed class WriteContext
	{
		public ModelWriter writer;
	}

	private sealed class SectionWriter
	{
		public Metadata section;

		public WriteContext context;

		internal Stream OpenSection(int priority)
		{
			section.Priority = priority;
			context.writer.Write2(section);
			FlushWriter(context.writer);
			return GetBaseStream(context.writer);
		}

		internal static void FlushWriter(BinaryWriter writer)
		{
			writer.Flush();
		}

		internal static Stream GetBaseStream(BinaryWriter writer)
		{
			return writer.BaseStream;
		}
	}
}
