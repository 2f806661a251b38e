/*
 * Defines the in-memory model data: enums whose Description attributes give display text, a
 * versioned header, Model records with named channels and attributes, and a Node tree whose
 * content depends on its mesh kind. Model and its nested types provide DeepCopy, also exposed
 * through ICloneable, which duplicates arrays so that a copy can be edited without changing the
 * source. Base nodes act as groups: their vertex and triangle counts are summed over their
 * children, while other kinds report their own buffers. Small extensions check whether an integer
 * lies in the range 0 to 2 or 1 to 3.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

/// <summary>
/// ModelWriter writes this as a single byte; the defined values 0 to 2 are exactly the range
/// IsAtMostTwo accepts.
/// </summary>
enum AlphaMode
{
    [Description("Opaque")]
    Opaque = 0,
    [Description("Alpha blend")]
    AlphaBlend = 1,
    [Description("Alpha to coverage")]
    AlphaToCoverage = 2,
}

enum DepthMode
{
    [Description("Normal")]
    DepthNormal = 0,
    [Description("Read-only")]
    DepthNoWrite = 1,
    [Description("Off")]
    DepthOff = 2,
}

/// <summary>
/// Values start at 1, not 0, so they match IsOneToThree rather than IsAtMostTwo.
/// </summary>
enum MeshType
{
    [Description("Dummy")]
    Base = 1,
    [Description("Mesh")]
    Mesh = 2,
    [Description("Skinned mesh")]
    SkinnedMesh = 3,
}

/// <summary>
/// Version and Flags are written by ModelWriter.WriteHeader; Flags is only written when Version is
/// above 5.
/// </summary>
class ModelHeader
{
    internal int Version;
    internal int Flags;
}

class Model : ICloneable
{
    public string Name { get; set; }
    public string Description { get; set; }
    public AlphaMode BlendMode { get; set; }
    public bool IsTwoSided { get; set; }
    public DepthMode DepthMode { get; set; }
    public Channel[] Channels { get; set; }
    public Attribute[] Attributes { get; set; }

    /// <summary>
    /// Select throws ArgumentNullException if Channels or Attributes is null, and a null element
    /// throws inside the lambda.
    /// </summary>
    public Model DeepCopy()
    {
        return new Model
        {
            Name = Name,
            Description = Description,
            BlendMode = BlendMode,
            IsTwoSided = IsTwoSided,
            DepthMode = DepthMode,
            Channels = Channels.Select(x => x.DeepCopy()).ToArray(),
            Attributes = Attributes.Select(x => x.DeepCopy()).ToArray()
        };
    }

    object ICloneable.Clone()
    {
        return DeepCopy();
    }

    /// <summary>
    /// This is a linear, ordinal string comparison that returns the first match, or null when
    /// nothing matches; with channels named a, b, a, FindChannel("a") returns the one at index 0.
    /// </summary>
    public Channel FindChannel([Localizable(false)] string name)
    {
        for (int i = 0; i < Channels.Length; i++)
        {
            Channel channel = Channels[i];

            if (channel.Name == name)
                return channel;
        }

        return null;
    }

    public Attribute FindAttribute(string name)
    {
        for (int i = 0; i < Attributes.Length; i++)
        {
            Attribute attribute = Attributes[i];

            if (attribute.Name == name)
                return attribute;
        }

        return null;
    }

    public class Channel : ICloneable
    {
        public string Name;
        public float Weight;
        public float[] Keys;
        public float[] Tangents;
        public float[] Values;

        /// <summary>
        /// The ?. operator keeps null arrays null, while non-null arrays get fresh copies.
        /// </summary>
        public Channel DeepCopy()
        {
            return new Channel
            {
                Name = Name,
                Weight = Weight,
                Keys = Keys?.ToArray(),
                Tangents = Tangents?.ToArray(),
                Values = Values?.ToArray()
            };
        }

        object ICloneable.Clone()
        {
            return DeepCopy();
        }

        /// <summary>
        /// A null source leaves this channel unchanged; the arrays are copied, so later edits to
        /// the source do not show up here.
        /// </summary>
        public void CopyFrom(Channel other)
        {
            if (other == null)
                return;

            Name = other.Name;
            Weight = other.Weight;
            Keys = other.Keys?.ToArray();
            Tangents = other.Tangents?.ToArray();
            Values = other.Values?.ToArray();
        }
    }

    public class Attribute : ICloneable
    {
        public string Name;
        public string Type;
        public int Size;

        public Attribute DeepCopy()
        {
            return new Attribute
            {
                Name = Name,
                Type = Type,
                Size = Size
            };
        }

        object ICloneable.Clone()
        {
            return DeepCopy();
        }
    }
}

static class SmallValueExtensions
{
    /// <summary>
    /// Negatives are rejected here; for example -1 and 3 give false, while 0 and 2 give true. The
    /// byte overload needs no lower bound.
    /// </summary>
    public static bool IsAtMostTwo(this int value)
    {
        return value >= 0 && value <= 2;
    }

    public static bool IsAtMostTwo(this byte value)
    {
        return value <= 2;
    }
}

class Node
{
    public string Name;
    public MeshType Kind;
    public bool IsHidden;
    public float[] Transform;
    public List<Node> Children;
    public bool HasNormals;
    public bool HasTangents;
    public bool HasUvs;
    public bool HasBones;
    public MaterialBinding[] MaterialBindings;
    public VertexBuffer[] VertexBuffers;
    public WeightSet[] WeightSets;
    public ushort[] Indices;
    public uint Flags;
    public uint Hash;
    public float MinBound;
    public float MaxBound;
    public float[] Pivot;
    public float Radius;
    public byte[] Signature;
    public string Label;

    /// <summary>
    /// For non-Base nodes this counts VertexBuffer entries, not positions. A Base node with two
    /// meshes holding 3 and 5 buffers returns 8, and a null Children list on a Base node throws.
    /// </summary>
    public int VertexCount
    {
        get
        {
            if (Kind != MeshType.Base)
                return VertexBuffers.Length;

            return Children.Sum(x => x.VertexCount);
        }
    }

    /// <summary>
    /// Integer division drops leftover indices, so 7 indices give 2 triangles.
    /// </summary>
    public int TriangleCount
    {
        get
        {
            if (Kind != MeshType.Base)
                return Indices.Length / 3;

            return Children.Sum(x => x.TriangleCount);
        }
    }

    /// <summary>
    /// Only Base nodes are searched, and only their direct children; the first name match wins, and
    /// other kinds return null even when Children is set.
    /// </summary>
    public Node FindChild(string name)
    {
        if (Kind != MeshType.Base)
            return null;

        return Children.FirstOrDefault(x => x.Name == name);
    }

    /// <summary>
    /// Assigning this struct copies it, but its arrays remain shared references.
    /// </summary>
    public struct VertexBuffer
    {
        public float[] Positions;
        public float[] Normals;
        public float[] Uvs;
        public float[] Colors;

        public VertexBuffer(float[] positions, float[] normals, float[] uvs, float[] colors)
        {
            Positions = positions;
            Normals = normals;
            Uvs = uvs;
            Colors = colors;
        }
    }

    /// <summary>
    /// ModelWriter pairs WeightSets[i] with VertexBuffers[i] when it writes skinned meshes.
    /// </summary>
    public struct WeightSet
    {
        public float[] Joints;
        public float[] Weights;
    }

    public struct MaterialBinding
    {
        public string Name;
        public float[] Data;
    }
}

static class RangeExtensions
{
    /// <summary>
    /// Both bounds are inclusive: 1 and 3 pass, while 0 and 4 fail.
    /// </summary>
    public static bool IsOneToThree(this int value)
    {
        return value >= 1 && value <= 3;
    }
}

class Metadata
{
    public string Key;
    public bool IsEnabled;
    public int Length;

    /// <summary>
    /// Every field is a value type or an immutable string, so copying the fields gives a fully
    /// independent copy.
    /// </summary>
    public Metadata DeepCopy()
    {
        return new Metadata
        {
            Key = Key,
            IsEnabled = IsEnabled,
            Length = Length
        };
    }
}
