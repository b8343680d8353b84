using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
///     Fixed 512-byte on-disk header for PelraNor v1 containers (little-endian columns), including the
///     <c>AdjacencyRegionOffset</c> / <c>AdjacencyRegionByteLength</c> reservation. Legacy v1 files emitted before
///     that reservation keep zero adjacency fields and remain valid via this parser. Optional regions whose columns
///     are zero are treated as absent.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly struct GraphFileHeader
{
    /// <summary>
    ///     ASCII magic without NUL (9 bytes on disk).
    /// </summary>
    public const string MagicAscii = "MISHGRPH1";

    /// <summary>
    ///     Total mandatory header bytes at file offset zero for v1.
    /// </summary>
    public const int ByteLength = 512;

    /// <summary>
    ///     Supported graph format revision for v1 containers.
    /// </summary>
    public const ushort CurrentFormatRevision = 1;

    /// <summary>
    ///     Legacy single oversized binary property region (v1 before per-vertex chunks).
    /// </summary>
    public const ushort PropertyLayoutSingleBlob = 0;

    /// <summary>
    ///     Per-vertex chunks plus per-vertex region directory inside the property region.
    /// </summary>
    public const ushort PropertyLayoutPerVertex = 1;

    /// <summary>
    /// The magic is encoded once as ASCII, giving 9 bytes with no terminator. It is shared by
    /// WriteV1 and TryParse, so both always agree on the same bytes.
    /// </summary>
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes(MagicAscii);

    /// <param name="formatRevision">Outer format revision field.</param>
    /// <param name="propertyRegionOffset">Absolute byte offset of the first property-region byte.</param>
    /// <param name="propertyRegionByteLength">Byte length of the property region (may be zero).</param>
    /// <param name="vertexCount">Uint64 vertex count in the container.</param>
    /// <param name="edgeCount">Uint64 edge count in the container.</param>
    /// <param name="catalogRegionOffset">Absolute offset of MISHGRPC1 catalog bytes, or zero when absent.</param>
    /// <param name="catalogRegionByteLength">Length of MISHGRPC1 payload, or zero when absent.</param>
    /// <param name="adjacencyRegionOffset">Absolute offset of MISHGRPH1 adjacency region, or zero when absent.</param>
    /// <param name="adjacencyRegionByteLength">Length of adjacency region bytes, or zero when absent.</param>
    /// <param name="propertyLayout">
    ///     <see cref="PropertyLayoutSingleBlob" /> or <see cref="PropertyLayoutPerVertex" />; ignored when the property
    ///     region byte length is zero.
    /// </param>
    public GraphFileHeader(
        ushort formatRevision,
        ulong propertyRegionOffset,
        ulong propertyRegionByteLength,
        ulong vertexCount,
        ulong edgeCount,
        ulong catalogRegionOffset,
        ulong catalogRegionByteLength,
        ulong adjacencyRegionOffset,
        ulong adjacencyRegionByteLength,
        ushort propertyLayout,
        ulong schemaRegionOffset = 0,
        ulong schemaRegionByteLength = 0,
        ulong rdfRegionOffset = 0,
        ulong rdfRegionByteLength = 0,
        ulong indexPostingsRegionOffset = 0,
        ulong indexPostingsRegionByteLength = 0,
        ulong vectorRegionOffset = 0,
        ulong vectorRegionByteLength = 0,
        ulong fullTextRegionOffset = 0,
        ulong fullTextRegionByteLength = 0,
        ulong geoRegionOffset = 0,
        ulong geoRegionByteLength = 0,
        ulong edgePropertyRegionOffset = 0,
        ulong edgePropertyRegionByteLength = 0)
    {
        // The constructor stores values as given without validation. Pairing and layout are
        // enforced only by TryParse, so a directly constructed header may hold combinations that
        // parsing would reject.
        FormatRevision = formatRevision;
        PropertyRegionOffset = propertyRegionOffset;
        PropertyRegionByteLength = propertyRegionByteLength;
        VertexCount = vertexCount;
        EdgeCount = edgeCount;
        CatalogRegionOffset = catalogRegionOffset;
        CatalogRegionByteLength = catalogRegionByteLength;
        AdjacencyRegionOffset = adjacencyRegionOffset;
        AdjacencyRegionByteLength = adjacencyRegionByteLength;
        PropertyLayout = propertyLayout;
        SchemaRegionOffset = schemaRegionOffset;
        SchemaRegionByteLength = schemaRegionByteLength;
        RdfRegionOffset = rdfRegionOffset;
        RdfRegionByteLength = rdfRegionByteLength;
        IndexPostingsRegionOffset = indexPostingsRegionOffset;
        IndexPostingsRegionByteLength = indexPostingsRegionByteLength;
        VectorRegionOffset = vectorRegionOffset;
        VectorRegionByteLength = vectorRegionByteLength;
        FullTextRegionOffset = fullTextRegionOffset;
        FullTextRegionByteLength = fullTextRegionByteLength;
        GeoRegionOffset = geoRegionOffset;
        GeoRegionByteLength = geoRegionByteLength;
        EdgePropertyRegionOffset = edgePropertyRegionOffset;
        EdgePropertyRegionByteLength = edgePropertyRegionByteLength;
    }

    /// <summary>
    ///     Outer format revision (v1 = 1).
    /// </summary>
    public ushort FormatRevision { get; }

    /// <summary>
    ///     Absolute offset of the mandatory property region.
    /// </summary>
    public ulong PropertyRegionOffset { get; }

    /// <summary>
    ///     Length of the mandatory property region in bytes.
    /// </summary>
    public ulong PropertyRegionByteLength { get; }

    /// <summary>
    ///     Vertex count uint64 column.
    /// </summary>
    public ulong VertexCount { get; }

    /// <summary>
    ///     Edge count uint64 column.
    /// </summary>
    public ulong EdgeCount { get; }

    /// <summary>
    ///     Absolute byte offset of the MISHGRPC1 catalog payload, or zero when the column is absent.
    /// </summary>
    public ulong CatalogRegionOffset { get; }

    /// <summary>
    ///     Catalog payload byte length, or zero when the column is absent.
    /// </summary>
    public ulong CatalogRegionByteLength { get; }

    /// <summary>
    ///     Absolute byte offset of the MISHGRPH1 adjacency blob, or zero when absent.
    /// </summary>
    public ulong AdjacencyRegionOffset { get; }

    /// <summary>
    ///     Adjacency region byte length, or zero when absent.
    /// </summary>
    public ulong AdjacencyRegionByteLength { get; }

    /// <summary>
    ///     Property payload layout discriminator (<see cref="PropertyLayoutSingleBlob" /> or
    ///     <see cref="PropertyLayoutPerVertex" />).
    /// </summary>
    public ushort PropertyLayout { get; }

    /// <summary>
    ///     Absolute byte offset of the MISHGRFS schema chunk, or zero when the column is absent.
    /// </summary>
    public ulong SchemaRegionOffset { get; }

    /// <summary>
    ///     Schema chunk byte length, or zero when absent.
    /// </summary>
    public ulong SchemaRegionByteLength { get; }

    /// <summary>
    ///     Absolute byte offset of the RDF island, or zero when absent.
    /// </summary>
    public ulong RdfRegionOffset { get; }

    /// <summary>
    ///     RDF island byte length, or zero when absent.
    /// </summary>
    public ulong RdfRegionByteLength { get; }

    /// <summary>
    ///     Absolute byte offset of the MISHGRIX1 postings island, or zero when absent.
    /// </summary>
    public ulong IndexPostingsRegionOffset { get; }

    /// <summary>
    ///     Postings island byte length, or zero when absent.
    /// </summary>
    public ulong IndexPostingsRegionByteLength { get; }

    /// <summary>
    ///     Absolute byte offset of the MISHGRVC1 vector island, or zero when absent.
    /// </summary>
    public ulong VectorRegionOffset { get; }

    /// <summary>
    ///     Vector island byte length, or zero when absent.
    /// </summary>
    public ulong VectorRegionByteLength { get; }

    /// <summary>
    ///     Absolute byte offset of the MISHGRFT1 full-text island, or zero when absent.
    /// </summary>
    public ulong FullTextRegionOffset { get; }

    /// <summary>
    ///     Full-text island byte length, or zero when absent.
    /// </summary>
    public ulong FullTextRegionByteLength { get; }

    /// <summary>
    ///     Absolute byte offset of the geo island, or zero when absent.
    /// </summary>
    public ulong GeoRegionOffset { get; }

    /// <summary>
    ///     Geo island byte length, or zero when absent.
    /// </summary>
    public ulong GeoRegionByteLength { get; }

    /// <summary>
    ///     Absolute byte offset of the MISHGREP1 edge-property island, or zero when absent.
    /// </summary>
    public ulong EdgePropertyRegionOffset { get; }

    /// <summary>
    ///     Edge-property island byte length, or zero when absent.
    /// </summary>
    public ulong EdgePropertyRegionByteLength { get; }

    /// <summary>
    ///     True when catalog offset or length is non-zero (strict pairing enforced at parse).
    /// </summary>
    public bool HasCatalogRegion => CatalogRegionOffset != 0 || CatalogRegionByteLength != 0;

    /// <summary>
    ///     True when adjacency offset or length is non-zero.
    /// </summary>
    public bool HasAdjacencyRegion => AdjacencyRegionOffset != 0 || AdjacencyRegionByteLength != 0;

    /// <summary>
    ///     True when schema offset or length is non-zero.
    /// </summary>
    public bool HasSchemaRegion => SchemaRegionOffset != 0 || SchemaRegionByteLength != 0;

    /// <summary>
    ///     True when RDF offset or length is non-zero.
    /// </summary>
    public bool HasRdfRegion => RdfRegionOffset != 0 || RdfRegionByteLength != 0;

    /// <summary>
    ///     True when index postings offset or length is non-zero.
    /// </summary>
    public bool HasIndexPostingsRegion => IndexPostingsRegionOffset != 0 || IndexPostingsRegionByteLength != 0;

    /// <summary>
    ///     True when vector offset or length is non-zero.
    /// </summary>
    public bool HasVectorRegion => VectorRegionOffset != 0 || VectorRegionByteLength != 0;

    /// <summary>
    ///     True when full-text offset or length is non-zero.
    /// </summary>
    public bool HasFullTextRegion => FullTextRegionOffset != 0 || FullTextRegionByteLength != 0;

    /// <summary>
    ///     True when geo offset or length is non-zero.
    /// </summary>
    public bool HasGeoRegion => GeoRegionOffset != 0 || GeoRegionByteLength != 0;

    /// <summary>
    ///     True when edge-property offset or length is non-zero.
    /// </summary>
    public bool HasEdgePropertyRegion => EdgePropertyRegionOffset != 0 || EdgePropertyRegionByteLength != 0;

    /// <summary>
    ///     Writes the canonical v1 fixed header into <paramref name="destination" />.
    /// </summary>
    /// <param name="destination">Destination span of at least <see cref="ByteLength" /> bytes.</param>
    /// <param name="propertyRegionOffset">Absolute offset of the property region.</param>
    /// <param name="propertyRegionByteLength">Property-region byte length (may be zero).</param>
    /// <param name="vertexCount">Uint64 vertex count (zero when unused).</param>
    /// <param name="edgeCount">Uint64 edge count (zero when unused).</param>
    /// <param name="propertyLayout">Payload layout discriminator; ignored when region length is zero.</param>
    public static void WriteV1(
        Span<byte> destination,
        ulong propertyRegionOffset,
        ulong propertyRegionByteLength,
        ulong vertexCount = 0,
        ulong edgeCount = 0,
        ulong catalogRegionOffset = 0,
        ulong catalogRegionByteLength = 0,
        ulong adjacencyRegionOffset = 0,
        ulong adjacencyRegionByteLength = 0,
        ushort propertyLayout = PropertyLayoutSingleBlob,
        ulong schemaRegionOffset = 0,
        ulong schemaRegionByteLength = 0,
        ulong rdfRegionOffset = 0,
        ulong rdfRegionByteLength = 0,
        ulong indexPostingsRegionOffset = 0,
        ulong indexPostingsRegionByteLength = 0,
        ulong vectorRegionOffset = 0,
        ulong vectorRegionByteLength = 0,
        ulong fullTextRegionOffset = 0,
        ulong fullTextRegionByteLength = 0,
        ulong geoRegionOffset = 0,
        ulong geoRegionByteLength = 0,
        ulong edgePropertyRegionOffset = 0,
        ulong edgePropertyRegionByteLength = 0)
    {
        // The length is checked before the Clear and the slices, so a short span fails with
        // ArgumentException instead of an out-of-range slice partway through.
        if (destination.Length < ByteLength)
            throw new ArgumentException("Destination must be at least 512 bytes.", nameof(destination));

        // This is checked before anything is written, so an invalid layout leaves the destination
        // untouched rather than half-filled. The check runs even when the property length is zero.
        if (propertyLayout != PropertyLayoutSingleBlob && propertyLayout != PropertyLayoutPerVertex)
            throw new ArgumentOutOfRangeException(nameof(propertyLayout), propertyLayout, "Unsupported property_layout.");

        // Clearing the whole 512 bytes first keeps byte 9 and every byte after 194 zero. Zeroed
        // region columns read back as absent, so callers may reuse a dirty buffer without leaking
        // stale offsets.
        destination[..ByteLength].Clear();
        // The magic fills bytes 0 to 8 only. Byte 9 stays zero from the Clear above, so the
        // on-disk magic is followed by a NUL gap before the revision at offset 10.
        MagicBytes.CopyTo(destination);
        // The revision is always written as the current constant, not taken from a parameter, so
        // WriteV1 can only produce revision 1 headers.
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(10, 2), CurrentFormatRevision);
        // The header records its own size. TryParse rejects any value other than 512, so growing
        // the header needs a new revision, not just a larger number here.
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(12, 4), ByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(16, 8), propertyRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(24, 8), propertyRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(32, 8), vertexCount);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(40, 8), edgeCount);
        // The writer does not enforce offset/length pairing. A header written with exactly one of
        // a pair non-zero will be rejected later by TryParse.
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(48, 8), catalogRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(56, 8), catalogRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(64, 8), adjacencyRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(72, 8), adjacencyRegionByteLength);
        // The layout discriminator is a 2-byte column at 80. This makes every later uint64 column
        // start at an offset that is not a multiple of 8 (82, 90, ... 186). Little-endian span
        // writes need no alignment, so any new column must keep this exact packing. The last
        // column ends at 186 + 8 = 194, leaving 318 zero bytes before 512.
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(80, 2), propertyLayout);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(82, 8), schemaRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(90, 8), schemaRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(98, 8), rdfRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(106, 8), rdfRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(114, 8), indexPostingsRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(122, 8), indexPostingsRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(130, 8), vectorRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(138, 8), vectorRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(146, 8), fullTextRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(154, 8), fullTextRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(162, 8), geoRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(170, 8), geoRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(178, 8), edgePropertyRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(186, 8), edgePropertyRegionByteLength);
    }

    /// <summary>
    ///     Parses and validates the first 512 bytes against the v1 contract.
    /// </summary>
    /// <param name="source">Buffer that must be at least <see cref="ByteLength" /> bytes.</param>
    /// <returns>Parsed header or a structured format error.</returns>
    public static Result<GraphFileHeader> TryParse(ReadOnlySpan<byte> source)
    {
        // Shorter input is reported as a format error rather than an exception, so callers can
        // pass a partial read directly.
        if (source.Length < ByteLength)
            return Result.Error<GraphFileHeader>(GraphErrors.Format("Graph header truncated."));

        // Only the first 9 bytes are compared, and byte 9 is not checked. A file whose byte 9 is
        // non-zero still passes as long as the magic text matches.
        if (!source.Slice(0, 9).SequenceEqual(MagicBytes))
            return Result.Error<GraphFileHeader>(GraphErrors.Format("Graph magic mismatch (expected MISHGRPH1)."));

        // Any revision other than 1 is rejected before the declared header size is read, so a
        // future revision with a different size fails here first.
        var formatRevision = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(10, 2));
        if (formatRevision != CurrentFormatRevision)
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format($"Unsupported graph format_revision {formatRevision}."));

        // Compared as uint32 against 512. Files claiming a larger header are refused even if the
        // buffer holds enough bytes.
        var declaredHeaderBytes = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(12, 4));
        if (declaredHeaderBytes != ByteLength)
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format($"Unexpected graph header_byte_length {declaredHeaderBytes}."));

        // All columns are read before any region check, so the checks only compare values already
        // read. Bytes 194 to 511 are never read, so non-zero data there does not cause a parse
        // failure.
        var propertyOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(16, 8));
        var propertyLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(24, 8));
        var vertexCount = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(32, 8));
        var edgeCount = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(40, 8));
        var catalogOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(48, 8));
        var catalogLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(56, 8));
        // Legacy v1 files written before the adjacency columns existed have zeros here. Those
        // zeros pass the pairing check as an absent region.
        var adjacencyOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(64, 8));
        var adjacencyLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(72, 8));
        var propertyLayout = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(80, 2));
        var schemaOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(82, 8));
        var schemaLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(90, 8));
        var rdfOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(98, 8));
        var rdfLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(106, 8));
        var indexPostingsOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(114, 8));
        var indexPostingsLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(122, 8));
        var vectorOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(130, 8));
        var vectorLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(138, 8));
        var fullTextOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(146, 8));
        var fullTextLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(154, 8));
        var geoOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(162, 8));
        var geoLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(170, 8));
        var edgePropertyOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(178, 8));
        var edgePropertyLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(186, 8));

        // Only layouts 0 and 1 are accepted. This is checked even when the property length is
        // zero, although the constructor documents the layout as ignored in that case.
        if (propertyLayout != PropertyLayoutSingleBlob && propertyLayout != PropertyLayoutPerVertex)
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format($"Unsupported graph property_layout {propertyLayout}."));

        // Each optional region is checked in turn, and only the first failing pair is reported.
        // The property region at 16/24 is not paired, because the mandatory property region may be
        // empty.
        if (!RegionAbsentOrPresent(catalogOffset, catalogLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Catalog region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(adjacencyOffset, adjacencyLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Adjacency region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(schemaOffset, schemaLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Schema region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(rdfOffset, rdfLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("RDF region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(indexPostingsOffset, indexPostingsLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Index postings region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(vectorOffset, vectorLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Vector region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(fullTextOffset, fullTextLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Full-text region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(geoOffset, geoLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Geo region offset/length must both be zero or both non-zero."));

        if (!RegionAbsentOrPresent(edgePropertyOffset, edgePropertyLength))
            return Result.Error<GraphFileHeader>(
                GraphErrors.Format("Edge property region offset/length must both be zero or both non-zero."));

        // The values reaching this point have passed only the pairing and layout checks. Offsets
        // are not compared with the file length or with each other, so regions may overlap or
        // point past the end.
        return Result.Success(new GraphFileHeader(formatRevision, propertyOffset, propertyLength, vertexCount,
            edgeCount, catalogOffset, catalogLength, adjacencyOffset, adjacencyLength, propertyLayout,
            schemaOffset, schemaLength, rdfOffset, rdfLength, indexPostingsOffset, indexPostingsLength,
            vectorOffset, vectorLength, fullTextOffset, fullTextLength, geoOffset, geoLength,
            edgePropertyOffset, edgePropertyLength));
    }

    private static bool RegionAbsentOrPresent(ulong offset, ulong length)
    {
        // A pair is valid only when both values are zero (absent) or both are non-zero (present).
        // For example, offset 4096 with length 0 is rejected, as is offset 0 with length 128. This
        // rule means a region can never start at file offset 0, which the header itself occupies.
        return (offset == 0 && length == 0) || (offset != 0 && length != 0);
    }
}
