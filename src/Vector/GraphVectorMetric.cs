namespace PelraNor.Vector;

/// <summary>
/// Distance used by a vector index; stored as one byte.
/// </summary>
public enum GraphVectorMetric : byte
{
    Cosine = 0,
    L2 = 1,
}

/// <summary>
/// Search structure of a vector index; stored as one byte.
/// </summary>
public enum GraphVectorIndexKind : byte
{
    Exact = 0,
    Hnsw = 1,
    Ivf = 2,
}
