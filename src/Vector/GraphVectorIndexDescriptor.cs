/*
 * Immutable records describing a vector index over one label's property field, plus snapshots of
 * built HNSW, IVF and product-quantization structures.
 */
using System.Collections.Immutable;

namespace PelraNor.Vector
{
    public sealed record GraphHnswTopologySnapshot(int EntryPoint, int MaxLevel, ImmutableArray<GraphHnswNodeTopology> Nodes);

    public sealed record GraphIvfParameters(int Nlist = 16, int Nprobe = 4)
    {
        /// <summary>
        /// Holds the same values as the parameterless constructor, so Default equals new
        /// GraphIvfParameters().
        /// </summary>
        public static GraphIvfParameters Default { get; } = new GraphIvfParameters(16, 4);
    }

    public sealed record GraphPqParameters(int Subspaces = 4, int CodebookSize = 16, bool Residual = false)
    {
        public static GraphPqParameters Default { get; } = new GraphPqParameters(4, 16, false);
    }

    /// <summary>
    /// Hnsw, Ivf and Pq default to null and Kind to Exact; nothing here checks that Dimensions is
    /// positive or that the supplied parameters match Kind.
    /// </summary>
    public sealed record GraphVectorIndexDescriptor(
        string LabelName,
        string PropertyFieldName,
        int Dimensions,
        GraphVectorMetric Metric = GraphVectorMetric.Cosine,
        GraphVectorIndexKind Kind = GraphVectorIndexKind.Exact,
        GraphHnswParameters? Hnsw = null,
        GraphIvfParameters? Ivf = null,
        GraphPqParameters? Pq = null);

    /// <summary>
    /// Record equality compares Centroid by array reference, so snapshots whose centroids hold
    /// equal values in different arrays are unequal.
    /// </summary>
    public sealed record GraphIvfListSnapshot(float[] Centroid, ImmutableArray<int> MemberIndices);

    public sealed record GraphIvfInvertedListsSnapshot(ImmutableArray<GraphIvfListSnapshot> Lists);

    /// <summary>
    /// Codebooks and Codes are flat arrays whose layout this record does not check against
    /// Subspaces or CodebookSize.
    /// </summary>
    public sealed record GraphPqSnapshot(int Subspaces, int CodebookSize, ImmutableArray<float> Codebooks, ImmutableArray<byte> Codes, bool Residual = false);
}
