using System.Collections.Immutable;

namespace PelraNor.Vector;

/// <summary>
/// Persisted topology for one HNSW node (all layers from 0 up to <see cref="Level"/>).
/// </summary>
/// <param name="Level">Maximum layer index stored for this node (0-based).</param>
/// <param name="NeighborsByLevel">Neighbor vertex ids per layer; index 0 is the ground layer.</param>
public sealed record GraphHnswNodeTopology(
    int Level,
    ImmutableArray<ImmutableArray<int>> NeighborsByLevel);

/// <summary>
/// Hierarchical navigable small world graph tuning parameters.
/// </summary>
/// <param name="M">Target max out-degree per node.</param>
/// <param name="EfConstruction">Beam width during insert / build.</param>
/// <param name="EfSearch">Beam width during query (<c>ef</c> in the HNSW paper).</param>
public sealed record GraphHnswParameters(
    int M = 16,
    int EfConstruction = 64,
    int EfSearch = 50)
{
    /// <summary>Library defaults.</summary>
    public static GraphHnswParameters Default { get; } = new();
}
