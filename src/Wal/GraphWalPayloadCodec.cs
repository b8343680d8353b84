/*
 * Turns graph and RDF mutation records into WAL payload bytes and parses them back. Each Build
 * method is paired with a TryRead method that expects exactly the same field order. Every integer
 * is little-endian. Fixed-size records are checked against an exact length, while variable parts
 * carry a count or a four-byte length prefix. Readers report malformed input as a WalPayload error
 * in a Result instead of throwing. RDF quads are written through a stream by term helpers and read
 * back by helpers that share a running ref offset.
 */
using System.Buffers.Binary;
using System.Text;
using PelraNor.Rdf;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Wal;

/// <summary>Encodes and decodes graph WAL payloads for mutation records.</summary>
internal static class GraphWalPayloadCodec
{
    /// <summary>
    /// The payload is only the 8-byte little-endian transaction id, so 1 becomes 01 00 00 00 00 00
    /// 00 00.
    /// </summary>
    public static byte[] BuildTxnIdPayload(ulong txnId)
    {
        byte[] payload = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(payload, txnId);
        return payload;
    }

    public static Result<ulong> TryReadTxnId(ReadOnlySpan<byte> payload)
    {
        // Any length other than exactly 8 is rejected, so a payload with extra bytes fails instead
        // of being partly read.
        if (payload.Length != 8)
            return Result.Error<ulong>(GraphErrors.WalPayload("WAL txn payload length invalid."));
        return Result.Success<ulong>(BinaryPrimitives.ReadUInt64LittleEndian(payload));
    }

    public static byte[] BuildUpsertVertexPayload(
        ulong txnId,
        ulong vertexId,
        ReadOnlySpan<uint> labelIds,
        ReadOnlySpan<byte> propertyRowBody)
    {
        // The label count is stored as a uint16, so more than 65535 labels cannot be encoded, and
        // this builder throws instead of returning a Result.
        if (labelIds.Length > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(labelIds), "label_count exceeds uint16.");

        // The layout is txn id, vertex id, uint16 label count, four bytes per label, uint32 body
        // length, then the body; for 2 labels and a 10-byte body the array is 8+8+2+8+4+10 = 40
        // bytes.
        byte[] payload = new byte[8 + 8 + 2 + labelIds.Length * 4 + 4 + propertyRowBody.Length];
        Span<byte> span = payload;
        BinaryPrimitives.WriteUInt64LittleEndian(span, txnId);
        // Each write is followed by slicing off the bytes just written, so span always starts at
        // the next field.
        span = span[8..];
        BinaryPrimitives.WriteUInt64LittleEndian(span, vertexId);
        span = span[8..];
        BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)labelIds.Length);
        span = span[2..];
        for (int index = 0; index < labelIds.Length; index++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span, labelIds[index]);
            span = span[4..];
        }

        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)propertyRowBody.Length);
        span = span[4..];
        propertyRowBody.CopyTo(span);
        return payload;
    }

    public static Result<(ulong TxnId, ulong VertexId, uint[] LabelIds, byte[] PropertyRowBody)> TryReadUpsertVertex(ReadOnlySpan<byte> payload)
    {
        // 22 bytes is the size with zero labels and an empty property body, which is the smallest
        // valid UpsertVertex payload.
        if (payload.Length < 8 + 8 + 2 + 4)
            return Result.Error<(ulong, ulong, uint[], byte[])>(GraphErrors.WalPayload("UpsertVertex payload truncated."));

        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        ulong vertexId = BinaryPrimitives.ReadUInt64LittleEndian(payload[8..]);
        ushort labelCount = BinaryPrimitives.ReadUInt16LittleEndian(payload[16..]);
        int offset = 18;
        int labelBytes = labelCount * 4;
        // Checks that the labels and the four-byte length field after them fit before any label is
        // read; labelCount is at most 65535, so labelBytes cannot overflow.
        if (offset + labelBytes + 4 > payload.Length)
            return Result.Error<(ulong, ulong, uint[], byte[])>(GraphErrors.WalPayload("UpsertVertex labels truncated."));

        uint[] labels = new uint[labelCount];
        for (int index = 0; index < labelCount; index++)
        {
            labels[index] = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset, 4));
            offset += 4;
        }

        uint propLength = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset, 4));
        offset += 4;
        // int plus uint is evaluated as long here, so a huge propLength cannot wrap; the body must
        // end exactly at the payload end, which also rejects trailing bytes.
        if (offset + propLength != payload.Length)
            return Result.Error<(ulong, ulong, uint[], byte[])>(GraphErrors.WalPayload("UpsertVertex property length mismatch."));

        // The body is copied into a new array, so the result does not point into the caller's
        // buffer.
        byte[] propertyRow = payload.Slice(offset, (int)propLength).ToArray();
        return Result.Success<(ulong, ulong, uint[], byte[])>((txnId, vertexId, labels, propertyRow));
    }

    public static byte[] BuildUpsertEdgePayload(ulong txnId, ulong source, ulong target, uint edgeTypeId)
    {
        // A fixed 28-byte record: txn id, source, target, then a four-byte edge type id.
        byte[] payload = new byte[8 + 8 + 8 + 4];
        BinaryPrimitives.WriteUInt64LittleEndian(payload, txnId);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(8, 8), source);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(16, 8), target);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(24, 4), edgeTypeId);
        return payload;
    }

    public static Result<(ulong TxnId, ulong Source, ulong Target, uint EdgeTypeId)> TryReadUpsertEdge(ReadOnlySpan<byte> payload)
    {
        // Only a payload of exactly 28 bytes is accepted.
        if (payload.Length != 28)
            return Result.Error<(ulong, ulong, ulong, uint)>(GraphErrors.WalPayload("UpsertEdge payload length invalid."));

        return Result.Success<(ulong, ulong, ulong, uint)>((
            BinaryPrimitives.ReadUInt64LittleEndian(payload),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[8..]),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[16..]),
            BinaryPrimitives.ReadUInt32LittleEndian(payload[24..])));
    }

    public static byte[] BuildUpsertEdgeCellsPayload(
        ulong txnId,
        ulong source,
        ulong target,
        uint edgeTypeId,
        ReadOnlySpan<byte> cellBody)
    {
        // Uses the same 28-byte prefix as an edge record; the cell body follows with no length
        // field and runs to the end of the payload.
        int prefix = 8 + 8 + 8 + 4;
        byte[] payload = new byte[prefix + cellBody.Length];
        Span<byte> span = payload;
        BinaryPrimitives.WriteUInt64LittleEndian(span, txnId);
        BinaryPrimitives.WriteUInt64LittleEndian(span[8..], source);
        BinaryPrimitives.WriteUInt64LittleEndian(span[16..], target);
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], edgeTypeId);
        cellBody.CopyTo(span[prefix..]);
        return payload;
    }

    public static Result<(ulong TxnId, ulong Source, ulong Target, uint EdgeTypeId, byte[] CellBody)> TryReadUpsertEdgeCells(ReadOnlySpan<byte> payload)
    {
        int prefix = 8 + 8 + 8 + 4;
        // Any length of at least 28 is accepted, and exactly 28 yields an empty cell body.
        if (payload.Length < prefix)
            return Result.Error<(ulong, ulong, ulong, uint, byte[])>(GraphErrors.WalPayload("UpsertEdgeCells payload truncated."));

        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        ulong source = BinaryPrimitives.ReadUInt64LittleEndian(payload[8..]);
        ulong target = BinaryPrimitives.ReadUInt64LittleEndian(payload[16..]);
        uint edgeTypeId = BinaryPrimitives.ReadUInt32LittleEndian(payload[24..]);
        byte[] cellBody = payload[prefix..].ToArray();
        return Result.Success<(ulong, ulong, ulong, uint, byte[])>((txnId, source, target, edgeTypeId, cellBody));
    }

    public static byte[] BuildDeleteVertexPayload(ulong txnId, ulong vertexId)
    {
        // A fixed 16 bytes: txn id, then vertex id.
        byte[] payload = new byte[8 + 8];
        BinaryPrimitives.WriteUInt64LittleEndian(payload, txnId);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(8, 8), vertexId);
        return payload;
    }

    public static Result<(ulong TxnId, ulong VertexId)> TryReadDeleteVertex(ReadOnlySpan<byte> payload)
    {
        // Only a payload of exactly 16 bytes is accepted.
        if (payload.Length != 16)
            return Result.Error<(ulong, ulong)>(GraphErrors.WalPayload("DeleteVertex payload length invalid."));

        return Result.Success<(ulong, ulong)>((
            BinaryPrimitives.ReadUInt64LittleEndian(payload),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[8..])));
    }

    /// <summary>
    /// Delete-edge payloads are byte-for-byte the same as upsert-edge payloads, so the bytes alone
    /// do not tell the two apart.
    /// </summary>
    public static byte[] BuildDeleteEdgePayload(ulong txnId, ulong source, ulong target, uint edgeTypeId) =>
        BuildUpsertEdgePayload(txnId, source, target, edgeTypeId);

    public static Result<(ulong TxnId, ulong Source, ulong Target, uint EdgeTypeId)> TryReadDeleteEdge(ReadOnlySpan<byte> payload) =>
        TryReadUpsertEdge(payload);

    /// <summary>
    /// Writes the subject term, the predicate IRI, the object term, a graph flag byte (0 absent, 1
    /// present), then the graph IRI if present; the predicate and graph carry no kind byte because
    /// they are always IRIs.
    /// </summary>
    public static Result<byte[]> TryBuildUpsertQuadPayload(RdfQuad quad)
    {
        ArgumentNullException.ThrowIfNull(quad);
        using MemoryStream stream = new();
        Result subjectWrite = TryWriteTerm(stream, quad.Subject);
        if (subjectWrite.IsError(out IError? subjectError))
            return Result.Error<byte[]>(subjectError!);

        Result predicateWrite = TryWriteIri(stream, quad.Predicate);
        if (predicateWrite.IsError(out IError? predicateError))
            return Result.Error<byte[]>(predicateError!);

        Result objectWrite = TryWriteTerm(stream, quad.Object);
        if (objectWrite.IsError(out IError? objectError))
            return Result.Error<byte[]>(objectError!);

        // The flag goes before the graph so the reader knows whether another string follows.
        stream.WriteByte((byte)(quad.Graph is null ? 0 : 1));
        if (quad.Graph is not null)
        {
            Result graphWrite = TryWriteIri(stream, quad.Graph);
            if (graphWrite.IsError(out IError? graphError))
                return Result.Error<byte[]>(graphError!);
        }

        return Result.Success<byte[]>(stream.ToArray());
    }

    public static Result<RdfQuad> TryReadUpsertQuad(ReadOnlySpan<byte> payload)
    {
        int offset = 0;
        // Parsing starts at zero, and the returned offset shows how many bytes one quad consumed.
        Result<RdfQuad> parsed = TryReadUpsertQuadAt(payload, ref offset);
        if (!parsed.IsSuccess(out RdfQuad? quad, out IError? error))
            return Result.Error<RdfQuad>(error!);

        // Rejects payloads that still have bytes after a complete quad.
        if (offset != payload.Length)
            return Result.Error<RdfQuad>(GraphErrors.WalPayload("UpsertQuad trailing bytes."));

        return Result.Success(quad!);
    }

    /// <summary>
    /// Reads one quad starting at offset and leaves offset just past it, so quads placed back to
    /// back can be read in turn. On error the offset may already have moved, so it should not be
    /// reused. Fields are read in the same order that TryBuildUpsertQuadPayload writes them.
    /// </summary>
    internal static Result<RdfQuad> TryReadUpsertQuadAt(ReadOnlySpan<byte> payload, ref int offset)
    {
        Result<RdfTerm> subjectParsed = TryReadTerm(payload, ref offset);
        if (!subjectParsed.IsSuccess(out RdfTerm? subject, out IError? subjectError))
            return Result.Error<RdfQuad>(subjectError!);

        Result<RdfIri> predicateParsed = TryReadIri(payload, ref offset);
        if (!predicateParsed.IsSuccess(out RdfIri? predicate, out IError? predicateError))
            return Result.Error<RdfQuad>(predicateError!);

        Result<RdfTerm> objectParsed = TryReadTerm(payload, ref offset);
        if (!objectParsed.IsSuccess(out RdfTerm? obj, out IError? objectError))
            return Result.Error<RdfQuad>(objectError!);

        // The graph flag byte is required even when the quad has no graph.
        if (offset >= payload.Length)
            return Result.Error<RdfQuad>(GraphErrors.WalPayload("UpsertQuad missing graph flag."));

        byte graphFlag = payload[offset++];
        RdfIri? graph = null;
        if (graphFlag == 1)
        {
            Result<RdfIri> graphParsed = TryReadIri(payload, ref offset);
            if (!graphParsed.IsSuccess(out graph, out IError? graphError))
                return Result.Error<RdfQuad>(graphError!);
        }
        else if (graphFlag != 0)
        {
            // Any flag other than 0 or 1 is an error.
            return Result.Error<RdfQuad>(GraphErrors.WalPayload("UpsertQuad graph flag invalid."));
        }

        return Result.Success(new RdfQuad(subject!, predicate!, obj!, graph));
    }

    /// <summary>
    /// Each term starts with a kind byte: 1 for an IRI, 2 for a blank node, 3 for a literal. A
    /// literal is followed by three length-prefixed strings: lexical form, datatype and language.
    /// </summary>
    private static Result TryWriteTerm(Stream stream, RdfTerm term)
    {
        switch (term)
        {
            case RdfIri iri:
                stream.WriteByte(1);
                return TryWriteUtf8(stream, iri.AbsoluteIri);
            case RdfBlankNode blank:
                stream.WriteByte(2);
                return TryWriteUtf8(stream, blank.Label);
            case RdfLiteral literal:
                stream.WriteByte(3);
                Result lexicalResult = TryWriteUtf8(stream, literal.Lexical);
                if (lexicalResult!.IsError(out IError? lexicalError))
                    return Result.Error(lexicalError!);

                // A null datatype or language is written as an empty string. The reader turns an
                // empty string back into null, so null and empty cannot be told apart after a
                // round trip.
                Result datatypeResult = TryWriteUtf8(stream, literal.DatatypeIri ?? string.Empty);
                if (datatypeResult!.IsError(out IError? datatypeError))
                    return Result.Error(datatypeError!);

                return TryWriteUtf8(stream, literal.Language ?? string.Empty);
            default:
                // Any other RdfTerm subtype makes the whole quad build fail.
                return Result.Error(GraphErrors.WalPayload("Unsupported RDF term kind for WAL."));
        }
    }

    private static Result TryWriteIri(Stream stream, RdfIri iri) =>
        TryWriteUtf8(stream, iri.AbsoluteIri);

    /// <summary>
    /// Writes a four-byte little-endian byte count followed by the UTF-8 bytes, so "ab" becomes 02
    /// 00 00 00 61 62. This helper never returns an error.
    /// </summary>
    private static Result TryWriteUtf8(Stream stream, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)bytes.Length);
        stream.Write(length);
        stream.Write(bytes);
        return Result.Success();
    }

    private static Result<RdfTerm> TryReadTerm(ReadOnlySpan<byte> payload, ref int offset)
    {
        // At least the kind byte must remain.
        if (offset >= payload.Length)
            return Result.Error<RdfTerm>(GraphErrors.WalPayload("UpsertQuad term truncated."));

        // The kind byte is consumed before the switch, so on an unknown kind the offset has
        // already moved forward by one.
        byte kind = payload[offset++];
        switch (kind)
        {
            case 1:
                {
                    Result<string> textResult = TryReadUtf8(payload, ref offset);
                    if (!textResult.IsSuccess(out string? iriText, out IError? iriError))
                        return Result.Error<RdfTerm>(iriError!);

                    return Result.Success<RdfTerm>(new RdfIri(iriText!));
                }

            case 2:
                {
                    Result<string> labelResult = TryReadUtf8(payload, ref offset);
                    if (!labelResult.IsSuccess(out string? blankLabel, out IError? blankError))
                        return Result.Error<RdfTerm>(blankError!);

                    return Result.Success<RdfTerm>(new RdfBlankNode(blankLabel!));
                }

            case 3:
                {
                    Result<string> lexResult = TryReadUtf8(payload, ref offset);
                    if (!lexResult.IsSuccess(out string? lexical, out IError? lexicalError))
                        return Result.Error<RdfTerm>(lexicalError!);

                    Result<string> dtResult = TryReadUtf8(payload, ref offset);
                    if (!dtResult.IsSuccess(out string? datatype, out IError? datatypeError))
                        return Result.Error<RdfTerm>(datatypeError!);

                    Result<string> langResult = TryReadUtf8(payload, ref offset);
                    if (!langResult.IsSuccess(out string? language, out IError? langError))
                        return Result.Error<RdfTerm>(langError!);

                    return Result.Success<RdfTerm>(new RdfLiteral(
                        lexical!,
                        string.IsNullOrEmpty(datatype) ? null : datatype,
                        string.IsNullOrEmpty(language) ? null : language));
                }

            default:
                return Result.Error<RdfTerm>(GraphErrors.WalPayload("Unknown RDF term kind in WAL."));
        }
    }

    /// <summary>
    /// Reads a bare length-prefixed string with no kind byte, matching what TryWriteIri writes.
    /// </summary>
    private static Result<RdfIri> TryReadIri(ReadOnlySpan<byte> payload, ref int offset)
    {
        Result<string> textResult = TryReadUtf8(payload, ref offset);
        if (!textResult.IsSuccess(out string? text, out IError? error))
            return Result.Error<RdfIri>(error!);

        return Result.Success(new RdfIri(text!));
    }

    private static Result<string> TryReadUtf8(ReadOnlySpan<byte> payload, ref int offset)
    {
        // Checks that the four length bytes are present before reading them.
        if (offset + 4 > payload.Length)
            return Result.Error<string>(GraphErrors.WalPayload("WAL UTF-8 length truncated."));

        uint length = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset, 4));
        offset += 4;
        // offset plus a uint length is computed as long, so a very large length cannot wrap past
        // this check; offset has already moved by four when this fails.
        if (offset + length > payload.Length)
            return Result.Error<string>(GraphErrors.WalPayload("WAL UTF-8 body truncated."));

        string text = Encoding.UTF8.GetString(payload.Slice(offset, (int)length));
        // Moves past the body so the next read starts at the following field.
        offset += (int)length;
        return Result.Success(text);
    }
}
