/*
 * Serializes the model data types into a binary file or stream, writing a four-character signature
 * in the constructor so that it comes before all other output. Each method writes its fields in a
 * fixed order, with a count ahead of each repeated group, so a reader must consume them in exactly
 * this order and width. Enums are narrowed to a byte or widened to an int depending on the field.
 * WriteGeometry writes a common prefix and then a block chosen by mesh kind; it writes only the
 * number of child nodes, not the children themselves.
 */
using System.IO;

sealed class ModelWriter : PrefixedBinaryWriter
{
    public ModelWriter(string filename) : base(filename)
    {
        // Both constructors write the signature first; any write placed before it would shift
        // every later field.
        this.Write("IDiB".ToCharArray());
    }

    public ModelWriter(Stream stream) : base(stream)
    {
        this.Write("IDiB".ToCharArray());
    }

    /// <summary>
    /// Blend mode takes a single byte, while depth mode and mesh type are written as ints.
    /// </summary>
    public void WriteBlendMode(AlphaMode mode)
    {
        this.Write((byte)mode);
    }

    public void WriteDepthMode(DepthMode mode)
    {
        this.Write((int)mode);
    }

    public void WriteMeshType(MeshType type)
    {
        this.Write((int)type);
    }

    /// <summary>
    /// Flags are present only for versions above 5: Version 5 writes just the version, while
    /// Version 6 writes the version and then the flags.
    /// </summary>
    public void WriteHeader(ModelHeader header)
    {
        this.Write(header.Version);

        if (header.Version > 5)
        {
            this.Write(header.Flags);
        }
    }

    /// <summary>
    /// IsEnabled is stored as an int 1 or 0, not as a bool, ahead of the key and the length.
    /// </summary>
    public void WriteTableEntry(Metadata metadata)
    {
        this.Write(metadata.IsEnabled ? 1 : 0);
        this.Write(metadata.Key);
        this.Write(metadata.Length);
    }

    /// <summary>
    /// Channels and Attributes must be non-null because their Length is read before each loop; each
    /// group is preceded by its count.
    /// </summary>
    public void WriteModel(Model model)
    {
        this.Write(model.Name);
        this.Write(model.Description);
        this.WriteBlendMode(model.BlendMode);
        this.Write(model.IsTwoSided);
        this.WriteDepthMode(model.DepthMode);

        this.Write(model.Channels.Length);

        for (int i = 0; i < model.Channels.Length; i++)
        {
            Model.Channel channel = model.Channels[i];

            this.Write(channel.Name);
            this.Write(channel.Weight);
            this.WriteFloats(channel.Keys);
            this.WriteFloats(channel.Tangents);
            this.WriteFloats(channel.Values);
        }

        this.Write(model.Attributes.Length);

        for (int i = 0; i < model.Attributes.Length; i++)
        {
            Model.Attribute attribute = model.Attributes[i];

            this.Write(attribute.Name);
            this.Write(attribute.Size);
            this.Write(attribute.Type);
        }
    }

    public void WriteGeometry(Node node)
    {
        // These four fields are written for every kind; a Kind outside the three cases below
        // writes nothing further.
        this.WriteMeshType(node.Kind);
        this.Write(node.Name);
        this.Write(node.Children.Count);
        this.Write(node.IsHidden);

        switch (node.Kind)
        {
            case MeshType.Base:
                this.WriteFloats(node.Transform);
                return;

            case MeshType.Mesh:
                this.Write(node.HasNormals);
                this.Write(node.HasTangents);
                this.Write(node.HasUvs);
                this.Write(node.VertexBuffers.Length);

                for (int i = 0; i < node.VertexBuffers.Length; i++)
                {
                    Node.VertexBuffer buffer = node.VertexBuffers[i];

                    this.WriteFloats(buffer.Positions);
                    this.WriteFloats(buffer.Normals);
                    this.WriteFloats(buffer.Uvs);
                    this.WriteFloats(buffer.Colors);
                }

                this.Write(node.Indices.Length);

                foreach (ushort index in node.Indices)
                {
                    this.Write(index);
                }

                this.Write(node.Flags);
                this.Write(node.Hash);
                // A null Signature is written as eight zero bytes, so the field is still present.
                this.Write(node.Signature ?? new byte[8]);
                return;

            case MeshType.SkinnedMesh:
                this.Write(node.HasNormals);
                this.Write(node.HasTangents);
                this.Write(node.HasUvs);
                // Skinned meshes write their material bindings, each a name plus float data,
                // before the vertex buffers.
                this.Write(node.MaterialBindings.Length);

                for (int i = 0; i < node.MaterialBindings.Length; i++)
                {
                    Node.MaterialBinding binding = node.MaterialBindings[i];

                    this.Write(binding.Name);
                    this.WriteFloats(binding.Data);
                }

                this.Write(node.VertexBuffers.Length);

                for (int i = 0; i < node.VertexBuffers.Length; i++)
                {
                    Node.VertexBuffer buffer = node.VertexBuffers[i];

                    this.WriteFloats(buffer.Positions);
                    this.WriteFloats(buffer.Normals);
                    this.WriteFloats(buffer.Uvs);
                    this.WriteFloats(buffer.Colors);

                    // Each vertex buffer is followed by the weight set at the same index, so
                    // WeightSets needs at least as many entries as VertexBuffers or this throws
                    // IndexOutOfRangeException.
                    Node.WeightSet weights = node.WeightSets[i];

                    this.WriteFloats(weights.Joints);
                    this.WriteFloats(weights.Weights);
                }

                this.Write(node.Indices.Length);

                foreach (ushort index in node.Indices)
                {
                    this.Write(index);
                }

                this.Write(node.Flags);
                this.Write(node.Hash);
                // Where plain meshes end with a signature, skinned meshes end with bounds, pivot,
                // radius and the bone flag.
                this.Write(node.MinBound);
                this.Write(node.MaxBound);
                this.WriteFloats(node.Pivot);
                this.Write(node.Radius);
                this.Write(node.HasBones);
                return;
        }
    }
}
