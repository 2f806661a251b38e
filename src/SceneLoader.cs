/*
 * Holds a loaded scene in memory (header, section table, section bytes, models keyed by name and a
 * node tree) and offers lookups, edits and saving. Name, predicate and index lookups share
 * NodeEnumerator's breadth-first walk, while path lookup descends child by child from the root.
 * RemoveNode and SetValue clear a validity flag that IsModified reports. Save writes everything
 * back in the order the reader expects, using FileSource to re-read the source file for sections
 * whose bytes were not kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

internal partial class SceneLoader : IModelDocument
{
	private readonly string sourcePath;

	private ModelHeader header;

	private Dictionary<string, Metadata> sections;

	private Dictionary<string, byte[]> blobs;

	private Dictionary<string, Model> materials;

	private Node rootNode;

	private IExporter exporter;

	public string GetSourcePath()
	{
		return sourcePath;
	}

	/// <summary>
	/// Starts true and is cleared by edits; no shown code sets it back.
	/// </summary>
	private bool isValid = true;

	private SceneLoader(string path)
	{
		sourcePath = path;
	}

	public ModelHeader GetHeader()
	{
		return header;
	}

	public void SetHeader(ModelHeader value)
	{
		header = value;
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

	public ModelHeader Header => header;

	public Dictionary<string, Metadata> Entries => sections;

	public Dictionary<string, byte[]> EntryData => blobs;

	public Dictionary<string, Model> Models => materials;

	public Node Root => rootNode;

	/// <summary>
	/// The model at that position in load order, null past the end.
	/// </summary>
	public Model GetModel(uint index)
	{
		// The position follows the dictionary's value enumeration, which is walked up to the index
		// on each call.
		return index < materials.Count ? materials.Values.ElementAt((int)index) : null;
	}

	public Node FindFirstNode(Func<Node, bool> predicate)
	{
		foreach (Node node in EnumerateNodes())
		{
			if (predicate(node))
			{
				return node;
			}
		}
		return null;
	}

	public Node FindNode(string name)
	{
		return FindFirstNode(new NameFilter { Name = name }.Matches);
	}

	/// <summary>
	/// The node's position in EnumerateNodes' order, -1 when no node has that name.
	/// </summary>
	public int IndexOfNode(string name)
	{
		int index = 0;
		foreach (Node node in EnumerateNodes())
		{
			if (AreEqual(node.Name, name))
			{
				return index;
			}
			index++;
		}
		return -1;
	}

	/// <summary>
	/// Names split at '/' are walked from the root; null when one is missing.
	/// </summary>
	public Node FindNodeByPath(string path)
	{
		Node node = rootNode;
		// Empty segments are kept, so a leading, trailing or doubled '/' asks FindChild for an
		// empty name. For example, "a/b" returns child b of the root's child a.
		foreach (string name in SplitText(path, new char[] { '/' }, StringSplitOptions.None))
		{
			node = node.FindChild(name);
			if (node == null)
			{
				return null;
			}
		}
		return node;
	}

	/// <summary>
	/// Removes every node of that name under the root's dummies.
	/// </summary>
	public void RemoveNode(string name)
	{
		if (RemoveChildren(rootNode, name) > 0)
		{
			SetIsValid(false);
		}
	}

	/// <summary>
	/// The document is valid until RemoveNode removes a node or SetValue runs.
	/// </summary>
	public bool IsModified()
	{
		return !GetIsValid();
	}

	/// <summary>
	/// The section named key, added enabled when missing, holds the UTF-8 bytes of value.
	/// </summary>
	public void SetValue(string key, string value)
	{
		if (!sections.ContainsKey(key))
		{
			sections[key] = new Metadata { Key = key, IsEnabled = true };
		}
		blobs[key] = Encoding.UTF8.GetBytes(value);
		SetIsValid(false);
	}

	private string FindPath(Node parent, Node target)
	{
		// Gives the target's name when it is a direct child; otherwise gives the path through the
		// first child whose subtree holds it, built with a separator, or null when none does.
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
		// State -2 marks a fresh enumerable that GetEnumerator reuses on the creating thread;
		// other calls get a new enumerator, so each foreach walks the tree anew.
		return new NodeEnumerator(-2) { owner = this };
	}

	public int RemoveChildren(Node parent, string name)
	{
		int count = 0;
		for (int i = 0; i < parent.Children.Count; i++)
		{
			Node child = parent.Children[i];
			// A matching child is removed with its subtree and not searched, only Base children
			// are descended into, and the parent passed in is never removed itself.
			if (AreEqual(child.Name, name))
			{
				parent.Children.Remove(child);
				count++;
				// After a removal the next child has moved into slot i, so i steps back to examine
				// it.
				i--;
			}
			else if (child.Kind == MeshType.Base)
			{
				count += RemoveChildren(child, name);
			}
		}
		return count;
	}

	private static void WriteTree(ModelWriter writer, Node node)
	{
		// Each node is written before its children, the pre-order that ReadTree expects.
		writer.WriteGeometry(node);
		foreach (Node child in node.Children)
		{
			WriteTree(writer, child);
		}
	}

	/// <summary>
	/// Exports the scene as an IDiB model file. A section whose bytes were not kept at load is
	/// copied from the source file.
	/// </summary>
	public void Save(string path)
	{
		WriteContext context = new WriteContext();
		context.writer = new ModelWriter(OpenFile(path, FileMode.Create, FileAccess.ReadWrite));
		try
		{
			// The order must mirror Load: header, then the section count with each entry and its
			// bytes, then the model count and models, then the nodes.
			context.writer.WriteHeader(header);
			WriteInt(context.writer, sections.Count);
			foreach (Metadata section in sections.Values)
			{
				SectionWriter sectionWriter = new SectionWriter { section = section, context = context };
				if (blobs.TryGetValue(section.Key, out byte[] data))
				{
					sectionWriter.OpenSection(data.Length);
					WriteBytes(context.writer, data);
				}
				else
				{
					// The source file is parsed again, and when this section comes up, OpenSection
					// writes its entry with the source length and the bytes are copied straight
					// into the output. With no source path this throws FileNotFoundException,
					// since File.Exists is false for null.
					new FileSource(sourcePath).RegisterOpener(section.Key, sectionWriter.OpenSection);
				}
			}
			WriteInt(context.writer, materials.Count);
			foreach (Model model in materials.Values)
			{
				context.writer.WriteModel(model);
			}
			WriteTree(context.writer, rootNode);
		}
		finally
		{
			DisposeSafely(context.writer);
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

		/// <summary>
		/// The root first, then each level in order.
		/// </summary>
		bool IEnumerator.MoveNext()
		{
			if (state == 0)
			{
				queue = new Queue<Node>();
				// Children are queued when their parent is returned, so a node removed after that
				// point is still yielded.
				queue.Enqueue(owner.rootNode);
				state = 1;
			}
			// Any state other than 1 after setup, or an empty queue, ends the enumeration for
			// good.
			if (state != 1 || queue.Count == 0)
			{
				state = -1;
				return false;
			}
			current = queue.Dequeue();
			foreach (Node child in current.Children)
			{
				queue.Enqueue(child);
			}
			return true;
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
			// An ordinal, case-sensitive comparison of the node's name with Name.
			return NamesMatch(node.Name, Name);
		}

		internal static bool NamesMatch(string str1, string str2)
		{
			return str1 == str2;
		}
	}

	private sealed class WriteContext
	{
		/// <summary>
		/// Shared by every SectionWriter of one Save, so all of them write through the same writer.
		/// </summary>
		public ModelWriter writer;
	}

	private sealed class SectionWriter
	{
		public Metadata section;

		public WriteContext context;

		internal Stream OpenSection(int length)
		{
			// The length is stored before the entry is written, and the writer is flushed so the
			// buffered entry lands ahead of bytes copied directly into the base stream.
			section.Length = length;
			context.writer.WriteTableEntry(section);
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
